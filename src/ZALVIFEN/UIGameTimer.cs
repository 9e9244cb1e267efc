/*
 * Shows the round countdown with a status colour and scales the timer up in its final seconds.
 * Update runs only while GameManager reports the round as playing. It refreshes the text and
 * colour when the whole-second value changes and recomputes the scale every frame.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utilities;

namespace ZALVIFEN
{
    public class UIGameTimer : MonoBehaviour
    {
        [Serializable] private struct AlertLevel
        {
            public Color color;
            public Sprite icon;
            public string levelStr;
        }

        [Header("References")]
        [SerializeField] private Image alertLevelIcon;
        [SerializeField] private TMP_Text alertLevelText;

        [Header("Scale Anim")]
        [SerializeField] private int startSeconds = 10;
        [SerializeField] private float scaleAmount = 2f;

        [Header("Config")]
        [SerializeField] private InfoStatus[] timerStatus;

        /// <summary>
        /// Holds the last whole second shown; comparing against it rebuilds the text only when the
        /// second changes.
        /// </summary>
        private int timerInt;

        private void Awake()
        {
            Reset();
        }
        
        public void Reset()
        {
            alertLevelText.text = string.Empty;
            transform.localScale = Vector3.one;
        }

        private void Update()
        {
            if (!GameManager.Instance.RoundPlaying)
                return;

            // The cast truncates, so 9.7 s left shows as 9.
            if (timerInt != (int)GameManager.Instance.RoundTimeLeft)
            {
                timerInt = (int)GameManager.Instance.RoundTimeLeft;
                UpdateTimer(timerInt);
            }

            // For scaling the timer
            float normTile = (startSeconds - GameManager.Instance.RoundTimeLeft) / startSeconds; 

            // Lerp clamps its factor, so the scale stays 1 until startSeconds remain and reaches
            // scaleAmount at zero. With 10 and 2, five seconds left gives 1.5.
            float scale = Mathf.Lerp(1f, scaleAmount, normTile);
            if (scale != transform.localScale.x)
                transform.localScale = new Vector3(scale, scale, 1f);
        }

        private void UpdateTimer(int timeSeconds)
        {
            // The colour comes from the timerStatus entries matched against the remaining seconds.
            Color statusColor = UIManager.GetStatusColor(timerStatus, timeSeconds);

            alertLevelText.color = statusColor;
            alertLevelIcon.color = statusColor;
            alertLevelText.text = FormatTime(timeSeconds);
        }

        public static string FormatTime(int timeSeconds)
        {
            // Negative times clamp to zero, and hours appear only from one hour up, e.g. 3725 s
            // gives 01:02:05 and 125 s gives 02:05.
            TimeSpan time = TimeSpan.FromSeconds(Math.Max(0, timeSeconds));
            if (time.TotalHours >= 1)
            {
                return $"{time.Hours:D2}:{time.Minutes:D2}:{time.Seconds:D2}";
            }

            return $"{time.Minutes:D2}:{time.Seconds:D2}";
        }
    }
}
