using System;
using UnityEngine;

namespace AmbientLightVolumes
{
    // The sky, equator and ground colours an ambient light volume lights with.
    [CreateAssetMenu(fileName = "AmbientLightProfile", menuName = "Rendering/Ambient Light Profile")]
    public class AmbientLightProfile : ScriptableObject
    {
        [Serializable]
        public struct TrilightColors
        {
            public Color skyColor;
            public Color equatorColor;
            public Color groundColor;
        }

        [ColorUsage(false, true)] public Color skyColor = Color.white;
        [ColorUsage(false, true)] public Color equatorColor = Color.gray;
        [ColorUsage(false, true)] public Color groundColor = Color.black;
        [Min(0f)] public float intensity = 1f;

        // The profile's colours scaled by its intensity and a volume's strength.
        public TrilightColors GetAdjustedColors(float strength)
        {
            float scale = intensity * strength;
            return new TrilightColors
            {
                skyColor = skyColor * scale,
                equatorColor = equatorColor * scale,
                groundColor = groundColor * scale
            };
        }
    }
}
