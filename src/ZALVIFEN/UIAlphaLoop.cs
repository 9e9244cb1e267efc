/*
 * Drives a canvas group's alpha with a cosine pulse on unscaled time, so the pulse keeps running
 * when timeScale is zero. Each enable resets the start time, and alpha then holds at maxAlpha for
 * offset seconds before pulsing.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Pulses a canvas group's alpha between two values, starting after an offset.
    [RequireComponent(typeof(CanvasGroup))]
    public class UIAlphaLoop : MonoBehaviour
    {
        [SerializeField, Range(0f, 1f)] private float minAlpha = 0.3f;
        [SerializeField, Range(0f, 1f)] private float maxAlpha = 1f;
        [SerializeField] private float period = 1.5f;
        [Tooltip("Seconds after enabling before the pulse starts.")]
        public float offset;

        private CanvasGroup _canvasGroup;
        private float _startTime;

        private void Awake()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        private void OnEnable()
        {
            _startTime = Time.unscaledTime;
        }

        private void Update()
        {
            if (_canvasGroup == null)
            {
                return;
            }

            float t = Time.unscaledTime - _startTime - offset;
            // A zero or negative period holds alpha at maxAlpha and avoids dividing by zero.
            if (t < 0f || period <= 0f)
            {
                _canvasGroup.alpha = maxAlpha;
                return;
            }

            // The wave starts at 1, so alpha begins at maxAlpha. With a period of 1.5, it reaches
            // minAlpha at 0.75 s and returns to maxAlpha at 1.5 s.
            float wave = 0.5f + 0.5f * Mathf.Cos(t / period * Mathf.PI * 2f);
            _canvasGroup.alpha = Mathf.Lerp(minAlpha, maxAlpha, wave);
        }
    }
}
