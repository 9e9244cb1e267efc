using UnityEngine;

namespace AmbientLightVolumes
{
    public class AmbientVolumeRenderFeature : UnityEngine.Rendering.Universal.ScriptableRendererFeature { public override void Create() { } public override void AddRenderPasses(UnityEngine.Rendering.Universal.ScriptableRenderer r, ref UnityEngine.Rendering.Universal.RenderingData d) { } [System.Serializable] public class Settings { } }
}
