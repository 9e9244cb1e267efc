/*
 * Drives the in-round HUD: the round start banner, time-left reminders, the extraction countdown
 * and its result, the ghost sequence text, task messages, treasure room progress and the current
 * room name. Outside callers invoke the public On*, Show* and Set* methods, while Update polls
 * GameManager about once a second to decide when a reminder is due. Localise caches translated
 * templates that SetCurrentRound, OnRoundTimeLeftRemind and UpdateExtractionTimer later fill
 * through Utility.TryFormat. The extraction, ghost and reminder messages check each other's active
 * state, so extraction text suppresses the other two and ghost text suppresses reminders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DungeonGeneration;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utilities;

namespace ZALVIFEN;

/// <summary>
/// Implements ILocalised so the LocalisationManager it registers with in Awake can hand it a
/// Translator through Localise.
/// </summary>
public class UIGameRound : MonoBehaviour, ILocalised
{
    [Header("Components")]
    [SerializeField]
    private GameObject uiRoundRoot;

    [SerializeField]
    public UIAlertLevel uiAlertLevel;

    [SerializeField]
    public UITaskList uiTaskList;

    [SerializeField]
    public UIGameTimer gameTimer;

    [Header("Round Start")]
    [SerializeField]
    private UIFader roundStartFader;

    [SerializeField]
    private List<UIFader> roundStartTextFaders;

    [SerializeField]
    private TMP_Text roundStartCurrentNightText;

    [SerializeField]
    private TMP_Text roundStartNightsLeftText;

    [SerializeField]
    private TMP_Text roundStartDungeonNameText;

    [SerializeField]
    private EventReference roundStartSfx;

    [SerializeField]
    private float roundStartFadeOutDelay = 5f;

    [Header("Current Room")]
    [SerializeField]
    private UIFader roomDisplayNameFader;

    [SerializeField]
    private TMP_Text roomDisplayNameText;

    [Header("Round")]
    [SerializeField]
    [TimeFormat]
    private int[] roundTimeLeftRemindThresholds = new int[4] { 500, 250, 120, 30 };

    [SerializeField]
    private UIFader roundTimeLeftRemindFader;

    [SerializeField]
    private TMP_Text roundTimeLeftRemindText;

    [SerializeField]
    private EventReference roundTimeLeftRemindSfx;

    [SerializeField]
    private float roundTimeLeftRemindDuration = 5f;

    [Header("Round Extraction Messages")]
    [SerializeField]
    private UIFader beginExtractionFader;

    [SerializeField]
    private TMP_Text beginExtractionTimerText;

    [SerializeField]
    private UIFader extractSuccessFader;

    [SerializeField]
    private UIFader extractFailedFader;

    [Header("Extraction Timer Config")]
    [SerializeField]
    private int extractionTimeStartSeconds = 5;

    [SerializeField]
    private float extractionTimeScaleAmount = 2f;

    [Header("Messages")]
    [SerializeField]
    private MessageConfiguration messageConfig;

    [SerializeField]
    private Transform messageParent;

    /// <summary>
    /// Built in Awake from messageConfig and messageParent; ShowTaskMessage spawns entries from it
    /// or reuses active ones.
    /// </summary>
    private MessagePool messagePool;

    [SerializeField]
    private UIFader taskCompleteFader;

    [SerializeField]
    private TMP_Text taskCompletedText;

    [SerializeField]
    private TMP_Text taskCompleteName;

    [SerializeField]
    private EventReference taskCompleteEvent;

    [SerializeField]
    private float taskCompleteFadeOutDelay = 3f;

    [Header("Ghost Sequence")]
    [SerializeField]
    private UIFader ghostSequenceTextFader;

    [SerializeField]
    private float ghostSequenceFadeOutDuration = 1f;

    /// <summary>
    /// Seeded with the full round time in OnRoundStart and lowered to each threshold as it fires; a
    /// threshold fires only while this value is still above it.
    /// </summary>
    private float lastTimeLeftRemind;

    /// <summary>
    /// Accumulates frame time so that UpdateRemindTimeLeft runs roughly once per second instead of
    /// every frame.
    /// </summary>
    private float roundTimeRemindTimer;

    [Header("Treasure Room Progress")]
    [SerializeField]
    private UIFader treasureRoomProgressFader;

    [SerializeField]
    private Image treasureRoomProgressIcon;

    [SerializeField]
    private TMP_Text treasureRoomProgressText;

    [Header("Translation Keys")]
    [SerializeField]
    private string startNightNumberTranslationKey;

    [SerializeField]
    private string startNightFinalTranslationKey;

    [SerializeField]
    private string startNightLeftNumberTranslationKey;

    [SerializeField]
    private string startNightLeftFinalTranslationKey;

    [SerializeField]
    private string timeLeftTranslationKey;

    [SerializeField]
    private string extractionInTranslationKey;

    [SerializeField]
    private string taskCompletedTranslationKey;

    /// <summary>
    /// Translated templates filled by Localise; they stay null until Localise has run.
    /// </summary>
    private string startNightNumberStr;

    private string startNightFinalStr;

    private string startNightsLeftNumberStr;

    private string startNightsLeftFinalStr;

    private string timeLeftStr;

    private string extractionInStr;

    private void Awake()
    {
        // Starts the ghost text hidden, since OnBeginExtraction and OnRoundTimeLeftRemind test
        // whether its object is active.
        ghostSequenceTextFader.FadeOutInstant();
        // Once the banner has fully faded in, schedule its fade-out after roundStartFadeOutDelay
        // seconds.
        roundStartFader.OnFadeInAction += delegate
        {
            roundStartFader.FadeOut(fade: true, roundStartFadeOutDelay);
        };
        foreach (UIFader fader in roundStartTextFaders)
        {
            // The foreach variable is a fresh variable on each pass, so each handler fades out its
            // own fader.
            fader.OnFadeInAction += delegate
            {
                // Fade-out delay is the banner delay minus one second minus this fader's delay;
                // for example 5 - 1 - 0.5 gives 3.5 seconds.
                fader.FadeOut(fade: true, roundStartFadeOutDelay - 1f - fader.delay);
            };
        }
        messagePool = new MessagePool(messageConfig, messageParent);
        // Registers only when a LocalisationManager service exists; without it the cached strings
        // remain null.
        if (Service.Get<LocalisationManager>(out var service))
        {
            service.Register(this);
        }
    }

    public void Localise(Translator translator)
    {
        startNightNumberStr = translator.Translate(startNightNumberTranslationKey);
        startNightFinalStr = translator.Translate(startNightFinalTranslationKey);
        startNightsLeftNumberStr = translator.Translate(startNightLeftNumberTranslationKey);
        startNightsLeftFinalStr = translator.Translate(startNightLeftFinalTranslationKey);
        timeLeftStr = translator.Translate(timeLeftTranslationKey);
        extractionInStr = translator.Translate(extractionInTranslationKey);
        // The completed label is a fixed string, so it is written straight to the text rather than
        // cached as a template.
        taskCompletedText.text = translator.Translate(taskCompletedTranslationKey);
    }

    private void Update()
    {
        if (GameManager.Instance.RoundActive)
        {
            roundTimeRemindTimer += Time.deltaTime;
            // Resetting to zero drops any overshoot past one second; checks run only while the
            // round is active.
            if (roundTimeRemindTimer >= 1f)
            {
                roundTimeRemindTimer = 0f;
                UpdateRemindTimeLeft();
            }
        }
    }

    private void UpdateRemindTimeLeft()
    {
        float roundTimeLeft = GameManager.Instance.RoundTimeLeft;
        for (int i = 0; i < roundTimeLeftRemindThresholds.Length; i++)
        {
            // Fires when the time left is at or below the threshold and the previous reminder was
            // above it. If 300s left drops to 100s between checks, both 250 and 120 fire in this
            // same pass, since lastTimeLeftRemind moves down after each match.
            if (!(roundTimeLeft > (float)roundTimeLeftRemindThresholds[i]) && lastTimeLeftRemind > (float)roundTimeLeftRemindThresholds[i])
            {
                lastTimeLeftRemind = roundTimeLeftRemindThresholds[i];
                // Shows the actual time rounded up, not the threshold itself; for example 249.3
                // seconds is shown as 250.
                OnRoundTimeLeftRemind(Mathf.CeilToInt(roundTimeLeft));
            }
        }
    }

    public void SetCurrentRound()
    {
        int currentRound = GameManager.Instance.CurrentRound;
        // Counts the current night as well: RoundsLeft 2 gives 3 nights left, and RoundsLeft 0
        // gives 1, which takes the final-night branch.
        int nightsLeft = GameManager.Instance.RoundsLeft + 1;
        if (nightsLeft >= 2)
        {
            roundStartCurrentNightText.text = Utility.TryFormat(startNightNumberStr, currentRound);
            roundStartNightsLeftText.text = Utility.TryFormat(startNightsLeftNumberStr, nightsLeft);
        }
        else
        {
            // The final night uses a TextMeshPro rich text tag to colour the label orange.
            roundStartCurrentNightText.text = "<color=orange>" + startNightFinalStr + "</color>";
            roundStartNightsLeftText.text = startNightsLeftFinalStr;
        }
        // Without a DungeonManager, the dungeon name keeps whatever text it already had.
        if (DungeonManager.Instance != null)
        {
            roundStartDungeonNameText.text = DungeonManager.Instance.CurrentDungeonTitle;
        }
    }

    public void OnRoundActiveChanged(bool RoundActive)
    {
        uiRoundRoot.SetActive(RoundActive);
    }

    public void OnRoundStart()
    {
        // Seeding with the full time means thresholds above the round length never fire; a 300
        // second round skips the 500 threshold.
        lastTimeLeftRemind = GameManager.Instance.RoundTimeLeft;
        if (Service.Get<AudioManager>(out var service))
        {
            service.PlayEvent(roundStartSfx);
        }
        roundStartFader.FadeInInstant();
        // The text lines fade in one after another, at 1.5, 2.5, 3.5 seconds and so on.
        float delay = 1.5f;
        foreach (UIFader roundStartTextFader in roundStartTextFaders)
        {
            roundStartTextFader.FadeIn(fade: true, delay);
            delay += 1f;
        }
        // Clears extraction, result and reminder messages left over from the previous round.
        beginExtractionFader.gameObject.SetActive(value: false);
        extractSuccessFader.gameObject.SetActive(value: false);
        extractFailedFader.gameObject.SetActive(value: false);
        roundTimeLeftRemindFader.gameObject.SetActive(value: false);
    }

    public void OnBeginExtraction()
    {
        // Extraction takes priority: the ghost text and the reminder text are hidden before the
        // countdown appears.
        if (ghostSequenceTextFader.gameObject.activeSelf)
        {
            ghostSequenceTextFader.gameObject.SetActive(value: false);
        }
        if (roundTimeLeftRemindText.gameObject.activeSelf)
        {
            roundTimeLeftRemindText.gameObject.SetActive(value: false);
        }
        beginExtractionFader.FadeIn(fade: true);
    }

    public void UpdateExtractionTimer(int seconds)
    {
        // Progress runs from 0 at the starting second to 1 at zero. With a start of 5 and a scale
        // of 2, 5 seconds gives scale 1, 3 gives 1.4 and 0 gives 2. Mathf.Lerp clamps progress, so
        // values above the start stay at scale 1.
        float progress = (float)(extractionTimeStartSeconds - seconds) / (float)extractionTimeStartSeconds;
        float scale = Mathf.Lerp(1f, extractionTimeScaleAmount, progress);
        beginExtractionTimerText.transform.localScale = new Vector3(scale, scale, 1f);
        beginExtractionTimerText.text = Utility.TryFormat(extractionInStr, seconds);
    }

    public void OnRoundTimeLeftRemind(int timeSeconds)
    {
        // Reminders are suppressed while the extraction countdown or the ghost text is showing.
        if (beginExtractionFader.gameObject.activeSelf || ghostSequenceTextFader.gameObject.activeSelf)
        {
            return;
        }
        string formattedTime = UIGameTimer.FormatTime(timeSeconds);
        string message = Utility.TryFormat(timeLeftStr, formattedTime);
        roundTimeLeftRemindText.text = message;
        // Clears any leftover delay so the reminder appears at once.
        roundTimeLeftRemindFader.delay = 0f;
        roundTimeLeftRemindFader.FadeIn(fade: true);
        if (Service.Get<AudioManager>(out var service))
        {
            service.PlayEvent(roundTimeLeftRemindSfx);
        }
        // Once the reminder has fully faded in, it fades out after roundTimeLeftRemindDuration
        // seconds.
        roundTimeLeftRemindFader.OnFadeInAction += delegate
        {
            roundTimeLeftRemindFader.FadeOut(fade: true, roundTimeLeftRemindDuration);
        };
    }

    public void OnGhostSequenceBegin()
    {
        // Ghost text is ignored while the extraction countdown is showing, and otherwise replaces
        // any visible reminder.
        if (!beginExtractionFader.gameObject.activeSelf)
        {
            if (roundTimeLeftRemindFader.gameObject.activeSelf)
            {
                roundTimeLeftRemindFader.gameObject.SetActive(value: false);
            }
            ghostSequenceTextFader.FadeIn(fade: true);
            ghostSequenceTextFader.OnFadeInAction += delegate
            {
                ghostSequenceTextFader.FadeOut(fade: true, ghostSequenceFadeOutDuration);
            };
        }
    }

    public void OnRoundEnded(bool extractedSuccess)
    {
        // The result is shown without a fade, and the opposite result is hidden in case it is
        // still active.
        if (extractedSuccess)
        {
            extractFailedFader.gameObject.SetActive(value: false);
            extractSuccessFader.FadeIn(fade: false);
        }
        else
        {
            extractSuccessFader.gameObject.SetActive(value: false);
            extractFailedFader.FadeIn(fade: false);
        }
        beginExtractionFader.gameObject.SetActive(value: false);
        roundTimeLeftRemindFader.gameObject.SetActive(value: false);
        // The ghost text is cleared instantly so it cannot overlap the result.
        ghostSequenceTextFader.FadeOutInstant();
    }

    public void OnRoundFinished()
    {
        // Resets the timer and hides both result messages, leaving the HUD clear for the next
        // round.
        gameTimer.Reset();
        extractSuccessFader.gameObject.SetActive(value: false);
        extractFailedFader.gameObject.SetActive(value: false);
    }

    public void ShowTaskMessage(string titleString, string progressString, string pointsString, int identifier = -1)
    {
        // An identifier of -1 marks an untracked message and always spawns a new entry. Any other
        // identifier first looks for an active entry with the same identifier, so repeated
        // progress for one task updates a single message.
        if (identifier != -1)
        {
            UIMessageEntry messageEntry = messagePool.ActiveEntries.FirstOrDefault((UIMessageEntry entry) => entry.Identifier == identifier);
            // The bool cast uses Unity's object check, which is also false for destroyed objects.
            if ((bool)messageEntry)
            {
                messageEntry.Initialise(titleString, progressString, pointsString, identifier);
                return;
            }
        }
        messagePool.Spawn(titleString, progressString, pointsString, identifier);
    }

    public void ShowTaskCompleteMessage(string titleString, string progressString, string pointsString, int identifier = -1)
    {
        taskCompleteName.text = titleString;
        taskCompleteFader.FadeIn(fade: true, 0.1f);
        // Assigning rather than adding replaces any earlier handler, so only this fade-out is
        // scheduled.
        taskCompleteFader.OnFadeInAction = delegate
        {
            taskCompleteFader.FadeOut(fade: true, taskCompleteFadeOutDelay);
        };
        if (Service.Get<AudioManager>(out var service))
        {
            service.PlayEvent(taskCompleteEvent);
        }
        // Besides the completion banner, the task also gets or updates its entry in the message
        // list.
        ShowTaskMessage(titleString, progressString, pointsString, identifier);
    }

    public void SetTreasureRoomProgress(Sprite progressIcon, string progressStr)
    {
        treasureRoomProgressFader.FadeIn(fade: false);
        treasureRoomProgressText.text = progressStr;
        treasureRoomProgressIcon.sprite = progressIcon;
        // A null sprite hides the icon while the progress text is still shown.
        treasureRoomProgressIcon.gameObject.SetActive(progressIcon != null);
    }

    public void HideTreasureRoomProgress()
    {
        treasureRoomProgressFader.FadeOut(fade: false);
    }

    public void OnRoomChanged(RoomData room)
    {
        string roomName = string.Empty;
        // The name is translated only when the service, the room and its key are all present;
        // otherwise it stays empty.
        if (Service.Get<LocalisationManager>(out var service) && room != null && !string.IsNullOrEmpty(room.roomNameLocalisationKey))
        {
            roomName = service.CurrentTranslator.Translate(room.roomNameLocalisationKey);
        }
        // An empty name hides the room label at once, with no fade.
        if (!string.IsNullOrEmpty(roomName))
        {
            roomDisplayNameFader.FadeIn(fade: true);
            roomDisplayNameText.text = roomName;
        }
        else
        {
            roomDisplayNameFader.FadeOut(fade: false);
        }
    }
}
