// A stand-in for the game engine: the base of every engine object, with destroy, instantiate and find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>How FindObjectsByType treats inactive objects.</summary>
    public enum FindObjectsInactive { Exclude, Include }

    /// <summary>How FindObjectsByType sorts what it finds.</summary>
    public enum FindObjectsSortMode { None, InstanceID }

    /// <summary>Object flags; the stand-in only holds them.</summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    /// <summary>The id of an engine object.</summary>
    public readonly struct EntityId : IEquatable<EntityId>
    {
        private readonly int id;

        internal EntityId(int id) { this.id = id; }

        public bool Equals(EntityId other) { return id == other.id; }
        public override bool Equals(object obj) { return obj is EntityId other && Equals(other); }
        public override int GetHashCode() { return id; }
        public override string ToString() { return id.ToString(); }
    }

    /// <summary>
    /// The base of every engine object. A destroyed object compares equal to null and converts to false.
    /// </summary>
    public class Object
    {
        private static int nextInstanceId = 1;

        [NonSerialized] internal int instanceId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName;

        public Object()
        {
            instanceId = nextInstanceId++;
        }

        /// <summary>The object's name; a component's name is its GameObject's.</summary>
        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return instanceId; }

        public EntityId GetEntityId() { return new EntityId(instanceId); }

        public override string ToString() { return (destroyed ? "null" : name) + " (" + GetType().FullName + ")"; }

        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }

        public override int GetHashCode() { return instanceId; }

        public static implicit operator bool(Object exists) { return !ReferenceEquals(exists, null) && !exists.destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.destroyed;
            bool yNull = ReferenceEquals(y, null) || y.destroyed;
            if (xNull || yNull)
                return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        /// <summary>Destroys the object at the end of the frame (at once outside a frame), or after t seconds.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!obj)
                return;
            // Outside a frame this stub destroys the object at once. The engine's Destroy in play
            // mode always waits until after the current update loop, so code that reads the object
            // right after Destroy can behave differently here than in the engine.
            if (t > 0f || EngineHost.InFrame)
                EngineHost.ScheduleDestroy(obj, t);
            else
                obj.DestroyNow();
        }

        /// <summary>Destroys the object at once.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj)
                obj.DestroyNow();
        }

        /// <summary>Runs the destroy messages and marks the object destroyed.</summary>
        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        /// <summary>Keeps a root object through scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go)
                go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiator.Copy(original, null, false, null, null); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiator.Copy(original, parent, false, null, null); }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiator.Copy(original, parent, worldPositionStays, null, null); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiator.Copy(original, null, true, position, rotation); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Instantiator.Copy(original, parent, true, position, rotation); }

        public static Object Instantiate(Object original) { return Instantiator.Copy(original, null, false, null, null); }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Instantiator.Copy(original, null, true, position, rotation); }

        /// <summary>Every live scene object of type T (components, or GameObjects).</summary>
        public static T[] FindObjectsByType<T>() where T : Object { return Find<T>(false).ToArray(); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode); }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object { return Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray(); }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            IEnumerable<T> found = Find<T>(findObjectsInactive == FindObjectsInactive.Include);
            return sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.instanceId).ToArray() : found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object { return Find<T>(false).FirstOrDefault(); }

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object { return Find<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault(); }

        public static T FindFirstObjectByType<T>() where T : Object { return Find<T>(false).OrderBy(o => o.instanceId).FirstOrDefault(); }

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object { return Find<T>(findObjectsInactive == FindObjectsInactive.Include).OrderBy(o => o.instanceId).FirstOrDefault(); }

        private static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in EngineHost.SceneObjects()) {
                if (!includeInactive && !go.activeInHierarchy)
                    continue;
                if (go is T asT) {
                    yield return asT;
                    continue;
                }
                foreach (Component c in go.components.ToArray()) {
                    if (c is T t && c)
                        yield return t;
                }
            }
        }
    }

    /// <summary>
    /// Copies a hierarchy as the engine does: a fresh instance of each component whose serialized fields
    /// (public or [SerializeField], of serializable types) are copied, references inside the copy pointed at the copy.
    /// </summary>
    internal static class Instantiator
    {
        internal static Object Copy(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!original)
                throw new ArgumentException("The Object you want to instantiate is null.");

            if (!(original is GameObject) && !(original is Component)) {
                Object copy = original is ScriptableObject ? ScriptableObject.CreateInstance(original.GetType()) : (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }

            GameObject sourceRoot = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = CreateShells(sourceRoot, map);
            root.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToArray()) {
                if (pair.Key is Component)
                    CopyFields(pair.Key, pair.Value, map);
            }

            if (parent != null)
                root.transform.SetParent(parent, worldPositionStays);
            if (position.HasValue)
                root.transform.SetPositionAndRotation(position.Value, rotation.Value);
            else if (parent == null || !worldPositionStays) {
                // A RectTransform keeps its copied anchored position, measured in its new parent's rect.
                if (!(root.transform is RectTransform))
                    root.transform.localPosition = sourceRoot.transform.localPosition;
                root.transform.localRotation = sourceRoot.transform.localRotation;
            }

            root.Wake();
            return map[original];
        }

        private static GameObject CreateShells(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name, true);
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.activeSelfValue = source.activeSelf;
            map[source] = copy;
            foreach (Component c in source.components) {
                Component target;
                if (c is Transform) {
                    if (c.GetType() != typeof(Transform))
                        copy.ReplaceTransform(c.GetType());
                    target = copy.transform;
                } else {
                    target = copy.AttachComponent(c.GetType(), false);
                }
                map[c] = target;
            }
            foreach (Transform child in source.transform.children) {
                GameObject childCopy = CreateShells(child.gameObject, map);
                childCopy.transform.SetParentInternal(copy.transform);
            }
            return copy;
        }

        /// <summary>Copies the fields that the engine would serialize from one object into another.</summary>
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType) {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (f.IsNotSerialized || f.IsInitOnly)
                        continue;
                    if (!engineType && !IsSerialized(f))
                        continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map, engineType, 0));
                }
            }
        }

        /// <summary>Whether the engine serializes a field of a script: public or [SerializeField], of a serializable type.</summary>
        internal static bool IsSerialized(FieldInfo f)
        {
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
                return false;
            return IsSerializableType(f.FieldType);
        }

        private static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
                return true;
            // This check and the List check below recurse on the element type, so a jagged array
            // (int[][]) or a nested list (List<List<int>>) counts as serializable and gets copied.
            // The engine does not serialize such nested collections and leaves them unset on a
            // clone.
            if (t.IsArray)
                return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return IsSerializableType(t.GetGenericArguments()[0]);
            if (t.IsInterface || typeof(Delegate).IsAssignableFrom(t))
                return false;
            return t.IsSerializable || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, bool shallow, int depth)
        {
            if (value == null)
                return null;
            if (value is Object obj)
                return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            Type t = value.GetType();
            if (t.IsValueType || value is string)
                return value;
            if (value is Array array) {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), map, shallow, depth + 1), i);
                return copy;
            }
            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                IList copy = (IList)Activator.CreateInstance(t);
                foreach (object item in list)
                    copy.Add(CopyValue(item, map, shallow, depth + 1));
                return copy;
            }
            // An engine type's own serializable class (a UnityEvent, an EventTrigger entry) is copied, not shared.
            if ((shallow && t.Assembly != typeof(Object).Assembly) || depth > 10 || !t.IsSerializable)
                return value;
            object nested = Activator.CreateInstance(t, true);
            CopyFields(value, nested, map);
            return nested;
        }
    }
}
