// A stand-in for the game engine: QualitySettings, the quality levels and the current level's settings.
namespace UnityEngine
{
    /// <summary>Which shadows are drawn.</summary>
    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2
    }

    /// <summary>
    /// The engine's six default quality levels, "Very Low" to "Ultra", each with its own settings, the last in
    /// use at the start. The settings read and written are the current level's; changing the level brings in
    /// that level's settings (as in the engine).
    /// </summary>
    public static class QualitySettings
    {
        private static readonly string[] levelNames = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        private static readonly int[] vSyncCounts = { 0, 0, 1, 1, 1, 1 };
        private static readonly ShadowQuality[] shadowQualities = { ShadowQuality.Disable, ShadowQuality.Disable, ShadowQuality.HardOnly, ShadowQuality.All, ShadowQuality.All, ShadowQuality.All };
        private static readonly int[] shadowCascadeCounts = { 1, 1, 1, 2, 2, 4 };
        private static int level = levelNames.Length - 1;

        /// <summary>The names of the quality levels (a copy).</summary>
        public static string[] names { get { return (string[])levelNames.Clone(); } }

        public static int GetQualityLevel() { return level; }

        /// <summary>Switches to a level; an index out of range is ignored.</summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index >= 0 && index < levelNames.Length)
                level = index;
        }

        /// <summary>Frames to wait per screen refresh: 0 (off) to 4.</summary>
        public static int vSyncCount
        {
            get { return vSyncCounts[level]; }
            set { vSyncCounts[level] = Mathf.Clamp(value, 0, 4); }
        }

        /// <summary>Which shadows are drawn.</summary>
        public static ShadowQuality shadows
        {
            get { return shadowQualities[level]; }
            set { shadowQualities[level] = value; }
        }

        /// <summary>The number of shadow cascades: 1, 2 or 4.</summary>
        public static int shadowCascades
        {
            get { return shadowCascadeCounts[level]; }
            set { shadowCascadeCounts[level] = value >= 4 ? 4 : value >= 2 ? 2 : 1; }
        }
    }
}
