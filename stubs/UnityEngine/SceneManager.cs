// A stand-in for the game engine: SceneManager, which loads the scenes that the host registered as builders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene is loaded.</summary>
    public enum LoadSceneMode { Single, Additive }

    /// <summary>A loaded scene.</summary>
    public struct Scene
    {
        public string name { get; internal set; }

        public int buildIndex { get; internal set; }

        public bool isLoaded { get { return name != null; } }
    }

    /// <summary>Loads scenes: destroys what is not kept, then runs the host's builder for the scene.</summary>
    public static class SceneManager
    {
        private static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
        private static Scene active;
        private static int? pending;

        /// <summary>Raised after a scene is built.</summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Host: registers a scene builder; its build index is the order of registration.</summary>
        public static void RegisterScene(string name, Action build)
        {
            scenes.RemoveAll(s => s.name == name);
            scenes.Add((name, build));
        }

        public static Scene GetActiveScene() { return active; }

        /// <summary>The name the scene at a build index was registered under, or null.</summary>
        internal static string SceneName(int buildIndex) { return buildIndex >= 0 && buildIndex < scenes.Count ? scenes[buildIndex].name : null; }

        public static void LoadScene(string sceneName)
        {
            int index = scenes.FindIndex(s => s.name == sceneName);
            if (index < 0) {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            LoadScene(index);
        }

        /// <summary>Loads a scene at the end of the frame, or at once outside a frame.</summary>
        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= scenes.Count) {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            pending = sceneBuildIndex;
            if (!EngineHost.InFrame)
                ProcessPendingLoad();
        }

        internal static void ProcessPendingLoad()
        {
            if (pending == null)
                return;
            int index = pending.Value;
            pending = null;
            foreach (GameObject go in EngineHost.SceneObjects().Where(g => g.transform.parent == null && !g.dontDestroyOnLoad).ToArray())
                go.DestroyNow();
            active = new Scene { name = scenes[index].name, buildIndex = index };
            scenes[index].build();
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            scenes.Clear();
            active = default;
            pending = null;
            sceneLoaded = null;
        }
    }

    /// <summary>Queries on the scenes in the build.</summary>
    public static class SceneUtility
    {
        /// <summary>The asset path of the scene at a build index (Assets/Scenes/name.unity), or an empty string.</summary>
        public static string GetScenePathByBuildIndex(int buildIndex)
        {
            string name = SceneManager.SceneName(buildIndex);
            return name == null ? "" : "Assets/Scenes/" + name + ".unity";
        }
    }
}
