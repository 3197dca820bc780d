// A stand-in for the game engine: the universal render pipeline's asset, renderer, features, decals and camera data; they hold values.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    /// <summary>The main light's shadow map resolution.</summary>
    public enum ShadowResolution
    {
        _256 = 256,
        _512 = 512,
        _1024 = 1024,
        _2048 = 2048
    }

    /// <summary>How additional lights are rendered.</summary>
    public enum LightRenderingMode
    {
        Disabled = 0,
        PerPixel = 1
    }

    /// <summary>A camera's anti-aliasing post effect.</summary>
    public enum AntialiasingMode
    {
        None = 0,
        FastApproximateAntialiasing = 1,
        SubpixelMorphologicalAntiAliasing = 2
    }

    /// <summary>The universal pipeline's settings asset.</summary>
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>The renderer the pipeline draws with (none unless the host gave one).</summary>
        public ScriptableRenderer scriptableRenderer { get; private set; }

        /// <summary>Whether cameras render a depth texture for shaders.</summary>
        public bool supportsCameraDepthTexture { get; set; }

        /// <summary>Stand-in only, a host call: gives the asset the renderer it draws with.</summary>
        public void SetStandInRenderer(ScriptableRenderer renderer)
        {
            scriptableRenderer = renderer;
        }
    }

    /// <summary>A renderer of the universal pipeline, with its renderer features.</summary>
    public class ScriptableRenderer
    {
        // The engine's name for the list: scripts read it by reflection.
        private readonly List<ScriptableRendererFeature> m_RendererFeatures = new List<ScriptableRendererFeature>();

        /// <summary>Stand-in only, a host call: a renderer carrying the given features.</summary>
        public ScriptableRenderer(params ScriptableRendererFeature[] features)
        {
            m_RendererFeatures.AddRange(features);
        }
    }

    /// <summary>A feature added to a renderer.</summary>
    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        /// <summary>Whether the feature runs (true by default).</summary>
        public bool isActive { get; } = true;
    }

    /// <summary>The feature that draws decal projectors.</summary>
    public class DecalRendererFeature : ScriptableRendererFeature { }

    /// <summary>Projects a material onto the surfaces inside its box; the stand-in holds its values.</summary>
    public class DecalProjector : MonoBehaviour
    {
        private float fadeFactorValue = 1f;

        /// <summary>The material projected.</summary>
        public Material material { get; set; }

        /// <summary>The size of the projection box: width, height and depth (1, 1, 1 by default).</summary>
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        /// <summary>The projection's opacity, kept within 0..1 (1 by default).</summary>
        public float fadeFactor
        {
            get { return fadeFactorValue; }
            set { fadeFactorValue = Mathf.Clamp01(value); }
        }
    }

    /// <summary>The universal pipeline's settings of a camera.</summary>
    [RequireComponent(typeof(Camera))]
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        /// <summary>Whether the camera renders shadows (true by default).</summary>
        public bool renderShadows { get; set; } = true;

        /// <summary>The camera's anti-aliasing (None by default).</summary>
        public AntialiasingMode antialiasing { get; set; }
    }
}
