/*
 * Runs the game's front-end menu as a small state machine (Setup, Title, MainMenu, Options) and
 * animates post-processing exposure and depth of field between the states. Awake clones the volume
 * profile and builds the save slots. The owner must then call Initialise with a Triggers object,
 * which wires buttons, input and network events, applies stored settings and ends in
 * InitializeScene, which starts either the first-run setup screens or a jump straight to the main
 * menu. SetMenuState is the one gate between states. Play opens a save window whose slots start
 * the camera fly-in and then invoke the Play trigger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using OccaSoftware.AutoExposure.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;

namespace ZALVIFEN
{
    /// <summary>
    /// Implements ILocalised so Awake can register it with the LocalisationManager, which hands
    /// Localise a Translator for the text it owns.
    /// </summary>
    public class MenuController : MonoBehaviour, ILocalised
    {
        /// <summary>
        /// Setup is the first member and so the default value, which means _currentState starts as
        /// Setup before any transition has run.
        /// </summary>
        private enum MenuState
        {
            Setup,
            Title,
            MainMenu,
            Options
        }

        [Serializable]
        public class Triggers
        {
            public Action Play;
            public Action Quit;
        }

        /// <summary>
        /// Set only in Initialise. The button lambdas read it when clicked, so it must be assigned
        /// before any menu button can be used.
        /// </summary>
        private Triggers _triggers;

        [Header("References")]
        [SerializeField] private Camera _raycastCam;
        [SerializeField] private Volume _postProcessVolume;

        [Header("Transition Exposure Settings")]
        [SerializeField] float _setupStartingExposure = -10.0f;
        [SerializeField] float _titleExposure = -2.0f;
        [SerializeField] float _menuExposure = -1.2f;
        [Space(10f)]
        [SerializeField] float _setupToTitleExposureTime = 2.0f;
        [SerializeField] float _titleToMenuExposureTime = 1.0f;

        [Header("Transition Blur Settings")]
        [SerializeField] float _setupStartingBlur = 0.3f;
        [SerializeField] float _titleBlur = 0.3f;
        [SerializeField] float _menuBlur = 0.9f;
        [Space(10f)]
        [SerializeField] float _setupToTitleBlurTime = 1.0f;
        [SerializeField] float _titleToMenuBlurTime = 1.0f;

        [Header("Setup Menu")]
        [SerializeField] bool _forceSetup;
        /// <summary>
        /// PlayerPrefs key that InitializeScene sets to 1 when the setup screens begin.
        /// ApplyAllSettings reads it to decide whether to skip setup.
        /// </summary>
        [SerializeField] string _setupSkipKey;
        [SerializeField] UIFader _setupFader;
        [SerializeField] CanvasGroup _setupCanvasGroup;
        /// <summary>
        /// Ordered setup pages: index 0 is shown first, and _currentSetupStep indexes into this
        /// array as the continue button advances.
        /// </summary>
        [SerializeField] UIFader[] _setupScreens;
        [SerializeField] UICustomSlider _brightnessSetting;
        [SerializeField] UISettingDropdown _languageSetting;
        [SerializeField] Button _setupContinueButton;
        /// <summary>
        /// For each range, x and y are the HSV value endpoints that SetBrightness lerps between
        /// using brightness / 100.
        /// </summary>
        [SerializeField] UnityEngine.Vector2 _brightnessDarkRange;
        [SerializeField] UnityEngine.Vector2 _brightnessMediumRange;
        [SerializeField] UnityEngine.Vector2 _brightnessLightRange;
        [SerializeField] Image _brightnessDarkImage;
        [SerializeField] Image _brightnessMediumImage;
        [SerializeField] Image _brightnessLightImage;

        [Header("Title")]
        [SerializeField] UIFader _titleFader;
        [SerializeField] CanvasGroup _titleCanvasGroup;
        [SerializeField] UIFader _voiceFader;
        [SerializeField] CanvasGroup _voiceCanvasGroup;
        [SerializeField] UISettingDropdownString _microphoneSetting;
        [SerializeField] GameObject _noMicrophoneWarning;
        [SerializeField] TMP_Text _voiceText;
        [SerializeField] Button _skipButton;

        [Header("Main Menu")]
        [SerializeField] Transform _buttonContainer;
        [SerializeField] UIButton3D _playUIButton3D;
        [SerializeField] UIButton3D _offlineUIButton3D;
        [SerializeField] UIButton3D _optionsUIButton3D;
        [SerializeField] UIButton3D _quitUIButton3D;
        [SerializeField] UIFader _menuInfoFader;
        [SerializeField] Animator _logoAnim;
        [SerializeField] Animator _buttonsAnim;
        [SerializeField] Animator[] _candleAnims;

        [Header("Save Games")]
        [SerializeField] CanvasGroup _startGameCanvasGroup;
        [SerializeField] UIFader _saveWindowFader;
        [SerializeField] TMP_Text _savedGamesTitleText;
        [SerializeField] UISaveSlot _saveSlotPrefab;
        [SerializeField] Transform _saveSlotsContainer;
        [SerializeField] Button _saveWindowCloseButton;
        [SerializeField] UISettingDropdown _lobbyTypeSetting;
        /// <summary>
        /// Used both as dropdown labels and as localisation keys. The selected index is what
        /// SetLobbyType casts to the lobby enum.
        /// </summary>
        [SerializeField] string[] _lobbyTypeKeys;

        [Header("Options Menu")]
        [SerializeField] UISettings _uiSettings;
        [SerializeField] Button _uiSettingsCloseButton;
        [SerializeField] UIButton3D _backUIButton3D;

        [Space(10f)]
        [SerializeField] AnimationCurve _titleToMenuExposureCurve;
        [SerializeField] AnimationCurve _exposureCurve;
        [SerializeField] AnimationCurve _cameraPosCurve;

        [Header("Play Transition")]
        [SerializeField] float _gameTransitionDuration = 5.0f;
        [SerializeField] float _gameTransitionExposure = 6.0f;

        [Header("Localisation Keys")]
        [SerializeField] protected string savedGamesTitleLocalisationKey = "MENU_SAVE_TITLE";
        [SerializeField] protected string versionMismatchTitleLocalisationKey = "VERSION_MISMATCH_TITLE";
        [SerializeField] protected string versionMismatchTextLocalisationKey = "VERSION_MISMATCH_TEXT";
        [SerializeField] protected string versionMismatchOkLocalisationKey = "VERSION_MISMATCH_OK";
        [SerializeField] private string _steamInitErrorTitleKey = "ERROR_TITLE_STEAM_INIT";
        [SerializeField] private string _steamInitErrorMessageKey = "ERROR_MESSAGE_STEAM_INIT";
        [SerializeField] private string _steamInitErrorButtonKey = "ERROR_BUTTON_STEAM_INIT";
        [SerializeField] private string _playerKickedTitleKey = "PLAYER_KICKED_TITLE";
        [SerializeField] private string _playerKickedMessageKey = "PLAYER_KICKED_MESSAGE";
        [SerializeField] private string _playerKickedOkKey = "UI_OK";

        [Header("Version Mismatch")]
        [SerializeField] GameObject _versionMismatchWindow;
        [SerializeField] TMP_Text _versionMismatchTitle;
        [SerializeField] TMP_Text _versionMismatchText;
        [SerializeField] Button _versionMismatchOkButton;
        /// <summary>
        /// Disabled while the version-mismatch window is visible and re-enabled when it closes.
        /// Null entries are skipped both times.
        /// </summary>
        [SerializeField] List<Collider> _collidersToDisable;

        [Header("Modal popup")]
        [SerializeField] private UIModal _modal;

        [Header("Sounds")]
        [SerializeField] private EventReference _menuMusic;
        [SerializeField] private EventReference _titleCompleteSound;
        [SerializeField] private EventReference _startGameAudioClip;
        [SerializeField] private EventReference _openSaveWindowAudioClip;

        /// <summary>
        /// Compared with the active scene's build index by the two wait coroutines before they show
        /// their notices.
        /// </summary>
        private const int MENU_SCENE_BUILD_INDEX = 1;

        private MenuState _currentState;
        private int _currentSetupStep;

        /// <summary>
        /// Starts as an empty array rather than null, so Length can be read before BuildSaveSlots
        /// has run or when it builds nothing.
        /// </summary>
        private UISaveSlot[] _saveSlots = Array.Empty<UISaveSlot>();

        private AutoExposureOverride _exposureOverride;
        /// <summary>
        /// Captured in Awake before the exposure is forced dark, so MenuToGame_Transition can
        /// restore it.
        /// </summary>
        private float _baseExposure;

        private DepthOfField _depthOfField;
        private float _baseFocusDistance;

        /// <summary>
        /// Computed in ApplyAllSettings. Initialise and InitializeScene read it afterwards to
        /// choose the first-run or skip path.
        /// </summary>
        private bool _skipSetup;
        /// <summary>
        /// Becomes true only at the end of OpenSaveWindow, after its waits. Both CloseSaveWindow
        /// and the cancel handler test it.
        /// </summary>
        private bool _saveWindowOpen;

        private void Awake()
        {
            // Works on a runtime copy of the profile, so the exposure, blur and colour writes
            // below change only this copy and not the shared asset.
            _postProcessVolume.profile = Instantiate(_postProcessVolume.profile);

            // The profile must contain both an AutoExposureOverride and a DepthOfField, because
            // the lines after these lookups use both fields without a check.
            if (_postProcessVolume.profile.TryGet(out AutoExposureOverride exposure))
            {
                _exposureOverride = exposure;
            }

            if (_postProcessVolume.profile.TryGet(out DepthOfField depthOfField))
            {
                _depthOfField = depthOfField;
            }

            // Read before the next lines overwrite it, so the authored exposure survives for the
            // game-start transition.
            _baseExposure = _exposureOverride.evCompensation.value;
            _depthOfField.focusDistance.value = _baseFocusDistance;
            _exposureOverride.evCompensation.value = -10.0f;

            // The save window canvas stays invisible and non-interactive until OpenSaveWindow
            // enables it.
            _startGameCanvasGroup.alpha = 0f;
            _startGameCanvasGroup.interactable = false;

            _saveWindowFader.FadeOutInstant();

            _setupContinueButton.onClick.AddListener(OnAdvanceSetup);
            // Slots are built here, before Initialise, so they exist by the time Play can be
            // pressed. This needs the SaveManager service to be registered already.
            BuildSaveSlots();

            // Initialize version mismatch window (hidden by default)
            if (_versionMismatchWindow != null)
            {
                _versionMismatchWindow.SetActive(false);
            }

            // Registration is skipped silently when no LocalisationManager service exists, and
            // then Localise is never called from here.
            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.Register(this);
            }
        }

        /// <summary>
        /// Builds a modal with translated title, message and button, where the button's action
        /// quits the application. With no LocalisationManager it returns before showing anything or
        /// logging.
        /// </summary>
        public void ShowSteamInitError()
        {
            if (!Service.Get(out LocalisationManager localisationManager)) return;

            var title = localisationManager.CurrentTranslator.Translate(_steamInitErrorTitleKey);
            var message = localisationManager.CurrentTranslator.Translate(_steamInitErrorMessageKey);
            var buttonText = localisationManager.CurrentTranslator.Translate(_steamInitErrorButtonKey);

            _modal
                .Init()
                .Title(title)
                .Message(message)
                .AddButton(buttonText, Application.Quit)
                .Show();

            Debug.LogError("Steam Login Error: Please make sure Steam is running and you are logged in.");
        }

        /// <summary>
        /// Step order matters here: ApplyAllSettings must run before the _skipSetup test below
        /// because it computes that flag, and InitializeScene comes last because it reads the flag
        /// and sets the first state.
        /// </summary>
        public void Initialise(Triggers triggers)
        {
            _triggers = triggers;

            _playUIButton3D.onClick.AddListener(OnPlayButton);
            _optionsUIButton3D.onClick.AddListener(() => SetMenuState(MenuState.Options));
            _quitUIButton3D.onClick.AddListener(() => _triggers.Quit?.Invoke());
            _skipButton.onClick.AddListener(SkipTitle);
            _saveWindowCloseButton.onClick.AddListener(CloseSaveWindow);
            _backUIButton3D.onClick.AddListener(() => SetMenuState(MenuState.MainMenu));
            _uiSettingsCloseButton.onClick.AddListener(() => SetMenuState(MenuState.MainMenu));
            _uiSettings.OnOpen += () => SetMenuState(MenuState.Options);
            _uiSettings.OnClose += () => SetMenuState(MenuState.MainMenu);
            // Kept disabled until SetMenuState enters Options, the only state that enables it.
            _uiSettings.enabled = false;
            _uiSettings.Initialise();
            ApplyAllSettings();

            if (_lobbyTypeSetting != null)
            {
                // The dropdown is filled and localised from the same key list, so option index i
                // always corresponds to _lobbyTypeKeys[i] and to the lobby enum value i.
                _lobbyTypeSetting.PopulateOptions(_lobbyTypeKeys.ToList());
                _lobbyTypeSetting.OnSettingChanged.AddListener(SetLobbyType);

                if (Service.Get(out LocalisationManager localisationManager))
                {
                    _lobbyTypeSetting.Localise(localisationManager.CurrentTranslator, _lobbyTypeKeys.ToList());
                }
            }

            if (InputManager.Instance != null)
            {
                InputManager.Instance.ClearInputFocusStack();
            }

            // These three subscriptions are removed again in OnDestroy.
            UIManager.OnInputModeChangedAction += OnInputModeChanged;
            if (InputManager.Instance?.CancelAction != null)
            {
                InputManager.Instance.CancelAction.performed += OnCancelPerformed;
            }
            YapNetworkManager.OnVersionMismatchAction += OnVersionMismatchEvent;

            // Initialize version mismatch window
            if (_versionMismatchWindow != null)
            {
                // The OK button listener is added only when both the window and the button are
                // assigned.
                _versionMismatchWindow.SetActive(false);

                if (_versionMismatchOkButton != null)
                {
                    _versionMismatchOkButton.onClick.AddListener(CloseVersionMismatchWindow);
                }
            }

            // Check whether a version mismatch was flagged before returning to the menu
            if (YapNetworkManager.CheckAndClearVersionMismatch())
            {
                Debug.Log("[MenuController] Version mismatch detected, showing window");
                // The window is deferred until the menu scene is the active scene.
                StartCoroutine(WaitForMenuSceneAndShowVersionMismatchWindow());
            }

            // Check if we were kicked from lobby
            if (YapNetworkManager.CheckAndClearWasKickedFromLobby())
            {
                Debug.Log("[MenuController] Player was kicked from the lobby, showing window");
                StartCoroutine(WaitForMenuSceneAndShowKickedModalWindow());
            }

            // Voice is connected only on the first-run path, because the voice panel belongs to
            // the title step that follows setup.
            if (!_skipSetup)
            {
                InitializeVoice();
            }

            InitializeLanguageSelect();
            InitializeMicrophone();
            InitializeBrightness();
            InitializeScene();
        }

        /// <summary>
        /// Disconnects voice when the VoiceManager service exists and does nothing else. Event
        /// unsubscription happens in OnDestroy.
        /// </summary>
        public void Teardown()
        {
            if (!Service.Get(out VoiceManager voiceManager))
            {
                return;
            }

            voiceManager.Disconnect();
        }

        public void Localise(Translator translator)
        {
            // Also runs when Awake registers this object. That can be before Initialise has
            // populated the lobby dropdown.
            _savedGamesTitleText.text = translator.Translate(savedGamesTitleLocalisationKey);

            if (_versionMismatchTitle != null)
            {
                _versionMismatchTitle.text = translator.Translate(versionMismatchTitleLocalisationKey);
            }

            if (_versionMismatchText != null)
            {
                _versionMismatchText.text = translator.Translate(versionMismatchTextLocalisationKey);
            }

            if (_versionMismatchOkButton != null)
            {
                // Expects the OK button to have a TMP_Text among its children.
                _versionMismatchOkButton.GetComponentInChildren<TMP_Text>().text = translator.Translate(versionMismatchOkLocalisationKey);
            }

            if (_lobbyTypeSetting != null)
            {
                _lobbyTypeSetting.Localise(translator, _lobbyTypeKeys.ToList());
            }
        }

        private void InitializeVoice()
        {
            if (Service.Get(out VoiceManager voiceManager))
            {
                // The connection uses a fresh random GUID for both the id and the display name on
                // every call.
                var uuid = Guid.NewGuid().ToString();
                var name = Guid.NewGuid().ToString();

                voiceManager.Connect(uuid, name);

                voiceManager.OnLocalConnected += OnVoiceConnected;
                voiceManager.OnLocalDisconnected += OnVoiceDisconnected;
            }
        }

        /// <summary>
        /// Hooks transcription and starts recording, then shows every key phrase as plain text. For
        /// example, phrases "hello" and "open" give "hello open " with a trailing space.
        /// </summary>
        private void OnVoiceConnected(string userId, int actorNumber)
        {
            if (Service.Get(out VoiceManager voiceManager))
            {
                voiceManager.Vosk.OnTranscriptionResult += OnTranscriptionResultCallback;
                voiceManager.Vosk.StartRecording();
            }

            var keywords = voiceManager.GetKeyPhrases();
            var keywordQueue = keywords.Aggregate("", (current, keyword) => current + (keyword + " "));

            _voiceText.text = keywordQueue;
        }

        private void OnVoiceDisconnected()
        {
            if (Service.Get(out VoiceManager voiceManager))
            {
                voiceManager.Vosk.OnTranscriptionResult -= OnTranscriptionResultCallback;
                voiceManager.Vosk.StopRecording();
            }
        }

        /// <summary>
        /// Only the first recognised phrase is checked. Each key phrase that appears in it as a
        /// case-insensitive substring is wrapped in a green rich-text tag. For example, "Hello
        /// there" with phrases "hello" and "open" gives "&lt;color=green&gt;hello&lt;/color&gt;
        /// open ".
        /// </summary>
        private void OnTranscriptionResultCallback(RecognitionResult result)
        {
            // An empty result leaves the previous highlighting on screen.
            if (result.Phrases.Length == 0)
            {
                return;
            }

            var text = result.Phrases[0].Text;
            var formattedText = "";

            if (!Service.Get(out VoiceManager voiceManager))
            {
                return;
            }

            var keywords = voiceManager.GetKeyPhrases();

            foreach (var keyword in keywords)
            {
                if (text.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    formattedText += $"<color=green>{keyword}</color> ";
                    continue;
                }

                formattedText += $"{keyword} ";
            }

            _voiceText.text = formattedText;
        }

        /// <summary>
        /// From Title this runs the title-to-menu transition. From any other state SetMenuState
        /// only records MainMenu, with no animation.
        /// </summary>
        private void SkipTitle()
        {
            SetMenuState(MenuState.MainMenu);
        }

        private void OnPlayButton()
        {
            StartCoroutine(OpenSaveWindow());
        }

        /// <summary>
        /// Everything here depends on the VoiceManager service. Without it the dropdown is never
        /// filled and the device events are never hooked.
        /// </summary>
        private void InitializeMicrophone()
        {
            if (Service.Get(out VoiceManager voiceManager))
            {
                var microphones = Microphone.devices;

                _microphoneSetting.PopulateOptions(microphones.ToList());

                // With no devices the warning is shown and the dropdown is hidden. The same rule
                // is repeated when the device list changes.
                var noMicrophone = microphones.Length == 0;

                _noMicrophoneWarning.SetActive(noMicrophone);
                _microphoneSetting.gameObject.SetActive(!noMicrophone);

                _microphoneSetting.OnSettingChanged.AddListener(SetMicrophone);

                // Subscribe to events from the centralized VoiceManager
                voiceManager.OnMicrophoneDevicesChanged += OnMicrophoneDevicesChanged;
                voiceManager.OnMicrophoneDeviceChanged += OnMicrophoneDeviceChanged;
            }
        }

        private void OnMicrophoneDevicesChanged(string[] devices)
        {
            _microphoneSetting.PopulateOptions(devices.ToList());

            var noMicrophone = devices.Length == 0;
            _noMicrophoneWarning.SetActive(noMicrophone);
            _microphoneSetting.gameObject.SetActive(!noMicrophone);
        }

        /// <summary>
        /// The no-notify setter keeps this external change from firing SetMicrophone back into the
        /// VoiceManager. Empty names are ignored.
        /// </summary>
        private void OnMicrophoneDeviceChanged(string deviceName)
        {
            if (!string.IsNullOrEmpty(deviceName))
            {
                _microphoneSetting.SetValueNoNotify(deviceName);
            }
        }

        /// <summary>
        /// Only the listener is added here. The initial brightness is applied earlier through
        /// ApplyAllSettings.
        /// </summary>
        private void InitializeBrightness()
        {
            _brightnessSetting.OnSettingChanged.AddListener(SetBrightness);
        }

        private void InitializeLanguageSelect()
        {
            if (Service.Get(out LocalisationManager localisationManager))
            {
                var localisations = localisationManager.Localisations;
                // Option order matches the Localisations order, so a dropdown index is also an
                // index into that list.
                var localisationOptions = localisations.Select(x => x.LanguageName).ToList();

                // List.FindIndex gives -1 when no localisation matches the current translator's
                // language.
                var currentLanguageIndex =
                    localisations.FindIndex(x => x.Language == localisationManager.CurrentTranslator.Language);

                _languageSetting.PopulateOptions(localisationOptions);
                _languageSetting.SetValueNoNotify(currentLanguageIndex);
            }
            else
            {
                _languageSetting.gameObject.SetActive(false);
                // The listener below is still attached, even though the dropdown is hidden on this
                // path.
                Debug.LogWarning("[UISettings] Unable to localise dropdown options");
            }

            _languageSetting.OnSettingChanged.AddListener(SetLanguage);
        }

        /// <summary>
        /// Puts every panel, animator and post effect into its hidden or dark starting state, then
        /// takes either the skip path or the first-run setup path.
        /// </summary>
        private void InitializeScene()
        {
            _exposureOverride.evCompensation.value = _setupStartingExposure;
            _depthOfField.focusDistance.value = _setupStartingBlur;
            _voiceText.text = "";

            _setupFader.FadeOutInstant();
            _setupCanvasGroup.interactable = false;
            _setupCanvasGroup.blocksRaycasts = false;
            _titleFader.FadeOutInstant();
            _titleCanvasGroup.interactable = false;
            _titleCanvasGroup.blocksRaycasts = false;
            _voiceFader.FadeOutInstant();
            _voiceCanvasGroup.interactable = false;
            _voiceCanvasGroup.blocksRaycasts = false;
            _menuInfoFader.FadeOutInstant();
            _logoAnim.SetBool("Visible", false);
            _buttonsAnim.SetBool("Visible", false);

            foreach (var candle in _candleAnims)
            {
                candle.SetBool("isOn", false);
            }

            foreach (var screen in _setupScreens)
            {
                // Compared by reference with the first element, so only that screen starts visible
                // and every other screen is hidden.
                if (screen == _setupScreens[0])
                {
                    screen.FadeInInstant();
                    continue;
                }

                screen.FadeOutInstant();
            }

            // Skip path: forcing _currentState to Title lets SetMenuState(MainMenu) match the
            // Title-to-MainMenu case, which runs the full menu reveal.
            if (_skipSetup)
            {
                _voiceFader.FadeOutInstant();
                _setupFader.FadeOutInstant();

                // The step is moved to the last screen so later refocusing indexes a valid entry.
                _currentSetupStep = _setupScreens.Length - 1;
                _currentState = MenuState.Title;

                SetMenuState(MenuState.MainMenu);

                return;
            }

            _setupFader.FadeIn();
            _setupCanvasGroup.interactable = true;
            _setupCanvasGroup.blocksRaycasts = true;

            _currentSetupStep = 0;

            // On the first run _currentState is already Setup, so this call returns early. The
            // first screen is shown by SetSetupScreen instead.
            SetMenuState(MenuState.Setup);
            SetSetupScreen(_currentSetupStep);

            // The skip flag is stored as soon as setup begins, so the next launch skips setup even
            // if these screens were not finished.
            PlayerPrefs.SetInt(_setupSkipKey, 1);
        }

        /// <summary>
        /// Returns before doing anything, including the settings toggle, when the target is already
        /// current. Only the four adjacent pairs below play a transition. Any other change, such as
        /// Setup to MainMenu, only records the new state.
        /// </summary>
        private void SetMenuState(MenuState targetState)
        {
            if (_currentState == targetState)
            {
                return;
            }

            switch (_currentState)
            {
                case MenuState.Setup when targetState == MenuState.Title:
                {
                    SetupToTitle_Transition();
                    break;
                }
                case MenuState.Title when targetState == MenuState.MainMenu:
                {
                    TitleToMenu_Transition();
                    break;
                }
                case MenuState.MainMenu when targetState == MenuState.Options:
                {
                    MenuToOptions_Transition();
                    break;
                }
                case MenuState.Options when  targetState == MenuState.MainMenu:
                {
                    OptionsToMenu_Transition();
                    break;
                }
            }

            _currentState = targetState;

            // Settings input is live only in Options and is disabled on every other state change.
            _uiSettings.enabled = targetState == MenuState.Options;
        }

        /// <summary>
        /// Fades out the current page and advances. For example, with 3 screens, a click on step 2
        /// moves to step 3, and since 3 &gt;= 3 the menu enters Title. The voice panel then fades
        /// in at once, while the title panel waits for the transition's delay.
        /// </summary>
        private void OnAdvanceSetup()
        {
            _setupScreens[_currentSetupStep].FadeOut();
            _currentSetupStep += 1;

            if (_currentSetupStep >= _setupScreens.Length)
            {
                SetMenuState(MenuState.Title);
                _voiceFader.FadeIn();
                _voiceCanvasGroup.interactable = true;
                _voiceCanvasGroup.blocksRaycasts = true;
                return;
            }

            SetSetupScreen(_currentSetupStep);
        }

        private void SetSetupScreen(int setupStep)
        {
            _setupScreens[setupStep].FadeIn();
            FocusSetupScreenDefaultSelectable(setupStep);
        }

        /// <summary>
        /// Focuses the first Selectable under the page, falling back to the continue button when
        /// the page has none.
        /// </summary>
        private void FocusSetupScreenDefaultSelectable(int setupStep)
        {
            var selectable = _setupScreens[setupStep].GetComponentInChildren<Selectable>();

            if (selectable == null)
            {
                selectable = _setupContinueButton;
            }

            if (selectable != null)
            {
                UIManager.Focus(selectable.gameObject);
            }
        }

        /// <summary>
        /// Same lookup for the voice panel, falling back to the skip button.
        /// </summary>
        private void FocusTitleDefaultSelectable()
        {
            var selectable = _voiceCanvasGroup.GetComponentInChildren<Selectable>();

            if (selectable == null)
            {
                selectable = _skipButton;
            }

            if (selectable != null)
            {
                UIManager.Focus(selectable.gameObject);
            }
        }

        /// <summary>
        /// Acts only on a switch to gamepad, so there is always something focused to navigate from.
        /// An open save window takes precedence over the Play button in MainMenu. Options leaves
        /// focus to the settings UI.
        /// </summary>
        private void OnInputModeChanged(InputMode inputMode)
        {
            if (inputMode != InputMode.Gamepad)
            {
                return;
            }

            switch (_currentState)
            {
                case MenuState.Setup:
                    FocusSetupScreenDefaultSelectable(_currentSetupStep);
                    break;

                case MenuState.Title:
                    FocusTitleDefaultSelectable();
                    break;

                case MenuState.MainMenu:
                    if (_saveWindowOpen)
                    {
                        FocusSaveWindowDefaultSelectable();
                        break;
                    }

                    UIManager.Focus(_playUIButton3D.gameObject);
                    break;

                case MenuState.Options:
                    break;
            }
        }

        /// <summary>
        /// Cancel does nothing unless the save window is open. Other states ignore it here.
        /// </summary>
        private void OnCancelPerformed(InputAction.CallbackContext context)
        {
            if (!_saveWindowOpen)
            {
                return;
            }

            CloseSaveWindow();
        }

        /// <summary>
        /// Does nothing without a SaveManager or when the window is already open. Otherwise it
        /// activates and initialises up to min(SlotCount, built slots) slots. For example, with
        /// SlotCount 3 and 3 slots built, all three are shown, each bound to MenuToGame_Transition.
        /// </summary>
        private IEnumerator OpenSaveWindow()
        {
            if (!Service.Get(out SaveManager saveManager))
            {
                yield break;
            }

            if (_saveWindowOpen)
            {
                yield break;
            }

            var visibleSlots = Mathf.Min(saveManager.SlotCount, _saveSlots.Length);

            for (var i = 0; i < visibleSlots; i++)
            {
                if (_saveSlots[i] == null)
                {
                    continue;
                }

                // The lambda reads _triggers.Play when a slot is chosen, not when the window
                // opens.
                _saveSlots[i].Initialize(i, () => MenuToGame_Transition(_triggers.Play));
                _saveSlots[i].gameObject.SetActive(true);
            }

            // The 3D menu buttons are locked while the window is up. CloseSaveWindow unlocks them
            // again.
            _playUIButton3D.ToggleInteractable(false);
            _offlineUIButton3D.ToggleInteractable(false);
            _optionsUIButton3D.ToggleInteractable(false);
            _quitUIButton3D.ToggleInteractable(false);

            _saveWindowFader.FadeIn();

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(_openSaveWindowAudioClip);
            }

            // Interaction is enabled halfway through the fade. For example, a 0.4 s fade enables
            // it at 0.2 s.
            yield return new WaitForSeconds(_saveWindowFader.FadeDuration / 2f);

            _startGameCanvasGroup.interactable = true;
            _startGameCanvasGroup.blocksRaycasts = true;

            // Gamepad focus is set only after the end of the frame, after the slots activated
            // above have been through a frame.
            yield return new WaitForEndOfFrame();

            if (InputManager.Instance.InputMode == InputMode.Gamepad)
            {
                FocusSaveWindowDefaultSelectable();
            }

            // Set only after the waits above, so until then CloseSaveWindow and the cancel action
            // treat the window as closed.
            _saveWindowOpen = true;
        }

        /// <summary>
        /// Focuses the first slot, and does nothing when no slots exist or the first one is
        /// missing.
        /// </summary>
        private void FocusSaveWindowDefaultSelectable()
        {
            if (_saveSlots.Length == 0 || _saveSlots[0] == null)
            {
                return;
            }

            UIManager.Focus(_saveSlots[0].gameObject);
        }

        /// <summary>
        /// Creates one inactive slot instance per save slot under the container. When references
        /// are missing, there is no SaveManager or the count is 0 or less, it leaves an empty array
        /// and no navigation is set up.
        /// </summary>
        private void BuildSaveSlots()
        {
            if (_saveSlotPrefab == null || _saveSlotsContainer == null)
            {
                Debug.LogWarning("[MenuController] Save slot prefab or container is not assigned; no save slots will be shown.");
                _saveSlots = Array.Empty<UISaveSlot>();
                return;
            }

            if (!Service.Get(out SaveManager saveManager) || saveManager.SlotCount <= 0)
            {
                _saveSlots = Array.Empty<UISaveSlot>();
                return;
            }

            _saveSlots = new UISaveSlot[saveManager.SlotCount];

            for (var i = 0; i < saveManager.SlotCount; i++)
            {
                var instance = Instantiate(_saveSlotPrefab, _saveSlotsContainer);
                instance.gameObject.SetActive(false);
                _saveSlots[i] = instance;
            }

            ConfigureSaveWindowVerticalNavigation();
        }

        /// <summary>
        /// Wires up/down navigation between the save slots and the lobby type dropdown.
        /// </summary>
        private void ConfigureSaveWindowVerticalNavigation()
        {
            var slotCount = _saveSlots.Length;
            if (slotCount == 0)
            {
                return;
            }

            // The lobby type dropdown's selectable joins the vertical loop when it exists.
            var cancelOpt = _lobbyTypeSetting != null ? _lobbyTypeSetting.PropertySelectable : null;

            // With the dropdown and 3 slots: slot 0 goes up to the dropdown, slot 2 goes down to
            // it, and the slots in between link to their neighbours. Without the dropdown the list
            // wraps: slot 0 goes up to slot 2 and slot 2 goes down to slot 0.
            for (var i = 0; i < slotCount; i++)
            {
                var slot = _saveSlots[i].Selectable;
                // A slot without a Selectable gets no navigation, though its neighbours may still
                // point at it.
                if (slot == null)
                {
                    continue;
                }

                Selectable upTarget;
                Selectable downTarget;

                if (cancelOpt != null)
                {
                    upTarget = i == 0 ? cancelOpt : _saveSlots[i - 1].Selectable;
                    downTarget = i == slotCount - 1 ? cancelOpt : _saveSlots[i + 1].Selectable;
                }
                else
                {
                    upTarget = i == 0 ? _saveSlots[slotCount - 1].Selectable : _saveSlots[i - 1].Selectable;
                    downTarget = i == slotCount - 1 ? _saveSlots[0].Selectable : _saveSlots[i + 1].Selectable;
                }

                // Explicit mode with left and right cleared keeps gamepad movement strictly
                // vertical inside the window.
                var slotNav = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = upTarget,
                    selectOnDown = downTarget,
                    selectOnLeft = null,
                    selectOnRight = null,
                };
                slot.navigation = slotNav;
            }

            if (cancelOpt == null)
            {
                return;
            }

            var topSlot = _saveSlots[0].Selectable;
            var bottomSlot = _saveSlots[slotCount - 1].Selectable;
            if (topSlot == null || bottomSlot == null)
            {
                return;
            }

            // Closes the loop from the dropdown: up goes to the bottom slot and down to the top
            // slot.
            var dropdownNav = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = bottomSlot,
                selectOnDown = topSlot,
                selectOnLeft = null,
                selectOnRight = null,
            };
            cancelOpt.navigation = dropdownNav;
        }

        /// <summary>
        /// Reverses OpenSaveWindow: it unlocks the menu buttons, blocks input before fading out,
        /// and returns gamepad focus to Play.
        /// </summary>
        private void CloseSaveWindow()
        {
            if (!_saveWindowOpen)
            {
                return;
            }

            _playUIButton3D.ToggleInteractable(true);
            _offlineUIButton3D.ToggleInteractable(true);
            _optionsUIButton3D.ToggleInteractable(true);
            _quitUIButton3D.ToggleInteractable(true);

            _startGameCanvasGroup.blocksRaycasts = false;
            _startGameCanvasGroup.interactable = false;
            _saveWindowFader.FadeOut();

            if (InputManager.Instance.InputMode == InputMode.Gamepad)
            {
                UIManager.Focus(_playUIButton3D.gameObject);
            }

            _saveWindowOpen = false;
        }

        /// <summary>
        /// Clears focus, waits 0.1 s, fades setup out, runs the exposure and blur changes in
        /// parallel, waits for the longer of the two, then reveals the title and focuses it.
        /// </summary>
        private void SetupToTitle_Transition()
        {
            StartCoroutine(GoToDisclaimer());

            IEnumerator GoToDisclaimer()
            {
                UIManager.Focus(null);

                yield return new WaitForSeconds(0.1f);

                _setupFader.FadeOut();
                _setupCanvasGroup.interactable = false;
                _setupCanvasGroup.blocksRaycasts = false;

                // The exposure ramp starts from whatever exposure is current. That is the setup
                // starting value unless something changed it.
                StartCoroutine(ChangeExposure(_titleExposure, _exposureOverride.evCompensation.value, _setupToTitleExposureTime));
                StartCoroutine(ChangeFocusDistance(_titleBlur, _setupStartingBlur, _setupToTitleBlurTime));

                yield return new WaitForSeconds(Mathf.Max(_setupToTitleBlurTime, _setupToTitleExposureTime));

                _titleFader.FadeIn();
                _titleCanvasGroup.interactable = true;
                _titleCanvasGroup.blocksRaycasts = true;

                FocusTitleDefaultSelectable();
            }
        }

        /// <summary>
        /// Timed reveal: 1 s, hide voice and title, start music, blur and exposure in parallel,
        /// wait for the longer one, logo, 1.1 s, candles, 0.25 s, buttons and info text (delayed
        /// 1.5 s), 1 s, gamepad focus, 0.5 s, disconnect voice. With both times at 1 s the whole
        /// reveal takes 4.85 s.
        /// </summary>
        private void TitleToMenu_Transition()
        {
            StartCoroutine(GoToController());

            IEnumerator GoToController()
            {
                UIManager.Focus(null);

                yield return new WaitForSeconds(1f);
                _voiceFader.FadeOut();
                _voiceCanvasGroup.interactable = false;
                _voiceCanvasGroup.blocksRaycasts = false;
                _titleFader.FadeOut();
                _titleCanvasGroup.interactable = false;
                _titleCanvasGroup.blocksRaycasts = false;

                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.StartMenuMusic();
                }
                StartCoroutine(ChangeFocusDistance(_menuBlur, _titleBlur, _titleToMenuBlurTime));
                StartCoroutine(ChangeExposure(_menuExposure, _titleExposure, _titleToMenuExposureTime, _titleToMenuExposureCurve));


                yield return new WaitForSeconds(Mathf.Max(_titleToMenuBlurTime, _titleToMenuExposureTime));

                _logoAnim.SetBool("Visible", true);
                yield return new WaitForSeconds(1.1f);

                foreach(var candle in _candleAnims)
                {
                    candle.SetBool("isOn", true);
                }

                yield return new WaitForSeconds(0.25f);
                _buttonsAnim.SetBool("Visible", true);
                _menuInfoFader.delay = 1.5f;
                _menuInfoFader.FadeIn();
                yield return new WaitForSeconds(1f);

                if (InputManager.Instance.InputMode == InputMode.Gamepad)
                {
                    UIManager.Focus(_playUIButton3D.gameObject);
                }

                yield return new WaitForSeconds(0.5f);

                if (Service.Get(out VoiceManager voiceManager))
                {
                    voiceManager.Disconnect();
                }
            }
        }

        /// <summary>
        /// Closes the save window and resets exposure to the authored base before the fly-in, so
        /// the per-frame ramp starts from that base.
        /// </summary>
        private void MenuToGame_Transition(Action onComplete)
        {
            CloseSaveWindow();
            _exposureOverride.evCompensation.value = _baseExposure;

            StartCoroutine(GameStart());

            IEnumerator GameStart()
            {
                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(_startGameAudioClip);
                }
                var camTransform = Camera.main.transform;
                var startPos = camTransform.position;
                // Keeps the camera's x and y and moves only z toward 4.
                var targetPos = new Vector3(camTransform.position.x, camTransform.position.y, 4f);

                var currentTime = 0f;

                _menuInfoFader.FadeOut(true, 0f);
                _buttonsAnim.SetBool("Visible", false);

                // Each frame, norm = elapsed / _gameTransitionDuration, clamped to 0..1. For
                // example, 2.5 s into a 5 s transition gives 0.5. The loop ends only when z is
                // within 0.01 of 4, so _cameraPosCurve must reach about 1 for Play to be invoked.
                while (Mathf.Abs(camTransform.position.z - targetPos.z) > 0.01f)
                {
                    currentTime += Time.deltaTime;
                    var norm = Mathf.Clamp01(currentTime / _gameTransitionDuration);

                    camTransform.position = Vector3.Lerp(startPos, targetPos, _cameraPosCurve.Evaluate(norm));
                    _exposureOverride.evCompensation.value = Mathf.Lerp(_baseExposure, _gameTransitionExposure, _exposureCurve.Evaluate(norm));

                    yield return null;
                }

                if (Service.Get(out VoiceManager voiceManager))
                {
                    voiceManager.Disconnect();
                }

                // Voice is disconnected before Play is invoked, so the game starts with no menu
                // voice session.
                onComplete?.Invoke();
            }
        }

        /// <summary>
        /// Reached from both the options button and the settings' own OnOpen event. The IsOpen
        /// check keeps settings that opened themselves from being opened again.
        /// </summary>
        private void MenuToOptions_Transition()
        {
            if (!_uiSettings.IsOpen)
            {
                _uiSettings.OpenSettings();
            }

            _playUIButton3D.ToggleInteractable(false);
            _offlineUIButton3D.ToggleInteractable(false);
            _optionsUIButton3D.ToggleInteractable(false);
            _quitUIButton3D.ToggleInteractable(false);
        }

        /// <summary>
        /// Mirrors MenuToOptions_Transition, and on gamepad returns focus to the options button
        /// that opened the settings.
        /// </summary>
        private void OptionsToMenu_Transition()
        {
            if (_uiSettings.IsOpen)
            {
                _uiSettings.CloseSettings();
            }

            _playUIButton3D.ToggleInteractable(true);
            _offlineUIButton3D.ToggleInteractable(true);
            _optionsUIButton3D.ToggleInteractable(true);
            _quitUIButton3D.ToggleInteractable(true);

            if (InputManager.Instance.InputMode == InputMode.Gamepad)
            {
                UIManager.Focus(_optionsUIButton3D.gameObject);
            }
        }

        /// <summary>
        /// Setup is skipped only when it is not forced and the stored key equals 1. The stored
        /// microphone and brightness are pushed through their setters. Lobby type defaults to index
        /// 1 when no value has been saved.
        /// </summary>
        private void ApplyAllSettings()
        {
            _skipSetup = !_forceSetup && PlayerPrefs.GetInt(_setupSkipKey, 0) == 1;

            SetMicrophone(_uiSettings.MicrophoneSetting.GetValue());
            SetBrightness(_uiSettings.BrightnessSetting.GetValue());
            
            var lobbyTypeIndex = PlayerPrefs.GetInt("LobbyType", 1);
            SetLobbyType(lobbyTypeIndex);
        }

        /// <summary>
        /// Empty names are ignored. Otherwise it sets the device on the VoiceManager when one
        /// exists and always records it in the settings.
        /// </summary>
        private void SetMicrophone(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
            {
                return;
            }

            if (Service.Get(out VoiceManager voiceManager))
            {
                voiceManager.SetMicrophone(deviceName);
            }

            _uiSettings.MicrophoneSetting.SetValue(deviceName);
        }

        /// <summary>
        /// Treats value as a percentage. For example, 80 gives normVal 0.8, which sets postExposure
        /// to 1.0 on the cloned profile. Each preview image becomes a grey whose brightness is
        /// lerped within its range, and its alpha is normVal. For example, a range of (0.1, 0.3) at
        /// 50 gives brightness 0.2 and alpha 0.5.
        /// </summary>
        public void SetBrightness(int value)
        {
            _uiSettings.BrightnessSetting.SetValue(value);
            float normVal = value / 100f;

            if (_postProcessVolume != null)
            {
                if (_postProcessVolume.profile.TryGet<ColorAdjustments>(out var colorAdjustments))
                {
                    colorAdjustments.postExposure.value = normVal * 1.25f;
                }
            }

            var darkImageColor = Color.HSVToRGB(0, 0, Mathf.Lerp(_brightnessDarkRange.x, _brightnessDarkRange.y, normVal));
            var mediumImageColor = Color.HSVToRGB(0, 0, Mathf.Lerp(_brightnessMediumRange.x, _brightnessMediumRange.y, normVal));
            var lightImageColor = Color.HSVToRGB(0, 0, Mathf.Lerp(_brightnessLightRange.x, _brightnessLightRange.y, normVal));

            darkImageColor.a = normVal;
            mediumImageColor.a = normVal;
            lightImageColor.a = normVal;

            _brightnessDarkImage.color = darkImageColor;
            _brightnessMediumImage.color = mediumImageColor;
            _brightnessLightImage.color = lightImageColor;
        }

        /// <summary>
        /// Only forwards the index to the settings' language setting, which is expected to apply
        /// the change.
        /// </summary>
        private void SetLanguage(int index)
        {
            _uiSettings.LanguageSetting.SetValue(index);
        }

        /// <summary>
        /// The index is cast straight to the lobby enum, and it is stored under "LobbyType" even
        /// when no SteamController service exists.
        /// </summary>
        private void SetLobbyType(int index)
        {
            if (Service.Get(out SteamController steamController))
            {
                steamController.DefaultLobbyType = (SteamLobbyType)index;
            }

            PlayerPrefs.SetInt("LobbyType", index);
        }

        /// <summary>
        /// StopAllCoroutines stops every coroutine on this behaviour, including running transitions
        /// and scene waits, before the camera move begins.
        /// </summary>
        private void MoveCamera(Vector3 targetPos, Vector3 originalPos, float speed, bool showMenuInfo = false)
        {
            StopAllCoroutines();
            StartCoroutine(ChangeCamPosition());

            IEnumerator ChangeCamPosition()
            {
                var camTransform = Camera.main.transform;

                _menuInfoFader.FadeIn(showMenuInfo, 1);

                yield return new WaitForEndOfFrame();

                // Each frame covers a fraction deltaTime * speed of the remaining distance. For
                // example, at speed 5 and 60 fps that is about 8% per frame. The move ends within
                // 0.001 units of the target.
                while (Vector3.Distance(camTransform.position, targetPos) > 0.001f)
                {
                    camTransform.position = Vector3.Lerp(camTransform.position, targetPos, Time.deltaTime * speed);
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Runs for time seconds and uses _exposureCurve when no curve is given. Each frame lerps
        /// the current exposure toward the target by curve(norm), so the steps build on each other.
        /// A time of zero or less exits without changing anything.
        /// </summary>
        IEnumerator ChangeExposure(float targetExposure, float startingExposure, float time, AnimationCurve curve = null)
        {
            curve ??= _exposureCurve;
            var currentTime = 0.0f;

            while (currentTime < time)
            {
                currentTime += Time.deltaTime;

                var norm = Mathf.Clamp01(currentTime / time);

                _exposureOverride.evCompensation.value = Mathf.Lerp(_exposureOverride.evCompensation.value, targetExposure, curve.Evaluate(norm));

                yield return null;
            }
        }

        /// <summary>
        /// Unlike the exposure ramp, this lerps from the given start to the target, so a curve that
        /// ends at 1 lands exactly on the target. It also uses _exposureCurve when no curve is
        /// given.
        /// </summary>
        IEnumerator ChangeFocusDistance(float targetFocusDistance, float startingFocusDistance, float time, AnimationCurve curve = null)
        {
            curve ??= _exposureCurve;
            var currentTime = 0.0f;

            while (currentTime < time)
            {
                currentTime += Time.deltaTime;

                var norm = Mathf.Clamp01(currentTime / time);

                _depthOfField.focusDistance.value = Mathf.Lerp(startingFocusDistance, targetFocusDistance, curve.Evaluate(norm));

                yield return null;
            }
        }

        /// <summary>
        /// Converts a linear amplitude to decibels. For example, 0.5 gives about -6.02 dB. Values
        /// at or below 0.0001 are clamped, which gives a floor of -80 dB.
        /// </summary>
        private float ConvertToDecibel(float value)
        {
            return Mathf.Log10(Mathf.Max(value, 0.0001f)) * 20;
        }

        /// <summary>
        /// Removes the static and service subscriptions made in Initialise and
        /// InitializeMicrophone, so this destroyed object is no longer called back.
        /// </summary>
        private void OnDestroy()
        {
            _microphoneSetting.OnSettingChanged.RemoveListener(SetMicrophone);
            _brightnessSetting.OnSettingChanged.RemoveListener(SetBrightness);
            UIManager.OnInputModeChangedAction -= OnInputModeChanged;

            if (InputManager.Instance?.CancelAction != null)
            {
                InputManager.Instance.CancelAction.performed -= OnCancelPerformed;
            }

            YapNetworkManager.OnVersionMismatchAction -= OnVersionMismatchEvent;

            if (Service.Get(out VoiceManager voiceManager))
            {
                voiceManager.OnLocalConnected -= OnVoiceConnected;
                voiceManager.OnLocalDisconnected -= OnVoiceDisconnected;
                voiceManager.OnMicrophoneDevicesChanged -= OnMicrophoneDevicesChanged;
                voiceManager.OnMicrophoneDeviceChanged -= OnMicrophoneDeviceChanged;
            }
        }

        /// <summary>
        /// Event handler for version mismatch notification.
        /// </summary>
        private void OnVersionMismatchEvent()
        {
            // Uses the same deferred path as the startup check, in case the event fires while the
            // menu scene is not yet active.
            StartCoroutine(WaitForMenuSceneAndShowVersionMismatchWindow());
        }

        private IEnumerator WaitForMenuSceneAndShowVersionMismatchWindow()
        {
            // Wait until we're back in the menu scene (may take a frame or two after scene transition)
            while (SceneManager.GetActiveScene().buildIndex != MENU_SCENE_BUILD_INDEX)
            {
                yield return null;
            }

            ShowVersionMismatchWindow();
        }

        /// <summary>
        /// Shows the window, whose text Localise filled in earlier, and disables the listed
        /// colliders until CloseVersionMismatchWindow re-enables them.
        /// </summary>
        private void ShowVersionMismatchWindow()
        {
            Debug.Log("[MenuController] ShowVersionMismatchWindow called");

            if (_versionMismatchWindow != null)
            {
                Debug.Log("[MenuController] Activating version mismatch window");
                _versionMismatchWindow.SetActive(true);
            }
            else
            {
                Debug.LogWarning("[MenuController] Version mismatch window is null!");
            }

            if (_collidersToDisable != null)
            {
                foreach (var col in _collidersToDisable)
                {
                    if (col == null) { continue; }
                    col.enabled = false;
                }
            }
        }

        private void CloseVersionMismatchWindow()
        {
            if (_versionMismatchWindow != null)
            {
                _versionMismatchWindow.SetActive(false);
            }

            if (_collidersToDisable != null)
            {
                foreach (var col in _collidersToDisable)
                {
                    if (col == null) { continue; }
                    col.enabled = true;
                }
            }
        }

        private IEnumerator WaitForMenuSceneAndShowKickedModalWindow()
        {
            // Wait until we're back in the menu scene (may take a frame or two after scene transition)
            while (SceneManager.GetActiveScene().buildIndex != MENU_SCENE_BUILD_INDEX)
            {
                yield return null;
            }

            ShowKickedModal();
        }

        /// <summary>
        /// Uses the same translated-modal pattern as ShowSteamInitError and skips the modal when no
        /// LocalisationManager exists. The button's own callback does nothing.
        /// </summary>
        private void ShowKickedModal()
        {
            if (!Service.Get(out LocalisationManager localisationManager)) return;

            var title = localisationManager.CurrentTranslator.Translate(_playerKickedTitleKey);
            var message = localisationManager.CurrentTranslator.Translate(_playerKickedMessageKey);
            var buttonText = localisationManager.CurrentTranslator.Translate(_playerKickedOkKey);

            _modal
                .Init()
                .Title(title)
                .Message(message)
                .AddButton(buttonText, () => { })
                .Show();
        }
    }
}
