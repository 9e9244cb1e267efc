// Stand-in for URP's ScriptableRenderer, ScriptableRendererFeature and FullScreenPassRendererFeature (UnityEngine.Rendering.Universal).
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    // A renderer creates its data's features; rendering a camera asks each active feature for its passes, which run nothing.
    public abstract class ScriptableRenderer
    {
        private readonly List<ScriptableRenderPass> _activePasses = new List<ScriptableRenderPass>();
        private readonly List<ScriptableRendererFeature> _features = new List<ScriptableRendererFeature>();

        public ScriptableRenderer(ScriptableRendererData data)
        {
            foreach (ScriptableRendererFeature feature in data.rendererFeatures)
            {
                if (feature != null)
                {
                    feature.Create();
                    _features.Add(feature);
                }
            }
        }

        internal IReadOnlyList<ScriptableRenderPass> activePasses => _activePasses;

        public void EnqueuePass(ScriptableRenderPass pass)
        {
            _activePasses.Add(pass);
        }

        internal void Render()
        {
            _activePasses.Clear();
            var renderingData = new RenderingData();
            foreach (ScriptableRendererFeature feature in _features)
            {
                if (feature != null && feature.isActive)
                {
                    feature.AddRenderPasses(this, ref renderingData);
                }
            }
        }
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        [SerializeField]
        private bool m_Active = true;

        public bool isActive => m_Active;

        public abstract void Create();

        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);

        public void SetActive(bool active)
        {
            m_Active = active;
        }
    }

    public class FullScreenPassRendererFeature : ScriptableRendererFeature
    {
        public Material passMaterial;

        public override void Create()
        {
        }

        /// <summary>
        /// Enqueues nothing, so passMaterial is never drawn, while URP's full-screen feature
        /// enqueues a pass that draws with it.
        /// </summary>
        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
        }
    }
}
