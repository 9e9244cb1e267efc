/*
 * Shows one titled task message, counts its display time down each frame and hides it when the
 * time runs out. Calling Initialise again with the same identifier while shown refreshes the texts
 * and restarts the countdown, but keeps ShownSince, so the entry keeps its original age. An
 * identifier of -1 always counts as a new message. Hiding resets Identifier to -1, so a later call
 * with the old identifier starts a new message.
 */
using TMPro;
using UnityEngine;

namespace ZALVIFEN
{
    // One task message of the round UI: title, progress and points, shown for a while then faded out.
    public class UIMessageEntry : MonoBehaviour
    {
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text progressText;
        [SerializeField] private TMP_Text pointsText;
        [SerializeField] private UIFader fader;

        /// <summary>
        /// Defaults to 4 seconds; a value from SetDisplayDuration takes effect at the next
        /// Initialise.
        /// </summary>
        private float _displayDuration = 4f;
        private float _timeLeft;

        public int Identifier { get; private set; } = -1;
        public bool IsShown { get; private set; }
        public float ShownSince { get; private set; }

        public void SetDisplayDuration(float duration)
        {
            _displayDuration = duration;
        }

        // Shows the message, or refreshes it in place when it is already shown.
        public void Initialise(string title, string progress, string points, int identifier)
        {
            // If entry 7 is shown and Initialise arrives with 7 again, this is false and only the
            // texts and the timer change. An arrival with 8 makes it true.
            bool isNewMessage = !IsShown || identifier == -1 || Identifier != identifier;
            Identifier = identifier;

            if (titleText != null)
            {
                titleText.text = title;
            }
            if (progressText != null)
            {
                progressText.text = progress;
            }
            if (pointsText != null)
            {
                pointsText.text = points;
            }

            if (isNewMessage)
            {
                ShownSince = Time.time;
            }

            IsShown = true;
            // Each call restarts the full countdown, including a refresh of a message already
            // shown.
            _timeLeft = _displayDuration;

            if (fader != null)
            {
                fader.FadeIn();
            }
            else
            {
                gameObject.SetActive(true);
            }
        }

        private void Update()
        {
            if (!IsShown)
            {
                return;
            }

            // This uses scaled time, so the countdown stops while the time scale is 0.
            _timeLeft -= Time.deltaTime;
            if (_timeLeft <= 0f)
            {
                Hide();
            }
        }

        private void Hide()
        {
            IsShown = false;
            Identifier = -1;

            if (fader != null)
            {
                fader.FadeOut();
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
