// A stand-in for the game engine: Input, read from a key state that the host sets between frames.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The keyboard state of this frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> current = new HashSet<KeyCode>();

        /// <summary>True while the key is held this frame.</summary>
        public static bool GetKey(KeyCode key) { return current.Contains(key); }

        /// <summary>True in the frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        /// <summary>The device's acceleration in g (its tilt: x goes positive when tilted to the right); the host sets it.</summary>
        public static Vector3 acceleration { get; set; }

        /// <summary>Host: presses the key for the next frame only.</summary>
        public static void Press(KeyCode key) { pending.Add(key); }

        /// <summary>Host: holds the key down from the next frame on.</summary>
        public static void Hold(KeyCode key) { held.Add(key); }

        /// <summary>Host: releases a held key.</summary>
        public static void Release(KeyCode key) { held.Remove(key); }

        internal static void BeginFrame()
        {
            var next = new HashSet<KeyCode>(held);
            next.UnionWith(pending);
            pending.Clear();
            down.Clear();
            down.UnionWith(next);
            down.ExceptWith(current);
            current.Clear();
            current.UnionWith(next);
        }

        internal static void Reset()
        {
            held.Clear();
            pending.Clear();
            down.Clear();
            current.Clear();
            acceleration = Vector3.zero;
        }
    }
}
