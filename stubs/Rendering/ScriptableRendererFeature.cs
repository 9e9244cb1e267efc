// Stand-in for URP's ScriptableRenderer, ScriptableRendererFeature and FullScreenPassRendererFeature (UnityEngine.Rendering.Universal).
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public abstract class ScriptableRenderer
    {
        private readonly List<ScriptableRenderPass> _activePasses = new List<ScriptableRenderPass>();

        internal IReadOnlyList<ScriptableRenderPass> activePasses => _activePasses;

        public void EnqueuePass(ScriptableRenderPass pass)
        {
            _activePasses.Add(pass);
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

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
        }
    }
}
