/*
 * Shows an integer through a format string. It can either set the number at once or count it from
 * one value to another over duration seconds using a coroutine. Each new call stops any running
 * count first, so only one animation drives the text at a time.
 */
using System.Collections;
using TMPro;
using UnityEngine;

namespace ZALVIFEN
{
    // A number on screen that counts from one value to another over a set time.
    public class UITextTickAnim : MonoBehaviour
    {
        [SerializeField] private TMP_Text text;
        [SerializeField] private float duration = 1f;
        [Tooltip("Format of the shown number; {0} is the value.")]
        [SerializeField] private string format = "{0}";
        [SerializeField] private bool showPlusSign;

        private Coroutine _animRoutine;

        public float Duration => duration;

        public void SetText(int value)
        {
            StopAnim();
            ShowValue(value);
        }

        public void AnimateValue(int from, int to)
        {
            StopAnim();
            // The start value is shown at once, even when the count is skipped.
            ShowValue(from);

            // Coroutines cannot start on an inactive object, so in that case, or with no duration,
            // the final value is shown directly.
            if (!gameObject.activeInHierarchy || duration <= 0f)
            {
                ShowValue(to);
                return;
            }

            _animRoutine = StartCoroutine(AnimRoutine(from, to));
        }

        private IEnumerator AnimRoutine(int from, int to)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Yielding first keeps the start value on screen for one frame before counting
                // begins.
                yield return null;
                elapsed += Time.deltaTime;
                // From 0 to 100 over 1 second, with 0.25 seconds elapsed, this shows
                // Mathf.RoundToInt(25) = 25.
                ShowValue(Mathf.RoundToInt(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration))));
            }

            // The final value is written exactly, whatever rounding the last frame gave.
            ShowValue(to);
            _animRoutine = null;
        }

        private void ShowValue(int value)
        {
            if (text == null)
            {
                return;
            }

            // A sign is added only for positive values, so 5 shows "+5", 0 shows "0" and -5 keeps
            // its own minus.
            string number = showPlusSign && value > 0 ? "+" + value : value.ToString();
            text.text = string.Format(format, number);
        }

        private void StopAnim()
        {
            if (_animRoutine != null)
            {
                StopCoroutine(_animRoutine);
                _animRoutine = null;
            }
        }
    }
}
