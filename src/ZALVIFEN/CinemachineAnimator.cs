/*
 * Builds an extra camera rotation each frame from three parts added together: a roll that eases
 * toward the sum of the two lean factors, pitch and yaw sway sampled from Perlin noise at the
 * rig's gains, and a one-shot pitch and roll arc started by TriggerLedgeMantleAnim. MotionScale
 * multiplies all three, so with reduced motion they shrink to 25% by default.
 */
using Unity.Cinemachine;
using UnityEngine;

namespace ZALVIFEN
{
    // The camera's procedural motion: side lean from moving and looking, handheld noise from the rig's
    // noise gains, and the dip of a ledge mantle. Reduced motion scales it all down.
    public class CinemachineAnimator : MonoBehaviour
    {
        [Header("Lean")]
        [SerializeField] private float _leanLerpSpeed = 10f;

        [Header("Noise")]
        [Tooltip("Degrees of handheld sway at an amplitude gain of 1")]
        [SerializeField] private float _noiseDegrees = 0.5f;
        [SerializeField] private float _noiseFrequencyScale = 1f;

        [Header("Ledge Mantle")]
        [SerializeField] private float _ledgeMantleDuration = 0.6f;
        [SerializeField] private float _ledgeMantlePitch = 10f;
        [SerializeField] private float _ledgeMantleRoll = 4f;

        [Header("Reduced Motion")]
        [SerializeField] private float _reducedMotionScale = 0.25f;

        private float _currentRoll;
        private float _noiseTime;
        private float _ledgeMantleTime = -1f;

        public float LeanFactor { get; set; }
        public float LookLeanFactor { get; set; }
        public bool ReducedMotion { get; set; }

        private float MotionScale => ReducedMotion ? _reducedMotionScale : 1f;

        public void SetNoise(float amplitude, float frequency)
        {
            CameraManager cameraManager = CameraManager.Instance;
            if (cameraManager == null || cameraManager.noise == null)
                return;

            cameraManager.noise.AmplitudeGain = amplitude;
            cameraManager.noise.FrequencyGain = frequency;
        }

        public void TriggerLedgeMantleAnim()
        {
            _ledgeMantleTime = 0f;
        }

        // The rotation to add on top of the camera's look rotation this frame.
        public Quaternion Evaluate(float deltaTime, CinemachineBasicMultiChannelPerlin noise)
        {
            float scale = MotionScale;

            float targetRoll = (LeanFactor + LookLeanFactor) * scale;
            // Blending by 1 - e^(-speed * dt) makes the easing independent of frame rate: at speed
            // 10 and 1/60 s the roll covers about 15% of the remaining gap each frame.
            _currentRoll = Mathf.Lerp(_currentRoll, targetRoll, 1f - Mathf.Exp(-_leanLerpSpeed * deltaTime));

            float pitch = 0f;
            float yaw = 0f;
            float roll = _currentRoll;

            if (noise != null && noise.enabled && noise.AmplitudeGain > 0f)
            {
                _noiseTime += deltaTime * noise.FrequencyGain * _noiseFrequencyScale;
                float amplitude = noise.AmplitudeGain * _noiseDegrees * scale;
                // Each axis samples the noise along its own line so pitch and yaw don't move
                // together, and the (n - 0.5) * 2 remap centres it on zero, so at a gain of 1 the
                // sway is about ±0.5 degrees.
                pitch += (Mathf.PerlinNoise(_noiseTime, 0.31f) - 0.5f) * 2f * amplitude;
                yaw += (Mathf.PerlinNoise(0.73f, _noiseTime) - 0.5f) * 2f * amplitude;
            }

            if (_ledgeMantleTime >= 0f)
            {
                _ledgeMantleTime += deltaTime;
                float progress = _ledgeMantleDuration > 0f ? _ledgeMantleTime / _ledgeMantleDuration : 1f;
                if (progress >= 1f)
                {
                    _ledgeMantleTime = -1f;
                }
                else
                {
                    // The sine arc rises from zero, peaks halfway and falls back to zero: with a
                    // 0.6 s duration the pitch reaches the full 10 degrees at 0.3 s. A duration of
                    // zero or less ends the anim on its first frame.
                    float arc = Mathf.Sin(progress * Mathf.PI);
                    pitch += arc * _ledgeMantlePitch * scale;
                    roll += arc * _ledgeMantleRoll * scale;
                }
            }

            return Quaternion.Euler(pitch, yaw, roll);
        }
    }
}
