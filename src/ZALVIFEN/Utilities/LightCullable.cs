/*
 * Fades a Light in or out according to the band passed to ApplyState. A visible light in band 0 or
 * 1 targets the intensity captured at Awake, and every other case targets zero. ApplyState only
 * starts a fade; Update interpolates over CullingManager's fade duration and turns the light off
 * once the fade ends near zero. When a LightFlicker is present, it is paused during fades, fed the
 * interpolated value as its base intensity, and unpaused only when the light ends at full
 * strength.
 */
using UnityEngine;

namespace ZALVIFEN.Utilities
{
    /// <summary>
    /// Component to cull Unity Light components based on camera distance and performance.
    /// </summary>
    [DisallowMultipleComponent]
    public class LightCullable : CullableBehaviour
    {
        private Light _light;
        private LightFlicker _flicker;
        
        private float _originalIntensity;
        private float _radiusMultiplier;
        private float _fadeDuration;

        private float _targetIntensity;
        private float _fadeStartIntensity;
        private float _currentFadeTime;
        private bool _isFading;
        private bool _targetFlicker;

        /// <summary>
        /// Returns null when this object has no Light.
        /// </summary>
        public override Transform Transform => _light != null ? _light.transform : null;

        private void Awake()
        {
            _light = GetComponent<Light>();
            if (_light != null)
            {
                // Intensity at Awake is the full level every fade-in returns to.
                _originalIntensity = _light.intensity;
                _flicker = _light.GetComponent<LightFlicker>();
            }
        }

        public override float GetRadius()
        {
            if (_light == null) return 0f;
            // The radius scales with range: a range of 10 gives 20 without a manager, otherwise 10
            // times the manager's multiplier.
            if (CullingManager.Instance == null) return _light.range * 2f;
            return _light.range * CullingManager.Instance.GetLightRadiusMultiplier();
        }

        protected override void ApplyState(int band, int culledBandIndex)
        {
            if (_light == null) return;

            bool isVisible = band < culledBandIndex;

            // Enabled before any fade so a fade-in is visible from its first frame. Turning it off
            // happens later, either below or at the end of Update.
            if (isVisible) _light.enabled = true;

            if (CullingManager.Instance != null)
            {
                _radiusMultiplier = CullingManager.Instance.GetLightRadiusMultiplier();
                _fadeDuration = CullingManager.Instance.GetLightFadeDuration();
            }

            // Band 0/1 are full intensity, further bands are culled to 0
            float targetIntensity = (band <= 1 && isVisible) ? _originalIntensity : 0f;
            _targetFlicker = (band <= 1 && isVisible);
            
            // With a flicker, the comparison uses its base intensity rather than the light's
            // current value.
            float currentIntensity = _flicker != null ? _flicker.GetBaseIntensity() : _light.intensity;

            // A different target starts a new fade from the current level, restarting any fade
            // already in progress.
            if (!Mathf.Approximately(currentIntensity, targetIntensity))
            {
                _targetIntensity = targetIntensity;
                _fadeStartIntensity = currentIntensity;
                _currentFadeTime = 0f;
                _isFading = true;

                if (_flicker != null) _flicker.SetPaused(true);
            }
            else
            {
                // If already at target, directly update Flicker and Light
                if (_flicker != null && _targetFlicker)
                {
                    _flicker.SetBaseIntensity(targetIntensity);
                    _flicker.SetPaused(false);
                }
                else
                {
                    _light.intensity = targetIntensity;
                    if (_flicker != null)
                    {
                        _flicker.SetBaseIntensity(targetIntensity);
                        _flicker.SetPaused(true);
                    }
                }

                // Turned off immediately only when no fade is needed; otherwise Update turns it
                // off when the fade ends.
                if (!isVisible)
                {
                    _light.enabled = false;
                }
            }
        }

        private void Update()
        {
            if (!_isFading || _light == null) return;

            // The duration is read again each frame, with 0.5 s used when there is no manager.
            if (CullingManager.Instance == null) {
                _fadeDuration = 0.5f;
            } else {
                _fadeDuration = CullingManager.Instance.GetLightFadeDuration();
            }

            _currentFadeTime += Time.deltaTime;
            // Example: with a duration of 0.5 s and 0.25 s elapsed, t is 0.5, so a fade from 0 to
            // 2 is at 1.
            float t = Mathf.Clamp01(_currentFadeTime / _fadeDuration);
            
            // Update both Light and Flicker system to prevent Lerp conflicts
            float currentIntensity = Mathf.Lerp(_fadeStartIntensity, _targetIntensity, t);
            _light.intensity = currentIntensity;
            
            if (_flicker != null)
            {
                _flicker.SetBaseIntensity(currentIntensity);
            }

            if (_currentFadeTime >= _fadeDuration)
            {
                _light.intensity = _targetIntensity;
                _isFading = false;
                
                // Finalize the flicker system state
                if (_flicker != null)
                {
                    _flicker.SetBaseIntensity(_targetIntensity);
                    // The flicker is unpaused only when this fade ended at full visible intensity.
                    _flicker.SetPaused(!_targetFlicker);
                }
                
                // If it fully faded out, disable the light component
                if (_targetIntensity <= 0.01f)
                {
                    // A target at or below 0.01 counts as faded out.
                    _light.enabled = false;
                }
            }
        }

        protected override void RegisterWithCullingManager()
        {
            if (CullingManager.Instance != null && _light != null)
            {
                CullingManager.Instance.RegisterLightCullable(this);
            }
        }

        protected override void UnregisterFromCullingManager()
        {
            if (CullingManager.Instance != null)
            {
                CullingManager.Instance.DeregisterLightCullable(this);
            }
        }
    }
}
