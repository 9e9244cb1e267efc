/*
 * Lights up a world-space sign while any Pawn stands in its trigger and dims it once all have
 * left. Enter and exit events keep a count of overlapping Pawn colliders. Each change goes through
 * Fade, which restarts a single coroutine. That coroutine hands the text to UIFader and lerps the
 * image color toward the chosen preset.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ZALVIFEN
{
    public class WorldSpaceXiLanHuaSign : MonoBehaviour
    {
        [SerializeField] public Canvas canvas;
        [SerializeField] public Image wordImage;
        [SerializeField] public TextMeshProUGUI wordText;
        [SerializeField] public UIFader wordTextFader;

        [SerializeField] public Color disabledImageColor;
        [SerializeField] public Color enabledImageColor;
        [SerializeField] public Color disabledTextColor;
        [SerializeField] public Color enabledTextColor;
        [SerializeField] public float fadeDuration;
        [SerializeField] public AnimationCurve fadeCurve;

        private Coroutine fadeRoutine;
        /// <summary>
        /// Counts overlapping colliders that carry a Pawn, so one pawn leaving while another
        /// remains keeps the sign lit.
        /// </summary>
        private int numPlayersInTrigger = 0;

        private void Awake()
        {
            // The image starts at the disabled color, so the first enter fades up from the dim
            // state.
            if (wordImage != null)
            {
                wordImage.color = disabledImageColor;
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            GameObject otherGameObject = other.gameObject;
            if (otherGameObject != null && otherGameObject.TryGetComponent(out Pawn pawn))
            {
                numPlayersInTrigger++;
                // Runs on every enter, even when the sign is already lit. The restart begins from
                // the current color, so there is no visible jump.
                Fade(true);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            GameObject otherGameObject = other.gameObject;
            if (otherGameObject != null && otherGameObject.TryGetComponent(out Pawn pawn))
            {
                numPlayersInTrigger--;
                // Fades out only when the last counted pawn leaves. A count at or below zero also
                // fades out.
                if (numPlayersInTrigger <= 0)
                {
                    Fade(false);
                }
            }
        }

        private void Fade(bool enabled)
        {
            // Stopping the running routine keeps two coroutines from lerping the same image toward
            // opposite targets.
            if (fadeRoutine != null)
            {
                StopCoroutine(fadeRoutine);
            }

            fadeRoutine = StartCoroutine(FadeAsync(enabled));
        }

        private IEnumerator FadeAsync(bool enabled)
        {
            Debug.Log($"[WorldSpaceXiLanHuaSign] [GOOD] FadeAsync: {enabled}");

            // Starting from the live color lets a reversed fade continue from midway. White is the
            // start value when there is no image.
            Color originalImageColor = wordImage?.color ?? Color.white;

            Color targetImageColor = enabled ? enabledImageColor : disabledImageColor;

            if (enabled) 
            {
                // The text fade is delegated to UIFader here and is not driven by fadeDuration or
                // fadeCurve.
                wordTextFader.FadeIn(false);
            } 
            else 
            {
                wordTextFader.FadeOut(false);
            }

            float t = 0f;
            // If fadeDuration is zero or less, the loop never runs and the image color is left
            // unchanged.
            while (t < fadeDuration)
            {
                t += Time.deltaTime;
                // With fadeDuration 0.5 and 0.1 s frames, t goes 0.1 to 0.2 and so on. The final
                // overshoot to 0.55 clamps to 1, so the curve ends at its last point.
                float progress = Mathf.Clamp01(t / fadeDuration);
                progress = fadeCurve.Evaluate(progress);

                if (wordImage != null)
                {
                    wordImage.color = Color.Lerp(originalImageColor, targetImageColor, progress);
                }

                yield return null;
            }
        }
    }
}
