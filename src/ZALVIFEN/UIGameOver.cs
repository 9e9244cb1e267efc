/*
 * Runs the game-over panel: ClOnGameOver fills in the night and score text, then a coroutine shows
 * the background overlay, waits, opens the panel, waits again and reveals the result. Interaction
 * is enabled only once the result is shown, and IsOpen follows that interactable state, so the
 * panel counts as open only from then until Close. While open with a gamepad, Update keeps focus
 * on the continue button. Only the host sees that button, which asks GameManager to carry out the
 * game over and then closes the panel.
 */
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utilities;

namespace ZALVIFEN
{
    public class UIGameOver : MonoBehaviour, ILocalised
    {
        [Header("Settings")]
        [SerializeField] private float openDelay = 1f;
        /// <summary>
        /// Seconds between the panel opening and the result appearing.
        /// </summary>
        [SerializeField] private float showResultDelay = 1f;

        [Header("References")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] public UIFader uiFader;
        [SerializeField] public UIFader resultFader;
        [SerializeField] public TMP_Text winText;
        [SerializeField] public TMP_Text loseText;
        [SerializeField] public TMP_Text totalScoreText;
        [SerializeField] public TMP_Text nightText;
        [SerializeField] public Button continueButton;
        [SerializeField] private EventReference gameOverSFX;

        [Header("Text")]
        [SerializeField] private string nightNumberLocalisationKey;
        private string nightNumberLocalisationStr;

        /// <summary>
        /// True only between ShowResult and Close, since those are the two places that change
        /// interactable.
        /// </summary>
        public bool IsOpen => canvasGroup.interactable;

        private void Awake()
        {
            uiFader.FadeOutInstant();
            // The panel starts hidden and the continue button is wired once here.
            continueButton.onClick.AddListener(OnContinueButtonClicked);

            LocalisationManager localisationManager;
            if (Service.Get(out localisationManager))
            {
                localisationManager.Register(this);
            }
        }

        private void OnContinueButtonClicked()
        {
            // The host command is sent only when a GameManager exists; the panel closes either
            // way.
            if (GameManager.Instance != null) 
            {
                GameManager.Instance.CmdHostExecuteGameOver();
            }

            Close();
        }

        public void Localise(Translator translator)
        {
            nightNumberLocalisationStr = translator.Translate(nightNumberLocalisationKey);
        }

        /// <summary>
        /// With a gamepad, focus is pulled back to the continue button whenever it is lost, unless
        /// the settings panel is open.
        /// </summary>
        private void Update()
        {
            if (IsOpen && InputManager.Instance.InputMode == InputMode.Gamepad)
            {
                if (UIManager.Instance.uiSettings.IsOpen)
                {
                    return;
                }

                // Skipped when the button is not interactable.
                if (EventSystem.current.currentSelectedGameObject != continueButton.gameObject && continueButton.interactable)
                {
                    UIManager.Focus(continueButton.gameObject);
                }
            }
        }

        /// <summary>
        /// Takes input focus and fades the panel in with the result hidden; Close later removes
        /// this entry from the input focus stack.
        /// </summary>
        public void Open()
        {
            InputManager.Instance.AddToInputFocusStack(this);
            
            uiFader.FadeIn(true, -1f);
            resultFader.FadeOutInstant();

            UIManager.Focus(continueButton.gameObject);
        }

        public void Close()
        {
            // The fade delay is zeroed before fading out.
            uiFader.delay = 0f;
            uiFader.FadeOut(false, -1f);

            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            InputManager.Instance.RemoveFromInputFocusStack(this);
            // Also closes the background overlay that the game-over routine opened.
            UIManager.Instance.uiGame.CloseInGameBgOverlay();
        }

        public void Initialize(int totalScore, int quotaScore, int night)
        {
            nightText.text = nightNumberLocalisationStr.TryFormat(night);
            // Shows the score against the quota, for example 120 and 150 give "120 / 150".
            totalScoreText.text = $"{totalScore} / {quotaScore}";
        }

        public void ClOnGameOver(int totalScore, int quotaScore, int night)
        {
            Initialize(totalScore, quotaScore, night);
            BeginGameOverSequence();
        }

        public void BeginGameOverSequence()
        {
            StartCoroutine(UIGameOverRoutine());
        }

        /// <summary>
        /// Step order matters: the overlay comes first, Open next, and ShowResult last, so the
        /// panel takes input only after the result is visible.
        /// </summary>
        public System.Collections.IEnumerator UIGameOverRoutine()
        {
            // * Open bg overlay
            UIManager.Instance.uiGame.OpenInGameBgOverlay();

            yield return new WaitForSeconds(openDelay);

            Open();

            yield return new WaitForSeconds(showResultDelay);

            ShowResult();
        }

        public void ShowResult()
        {
            resultFader.FadeIn(true, -1f);
            AudioManager audioManager;
            if (Service.Get(out audioManager))
            {
                audioManager.PlayEvent(gameOverSFX, default(Vector3), 1f, true, null, true);
            }
            // * Hide continue button if not host
            bool isHost = GameManager.Instance != null && GameManager.Instance.isServer;
            // The continue button is active only on the server instance, or hidden if there is no
            // GameManager.
            continueButton.gameObject.SetActive(isHost);
            
            // * Allow user to interact with the panel
            canvasGroup.interactable = true;
            // Input is enabled last, which also makes IsOpen true.
            canvasGroup.blocksRaycasts = true;
        }
    }
}
