// A stand-in for the game engine: GameObject, with its components, activation and lookups.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>An object in the scene: a Transform and a list of components.</summary>
    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelfValue = true;
        [NonSerialized] internal bool isAsset;
        [NonSerialized] internal bool dontDestroyOnLoad;
        [NonSerialized] internal bool isCopy;
        [NonSerialized] private Transform transformValue;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false)
        {
            Wake();
        }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (Type t in components)
                AddComponent(t);
            Wake();
        }

        internal GameObject(string name, bool copy)
        {
            this.name = name;
            isAsset = EngineHost.BuildingAssets;
            isCopy = copy;
            transformValue = new Transform();
            transformValue.gameObjectValue = this;
            components.Add(transformValue);
            EngineHost.Register(this);
        }

        public Transform transform { get { return transformValue; } }

        public GameObject gameObject { get { return this; } }

        public int layer { get; set; }

        /// <summary>
        /// Any string is stored and CompareTag simply compares against it, unlike Unity, which
        /// throws when a tag not defined in the project's tag list is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf { get { return activeSelfValue; } }

        /// <summary>Active itself and through all its parents, and a scene object.</summary>
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || isAsset)
                    return false;
                for (Transform t = transformValue; t != null; t = t.parentValue) {
                    if (!t.gameObjectValue.activeSelfValue)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Always gives the active scene, unlike Unity, which gives the scene the object itself
        /// belongs to.
        /// </summary>
        public UnityEngine.SceneManagement.Scene scene { get { return UnityEngine.SceneManagement.SceneManager.GetActiveScene(); } }

        public bool CompareTag(string tag) { return this.tag == tag; }

        /// <summary>Activates or deactivates the object; OnEnable/OnDisable run at once for what changes.</summary>
        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
                return;
            List<GameObject> affected = Hierarchy().ToList();
            Dictionary<GameObject, bool> before = affected.ToDictionary(g => g, g => g.activeInHierarchy);
            activeSelfValue = value;
            foreach (GameObject g in affected) {
                bool now = g.activeInHierarchy;
                if (before[g] == now)
                    continue;
                foreach (Component c in g.components.ToArray()) {
                    if (now)
                        c.Activate();
                    else
                        c.Deactivate();
                }
            }
        }

        /// <summary>Runs Awake and OnEnable for every component of the hierarchy that is now active.</summary>
        internal void Wake()
        {
            foreach (GameObject g in Hierarchy().ToList()) {
                if (!g.activeInHierarchy)
                    continue;
                foreach (Component c in g.components.ToArray())
                    c.Activate();
            }
        }

        /// <summary>This object and every object below it, depth first.</summary>
        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (Transform child in transformValue.children.ToArray()) {
                foreach (GameObject g in child.gameObjectValue.Hierarchy())
                    yield return g;
            }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Adds a component (and those it requires); Awake and OnEnable run at once when the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) {
                ReplaceTransform(componentType);
                return transformValue;
            }
            // No [DisallowMultipleComponent] check is made, so a second component of such a type
            // is still attached, unlike Unity, which refuses to add it.
            Component c = AttachComponent(componentType, true);
            if (activeInHierarchy)
                c.Activate();
            return c;
        }

        /// <summary>Creates a component on this object without waking it.</summary>
        internal Component AttachComponent(Type componentType, bool addRequired)
        {
            if (addRequired) {
                foreach (RequireComponent r in componentType.GetCustomAttributes<RequireComponent>(true)) {
                    foreach (Type required in new[] { r.m_Type0, r.m_Type1, r.m_Type2 }) {
                        if (required != null && GetComponent(required) == null)
                            AddComponent(required);
                    }
                }
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObjectValue = this;
            components.Add(c);
            EngineHost.Register(c);
            return c;
        }

        /// <summary>Swaps the Transform for a subclass of it (a RectTransform), keeping its place and children.</summary>
        internal void ReplaceTransform(Type transformType)
        {
            if (transformValue.GetType() == transformType)
                return;
            Transform old = transformValue;
            Transform t = (Transform)Activator.CreateInstance(transformType, true);
            t.gameObjectValue = this;
            t.TakeOver(old);
            components[components.IndexOf(old)] = t;
            transformValue = t;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) {
                if (type.IsInstanceOfType(c) && !c.destroyed)
                    return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>() { return components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            return Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.Where(c => type.IsInstanceOfType(c) && !c.destroyed)).ToArray();
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transformValue; t != null; t = t.parentValue) {
                if (!includeInactive && !t.gameObjectValue.activeInHierarchy)
                    continue;
                T found = t.gameObjectValue.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transformValue; t != null; t = t.parentValue) {
                if (includeInactive || t.gameObjectValue.activeInHierarchy)
                    found.AddRange(t.gameObjectValue.GetComponents<T>());
            }
            return found.ToArray();
        }

        /// <summary>Finds an active scene object by name, or a path of names.</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in EngineHost.SceneObjects()) {
                if (go.activeInHierarchy && go.transform.parent == null) {
                    Transform found = go.name == name ? go.transform : null;
                    // A path with a leading '/', such as "/Root/Child", matches no root here,
                    // because no object name starts with the slash, unlike Unity, where the
                    // leading slash anchors the path at a root object.
                    if (found == null && name.StartsWith(go.name + "/"))
                        found = go.transform.Find(name.Substring(go.name.Length + 1));
                    if (found != null)
                        return found.gameObject;
                }
            }
            return EngineHost.SceneObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            if (transformValue.parentValue != null)
                transformValue.parentValue.children.Remove(transformValue);
            transformValue.parentValue = null;
            DestroyHierarchy();
        }

        private void DestroyHierarchy()
        {
            bool wasActive = activeInHierarchy;
            foreach (Transform child in transformValue.children.ToArray())
                child.gameObjectValue.DestroyHierarchy();
            foreach (Component c in components.ToArray())
                c.Teardown(wasActive);
            destroyed = true;
            EngineHost.Unregister(this);
        }
    }

}
