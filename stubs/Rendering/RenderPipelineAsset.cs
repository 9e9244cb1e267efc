// Stand-in for Unity's RenderPipelineAsset and GraphicsSettings (UnityEngine.Rendering) and URP's pipeline asset and renderer
// data (UnityEngine.Rendering.Universal): each frame, after LateUpdate, the project's pipeline renders every active camera
// with its renderer (draws nothing).
using System.Collections.Generic;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
        internal abstract void Render(Camera camera);
    }

    public static class GraphicsSettings
    {
        static GraphicsSettings()
        {
            PlayerLoop.PostLateUpdate += RenderCameras;
        }

        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        private static void RenderCameras()
        {
            // With no pipeline asset set, no camera is rendered at all, while Unity falls back to
            // its built-in render pipeline.
            if (defaultRenderPipeline == null)
            {
                return;
            }
            foreach (Camera camera in Camera.Rendering)
            {
                defaultRenderPipeline.Render(camera);
            }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public abstract class ScriptableRendererData : ScriptableObject
    {
        [SerializeField] private List<ScriptableRendererFeature> m_RendererFeatures = new List<ScriptableRendererFeature>();

        public List<ScriptableRendererFeature> rendererFeatures => m_RendererFeatures;

        internal abstract ScriptableRenderer Create();
    }

    public class UniversalRendererData : ScriptableRendererData
    {
        internal override ScriptableRenderer Create() => new UniversalRenderer(this);
    }

    public sealed class UniversalRenderer : ScriptableRenderer
    {
        public UniversalRenderer(UniversalRendererData data) : base(data)
        {
        }
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        [SerializeField] private ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[1];
        private ScriptableRenderer _renderer;

        /// <summary>
        /// Every camera uses the renderer of the first entry, built on first use and then kept,
        /// while URP picks each camera's renderer by its index.
        /// </summary>
        private ScriptableRenderer Renderer => _renderer ??= m_RendererDataList[0] != null ? m_RendererDataList[0].Create() : null;

        public static UniversalRenderPipelineAsset Create(ScriptableRendererData rendererData = null)
        {
            UniversalRenderPipelineAsset asset = CreateInstance<UniversalRenderPipelineAsset>();
            asset.m_RendererDataList[0] = rendererData;
            return asset;
        }

        internal override void Render(Camera camera) => Renderer?.Render();
    }
}
