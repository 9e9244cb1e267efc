using UnityEngine;

namespace ZALVIFEN
{
    public class RenderObjectsToTextureFeature : UnityEngine.Rendering.Universal.ScriptableRendererFeature { public override void Create() { } public override void AddRenderPasses(UnityEngine.Rendering.Universal.ScriptableRenderer r, ref UnityEngine.Rendering.Universal.RenderingData d) { } }
}
