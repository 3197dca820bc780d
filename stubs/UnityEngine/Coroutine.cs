// A stand-in for the game engine: coroutines and the yield instructions that they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The base of the engine's yield instructions.</summary>
    public class YieldInstruction { }

    /// <summary>Waits the given scaled seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Waits until after the next fixed step.</summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>Waits until the end of the frame.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A yield instruction that waits while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current { get { return null; } }

        public bool MoveNext() { return keepWaiting; }

        public virtual void Reset() { }
    }

    /// <summary>Waits the given unscaled seconds.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float waitUntil = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0f)
                    waitUntil = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < waitUntil)
                    return true;
                waitUntil = -1f;
                return false;
            }
        }
    }

    /// <summary>A running coroutine: a stack of enumerators and what the top one waits on.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        /// <summary>The points of the frame at which coroutines resume.</summary>
        internal enum Phase { Start, Fixed, Update, EndOfFrame }

        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private Phase waitPhase;
        private float waitUntil;
        private Coroutine waitFor;
        private bool running;

        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            root = routine;
            stack.Push(routine);
        }

        internal void Stop()
        {
            finished = true;
            owner.coroutines.Remove(this);
        }

        /// <summary>Resumes the coroutine if what it waits on is done at this point of the frame.</summary>
        internal void Advance(Phase phase)
        {
            if (finished || running)
                return;
            if (owner.destroyed || !owner.gameObjectValue.activeInHierarchy) {
                Stop();
                return;
            }
            if (phase != Phase.Start) {
                if (phase != waitPhase)
                    return;
                if (waitFor != null && !waitFor.finished)
                    return;
                if (waitPhase == Phase.Update && Time.time < waitUntil)
                    return;
            }
            waitFor = null;
            waitUntil = 0f;
            running = true;
            try {
                Run();
            } finally {
                running = false;
            }
        }

        private void Run()
        {
            while (stack.Count > 0) {
                IEnumerator top = stack.Peek();
                bool more;
                try {
                    more = top.MoveNext();
                } catch (Exception e) {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (finished)
                    return;
                if (!more) {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                switch (current) {
                    case null:
                        waitPhase = Phase.Update;
                        return;
                    case WaitForSeconds w:
                        waitPhase = Phase.Update;
                        waitUntil = Time.time + w.seconds;
                        return;
                    case WaitForFixedUpdate _:
                        waitPhase = Phase.Fixed;
                        return;
                    case WaitForEndOfFrame _:
                        waitPhase = Phase.EndOfFrame;
                        return;
                    case Coroutine other:
                        waitPhase = Phase.Update;
                        waitFor = other;
                        if (!other.finished)
                            return;
                        waitFor = null;
                        continue;
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    default:
                        waitPhase = Phase.Update;
                        return;
                }
            }
            Stop();
        }
    }
}
