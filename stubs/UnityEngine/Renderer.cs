// A stand-in for the game engine: Renderer and its kinds. Nothing is drawn; they hold their values and bounds.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>How a renderer writes motion vectors.</summary>
    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2
    }

    /// <summary>Draws an object; the stand-in holds its materials and answers its world bounds.</summary>
    public class Renderer : Component
    {
        private bool enabledValue = true;
        private Material[] sharedMaterialsValue = new Material[0];
        [NonSerialized] private bool materialOwned;
        [NonSerialized] private MaterialPropertyBlock propertyBlock;

        public bool enabled { get { return enabledValue; } set { enabledValue = value; } }

        /// <summary>The first material, shared with every renderer that uses it.</summary>
        public Material sharedMaterial
        {
            get { return sharedMaterialsValue.Length > 0 ? sharedMaterialsValue[0] : null; }
            set
            {
                SetFirstMaterial(value);
                materialOwned = false;
            }
        }

        /// <summary>
        /// The renderer's own first material: on first read a copy of the shared one ("name (Instance)") is made
        /// and used from then on, so changes to it reach this renderer alone. Null when there is no material.
        /// A material assigned here is used as the renderer's own.
        /// </summary>
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null)
                    return null;
                if (!materialOwned) {
                    var copy = new Material(shared);
                    copy.name = shared.name + " (Instance)";
                    SetFirstMaterial(copy);
                    materialOwned = true;
                }
                return sharedMaterialsValue[0];
            }
            set
            {
                SetFirstMaterial(value);
                materialOwned = value != null;
            }
        }

        /// <summary>Whether the renderer casts shadows (On by default).</summary>
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>Whether the renderer receives shadows (true by default).</summary>
        public bool receiveShadows { get; set; } = true;

        /// <summary>How the renderer is lit by light probes (BlendProbes by default).</summary>
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        /// <summary>How the renderer uses reflection probes (BlendProbes by default).</summary>
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>How the renderer writes motion vectors (Object by default).</summary>
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        /// <summary>Whether occlusion culling may hide the renderer while it moves (true by default).</summary>
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        /// <summary>Keeps a copy of the block's values; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) {
                propertyBlock = null;
                return;
            }
            if (propertyBlock == null)
                propertyBlock = new MaterialPropertyBlock();
            propertyBlock.CopyFrom(properties);
        }

        /// <summary>Fills dest with the renderer's block values (empty when none were set).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null)
                throw new ArgumentNullException(nameof(dest));
            dest.CopyFrom(propertyBlock);
        }

        private void SetFirstMaterial(Material value)
        {
            if (sharedMaterialsValue.Length == 0)
                sharedMaterialsValue = new Material[1];
            sharedMaterialsValue[0] = value;
        }

        /// <summary>The world-space box around the mesh of the MeshFilter beside it (a point at the position when none).</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null)
                    return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 c = local.center, e = local.extents;
                var world = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++) {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    world.Encapsulate(transform.TransformPoint(c + corner));
                }
                return world;
            }
        }
    }

    /// <summary>Draws the mesh of its MeshFilter.</summary>
    public class MeshRenderer : Renderer { }

    /// <summary>Draws a trail behind a moving object.</summary>
    public class TrailRenderer : Renderer { }

    /// <summary>Draws a particle system.</summary>
    public class ParticleSystemRenderer : Renderer { }
}
