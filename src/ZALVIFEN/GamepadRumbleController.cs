/*
 * Callers pass RumbleSettings to DoRumble. Overlapping rumbles merge by taking the larger motor
 * speed and the longer remaining time. Update counts the time down and clears the speeds at the
 * end. The class only holds the speeds and exposes them through LowFrequency and HighFrequency.
 */
using System;
using UnityEngine;

namespace ZALVIFEN
{
    // Gamepad rumble: keeps the motor speeds of the strongest rumble still running and stops them when it ends.
    public class GamepadRumbleController : MonoBehaviour
    {
        [Serializable]
        public struct RumbleSettings
        {
            [Range(0f, 1f)] public float lowFrequency;
            [Range(0f, 1f)] public float highFrequency;
            [Min(0f)] public float duration;

            public RumbleSettings(float lowFrequency, float highFrequency, float duration)
            {
                this.lowFrequency = lowFrequency;
                this.highFrequency = highFrequency;
                this.duration = duration;
            }
        }

        [Header("Settings")]
        [SerializeField, Range(0f, 1f)] private float _intensity = 1f;

        private float _remainingTime;

        public static GamepadRumbleController Instance { get; private set; }

        public float LowFrequency { get; private set; }
        public float HighFrequency { get; private set; }
        public bool IsRumbling => _remainingTime > 0f;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Disabling the component ends any rumble at once.
        /// </summary>
        private void OnDisable()
        {
            StopRumble();
        }

        public void DoRumble(RumbleSettings settings)
        {
            if (settings.duration <= 0f)
                return;

            // Rumble is ignored outside gamepad mode only when an InputManager exists. Without one
            // it still runs.
            if (InputManager.Instance != null && InputManager.Instance.InputMode != InputMode.Gamepad)
                return;

            // Example: running at 0.3 low, a new 0.8 at intensity 0.5 gives 0.4, so the speed
            // becomes 0.4. When idle, the old value is ignored.
            LowFrequency = Mathf.Max(IsRumbling ? LowFrequency : 0f, Mathf.Clamp01(settings.lowFrequency * _intensity));
            HighFrequency = Mathf.Max(IsRumbling ? HighFrequency : 0f, Mathf.Clamp01(settings.highFrequency * _intensity));
            // Durations do not add: 0.2 s left plus a new 0.5 s rumble leaves 0.5 s.
            _remainingTime = Mathf.Max(_remainingTime, settings.duration);
        }

        public void StopRumble()
        {
            _remainingTime = 0f;
            LowFrequency = 0f;
            HighFrequency = 0f;
        }

        private void Update()
        {
            if (!IsRumbling)
                return;

            // Unscaled time lets the rumble end even while time scale is zero.
            _remainingTime -= Time.unscaledDeltaTime;
            if (_remainingTime <= 0f)
                StopRumble();
        }
    }
}
