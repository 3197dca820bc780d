// A stand-in for the game engine: Resources, answered from assets that the host registers under a path,
// else from a data asset shipped beside the build as Resources/<path>.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Loads assets by their path under a Resources folder.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();
        private static readonly Dictionary<string, ScriptableObject> loaded = new Dictionary<string, ScriptableObject>();

        /// <summary>Host: registers an asset (a prefab built in code, a settings asset) under a path; a GameObject becomes an asset.</summary>
        public static void Register(string path, Object asset)
        {
            if (asset is GameObject go)
                EngineHost.MakeAsset(go);
            registered[path] = asset;
        }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        /// <summary>The registered asset at the path, else the shipped JSON read into a ScriptableObject of the type asked for.</summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (registered.TryGetValue(path, out Object asset) && asset && systemTypeInstance.IsInstanceOfType(asset))
                return asset;
            return LoadJson(path, systemTypeInstance);
        }

        /// <summary>Every asset directly in the folder, registered or shipped, that is of type T.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string prefix = path.TrimEnd('/') + "/";
            var found = new List<T>();
            foreach (KeyValuePair<string, Object> pair in registered.OrderBy(p => p.Key, StringComparer.Ordinal)) {
                if (pair.Key.StartsWith(prefix) && pair.Value is T t && t)
                    found.Add(t);
            }
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (Directory.Exists(folder)) {
                foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal)) {
                    string assetPath = prefix + Path.GetFileNameWithoutExtension(file);
                    if (!registered.ContainsKey(assetPath) && LoadJson(assetPath, typeof(T)) is T t)
                        found.Add(t);
                }
            }
            return found.ToArray();
        }

        /// <summary>Nothing is held that is not referenced; an operation that is already done.</summary>
        public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(); }

        private static Object LoadJson(string path, Type type)
        {
            if (loaded.TryGetValue(path, out ScriptableObject so))
                return type.IsInstanceOfType(so) ? so : null;
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            if (!File.Exists(file) || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
                return null;
            so = ScriptableObject.CreateInstance(type);
            JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
            so.name = Path.GetFileName(path);
            loaded[path] = so;
            return so;
        }

        internal static void Reset()
        {
            registered.Clear();
            loaded.Clear();
        }
    }

    /// <summary>An asynchronous engine operation; the stand-in's are done at once.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get { return true; } }

        public float progress { get { return 1f; } }
    }
}
