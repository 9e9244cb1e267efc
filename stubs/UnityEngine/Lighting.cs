// Stand-in for Unity's Light and QualitySettings (UnityEngine): keep their values, light nothing.
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3,
        Rectangle = 3,
        Disc = 4
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2
    }

    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2
    }

    public enum ShadowProjection
    {
        CloseFit = 0,
        StableFit = 1
    }

    public enum AnisotropicFiltering
    {
        Disable = 0,
        Enable = 1,
        ForceEnable = 2
    }

    public sealed class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private float m_Range = 10f;
        [SerializeField] private float m_SpotAngle = 30f;
        [SerializeField] private float m_InnerSpotAngle = 21.8f;
        [SerializeField] private LightShadows m_Shadows;
        [SerializeField] private float m_ShadowStrength = 1f;
        [SerializeField] private int m_CullingMask = -1;
        [SerializeField] private float m_BounceIntensity = 1f;
        [SerializeField] private float m_ColorTemperature = 6570f;
        [SerializeField] private bool m_UseColorTemperature;
        [SerializeField] private Texture m_Cookie;

        public LightType type { get => m_Type; set => m_Type = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public float range { get => m_Range; set => m_Range = value; }
        public float spotAngle { get => m_SpotAngle; set => m_SpotAngle = value; }
        public float innerSpotAngle { get => m_InnerSpotAngle; set => m_InnerSpotAngle = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
        public float shadowStrength { get => m_ShadowStrength; set => m_ShadowStrength = value; }
        public int cullingMask { get => m_CullingMask; set => m_CullingMask = value; }
        public float bounceIntensity { get => m_BounceIntensity; set => m_BounceIntensity = value; }
        public float colorTemperature { get => m_ColorTemperature; set => m_ColorTemperature = value; }
        public bool useColorTemperature { get => m_UseColorTemperature; set => m_UseColorTemperature = value; }
        public Texture cookie { get => m_Cookie; set => m_Cookie = value; }
        public LightRenderMode renderMode { get; set; }
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public uint renderingLayerMask { get; set; } = 1;
    }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static int shadowCascades { get; set; } = 4;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int globalTextureMipmapLimit { get; set; }
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static bool softParticles { get; set; } = true;
        public static string[] names { get; } = { "Low", "Medium", "High", "Ultra" };
        private static int _level = 2;

        public static int GetQualityLevel() => _level;

        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);

        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => _level = Mathf.Clamp(index, 0, names.Length - 1);
    }
}
