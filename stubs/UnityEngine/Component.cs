// A stand-in for the game engine: Component, Behaviour and MonoBehaviour with their lifecycle and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A part of a GameObject.</summary>
    public partial class Component : Object
    {
        [NonSerialized] internal GameObject gameObjectValue;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool enabledRan;
        [NonSerialized] internal bool started;

        public GameObject gameObject { get { return gameObjectValue; } }

        public Transform transform { get { return gameObjectValue.transform; } }

        public override string name
        {
            get { return gameObjectValue != null ? gameObjectValue.name : base.name; }
            set { gameObjectValue.name = value; }
        }

        public string tag
        {
            get { return gameObjectValue.tag; }
            set { gameObjectValue.tag = value; }
        }

        public bool CompareTag(string tag) { return gameObjectValue.tag == tag; }

        public T GetComponent<T>() { return gameObjectValue.GetComponent<T>(); }

        public Component GetComponent(Type type) { return gameObjectValue.GetComponent(type); }

        public bool TryGetComponent<T>(out T component) { return gameObjectValue.TryGetComponent(out component); }

        public bool TryGetComponent(Type type, out Component component) { return gameObjectValue.TryGetComponent(type, out component); }

        public T[] GetComponents<T>() { return gameObjectValue.GetComponents<T>(); }

        public T GetComponentInChildren<T>() { return gameObjectValue.GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive) { return gameObjectValue.GetComponentInChildren<T>(includeInactive); }

        public T[] GetComponentsInChildren<T>() { return gameObjectValue.GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObjectValue.GetComponentsInChildren<T>(includeInactive); }

        /// <summary>Fills the list (cleared first) with the components of type T here and below.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(gameObjectValue.GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return gameObjectValue.GetComponentsInChildren(type, includeInactive); }

        public T GetComponentInParent<T>() { return gameObjectValue.GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive) { return gameObjectValue.GetComponentInParent<T>(includeInactive); }

        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return gameObjectValue.GetComponentsInParent<T>(includeInactive); }

        /// <summary>Whether the component takes part in the frame loop now.</summary>
        internal virtual bool IsRunning { get { return !destroyed && gameObjectValue.activeInHierarchy; } }

        /// <summary>The object became active: Awake once, then OnEnable when enabled.</summary>
        internal void Activate()
        {
            if (destroyed)
                return;
            if (!awoken) {
                awoken = true;
                Messages.Send(this, "Awake");
                if (destroyed || !gameObjectValue.activeInHierarchy)
                    return;
            }
            if (!enabledRan && IsEnabledSelf) {
                enabledRan = true;
                OnEnableInternal();
                Messages.Send(this, "OnEnable");
            }
        }

        /// <summary>The object became inactive: OnDisable if OnEnable ran.</summary>
        internal void Deactivate()
        {
            if (!enabledRan)
                return;
            enabledRan = false;
            OnDisableInternal();
            Messages.Send(this, "OnDisable");
        }

        internal virtual bool IsEnabledSelf { get { return true; } }

        /// <summary>Stand-in bookkeeping when the component is enabled.</summary>
        internal virtual void OnEnableInternal() { }

        /// <summary>Stand-in bookkeeping when the component is disabled.</summary>
        internal virtual void OnDisableInternal() { }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            // This stub throws an InvalidOperationException when a Transform is destroyed, while
            // Unity only logs this error and leaves the component in place.
            if (this is Transform)
                throw new InvalidOperationException("Destroying the transform component is not permitted; destroy the GameObject instead.");
            Teardown(gameObjectValue.activeInHierarchy);
        }

        /// <summary>OnDisable and OnDestroy, then removal from the object.</summary>
        internal void Teardown(bool wasActive)
        {
            if (destroyed)
                return;
            if (wasActive)
                Deactivate();
            if (awoken)
                Messages.Send(this, "OnDestroy");
            destroyed = true;
            gameObjectValue.components.Remove(this);
            EngineHost.Unregister(this);
        }
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public partial class Behaviour : Component
    {
        private bool enabledValue = true;

        /// <summary>Enabling or disabling runs OnEnable/OnDisable at once when the object is active.</summary>
        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value)
                    return;
                enabledValue = value;
                if (gameObjectValue == null || !gameObjectValue.activeInHierarchy)
                    return;
                if (value)
                    Activate();
                else
                    Deactivate();
            }
        }

        public bool isActiveAndEnabled { get { return enabledValue && gameObjectValue.activeInHierarchy && !destroyed; } }

        internal override bool IsEnabledSelf { get { return enabledValue; } }

        internal override bool IsRunning { get { return enabledValue && base.IsRunning; } }
    }

    /// <summary>The base of every script: messages found by name, coroutines, Invoke.</summary>
    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Starts a coroutine; it runs at once up to its first yield.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObjectValue.activeInHierarchy) {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Advance(Coroutine.Phase.Start);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.ToArray()) {
                if (c.root == routine)
                    c.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
                c.Stop();
        }

        /// <summary>Calls the named method after time seconds.</summary>
        public void Invoke(string methodName, float time)
        {
            InvokeRepeating(methodName, time, -1f);
        }

        /// <summary>Calls the named method after time seconds, then every repeatRate seconds.</summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            // Invoke and InvokeRepeating run as coroutines in this stub, so they follow coroutine
            // rules. On an inactive object they log the coroutine error and never call the method,
            // and StopAllCoroutines or deactivating the object cancels them. In Unity, invokes are
            // kept apart from coroutines and are cancelled with CancelInvoke.
            StartCoroutine(InvokeRoutine(methodName, time, repeatRate));
        }

        private IEnumerator InvokeRoutine(string methodName, float time, float repeatRate)
        {
            float due = Time.time + time;
            do {
                while (Time.time < due)
                    yield return null;
                // If the named method does not exist, this stub calls nothing and logs nothing,
                // while Unity logs an error that the method couldn't be called.
                Messages.Send(this, methodName);
                due += repeatRate;
            } while (repeatRate >= 0f);
        }

        public static void print(object message) { Debug.Log(message); }

        internal override void OnDisableInternal()
        {
            if (!gameObjectValue.activeInHierarchy || destroyed)
                StopAllCoroutines();
        }
    }
}
