// A stand-in for the game engine: the render pipeline settings and renderer options of UnityEngine.Rendering; nothing is drawn.
namespace UnityEngine.Rendering
{
    /// <summary>Whether a renderer casts shadows.</summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    /// <summary>How a renderer is lit by light probes.</summary>
    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    /// <summary>How a renderer uses reflection probes.</summary>
    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    /// <summary>A render pipeline settings asset. The stand-in's pipelines draw nothing.</summary>
    public abstract class RenderPipelineAsset : ScriptableObject
    {
        [System.NonSerialized] private RenderPipeline pipeline;

        /// <summary>The pipeline running from this asset, made when first asked for.</summary>
        internal RenderPipeline Pipeline
        {
            get
            {
                if (pipeline == null)
                    pipeline = new ActivePipeline();
                return pipeline;
            }
        }

        private sealed class ActivePipeline : RenderPipeline { }
    }

    /// <summary>A running render pipeline.</summary>
    public abstract class RenderPipeline { }

    /// <summary>The project's graphics settings.</summary>
    public static class GraphicsSettings
    {
        /// <summary>The active render pipeline asset: null (the built-in renderer) unless the host set one.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; private set; }

        /// <summary>Stand-in only, a host call: makes the asset the active render pipeline (null for none).</summary>
        public static void SetStandInRenderPipeline(RenderPipelineAsset asset)
        {
            currentRenderPipeline = asset;
        }
    }

    /// <summary>The render pipeline in use.</summary>
    public static class RenderPipelineManager
    {
        /// <summary>The pipeline of the active asset; null with the built-in renderer.</summary>
        public static RenderPipeline currentPipeline
        {
            get
            {
                RenderPipelineAsset asset = GraphicsSettings.currentRenderPipeline;
                return asset != null ? asset.Pipeline : null;
            }
        }
    }

    /// <summary>A post-processing volume; the stand-in holds whether it is enabled.</summary>
    public class Volume : MonoBehaviour { }
}
