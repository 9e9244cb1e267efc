/*
 * Drives the in-game HUD: it holds the round, score, player and full-screen panel components,
 * fades the loading screen, switches crosshairs, and shows teleport countdowns, short game
 * messages, unstuck progress and voice subtitles. Awake registers the component with the
 * LocalisationManager, Localise caches translated strings, and the event handlers below format
 * those cached strings as game events arrive. Update only animates the dots after the loading
 * text, and only while the loading screen is visible. A round goes through OnRoundStarting
 * (loading screen up, end panels closed) and then OnRoundStart (round UI started, teleport message
 * hidden, loading screen faded out).
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utilities;

namespace ZALVIFEN
{
    public class UIGame : MonoBehaviour, ILocalised
    {
        [Header("Game Components")]
        [SerializeField] public UIDungeon uiDungeon;
        [SerializeField] public UIGameScore uiGameScore;
        [SerializeField] public UIGameRound uiGameRound;
        [SerializeField] public UIPopUp uiPopUp;
        [SerializeField] public UIPlayerList uiPlayerList;
        [Header("Full Screen Panels")]
        [SerializeField] public UIGameRoundEnd uiGameRoundEnd;
        [SerializeField] public UIGameOver uiGameOver;
        [SerializeField] public UIGameWin uiGameWin;
        [SerializeField] public UIDemoScreen uiDemoScreen;

        [Header("Player Components")]
        [SerializeField] public UIPlayer uiPlayer;
        [SerializeField] public UISelectionWheel uiSpellVoiceWheel;
        [SerializeField] public UISelectionWheel uiEmoteWheel;
        [SerializeField] public UISelectionWheel uiInstrumentWheel;
        [SerializeField] public UISpectate uiSpectate;
        [SerializeField] public UIBook uiBook;
        [SerializeField] public UIOverlayEffects uiOverlayEffects;
        [SerializeField] private RectTransform reverseCameraOverlay;

        [Header("Loading Screen")]
        [SerializeField] private UIFader loadingScreenFader;
        [SerializeField] private CanvasGroup loadingScreenCanvasGroup;
        [SerializeField] private TMP_Text loadingScreenText;
        [SerializeField] private string loadingLocalisationKey;
        /// <summary>
        /// Dot steps per second; the step count wraps at 4, so the text shows 0 to 3 dots.
        /// </summary>
        [SerializeField] private float loadingAnimSpeed = 2f;

        [Header("References")]
        [SerializeField] public UIFader midGameBgOverlay; // * Blurred background between midgame panels and outside of map
        [SerializeField] private TMP_Text gameInfoText;
        [SerializeField] private TMP_Text waitingForHostStartText;
        [SerializeField] private GameObject hubAudioTrigger;
        [SerializeField] public UIWriteBook uiWriteBook;

        [Header("Voice References")]
        [SerializeField] private Image voiceGraphImage;
        [SerializeField] private TMP_Text subtitlesText;
        [SerializeField] private UIFader subtitlesTextFader;

        [Header("Dungeon Teleport Messages")]
        [SerializeField] private UIFader dungeonTeleportStateFader;
        [SerializeField] private TMP_Text dungeonTeleportStateText;
        [SerializeField] private string dungeonTeleportingBeginLocalisationKey;
        [SerializeField] private string dungeonTeleportingCountdownLocalisationKey;
        [SerializeField] private string dungeonTeleportingReadyLocalisationKey;
        [SerializeField] private string nightNumberLocalisationKey;
        [SerializeField] private string nightFinalLocalisationKey;

        [Header("Game Messages")]
        [SerializeField] private UIFader messageTextFader;
        [SerializeField] private TMP_Text messageText;
        [SerializeField] private string itemDroppedMessageLocalisationKey;
        [SerializeField] public TMP_Text unstuckProgressText;
        [SerializeField] private string unstuckProgressLocalisationKey;
        
        [Header("Spell")]
        [SerializeField] public UIFader uiSpellVoiceFader;
        [SerializeField] public TMP_Text uiSpellVoiceText;

        [Header("Crosshair")]
        [SerializeField] public GameObject crosshairRootObj;
        [SerializeField] private GameObject crosshairNormal;
        [SerializeField] private GameObject crosshairInteract;
        [SerializeField] private GameObject crosshairGrab;
        [SerializeField] private GameObject crosshairGrabbing;
        [SerializeField] public RectTransform crosshairGrabbingTr;

        /// <summary>
        /// Last dot count written to the loading text; the text is rebuilt only when the computed
        /// step differs from this.
        /// </summary>
        private int loadingScreenAnimStep = 0;
        /// <summary>
        /// Reused for every rebuild and cleared straight after, so each rebuild starts with no
        /// dots.
        /// </summary>
        private System.Text.StringBuilder loadingScreenStrBuilder;

        // Localised Strings
        private string loadingStr;
        /// <summary>
        /// These cached strings are set only in Localise and stay null until it runs.
        /// </summary>
        private string dungeonTeleportingBeginStr;
        private string dungeonTeleportingCountdownStr;
        private string dungeonTeleportingReadyStr;
        private string nightNumberStr;
        private string nightFinalStr;
        private string itemDroppedMessageStr;
        private string unstuckProgressStr;

        /// <summary>
        /// Hides the waiting text and the spell voice text so neither shows before game state
        /// arrives.
        /// </summary>
        private void Awake()
        {
            // * Hide waiting for host text
            waitingForHostStartText.gameObject.SetActive(false);
            // * Hide voice spell text
            uiSpellVoiceFader.FadeOutInstant();
            uiSpellVoiceText.text = string.Empty;
            // * String Builders
            loadingScreenStrBuilder = new System.Text.StringBuilder("");

            LocalisationManager localisationManager;
            // If no LocalisationManager service is found, nothing here calls Localise and the
            // cached strings stay null.
            if (Service.Get(out localisationManager))
            {
                localisationManager.Register(this);
            }

            uiPlayerList.Initialize();
        }

        /// <summary>
        /// Overwrites all eight cached strings from their serialized keys in one pass.
        /// </summary>
        public void Localise(Translator translator)
        {
            loadingStr = translator.Translate(loadingLocalisationKey);
            dungeonTeleportingBeginStr = translator.Translate(dungeonTeleportingBeginLocalisationKey);
            dungeonTeleportingCountdownStr = translator.Translate(dungeonTeleportingCountdownLocalisationKey);
            dungeonTeleportingReadyStr = translator.Translate(dungeonTeleportingReadyLocalisationKey);

            nightNumberStr = translator.Translate(nightNumberLocalisationKey);
            nightFinalStr = translator.Translate(nightFinalLocalisationKey);

            itemDroppedMessageStr = translator.Translate(itemDroppedMessageLocalisationKey);
            unstuckProgressStr = translator.Translate(unstuckProgressLocalisationKey);
        }

        private void Update()
        {
            UpdateLoadingAnim();
        }

        private void UpdateLoadingAnim()
        {
            // The check skips the string work while the loading screen is fully faded out.
            if (loadingScreenCanvasGroup.alpha > 0f)
            {
                // Time-based step in the range 0 to 3; with speed 2 at Time.time 1.3, 1.3 * 2 =
                // 2.6, 2.6 % 4 = 2.6, truncated to 2 dots.
                int animStep = (int)((Time.time * loadingAnimSpeed) % 4);
                if (loadingScreenAnimStep != animStep)
                {
                    loadingScreenAnimStep = animStep;
                    
                    // Appends one dot per step, so step 3 gives the localised text followed by
                    // three dots.
                    for (int i = 0; i < animStep; i++)
                    {
                        loadingScreenStrBuilder.Append(".");
                    }
                    loadingScreenText.text = $"{loadingStr}{loadingScreenStrBuilder}";
                    
                    // Clearing here keeps dots from piling up across rebuilds.
                    loadingScreenStrBuilder.Clear();
                }
            }
        }

        /// <summary>
        /// Each of the four crosshair setters turns exactly one crosshair object on and the other
        /// three off.
        /// </summary>
        public void SetNormalCrosshair()
        {
            crosshairNormal.SetActive(true);
            crosshairInteract.SetActive(false);
            crosshairGrab.SetActive(false);
            crosshairGrabbing.SetActive(false);
        }

        public void SetInteractCrosshair()
        {
            crosshairNormal.SetActive(false);
            crosshairInteract.SetActive(true);
            crosshairGrab.SetActive(false);
            crosshairGrabbing.SetActive(false);
        }

        public void SetGrabCrosshair()
        {
            crosshairNormal.SetActive(false);
            crosshairInteract.SetActive(false);
            crosshairGrab.SetActive(true);
            crosshairGrabbing.SetActive(false);
        }

        public void SetGrabbingCrosshair()
        {
            crosshairNormal.SetActive(false);
            crosshairInteract.SetActive(false);
            crosshairGrab.SetActive(false);
            crosshairGrabbing.SetActive(true);
        }

        /// <summary>
        /// Raises the loading screen at once or through a fade, then lets it take input so nothing
        /// underneath receives clicks.
        /// </summary>
        public void ShowLoadingScreen(bool instant = false)
        {
            // The fade delay is zeroed before fading in.
            loadingScreenFader.delay = 0f;
            if (instant)
            {
                loadingScreenFader.FadeInInstant();
            }
            else
            {
                loadingScreenFader.FadeIn(false, -1f);
            }
            loadingScreenCanvasGroup.interactable = true;
            loadingScreenCanvasGroup.blocksRaycasts = true;
        }

        /// <summary>
        /// Fades the loading screen out and stops it from taking input or blocking raycasts.
        /// </summary>
        public void HideLoadingScreen()
        {
            loadingScreenFader.FadeOut(true, 0.5f);
            loadingScreenCanvasGroup.interactable = false;
            loadingScreenCanvasGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// Shows the blurred overlay behind mid-game panels and switches off the hub audio trigger
        /// if one is assigned; CloseInGameBgOverlay reverses both.
        /// </summary>
        public void OpenInGameBgOverlay()
        {
            midGameBgOverlay.FadeIn(false, -1f);
            if (hubAudioTrigger != null)
            {
                hubAudioTrigger.SetActive(false);
            }
        }

        public void CloseInGameBgOverlay()
        {
            midGameBgOverlay.FadeOut(false, -1f);
            if (hubAudioTrigger != null)
            {
                hubAudioTrigger.SetActive(true);
            }
        }

        /// <summary>
        /// On the last round the final-night text is shown; otherwise the night text is formatted
        /// with the round number.
        /// </summary>
        public void UpdateGameInfoText(bool isLastRound, int currentRound)
        {
            string str = isLastRound ? nightFinalStr : nightNumberStr.TryFormat(currentRound);
            
            // A null result, such as a string that Localise never set, falls back to empty text.
            gameInfoText.text = str ?? "";
        }

        /// <summary>
        /// Reads RoundActive from GameManager and passes it on to the round UI and the player UI.
        /// </summary>
        public void OnGameStateChanged()
        {
            bool isRoundActive = GameManager.Instance.RoundActive;

            uiGameRound.OnRoundActiveChanged(isRoundActive);
            uiPlayer.OnGameStateChanged();

            // The waiting-for-host text shows only while no round is active.
            waitingForHostStartText.gameObject.SetActive(!isRoundActive);

            // * Close the tab if the round is active
            if (isRoundActive)
            {
                UIManager.Instance.ToggleTabUI(false);
            }
        }

        /// <summary>
        /// Fades the teleport message in with the begin text; OnDungeonTimerChanged then only
        /// rewrites the text, so it needs this or OnDungeonTeleportReady to have made the message
        /// visible first.
        /// </summary>
        public void OnDungeonTeleportBegin()
        {
            dungeonTeleportStateFader.FadeIn(true, -1f);
            dungeonTeleportStateText.text = dungeonTeleportingBeginStr;
        }

        /// <summary>
        /// Formats the countdown string with the seconds left.
        /// </summary>
        public void OnDungeonTimerChanged(int countdownSeconds)
        {
            dungeonTeleportStateText.text = dungeonTeleportingCountdownStr.TryFormat(countdownSeconds);
        }

        public void OnDungeonTeleportReady()
        {
            dungeonTeleportStateFader.FadeIn(true, -1f);
            dungeonTeleportStateText.text = dungeonTeleportingReadyStr;
        }

        /// <summary>
        /// Fades the teleport message out without changing its text.
        /// </summary>
        public void OnDungeonTeleportFinished()
        {
            dungeonTeleportStateFader.FadeOut(true, -1f);
        }

        /// <summary>
        /// Shows a caller-supplied teleport message; OnDungeonTeleportMessageUpdate changes that
        /// text without fading.
        /// </summary>
        public void OnDungeonTeleportMessage(string message)
        {
            dungeonTeleportStateFader.FadeIn(true, -1f);
            dungeonTeleportStateText.text = message;
        }

        public void OnDungeonTeleportMessageUpdate(string message)
        {
            dungeonTeleportStateText.text = message;
        }

        public void OnItemDroppedMessage()
        {
            OnGameMessage(itemDroppedMessageStr, Color.red);
        }

        /// <summary>
        /// Each call starts its own coroutine that shows the coloured message, waits one second and
        /// fades it out.
        /// </summary>
        public void OnGameMessage(string message, Color color)
        {
            StartCoroutine(ShowGameMessageCoroutine(message, color));
        }

        private System.Collections.IEnumerator ShowGameMessageCoroutine(string message, Color color)
        {
            messageText.text = message;
            messageText.color = color;
            messageTextFader.FadeIn(true, -1f);
            yield return new WaitForSeconds(1f);
            messageTextFader.FadeOut(true, -1f);
        }

        /// <summary>
        /// Hides the unstuck countdown; UpdateUnstuckProgress shows it again with the seconds left
        /// formatted in.
        /// </summary>
        public void StopUnstuckProcess()
        {
            unstuckProgressText.gameObject.SetActive(false);
        }

        public void UpdateUnstuckProgress(int secondsLeft)
        {
            unstuckProgressText.gameObject.SetActive(true);
            var str = unstuckProgressStr.TryFormat(secondsLeft);
            unstuckProgressText.text = str;
        }

        /// <summary>
        /// Shows the loading screen and closes any of the round-end, game-over or win panels that
        /// are still open.
        /// </summary>
        public void OnRoundStarting(bool instant = false)
        {
            ShowLoadingScreen(instant);

            if (uiGameRoundEnd.IsOpen)
            {
                uiGameRoundEnd.Close();
            }

            if (uiGameOver.IsOpen)
            {
                uiGameOver.Close();
            }

            if (uiGameWin.IsOpen)
            {
                uiGameWin.Close();
            }
        }

        public void OnRoundStart()
        {
            uiGameRound.OnRoundStart();
            // Deactivates the teleport message object rather than fading it.
            dungeonTeleportStateFader.gameObject.SetActive(false);
            HideLoadingScreen();
        }

        /// <summary>
        /// Shows or hides the voice graph and the subtitle text together, then snaps the subtitle
        /// fader out.
        /// </summary>
        public void SetVoiceSubtitlesEnabled(bool isEnabled)
        {
            voiceGraphImage.gameObject.SetActive(isEnabled);
            subtitlesText.gameObject.SetActive(isEnabled);
            SetVoiceSubtitles(string.Empty);
            subtitlesTextFader.FadeOutInstant();
        }

        public void SetVoiceSubtitles(string text)
        {
            // Empty or null text returns early and leaves the current subtitle as it is.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // When subtitles were disabled through SetVoiceSubtitlesEnabled their object is
            // inactive, so incoming text is dropped.
            if (!subtitlesText.gameObject.activeSelf)
            {
                return;
            }

            subtitlesText.text = text;
            subtitlesTextFader.FadeOut(true, -1f);
        }

        public void OnBeginExtraction()
        {
            uiGameRound.OnBeginExtraction();
        }

        /// <summary>
        /// Shows the reverse-camera overlay while the effect is enabled.
        /// </summary>
        public void OnReverseCamera(bool enabled)
        {
            reverseCameraOverlay.gameObject.SetActive(enabled);
        }
    }
}
