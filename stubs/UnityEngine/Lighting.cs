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

    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2
    }

    public sealed class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private float m_Range = 10f;
        [SerializeField] private float m_SpotAngle = 30f;
        [SerializeField] private LightShadows m_Shadows;

        public LightType type { get => m_Type; set => m_Type = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public float range { get => m_Range; set => m_Range = value; }
        public float spotAngle { get => m_SpotAngle; set => m_SpotAngle = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
    }

    /// <summary>
    /// Both values start fixed and change only when set, while Unity reads them from the active
    /// quality level.
    /// </summary>
    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int vSyncCount { get; set; } = 1;
    }
}
