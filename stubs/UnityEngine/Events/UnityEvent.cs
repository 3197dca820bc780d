// A stand-in for the game engine: UnityEvent and UnityEvent<T0>, lists of listeners called in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// The base of every UnityEvent. Listeners added from code are runtime listeners: they are not serialized,
    /// so Instantiate does not copy them (as in the engine). Invoke calls the listeners present when it starts;
    /// a listener added or removed meanwhile counts from the next Invoke.
    /// </summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] private List<Delegate> listeners = new List<Delegate>();

        /// <summary>Removes every listener added from code.</summary>
        public void RemoveAllListeners()
        {
            Listeners.Clear();
        }

        /// <summary>The runtime listeners (a fresh list once a copy has been made without them).</summary>
        private List<Delegate> Listeners { get { return listeners ?? (listeners = new List<Delegate>()); } }

        internal void Add(Delegate listener)
        {
            if (listener == null)
                throw new ArgumentNullException(nameof(listener));
            Listeners.Add(listener);
        }

        /// <summary>Removes every listener with the same target and method, as the engine does.</summary>
        internal void Remove(Delegate listener)
        {
            if (listener == null)
                return;
            Listeners.RemoveAll(d => d.Target == listener.Target && d.Method == listener.Method);
        }

        internal Delegate[] Snapshot() { return Listeners.ToArray(); }
    }

    /// <summary>An event with no argument.</summary>
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { Add(call); }

        public void RemoveListener(UnityAction call) { Remove(call); }

        /// <summary>Calls every listener in the order they were added.</summary>
        public void Invoke()
        {
            foreach (Delegate d in Snapshot())
                ((UnityAction)d)();
        }
    }

    /// <summary>An event with one argument.</summary>
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { Add(call); }

        public void RemoveListener(UnityAction<T0> call) { Remove(call); }

        /// <summary>Calls every listener in the order they were added.</summary>
        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Snapshot())
                ((UnityAction<T0>)d)(arg0);
        }
    }
}
