/*
 * Drives a CanvasGroup's alpha towards 1 or 0, either in a coroutine or at once, with an optional
 * wait first. Each fade first stops the running one, so the most recent call decides the end
 * state. When a fade ends, FinishFade sets interactable and raycast blocking from the result. It
 * then invokes OnFadeInAction after a fade in, or deactivates the object after a fade out when
 * configured. A fade jumps straight to its end when there is neither wait nor duration, or when
 * the object is inactive in the hierarchy, where Unity cannot start a coroutine.
 */
using System;
using System.Collections;
using UnityEngine;

namespace ZALVIFEN
{
    // Fades a canvas group in and out over time: shows the object on fade in, hides it once faded out.
    [RequireComponent(typeof(CanvasGroup))]
    public class UIFader : MonoBehaviour
    {
        [Header("Fade")]
        [SerializeField] private float fadeDuration = 0.25f;
        [Tooltip("Wait before each fade when the caller gives no delay of its own.")]
        public float delay;
        [SerializeField] private bool useUnscaledTime = true;
        [SerializeField] private bool deactivateOnFadeOut = true;
        [SerializeField] private bool interactableWhenShown = true;

        // Called each time a fade in completes.
        public Action OnFadeInAction;

        private CanvasGroup _canvasGroup;
        private Coroutine _fadeRoutine;

        public float FadeDuration => fadeDuration;

        /// <summary>
        /// The group is fetched on first use and added if it is missing, so the property also works
        /// before Awake.
        /// </summary>
        public CanvasGroup CanvasGroup
        {
            get
            {
                if (_canvasGroup == null)
                {
                    _canvasGroup = GetComponent<CanvasGroup>();
                    if (_canvasGroup == null)
                    {
                        _canvasGroup = gameObject.AddComponent<CanvasGroup>();
                    }
                }
                return _canvasGroup;
            }
        }

        public void FadeIn(bool fade = true, float delay = -1f)
        {
            StopFade();
            // The object is activated first so that the coroutine can start on it.
            gameObject.SetActive(true);
            Fade(1f, fade, delay);
        }

        // A hidden fader told to fade out shows at full first (a hit's flash, a subtitle), then fades.
        public void FadeOut(bool fade = true, float delay = -1f)
        {
            StopFade();
            // Only animated fade-outs do this; an instant fade out of a hidden object leaves it
            // hidden.
            if (fade && !gameObject.activeSelf)
            {
                gameObject.SetActive(true);
                CanvasGroup.alpha = 1f;
            }
            Fade(0f, fade, delay);
        }

        public void FadeInInstant()
        {
            FadeIn(false, 0f);
        }

        public void FadeOutInstant()
        {
            FadeOut(false, 0f);
        }

        private void Fade(float targetAlpha, bool fade, float delayOverride)
        {
            // A negative delay, the default -1, means the field's delay is used; zero or more
            // overrides it. For example, FadeInInstant passes 0 to skip any wait.
            float wait = delayOverride >= 0f ? delayOverride : delay;
            float duration = fade ? fadeDuration : 0f;

            if ((wait <= 0f && duration <= 0f) || !gameObject.activeInHierarchy)
            {
                CanvasGroup.alpha = targetAlpha;
                FinishFade(targetAlpha);
                return;
            }

            _fadeRoutine = StartCoroutine(FadeRoutine(targetAlpha, duration, wait));
        }

        private IEnumerator FadeRoutine(float targetAlpha, float duration, float wait)
        {
            float waited = 0f;
            // The wait is counted from frame deltas; a wait of 0 skips this loop entirely.
            while (waited < wait)
            {
                yield return null;
                waited += DeltaTime();
            }

            // Starting from the current alpha lets an interrupted fade continue from where it
            // stopped, with no jump.
            float startAlpha = CanvasGroup.alpha;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // In a 0.25 second fade from 0 to 1, the alpha is 0.4 at 0.1 seconds elapsed.
                CanvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, elapsed / duration);
                yield return null;
                elapsed += DeltaTime();
            }

            // The alpha is set to the exact target, because the loop stops on the last frame
            // before reaching it.
            CanvasGroup.alpha = targetAlpha;
            _fadeRoutine = null;
            FinishFade(targetAlpha);
        }

        private void FinishFade(float targetAlpha)
        {
            bool shown = targetAlpha > 0f;
            CanvasGroup.interactable = shown && interactableWhenShown;
            // A hidden group never takes input or blocks raycasts.
            CanvasGroup.blocksRaycasts = shown && interactableWhenShown;

            if (shown)
            {
                OnFadeInAction?.Invoke();
            }
            else if (deactivateOnFadeOut)
            {
                gameObject.SetActive(false);
            }
        }

        private void StopFade()
        {
            if (_fadeRoutine != null)
            {
                StopCoroutine(_fadeRoutine);
                _fadeRoutine = null;
            }
        }

        private float DeltaTime()
        {
            return useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        }

        private void OnDisable()
        {
            // Unity stops coroutines when the object is disabled, so the stored handle is dropped
            // to match.
            _fadeRoutine = null;
        }
    }
}
