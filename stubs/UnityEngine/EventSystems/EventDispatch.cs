// A stand-in for the game engine: how a UI event reaches the handler interfaces on an object.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Sends an event to the handlers on an object as the engine does: every component of the object that
    /// implements the handler interface and is active and enabled gets it, in component order; an exception in
    /// one handler is logged and the others still run. An inactive object gets nothing.
    /// </summary>
    internal static class EventDispatch
    {
        /// <summary>Sends the event to the object's handlers; true when there was one.</summary>
        internal static bool Execute<T>(GameObject target, Action<T> send) where T : class, IEventSystemHandler
        {
            List<T> handlers = Handlers<T>(target);
            foreach (T handler in handlers) {
                try {
                    send(handler);
                } catch (Exception e) {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }

        /// <summary>Sends the event to the nearest object, from the target up, that has a handler; returns that object.</summary>
        internal static GameObject ExecuteHierarchy<T>(GameObject root, Action<T> send) where T : class, IEventSystemHandler
        {
            GameObject handlerObject = GetEventHandler<T>(root);
            if (handlerObject != null)
                Execute(handlerObject, send);
            return handlerObject;
        }

        /// <summary>The nearest object, from the target up, with a handler of the kind.</summary>
        internal static GameObject GetEventHandler<T>(GameObject root) where T : class, IEventSystemHandler
        {
            if (root == null)
                return null;
            for (Transform t = root.transform; t != null; t = t.parent) {
                if (Handlers<T>(t.gameObject).Count > 0)
                    return t.gameObject;
            }
            return null;
        }

        private static List<T> Handlers<T>(GameObject target) where T : class, IEventSystemHandler
        {
            var found = new List<T>();
            if (target == null || !target.activeInHierarchy)
                return found;
            foreach (Component c in target.GetComponents<Component>()) {
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled))
                    found.Add(handler);
            }
            return found;
        }
    }
}
