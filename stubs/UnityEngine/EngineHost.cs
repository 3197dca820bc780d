// A stand-in for the game engine: the frame loop that the host (the player, or a test) drives, and the object registry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The engine's player loop, advanced one frame at a time by the host: fixed steps with the physics step,
    /// Update, coroutines, LateUpdate, end of frame. Time is simulated, so runs repeat exactly.
    /// </summary>
    public static class EngineHost
    {
        /// <summary>The unscaled length of one frame in seconds.</summary>
        public const float FrameLength = 1f / 60f;

        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<Component> components = new List<Component>();
        private static readonly List<(Object target, float due)> pendingDestroys = new List<(Object, float)>();
        private static bool ordered = true;

        /// <summary>True while a frame runs; Destroy then waits for the end of the frame.</summary>
        public static bool InFrame { get; private set; }

        /// <summary>While true, new GameObjects are assets (prefabs): kept out of the scene, never woken.</summary>
        public static bool BuildingAssets { get; set; }

        /// <summary>Runs once a frame, before Update: for services such as the network stand-in.</summary>
        public static event Action BeforeUpdate;

        /// <summary>Runs once a frame, after LateUpdate.</summary>
        public static event Action AfterLateUpdate;

        internal static void Register(GameObject go) { gameObjects.Add(go); }

        internal static void Unregister(GameObject go) { gameObjects.Remove(go); }

        internal static void Register(Component c)
        {
            components.Add(c);
            ordered = false;
        }

        internal static void Unregister(Component c) { components.Remove(c); }

        /// <summary>The live objects of the scene (no prefab assets).</summary>
        internal static IEnumerable<GameObject> SceneObjects() { return gameObjects.Where(g => !g.isAsset && !g.destroyed).ToArray(); }

        internal static void ScheduleDestroy(Object obj, float delay) { pendingDestroys.Add((obj, Time.time + delay)); }

        /// <summary>Whether the object was made by Instantiate (a copy), not built in the scene: for the Photon stand-in's scene view ids.</summary>
        public static bool IsCopy(GameObject go) { return go.isCopy; }

        /// <summary>Makes a GameObject hierarchy built in code an asset (a prefab), so that it is never woken or updated.</summary>
        public static GameObject MakeAsset(GameObject go)
        {
            foreach (GameObject g in go.Hierarchy())
                g.isAsset = true;
            return go;
        }

        /// <summary>Runs frames for the given simulated seconds.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.RoundToInt(seconds / FrameLength);
            for (int i = 0; i < frames && !Application.QuitRequested; i++)
                Step();
        }

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            InFrame = true;
            try {
                Time.BeginFrame(FrameLength);
                Input.BeginFrame();
                RunStarts();
                while (Time.NextFixedStep()) {
                    Time.inFixedTimeStep = true;
                    Send("FixedUpdate");
                    Physics.Step();
                    Coroutines(Coroutine.Phase.Fixed);
                    Time.inFixedTimeStep = false;
                }
                AudioSource.Tick(FrameLength);
                RunStarts();
                BeforeUpdate?.Invoke();
                Send("Update");
                Coroutines(Coroutine.Phase.Update);
                Send("LateUpdate");
                AfterLateUpdate?.Invoke();
                Coroutines(Coroutine.Phase.EndOfFrame);
                ProcessDestroys();
                UnityEngine.SceneManagement.SceneManager.ProcessPendingLoad();
            } finally {
                InFrame = false;
                Time.inFixedTimeStep = false;
            }
        }

        /// <summary>Destroys every object and clears all engine state: for tests that need a fresh world.</summary>
        public static void Reset()
        {
            // OnDisable and OnDestroy may create objects (a singleton looked up again), so destroy until none is left.
            for (int pass = 0; pass < 10 && gameObjects.Count > 0; pass++) {
                foreach (GameObject go in gameObjects.Where(g => g.transform.parent == null).ToArray())
                    go.DestroyNow();
            }
            gameObjects.Clear();
            components.Clear();
            pendingDestroys.Clear();
            Physics.Reset();
            BeforeUpdate = null;
            AfterLateUpdate = null;
            BuildingAssets = false;
            Time.Reset();
            Input.Reset();
            Resources.Reset();
            UnityEngine.SceneManagement.SceneManager.Reset();
            Application.QuitRequested = false;
            foreach (MethodInfo m in RuntimeInitializers())
                m.Invoke(null, null);
        }

        /// <summary>The scripts' [RuntimeInitializeOnLoadMethod] methods, which the engine runs each time play starts.</summary>
        private static IEnumerable<MethodInfo> RuntimeInitializers()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == "UnityEngine"))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && !m.ContainsGenericParameters && m.GetParameters().Length == 0)
                .ToList();
        }

        private static List<Component> Ordered()
        {
            if (!ordered) {
                components.Sort((a, b) => {
                    int order = Messages.Order(a.GetType()).CompareTo(Messages.Order(b.GetType()));
                    return order != 0 ? order : a.instanceId.CompareTo(b.instanceId);
                });
                ordered = true;
            }
            return components;
        }

        private static void RunStarts()
        {
            foreach (Component c in Ordered().ToArray()) {
                if (!c.started && c.awoken && c.IsRunning) {
                    c.started = true;
                    Messages.Send(c, "Start");
                }
            }
        }

        private static void Send(string message)
        {
            foreach (Component c in Ordered().ToArray()) {
                if (c.started && c.IsRunning)
                    Messages.Send(c, message);
            }
        }

        private static void Coroutines(Coroutine.Phase phase)
        {
            foreach (Component c in Ordered().ToArray()) {
                if (c is MonoBehaviour mb && mb.coroutines.Count > 0)
                    foreach (Coroutine co in mb.coroutines.ToArray())
                        co.Advance(phase);
            }
        }

        private static void ProcessDestroys()
        {
            var due = pendingDestroys.Where(p => p.due <= Time.time).ToList();
            pendingDestroys.RemoveAll(p => p.due <= Time.time);
            InFrame = false;
            foreach (var p in due) {
                if (p.target)
                    p.target.DestroyNow();
            }
        }
    }

    /// <summary>Finds and calls the engine's messages (Awake, Update, OnTriggerEnter...) by name, private ones too.</summary>
    public static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        internal static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int order)) {
                order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                orders[t] = order;
            }
            return order;
        }

        /// <summary>The method that receives a message on a type, searching its base types.</summary>
        public static MethodInfo Find(Type type, string name)
        {
            if (!cache.TryGetValue((type, name), out MethodInfo method)) {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == name && !m.IsGenericMethod);
                cache[(type, name)] = method;
            }
            return method;
        }

        /// <summary>Calls the message on the target if it has it; an exception is logged, as the engine does.</summary>
        public static bool Send(object target, string name, params object[] args)
        {
            MethodInfo method = Find(target.GetType(), name);
            if (method == null)
                return false;
            ParameterInfo[] parameters = method.GetParameters();
            object[] call = new object[parameters.Length];
            for (int i = 0; i < call.Length && args != null && i < args.Length; i++)
                call[i] = args[i];
            try {
                object result = method.Invoke(target, call);
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour mb && mb.gameObject.activeInHierarchy)
                    mb.StartCoroutine(routine);
            } catch (TargetInvocationException e) {
                Debug.LogException(e.InnerException);
            }
            return true;
        }
    }
}
