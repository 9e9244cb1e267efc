// Stand-in for URP's DepthOfField and ColorAdjustments volume overrides (UnityEngine.Rendering.Universal).
namespace UnityEngine.Rendering.Universal
{
    public sealed class DepthOfField : VolumeComponent
    {
        public MinFloatParameter focusDistance = new MinFloatParameter(10f, 0.1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
    }
}
