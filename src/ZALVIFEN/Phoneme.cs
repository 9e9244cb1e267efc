/*
 * Maps each phoneme type to an animator parameter name and ties each phoneme to a frequency band
 * of an audio spectrum. startIndex and endIndex stay at -1 until CalculateSpectrumIndices runs.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public static class PhonemeTypeExtensions
    {
        public static string GetAnimationParameter(this PhonemeType type)
        {
            // Any type without its own arm yields an empty string instead of a parameter name.
            return type switch
            {
                PhonemeType.Tongue => "Face_Tongue",
                PhonemeType.EE => "Face_EE",
                PhonemeType.OO => "Face_OO",
                PhonemeType.UU => "Face_UU",
                _ => string.Empty
            };
        }
    }

    [System.Serializable]
    public class Phoneme
    {
        public PhonemeType type;
        public float multiplier = 1f;
        public AnimationCurve responseCurve = AnimationCurve.Linear(0, 0, 1, 1);

        [Range(0, 1)]
        public float threshold = 0.01f;

        [Header("Frequency Band")]
        public int minFrequency;
        public int maxFrequency;

        [System.NonSerialized] public int parameterHash;
        [System.NonSerialized] public float currentValue;
        [System.NonSerialized] public float targetValue;
        [System.NonSerialized] public float bandValue;
        [System.NonSerialized] public int startIndex = -1;
        [System.NonSerialized] public int endIndex = -1;

        public string AnimationParameter => type.GetAnimationParameter();

        public void CalculateSpectrumIndices(int spectrumSize, float sampleRate)
        {
            // The spectrum spans 0 to half the sample rate. For example, 48000 Hz over 1024 bins
            // gives 23.4375 Hz per bin, so a 300–3000 Hz band maps to bins 12 (floor of 12.8)
            // through 128.
            var binWidth = sampleRate / 2f / spectrumSize;

            startIndex = Mathf.Clamp(Mathf.FloorToInt(minFrequency / binWidth), 0, spectrumSize - 1);
            endIndex = Mathf.Clamp(Mathf.CeilToInt(maxFrequency / binWidth), 0, spectrumSize - 1);
        }
    }
}
