/*
 * CameraManager calls Evaluate once per camera update and multiplies the returned rotation onto
 * the view. Trauma, kept between 0 and 1, drives Perlin noise on all three axes and fades
 * linearly. Kicks add to an offset that eases back to zero.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Screen shake from trauma (hits, explosions) that decays over time, and short kicks (jumps, landings,
    // throws) that spring back. Reduced motion scales both down.
    public class CameraScreenShake : MonoBehaviour
    {
        [Header("Trauma Shake")]
        [SerializeField] private float _maxShakeAngle = 6f;
        [SerializeField] private float _shakeFrequency = 20f;
        [SerializeField] private float _traumaDecay = 1.5f;

        [Header("Kick")]
        [Tooltip("Degrees of rotation for a kick of power 1")]
        [SerializeField] private float _kickDegrees = 4f;
        [SerializeField] private float _kickReturnSpeed = 10f;

        [Header("Reduced Motion")]
        [SerializeField] private float _reducedMotionScale = 0.25f;

        private float _trauma;
        private float _shakeTime;
        private Vector3 _kick;

        public bool ReducedMotion { get; set; }
        public float Trauma => _trauma;

        public void AddShakeTrauma(float trauma)
        {
            // Negative trauma is ignored and the total caps at 1.
            _trauma = Mathf.Clamp01(_trauma + Mathf.Max(0f, trauma));
        }

        // Kicks the view around the given axis (right pitches it) by the power.
        public void DoKick(float power, Vector3 axis)
        {
            _kick += axis.normalized * power * _kickDegrees;
        }

        public Quaternion Evaluate(float deltaTime)
        {
            float scale = ReducedMotion ? _reducedMotionScale : 1f;

            Vector3 shake = Vector3.zero;
            if (_trauma > 0f)
            {
                _shakeTime += deltaTime * _shakeFrequency;
                // Strength grows with the square of trauma: 0.5 gives a quarter of the 6 degree
                // maximum, 1.5 degrees. At the default decay of 1.5 per second, trauma 1 is gone
                // after two thirds of a second.
                float strength = _trauma * _trauma * _maxShakeAngle * scale;
                shake.x = (Mathf.PerlinNoise(_shakeTime, 1.7f) - 0.5f) * 2f * strength;
                shake.y = (Mathf.PerlinNoise(3.1f, _shakeTime) - 0.5f) * 2f * strength;
                shake.z = (Mathf.PerlinNoise(_shakeTime, 5.3f) - 0.5f) * 2f * strength;
                _trauma = Mathf.Max(0f, _trauma - _traumaDecay * deltaTime);
            }

            // The kick is read before it decays, so a fresh kick shows at full size for one frame.
            // Reduced motion scales only the output, not the stored kick.
            Vector3 kick = _kick * scale;
            _kick = Vector3.Lerp(_kick, Vector3.zero, 1f - Mathf.Exp(-_kickReturnSpeed * deltaTime));

            return Quaternion.Euler(shake + kick);
        }
    }
}
