// A stand-in for the game engine: Time, simulated by the frame loop (a fixed frame length, not the wall clock).
namespace UnityEngine
{
    /// <summary>The engine's clocks. Scaled time follows timeScale; unscaled time always advances.</summary>
    public static class Time
    {
        private const float DefaultFixedDeltaTime = 0.02f;

        private static float frameTime;
        private static float frameDeltaTime;
        private static float fixedTimeValue;
        private static float timeScaleValue = 1f;
        private static float fixedDeltaTimeValue = DefaultFixedDeltaTime;

        internal static bool inFixedTimeStep;

        /// <summary>The scaled time of this frame; inside a fixed step, the fixed time.</summary>
        public static float time { get { return inFixedTimeStep ? fixedTimeValue : frameTime; } }

        /// <summary>The scaled length of this frame; inside a fixed step, fixedDeltaTime.</summary>
        public static float deltaTime { get { return inFixedTimeStep ? fixedDeltaTimeValue : frameDeltaTime; } }

        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>Unscaled seconds since start-up (simulated).</summary>
        public static float realtimeSinceStartup { get { return unscaledTime; } }

        public static float fixedTime { get { return fixedTimeValue; } }

        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get { return timeScaleValue; }
            set { timeScaleValue = Mathf.Max(0f, value); }
        }

        public static float fixedDeltaTime
        {
            get { return fixedDeltaTimeValue; }
            set { fixedDeltaTimeValue = Mathf.Max(0.0001f, value); }
        }

        internal static void BeginFrame(float unscaled)
        {
            frameCount++;
            unscaledDeltaTime = unscaled;
            unscaledTime += unscaled;
            frameDeltaTime = unscaled * timeScaleValue;
            frameTime += frameDeltaTime;
        }

        /// <summary>Advances fixed time by one step when it is behind the frame's time.</summary>
        internal static bool NextFixedStep()
        {
            if (fixedTimeValue + fixedDeltaTimeValue > frameTime + 1e-6f)
                return false;
            fixedTimeValue += fixedDeltaTimeValue;
            return true;
        }

        internal static void Reset()
        {
            frameTime = frameDeltaTime = fixedTimeValue = 0f;
            unscaledTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScaleValue = 1f;
            fixedDeltaTimeValue = DefaultFixedDeltaTime;
            inFixedTimeStep = false;
        }
    }
}
