/*
 * Drives the in-game score and gold readouts. OnScoreChanged and UpdateGold set a target, show a
 * stacked delta popup and flag an animation. Update then eases each displayed number toward its
 * target every frame. Deltas arriving within the stack window of the previous change are summed
 * into one popup. The score text also shows the win threshold, and a fill bar is drawn through an
 * UberLitUIGraphic when the fill image has one.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utilities;

namespace ZALVIFEN
{
    public class UIGameScore : MonoBehaviour
    {
        [Header("Score References")]
        [SerializeField] private TMP_Text scoreText;
        [SerializeField] private TMP_Text addedScoreText;
        [SerializeField] private Image scoreBarFill;

        [Header("Score Config")]
        [SerializeField] private float scoreAnimDuration;

        /// <summary>
        /// The number of seconds after a change during which a further delta is added to the shown
        /// one instead of replacing it.
        /// </summary>
        [SerializeField] public float scoreMaxTimeToStack = 1f;

        [SerializeField] private Color textColor;
        [SerializeField] private Color scoreGainedColor;
        [SerializeField] private Color scoreLostColor;
        [SerializeField] private Color textWinColor;
        [SerializeField] private Color textAnimColor;

        [Header("Gold")]
        [SerializeField] private TMP_Text goldText;
        [SerializeField] private TMP_Text addedGoldText;
        [SerializeField] private UIFader addedGoldFader;
        [SerializeField] private UIFader addedGoldFaderOut;

        [Header("Gold Config")]
        [SerializeField] private float goldAnimDuration;
        [SerializeField] public float goldMaxTimeToStack = 1f;

        [SerializeField] private Color goldGainedColor;
        [SerializeField] private Color goldLostColor;

        private int scoreToWin;
        /// <summary>
        /// Set by UpdateCurrentScore and used to pick the win colour when the score animation
        /// finishes.
        /// </summary>
        private bool playerWin;

        /// <summary>
        /// currentDisplayedScore is the float eased toward targetScore. animationStartTime is both
        /// the animation clock and the start of the stacking window.
        /// </summary>
        private int currentDeltaScore;
        private int targetScore;
        private float currentDisplayedScore;
        private float animationStartTime;
        private bool scoreAnimating;

        private int currentDeltaGold;
        private int targetGold;
        private float currentDisplayedGold;
        private float goldAnimationStartTime;
        private bool goldAnimating;

        private UberLitUIGraphic _litScoreBarFill;

        private void Awake()
        {
            // The lit graphic is optional; without it, the plain Image fill amount is used.
            if (scoreBarFill != null)
                _litScoreBarFill = scoreBarFill.GetComponent<UberLitUIGraphic>();
        }

        private void Start()
        {
            // Snaps the display to the current target without animating.
            currentDisplayedScore = targetScore;
            SetScore(targetScore);
            SetGold(targetGold);
            UpdateCurrentScore(targetScore, scoreToWin);
        }

        public void OnScoreChanged(int score, int deltaScore, int scoreToWin)
        {
            targetScore = score;

            // The window is measured from the latest change. With a 1 s window, +10 then +5 half a
            // second later shows +15, while a change 2 s later shows only its own delta.
            if (Time.time - animationStartTime < scoreMaxTimeToStack)
            {
                currentDeltaScore += deltaScore;
            }
            else
            {
                currentDeltaScore = deltaScore;
            }

            addedScoreText.text = $"{Utility.GetValuePlusSign(currentDeltaScore)}{currentDeltaScore}";
            // A delta that sums to zero takes the lost colour.
            addedScoreText.color = currentDeltaScore > 0 ? scoreGainedColor : scoreLostColor;
            addedScoreText.enabled = true;

            scoreAnimating = true;
            animationStartTime = Time.time;
            scoreText.color = textAnimColor;

            // Writes the final score text immediately; Update overwrites it with the eased value
            // on the next frame.
            UpdateCurrentScore(score, scoreToWin);
        }

        public void UpdateCurrentScore(int score, int scoreToWin)
        {
            this.scoreToWin = scoreToWin;
            scoreText.text = $"{score} / {scoreToWin}";
            // Reaching the threshold exactly counts as a win.
            playerWin = score >= scoreToWin;
            UpdateScoreBarFill(score);
        }

        private void UpdateScoreBarFill(float score)
        {
            // Skips a missing bar and a non-positive threshold, which also avoids dividing by
            // zero.
            if (scoreBarFill == null || scoreToWin <= 0)
                return;

            // score is a float, so this is float division, e.g. 30 of 60 gives 0.5. Scores past
            // the threshold clamp to a full bar.
            float fill = Mathf.Clamp01(score / scoreToWin);

            if (_litScoreBarFill != null)
            {
                _litScoreBarFill.SetFillAmount(fill);
                return;
            }

            scoreBarFill.fillAmount = fill;
        }

        public void UpdateGold(int gold, int deltaGold)
        {
            targetGold = gold;

            if (Time.time - goldAnimationStartTime < goldMaxTimeToStack)
            {
                currentDeltaGold += deltaGold;
            }
            else
            {
                currentDeltaGold = deltaGold;
            }

            addedGoldText.text = $"{Utility.GetValuePlusSign(currentDeltaGold)}{currentDeltaGold}";
            addedGoldText.color = currentDeltaGold > 0 ? goldGainedColor : goldLostColor;
            goldAnimationStartTime = Time.time;
            goldText.color = Color.yellow;
            goldAnimating = true;

            addedGoldFader.FadeIn();
            addedGoldFaderOut.FadeOut();
        }

        private void Update()
        {
            if (scoreAnimating)
            {
                float elapsed = Time.time - animationStartTime;
                float t = Mathf.Clamp01(elapsed / scoreAnimDuration);

                // Lerping from the current displayed value, not a fixed start, gives an ease-out
                // that lands on the target when t reaches 1.
                currentDisplayedScore = Mathf.Lerp(currentDisplayedScore, targetScore, t);
                SetScore(Mathf.RoundToInt(currentDisplayedScore));
                UpdateScoreBarFill(currentDisplayedScore);

                // The delta popup fades out over the same duration.
                addedScoreText.alpha = 1f - t;

                if (t >= 1f)
                {
                    scoreAnimating = false;
                    currentDisplayedScore = targetScore;
                    SetScore(Mathf.RoundToInt(currentDisplayedScore));
                    UpdateScoreBarFill(currentDisplayedScore);
                    // Once the score settles, the text colour shows whether the threshold is
                    // reached.
                    scoreText.color = playerWin ? textWinColor : textColor;
                    addedScoreText.enabled = false;
                }
            }

            if (goldAnimating)
            {
                float elapsed = Time.time - goldAnimationStartTime;
                float t = Mathf.Clamp01(elapsed / goldAnimDuration);

                // Uses the same ease-out as the score, over goldAnimDuration.
                currentDisplayedGold = Mathf.Lerp(currentDisplayedGold, targetGold, t);
                SetGold(Mathf.RoundToInt(currentDisplayedGold));
                if (t >= 1f)
                {
                    goldAnimating = false;
                    currentDisplayedGold = targetGold;
                    SetGold(Mathf.RoundToInt(currentDisplayedGold));
                    goldText.color = Color.white;
                }
            }
        }

        private void SetScore(int score)
        {
            // Uses the stored threshold, so UpdateCurrentScore must set scoreToWin for the text to
            // be correct.
            scoreText.text = $"{score} / {scoreToWin}";
        }

        private void SetGold(int gold)
        {
            goldText.text = $"{gold}";
        }
    }
}
