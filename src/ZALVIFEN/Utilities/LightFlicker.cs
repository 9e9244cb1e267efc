/*
 * Drives a Light's intensity each frame from Perlin noise around a stored base intensity. Other
 * code can change the base or pause the flicker; while paused, Update leaves the intensity alone.
 * SetBaseIntensity then writes the new base straight to the light.
 */
using UnityEngine;

namespace ZALVIFEN.Utilities
{
    // Flickers a light's intensity around a base value with smooth noise; can be paused (e.g. while culling fades it).
    [RequireComponent(typeof(Light))]
    public class LightFlicker : MonoBehaviour
    {
        [Header("Flicker")]
        [SerializeField, Range(0f, 1f)] private float flickerAmount = 0.2f;
        [SerializeField] private float flickerSpeed = 6f;

        private Light _light;
        private float _baseIntensity;
        private bool _isPaused;
        private float _noiseOffset;

        private void Awake()
        {
            _light = GetComponent<Light>();
            // The base is read from the light's intensity when the component wakes.
            _baseIntensity = _light != null ? _light.intensity : 0f;
            // A random noise row for each light keeps nearby lights from flickering in step.
            _noiseOffset = Random.value * 100f;
        }

        public float GetBaseIntensity()
        {
            return _baseIntensity;
        }

        public void SetBaseIntensity(float intensity)
        {
            _baseIntensity = intensity;
            // Update skips paused lights, so the new base must be applied here or the light would
            // keep its old intensity.
            if (_isPaused && _light != null)
            {
                _light.intensity = intensity;
            }
        }

        public void SetPaused(bool isPaused)
        {
            _isPaused = isPaused;
        }

        private void Update()
        {
            if (_isPaused || _light == null)
            {
                return;
            }

            float noise = Mathf.PerlinNoise(_noiseOffset, Time.time * flickerSpeed);
            // With flickerAmount 0.2, the factor is 0.8 + noise * 0.4: noise 0 gives 0.8, 0.5
            // gives 1.0 and 1 gives 1.2 times the base.
            _light.intensity = _baseIntensity * (1f - flickerAmount + noise * flickerAmount * 2f);
        }
    }
}
