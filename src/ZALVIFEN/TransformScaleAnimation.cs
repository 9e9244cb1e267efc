/*
 * Play starts a one-shot scale animation that Update advances with frame time. Each frame it
 * evaluates two curves at the normalized time and multiplies the rest scale captured in Awake. X
 * and Z share the horizontal curve, and Y uses the vertical one. A _time of -1 marks the idle
 * state; at the end, the scale snaps back to the rest scale.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // A squash-and-stretch of a transform's scale (a fish's jump and landing): plays the curves once from the rest scale.
    public class TransformScaleAnimation : MonoBehaviour
    {
        [SerializeField] private Transform target;
        [SerializeField] private float duration = 0.3f;
        [Tooltip("Multiplier of the rest scale per axis over the animation (0 to 1).")]
        [SerializeField] private AnimationCurve horizontalScale = AnimationCurve.EaseInOut(0f, 1f, 1f, 1f);
        [SerializeField] private AnimationCurve verticalScale = AnimationCurve.EaseInOut(0f, 1f, 1f, 1f);

        private Vector3 _restScale;
        private float _time = -1f;

        private void Awake()
        {
            if (target == null)
            {
                target = transform;
            }
            // Captured once, so scale changes other code makes later are overwritten by the next
            // Play.
            _restScale = target.localScale;
        }

        public void Play()
        {
            if (target == null)
            {
                return;
            }

            // Calling Play during an animation restarts it from the beginning.
            _time = 0f;
            Apply(0f);
        }

        private void Update()
        {
            if (_time < 0f)
            {
                return;
            }

            _time += Time.deltaTime;
            // With duration 0.3 and 0.15 s played, t is 0.5; a zero or negative duration jumps
            // straight to the end.
            float t = duration > 0f ? Mathf.Clamp01(_time / duration) : 1f;
            Apply(t);

            if (t >= 1f)
            {
                _time = -1f;
                // Restores the exact rest scale even when the curves do not end at 1.
                target.localScale = _restScale;
            }
        }

        private void Apply(float t)
        {
            float horizontal = horizontalScale.Evaluate(t);
            float vertical = verticalScale.Evaluate(t);
            target.localScale = new Vector3(_restScale.x * horizontal, _restScale.y * vertical, _restScale.z * horizontal);
        }
    }
}
