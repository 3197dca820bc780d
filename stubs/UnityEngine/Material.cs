// A stand-in for the game engine: Material, Shader and MaterialPropertyBlock, holding shader properties by id.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader program. The stand-in has every shader: Find answers any name.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        private static readonly HashSet<string> globalKeywords = new HashSet<string>();

        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>The shader of that name (the same object each time); null for a null or empty name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            if (!shaders.TryGetValue(name, out Shader shader) || !shader) {
                shader = new Shader(name);
                shaders[name] = shader;
            }
            return shader;
        }

        /// <summary>The id of a shader property name: the same for the same name for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id)) {
                id = propertyIds.Count + 1;
                propertyIds[name] = id;
            }
            return id;
        }

        /// <summary>Turns a global shader keyword on.</summary>
        public static void EnableKeyword(string keyword)
        {
            globalKeywords.Add(keyword);
        }

        /// <summary>Turns a global shader keyword off.</summary>
        public static void DisableKeyword(string keyword)
        {
            globalKeywords.Remove(keyword);
        }
    }

    /// <summary>A shader with its property values. Properties are held by Shader.PropertyToID id.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        /// <summary>A material of the given shader with no property set.</summary>
        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        /// <summary>A copy of another material: its shader, name and property values.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<int, object> p in source.properties)
                properties[p.Key] = p.Value;
        }

        /// <summary>The shader the material uses.</summary>
        public Shader shader { get; set; }

        /// <summary>The main colour: the "_Color" property (white when unset).</summary>
        public Color color
        {
            get { return properties.TryGetValue(Shader.PropertyToID("_Color"), out object v) ? (Color)v : Color.white; }
            set { properties[Shader.PropertyToID("_Color")] = value; }
        }

        /// <summary>
        /// Whether the material has the property. The stand-in knows no shader's declared properties, so it
        /// answers whether a value is held under that name (set on it, or copied from the material it copies).
        /// </summary>
        public bool HasProperty(string name)
        {
            return properties.ContainsKey(Shader.PropertyToID(name));
        }

        public void SetColor(string name, Color value)
        {
            properties[Shader.PropertyToID(name)] = value;
        }

        public void SetFloat(int nameID, float value)
        {
            properties[nameID] = value;
        }

        public void SetTexture(int nameID, Texture value)
        {
            properties[nameID] = value;
        }
    }

    /// <summary>Per-renderer property overrides; a renderer keeps a copy of the block it is given.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value)
        {
            values[nameID] = value;
        }

        public void SetFloat(int nameID, float value)
        {
            values[nameID] = value;
        }

        /// <summary>Replaces this block's values with a copy of another's.</summary>
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            if (other == null)
                return;
            foreach (KeyValuePair<int, object> p in other.values)
                values[p.Key] = p.Value;
        }
    }
}
