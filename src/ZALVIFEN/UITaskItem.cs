/*
 * Shows one task row with title, progress and points texts. It can restyle the title as collected
 * and animate the title's face dilation. SetCollectedTaskMaterial captures the title's original
 * material and colour on its first call, so it can swap back later. DilateIn restarts a coroutine
 * that switches to the collected style and ramps dilation from -1 to 0.26 over the given duration.
 */
using TMPro;
using UnityEngine;

namespace ZALVIFEN
{
    public class UITaskItem : MonoBehaviour
    {

        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _progressText;
        [SerializeField] private TextMeshProUGUI _pointsText;

        [SerializeField] private Material _collectedTaskMaterial;
        [SerializeField] private Color _collectedTaskColor;

        /// <summary>
        /// The shader property id is looked up once and shared by all rows, instead of passing the
        /// name string on every frame.
        /// </summary>
        private static readonly int FaceDilatePropertyID = Shader.PropertyToID("_FaceDilate");

        private Coroutine _dilateCoroutine;
        /// <summary>
        /// Captured on the first SetCollectedTaskMaterial call. Passing false later restores
        /// whatever the title had at that moment.
        /// </summary>
        private Material _ogMaterial;
        private Color _ogColor;

        private string _rewardStr;
        
        public string TitleText { get { return _titleText.text; } }
        
        public void SetTitle(string titleString) {
            _titleText.text = titleString;
        }
        
        public void SetProgress(string progressString) {
            _progressText.text = progressString;
        }

        public void SetPoints(string pointString)
        {
            _pointsText.text = pointString;
        }

        public void SetCollectedTaskMaterial(bool wasCollected)
        {
            // The original is captured before the first swap, even when that first call passes
            // true.
            if (_ogMaterial == null) {
                _ogMaterial = _titleText.fontMaterial;
                _ogColor = _titleText.color;
            }
            _titleText.fontMaterial = wasCollected ? _collectedTaskMaterial : _ogMaterial;
            _titleText.color = wasCollected ? _collectedTaskColor : _ogColor;
        }
        
        public void DilateIn(float duration = 1f)
        {
            if (_titleText == null) {
                return;
            }

            // Stopping the running animation keeps two coroutines from writing the dilation at the
            // same time.
            if (_dilateCoroutine != null) {
                StopCoroutine(_dilateCoroutine);
            }
            
            _dilateCoroutine = StartCoroutine(DilateInCoroutine(duration));
        }

        private System.Collections.IEnumerator DilateInCoroutine(float duration)
        {
            if (_titleText == null) {
                yield break;
            }

            float startValue = -1f;
            float endValue = 0.26f;
            float elapsed = 0f;

            // The start value is written before the material swap. The loop below then writes to
            // the title's material after the swap.
            _titleText.fontMaterial.SetFloat(FaceDilatePropertyID, startValue);
            SetCollectedTaskMaterial(true);
            
            while (elapsed < duration) {
                elapsed += Time.deltaTime;
                // Mathf.Lerp clamps progress, so overshoot on the last frame stays at 0.26. For
                // duration 1 and elapsed 0.5, dilation is -1 + 0.5 × 1.26 = -0.37. A zero duration
                // skips the loop and sets the end value at once.
                float progress = elapsed / duration;
                
                float currentDilation = Mathf.Lerp(startValue, endValue, progress);
                _titleText.fontMaterial.SetFloat(FaceDilatePropertyID, currentDilation);
                
                yield return null;
            }
            _titleText.fontMaterial.SetFloat(FaceDilatePropertyID, endValue);
            _dilateCoroutine = null;
        }
        
        /// <summary>
        /// Stops a running dilation when the row is destroyed.
        /// </summary>
        private void OnDestroy() {
            if (_dilateCoroutine != null) {
                StopCoroutine(_dilateCoroutine);
                _dilateCoroutine = null;
            }
        }

    }
}
