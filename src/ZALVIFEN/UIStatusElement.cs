/*
 * Draws one status: its icon, its translated name, its remaining time and a progress fill, and
 * animates its alpha. Initialize must run before the first Update, since Update reads
 * StatusInstance. The alpha fades in after each Initialize, and in the last fadeOutTime seconds it
 * switches between full and dim.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ZALVIFEN
{
    public class UIStatusElement : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private CanvasGroup canvasGroup = null;
        [SerializeField] private Image statusIcon = null;
        [SerializeField] private Image statusProgress = null;
        [SerializeField] private TMP_Text statusName = null;
        [SerializeField] private TMP_Text statusTime = null;

        [Header("Config")]
        [SerializeField] private float fadeInDuration = 0.5f;
        /// <summary>
        /// Seconds before the status ends at which the fade-in stops and the flicker takes over.
        /// </summary>
        [SerializeField] private float fadeOutTime = 1f;
        /// <summary>
        /// Measured in normalised time (0 to 1 over fadeOutTime), not in seconds.
        /// </summary>
        [SerializeField] private float fadeOutFlickerRate = 0.5f;
        [SerializeField] private float fadeOutFlickerAlpha = 0.25f;

        private float fadeInTimer = 0f;

        private Status _statusInstance;
        public Status StatusInstance => _statusInstance;

        public void Initialize(Status status)
        {
            _statusInstance = status;
            
            statusIcon.sprite = status.statusSO.icon;
            
            if (Service.Get(out LocalisationManager localisationManager))
            {
                // Without a localisation manager, the raw key is shown as the name.
                statusName.text = localisationManager.CurrentTranslator.Translate(status.statusSO.displayNameKey);
            }
            else
            {
                statusName.text = status.statusSO.displayNameKey;
            }

            // Resetting the timer restarts the fade-in whenever the same element is reinitialised.
            fadeInTimer = 0f;
            UpdateTimeRemaining();
        }

        private void Update()
        {
            // Update visibility status
            float timeRemaining = StatusInstance.TimeRemaining;
            if (timeRemaining <= fadeOutTime)
            {
                // Flicker effect before fading out
                float t = timeRemaining / fadeOutTime;
                // With fadeOutTime 1 and rate 0.5: at 0.8 s left, t = 0.8 and 0.8 % 0.5 = 0.3 >
                // 0.25, so alpha is 1. At 0.6 s left, 0.1 < 0.25, so alpha is 0.25. It shows in
                // full during t in (0.75, 1) and (0.25, 0.5), and at t = 0 it stays dim.
                bool flickerOn = t > 0 && (t % fadeOutFlickerRate) > (fadeOutFlickerRate * 0.5f);
                canvasGroup.alpha = flickerOn ? 1f : fadeOutFlickerAlpha;
            }
            else
            {
                // Fade in when new status
                if (fadeInTimer < fadeInDuration)
                {
                    fadeInTimer += Time.deltaTime;
                    canvasGroup.alpha = fadeInTimer / fadeInDuration;
                }
            }
        }

        public void UpdateTimeRemaining()
        {
            float timeRemaining = StatusInstance.TimeRemaining;
            float duration = StatusInstance.Duration;

            // One decimal place, so 3.47 shows as "3.5".
            statusTime.text = timeRemaining.ToString("F1");
            // A zero duration yields an empty bar instead of a division by zero. For example, 3 s
            // left of 12 gives 0.25.
            float fillAmount = duration > 0f ? timeRemaining / duration : 0f;
            statusProgress.fillAmount = fillAmount;
        }
    }
}
