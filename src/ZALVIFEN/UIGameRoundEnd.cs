/*
 * Shows the end-of-round summary panel. InitializeRoundEnd stores the round's scores and fills the
 * static texts. BeginEndSequence waits for the round-finished delay and the background overlay,
 * then calls Open. Open starts a coroutine that ticks the score counters up with matching sounds.
 * Pressing continue plays a closing animation and then Close, which hides the panel, releases
 * input focus and tells GameManager the summary is closed. Display strings come from Localise, so
 * they must be translated before InitializeRoundEnd reads them.
 */
using System;
using System.Collections;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utilities;

namespace ZALVIFEN
{
    public class UIGameRoundEnd : MonoBehaviour, ILocalised
    {
        /// <summary>
        /// Open sets and Close clears the canvas group's interactable flag, so this also gates the
        /// gamepad focus check in Update.
        /// </summary>
        public bool IsOpen => canvasGroup.interactable;

        [Header("References")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private UIFader uiFader;

        [SerializeField] private TMP_Text allStatsText;
        [SerializeField] private TMP_Text allStatsTextContinued;
        [SerializeField] private TMP_Text nightsLeftText;
        [SerializeField] private TMP_Text nightsLeftSubText;
        [SerializeField] private Button continueButton;
        [SerializeField] private UIFader continueButtonFader;

        [Header("Audio")]
        [SerializeField] private EventReference boomSfx;
        [SerializeField] private EventReference roundEndSfx;
        [SerializeField] private EventReference unlockedSfx;
        [SerializeField] private EventReference scoreTickPositiveStart;
        [SerializeField] private EventReference scoreTickPositiveEnd;
        [SerializeField] private EventReference scoreTickNegativeMinorStart;
        [SerializeField] private EventReference scoreTickNegativeMinorEnd;
        [SerializeField] private EventReference scoreTickNegativeMajorStart;
        [SerializeField] private EventReference scoreTickNegativeMajorEnd;
        [SerializeField] private EventReference scoreTickTotalStart;
        [SerializeField] private EventReference scoreTickTotalEnd;

        [Header("Text")]
        [SerializeField] private TMP_Text scoreGainedTitleText;
        [SerializeField] private UITextTickAnim scoreGainedValueText;
        [SerializeField] private TMP_Text deadPlayersTitleText;
        [SerializeField] private UITextTickAnim deadPlayersPenaltyText;
        [SerializeField] private TMP_Text finalScoreTitleText;
        [SerializeField] private UITextTickAnim finalScoreTextAnim;
        [SerializeField] private TMP_Text totalScoreTitleText;
        [SerializeField] private UITextTickAnim totalScoreTextAnim;
        [SerializeField] private TMP_Text quotaText;

        [Header("Animation")]
        [SerializeField] private Animator animator;
        [SerializeField] private AnimationClip summaryStartClip;
        [SerializeField] private float delayBeforeDeathSubtract;
        [SerializeField] private AnimationClip summaryEndClip;
        [SerializeField] private AnimationClip nightReminderClip;

        [Header("Settings")]
        [SerializeField] private float openDelay = 1f;

        [Header("Localisation")]
        [SerializeField] private string noStatsLocalisationKey;
        [SerializeField] private string scoreGainedLocalisationKey;
        [SerializeField] private string deadPlayersSingularLocalisationKey;
        [SerializeField] private string deadPlayersPluralLocalisationKey;
        [SerializeField] private string finalScoreLocalisationKey;
        [SerializeField] private string totalScoreLocalisationKey;
        [SerializeField] private string nightsLeftPluralLocalisationKey;
        [SerializeField] private string nightsLeftFinalLocalisationKey;
        [SerializeField] private string nightsLeftOverLocalisationKey;
        [SerializeField] private string nightsLeftPluralSubLocalisationKey;
        [SerializeField] private string nightsLeftFinalSubLocalisationKey;
        [SerializeField] private string nightsLeftOverSubLocalisationKey;
        /// <summary>
        /// Holds one translation key per count, and InitializeRoundEnd indexes the translated array
        /// directly with the nights-left number, so entry 3 must hold the word used for three
        /// nights.
        /// </summary>
        [SerializeField] private string[] numericWordsLocalisationKeys;

        /// <summary>
        /// These round figures are captured by InitializeRoundEnd and replayed later by
        /// OpenSequence. The penalty is stored negated, so a death penalty of 40 is held as -40 and
        /// its counter ticks down from 0.
        /// </summary>
        private int scoreBeforeDeathPenalty;
        private int scoreAfterDeathPenalty;
        private int scorePenalty;
        private int totalScoreBeforeNight;
        private int totalScoreAfterNight;

        private string noStatsStr;
        private string scoreGainedStr;
        private string deadPlayersSingularStr;
        private string deadPlayersPluralStr;
        private string finalScoreStr;
        private string totalScoreStr;
        private string nightsLeftPluralStr;
        private string nightsLeftFinalStr;
        private string nightsLeftOverStr;
        private string nightsLeftPluralSubStr;
        private string nightsLeftFinalSubStr;
        private string nightsLeftOverSubStr;

        /// <summary>
        /// Starts empty so it is not null before Localise fills it with the translated number
        /// words.
        /// </summary>
        private string[] numericWords = Array.Empty<string>();

        private void Awake()
        {
            // Hides the panel instantly so nothing shows until OpenSequence fades it in.
            uiFader.FadeOutInstant();
            continueButton.onClick.AddListener(OnContinueButtonClicked);

            // Registration is skipped when no LocalisationManager service exists, leaving the
            // display strings unset.
            if (Service.Get(out LocalisationManager localisationManager))
                localisationManager.Register(this);
        }

        private void OnContinueButtonClicked()
        {
            StartCoroutine(CloseSequence());
            // A non-interactable button stops further clicks from starting a second close sequence
            // while this one runs; OpenSequence turns it back on the next time the panel opens.
            continueButton.interactable = false;
        }

        public void Localise(Translator translator)
        {
            noStatsStr = translator.Translate(noStatsLocalisationKey);
            scoreGainedStr = translator.Translate(scoreGainedLocalisationKey);
            deadPlayersSingularStr = translator.Translate(deadPlayersSingularLocalisationKey);
            deadPlayersPluralStr = translator.Translate(deadPlayersPluralLocalisationKey);
            finalScoreStr = translator.Translate(finalScoreLocalisationKey);
            totalScoreStr = translator.Translate(totalScoreLocalisationKey);
            nightsLeftPluralStr = translator.Translate(nightsLeftPluralLocalisationKey);
            nightsLeftFinalStr = translator.Translate(nightsLeftFinalLocalisationKey);
            nightsLeftOverStr = translator.Translate(nightsLeftOverLocalisationKey);
            nightsLeftPluralSubStr = translator.Translate(nightsLeftPluralSubLocalisationKey);
            nightsLeftFinalSubStr = translator.Translate(nightsLeftFinalSubLocalisationKey);
            nightsLeftOverSubStr = translator.Translate(nightsLeftOverSubLocalisationKey);
            // Translates each key in order, so numericWords keeps the same indices as
            // numericWordsLocalisationKeys.
            numericWords = Array.ConvertAll(numericWordsLocalisationKeys, x => translator.Translate(x));
        }

        private void Update()
        {
            // While the panel is open under gamepad input, the continue button is kept selected
            // each frame so the pad can press it.
            if (IsOpen && InputManager.Instance.InputMode is InputMode.Gamepad)
            {
                // The settings screen takes focus over this panel, so refocusing pauses while
                // settings are open.
                if (UIManager.Instance.uiSettings.IsOpen)
                    return;

                // Refocuses only when the selection has moved away and the button can be pressed.
                // This keeps focus off the button while it is disabled during the score animation.
                if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != continueButton.gameObject
                    && continueButton.interactable)
                    UIManager.Focus(continueButton.gameObject);
            }
        }

        public void Open()
        {
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            // Pushes this panel onto the input focus stack, and Close pops it, so each Open must
            // be paired with a Close.
            InputManager.Instance.AddToInputFocusStack(this);

            UIManager.Focus(continueButton.gameObject);

            if (Service.Get(out AudioManager audioManager))
                audioManager.PlayEvent(roundEndSfx);

            StartCoroutine(OpenSequence());
        }

        public void Close()
        {
            // Zeroing the fader delay makes the fade-out begin at once, whatever delay is
            // configured on the fader.
            uiFader.delay = 0f;
            uiFader.FadeOut(false);

            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            InputManager.Instance.RemoveFromInputFocusStack(this);

            // Runs after the panel is hidden and input focus is released, handing control back to
            // GameManager.
            GameManager.Instance.OnRoundEndClosed();
        }

        private IEnumerator CloseSequence()
        {
            animator.Play(summaryEndClip.name);

            // These fixed waits time the boom sound and the night-reminder clip against the
            // summary-end animation.
            yield return new WaitForSeconds(1.1f);

            if (Service.Get(out AudioManager audioManager))
                audioManager.PlayEvent(boomSfx);

            yield return new WaitForSeconds(0.1f);

            animator.Play(nightReminderClip.name);

            // Waiting half a second less than the clip's length starts closing the panel while the
            // reminder clip is still finishing.
            yield return new WaitForSeconds(nightReminderClip.length - 0.5f);

            Close();
        }

        #region Animations
        private IEnumerator OpenSequence()
        {
            // The out value may be null when no audio service exists. Every later PlayEvent call
            // uses ?. so the animation still runs, silently.
            Service.Get(out AudioManager audioManager);

            // Disable continue button
            continueButtonFader.FadeOutInstant();
            continueButton.interactable = false;

            // Shows the overflow text only when the main stats text was cut off. The layout was
            // rebuilt in InitializeRoundEnd, so the truncation flag matches the new text.
            allStatsTextContinued.gameObject.SetActive(allStatsText.isTextTruncated);

            // Reset text
            scoreGainedValueText.SetText(0);
            deadPlayersPenaltyText.SetText(0);
            finalScoreTextAnim.SetText(0);
            // The total starts at its pre-round value so it can tick up to the new total at the
            // end.
            totalScoreTextAnim.SetText(totalScoreBeforeNight);

            animator.Play(summaryStartClip.name);
            uiFader.FadeIn();

            // Gives the summary-start animation 1.5 s before the first counter begins.
            yield return new WaitForSeconds(1.5f);

            // Chooses positive or minor-negative tick sounds; a round score of exactly 0 counts as
            // negative here.
            bool positiveChange = scoreBeforeDeathPenalty > 0;
            audioManager?.PlayEvent(positiveChange ? scoreTickPositiveStart : scoreTickNegativeMinorStart);
            scoreGainedValueText.AnimateValue(0, scoreBeforeDeathPenalty);

            // Each wait matches the counter's animation duration, so the end sound plays as the
            // number settles.
            yield return new WaitForSeconds(scoreGainedValueText.Duration);

            audioManager?.PlayEvent(positiveChange ? scoreTickPositiveEnd : scoreTickNegativeMinorEnd);
            yield return new WaitForSeconds(0.25f);

            // Animate final score before penalty
            positiveChange = scoreBeforeDeathPenalty > 0;
            audioManager?.PlayEvent(positiveChange ? scoreTickPositiveStart : scoreTickNegativeMinorStart);
            // The final-score line first shows the pre-penalty score. It moves to the
            // after-penalty score only if a penalty applies.
            finalScoreTextAnim.AnimateValue(0, scoreBeforeDeathPenalty);

            yield return new WaitForSeconds(finalScoreTextAnim.Duration);

            audioManager?.PlayEvent(positiveChange ? scoreTickPositiveEnd : scoreTickNegativeMinorEnd);
            yield return new WaitForSeconds(.5f);

            // Animate death penalty
            if (scorePenalty != 0)
            {
                // This only runs when a penalty exists. Because InitializeRoundEnd negates the
                // penalty, a positive death penalty arrives here as a negative value and plays the
                // minor-negative sounds.
                positiveChange = scorePenalty > 0;
                audioManager?.PlayEvent(positiveChange ? scoreTickPositiveStart : scoreTickNegativeMinorStart);
                deadPlayersPenaltyText.AnimateValue(0, scorePenalty);

                yield return new WaitForSeconds(deadPlayersPenaltyText.Duration);

                audioManager?.PlayEvent(positiveChange ? scoreTickPositiveEnd : scoreTickNegativeMinorEnd);
                yield return new WaitForSeconds(0.25f);

                // Animate final score after penalty
                positiveChange = (scoreBeforeDeathPenalty < scoreAfterDeathPenalty);
                // Uses the major-negative sounds when the final score fell or stayed equal, e.g.
                // 120 falling to 80 after a penalty of 40.
                audioManager?.PlayEvent(positiveChange ? scoreTickPositiveStart : scoreTickNegativeMajorStart);
                finalScoreTextAnim.AnimateValue(scoreBeforeDeathPenalty, scoreAfterDeathPenalty);

                yield return new WaitForSeconds(finalScoreTextAnim.Duration);

                audioManager?.PlayEvent(positiveChange ? scoreTickPositiveEnd : scoreTickNegativeMajorEnd);
                yield return new WaitForSeconds(.5f);
            }

            // Add final score to total score
            audioManager?.PlayEvent(scoreTickTotalStart);
            // Counts the running total from its pre-round value to the new total, e.g. 380 up to
            // 500 when the round added 120.
            totalScoreTextAnim.AnimateValue(totalScoreBeforeNight, totalScoreAfterNight);

            yield return new WaitForSeconds(totalScoreTextAnim.Duration);

            audioManager?.PlayEvent(scoreTickTotalEnd);
            yield return new WaitForSeconds(.5f);

            // Re-enable continue button
            continueButtonFader.FadeIn(false);
            // The continue button only becomes usable here, so the player cannot skip the counter
            // animation.
            continueButton.interactable = true;
        }

        private IEnumerator ShowSequence()
        {
            // Opens the overlay early by its own fade duration, so its fade finishes just as the
            // round-finished wait ends.
            yield return new WaitForSeconds(GameManager.Instance.roundFinishedWaitDuration - UIManager.Instance.uiGame.midGameBgOverlay.FadeDuration);

            UIManager.Instance.uiGame.OpenInGameBgOverlay();

            // Waits out the overlay fade plus openDelay before showing the panel.
            yield return new WaitForSeconds(UIManager.Instance.uiGame.midGameBgOverlay.FadeDuration + openDelay);

            Open();
        }
        #endregion

        /// <summary>
        /// Must be called before BeginEndSequence, since OpenSequence replays the values stored
        /// here. finalRoundScore is expected to be already included in totalScore.
        /// </summary>
        public void InitializeRoundEnd(int scoreBeforePenalty, int finalRoundScore, int gameEndDeadPlayerCount, int deathScorePenalty, string allStatsStr, int totalScore, int quotaScore, int nightsLeft)
        {
            scoreBeforeDeathPenalty = scoreBeforePenalty;
            scoreAfterDeathPenalty = finalRoundScore;
            scorePenalty = -deathScorePenalty;
            // Derives the pre-round total, e.g. totalScore 500 and finalRoundScore 120 give 380.
            totalScoreBeforeNight = totalScore - finalRoundScore;
            totalScoreAfterNight = totalScore;

            allStatsTextContinued.gameObject.SetActive(false);
            // A null or empty stats string falls back to the localised no-stats message.
            allStatsText.text = string.IsNullOrEmpty(allStatsStr) ? noStatsStr : allStatsStr;

            // Force rebuild text layout so we can check if truncated
            LayoutRebuilder.ForceRebuildLayoutImmediate(allStatsText.transform as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(allStatsTextContinued.transform as RectTransform);

            scoreGainedTitleText.text = scoreGainedStr;
            // The title is formatted from the plural string with the dead-player count.
            deadPlayersTitleText.text = Utility.TryFormat(deadPlayersPluralStr, gameEndDeadPlayerCount);
            finalScoreTitleText.text = finalScoreStr;
            // Set to the final score here, but OpenSequence resets it to 0 before animating.
            finalScoreTextAnim.SetText(finalRoundScore);
            totalScoreTitleText.text = totalScoreStr;
            totalScoreTextAnim.SetText(totalScoreBeforeNight);

            quotaText.text = $" / {quotaScore}"; // Append quota text to total score

            // The word is looked up before the branch below, so numericWords needs an entry at
            // index nightsLeft even when the final or over text is shown.
            string nightsLeftWord = numericWords[nightsLeft].ToUpperInvariant();

            // Zero or fewer nights shows the over text and exactly one shows the final-night text.
            // Two or more insert the upper-cased number word into the plural text.
            if (nightsLeft <= 0)
            {
                nightsLeftText.text = nightsLeftOverStr;
                nightsLeftSubText.text = nightsLeftOverSubStr;
            }
            else if (nightsLeft == 1)
            {
                nightsLeftText.text = nightsLeftFinalStr;
                nightsLeftSubText.text = nightsLeftFinalSubStr;
            }
            else
            {
                nightsLeftText.text = Utility.TryFormat(nightsLeftPluralStr, nightsLeftWord);
                nightsLeftSubText.text = nightsLeftPluralSubStr;
            }
        }

        public void BeginEndSequence()
        {
            StopCoroutine(ShowSequence());
            // Starts the timed ShowSequence, which ends by calling Open.
            StartCoroutine(ShowSequence());
        }
    }
}
