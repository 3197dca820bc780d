// A stand-in for the game engine: LayerMask and the layer names.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A bit mask of layers.</summary>
    [System.Serializable]
    public struct LayerMask
    {
        private static readonly Dictionary<string, int> layers = new Dictionary<string, int> { { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 } };

        [SerializeField] private int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }

        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }

        /// <summary>The layer index of a name, or -1.</summary>
        public static int NameToLayer(string layerName) { return layerName != null && layers.TryGetValue(layerName, out int layer) ? layer : -1; }

        /// <summary>Host: names a user layer, as the project's layer settings do.</summary>
        public static void AddLayer(int layer, string layerName) { layers[layerName] = layer; }
    }
}
