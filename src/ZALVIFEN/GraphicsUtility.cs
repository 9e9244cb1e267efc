using UnityEngine.Rendering.Universal;

namespace ZALVIFEN
{
    // Render pipeline quality switches set from the settings menu; the values set are kept here for the renderer to read.
    public static class GraphicsUtility
    {
        public static bool MainLightCastShadows { get; set; } = true;
        /// <summary>
        /// Defaults: the main light uses 2048 shadow resolution and additional lights use 1024. The
        /// SSAO values below start at false or 0.
        /// </summary>
        public static ShadowResolution MainLightShadowResolution { get; set; } = ShadowResolution._2048;
        public static bool AdditionalLightCastShadows { get; set; } = true;
        public static ShadowResolution AdditionalLightShadowResolution { get; set; } = ShadowResolution._1024;

        public static bool SSAOEnabled { get; set; } = true;
        public static bool SSAODownsample { get; set; }
        public static int SSAOBlurQuality { get; set; }
        public static int SSAOSamples { get; set; }
    }
}
