/*
 * Runs the in-game settings panel. Awake fills the dropdowns and wires each control's change event
 * to a setter, and each setter pushes the value into the audio, camera, input, screen, quality,
 * voice or UI systems. ApplyAllSettings sends the stored control values through those same
 * setters; it runs from Initialise and again whenever the local pawn changes. Opening and closing
 * the panel fades it, pushes or pops this object on the input focus stack, locks input, hooks the
 * cancel action and chooses a UI element to focus; the settings input action toggles between the
 * two. Changes to the screen flow back the other way, updating the screen-mode and resolution
 * dropdowns without calling their setters, and rebind overrides are stored in PlayerPrefs between
 * Awake and OnDisable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
using ZALVIFEN.Npc.Spider;

namespace ZALVIFEN
{
    /// <summary>
    /// Awake only fills options and registers listeners. Nothing reaches the game until Initialise
    /// runs ApplyAllSettings, and the tab buttons do nothing until Initialise wires them through
    /// InitSections.
    /// </summary>
    public class UISettings : MonoBehaviour
    {
        /// <summary>
        /// Name of the exposed AudioMixer parameter that SetMasterVolume writes in decibels. It
        /// must match a parameter exposed on masterMixer, or SetFloat changes nothing.
        /// </summary>
        public const string MASTER_VOLUME_PARAM = "MasterVolume";

        [Header("Config")]
        [SerializeField] GameObject settingsPanel = null;

        /// <summary>
        /// OpenSettings and CloseSettings show and hide the panel only through this fader.
        /// settingsPanel itself is deactivated once in Awake and is otherwise used for layout
        /// rebuilds and the focus check in OpenSettings.
        /// </summary>
        [SerializeField] UIFader settingsPanelFade = null;
        [SerializeField] EventReference openSfx = default;
        [SerializeField] EventReference closeSfx = default;

        /// <summary>
        /// sections[0] is the default tab. Awake reads its TabButton as the fallback focus target,
        /// so the array needs at least one entry even though InitSections checks the length.
        /// </summary>
        [Header("Sections")]
        [SerializeField] SettingsSection[] sections = default;
        /// <summary>
        /// One tab of the panel. ChangeSection activates SectionObj only for the chosen tab and
        /// fades each Indictor in or out to match. InitSections gives TabButton its click handler,
        /// and entries are compared by reference.
        /// </summary>
        [Serializable]
        public class SettingsSection
        {
            public GameObject SectionObj;
            public Button TabButton;
            public UIFader Indictor;
        }

        [SerializeField] EventReference changeSectionSfx = default;

        [Header("References")]
        [SerializeField] InputActionAsset inputActionAsset = null;
        [SerializeField] AudioMixer masterMixer = null;
        [SerializeField] Volume vhsVolume = null;
        /// <summary>
        /// SetPixelation passes its mode index to each non-null entry.
        /// </summary>
        [SerializeField] PixelPerfectScaler[] scalers = null;
        [SerializeField] UICredits uiCredits = null;
        /// <summary>
        /// The two notice texts are shown only while the current voice language is one of the three
        /// Chinese SystemLanguage values. Either field may be left unassigned, because
        /// UpdateMainMenuChineseVoiceNotice null-checks both.
        /// </summary>
        [SerializeField] TMP_Text chineseVoiceNoticeText = null;
        [SerializeField] TMP_Text mainMenuChineseVoiceNoticeText = null;
        /// <summary>
        /// Awake hides this button. OnGameStateChanged shows it only in the Lobby or Dungeon
        /// states, and clicking it starts the local pawn's unstuck process and closes the panel.
        /// </summary>
        [SerializeField] Button unstuckPlayerButton = null;

        [Header("General Settings")]
        [SerializeField] UISettingDropdown languageSetting = null;
        [SerializeField] UISettingDropdown voiceLanguageSetting = null;
        [SerializeField] UISettingDropdown costumeSetting = null;
        [SerializeField] UICustomSlider lookSensitivitySetting = null;
        [SerializeField] UICustomSlider smoothingSetting = null;
        [SerializeField] UISettingToggle invertVerticalMouseSetting = null;
        [SerializeField] UISettingToggle voiceCastHoldSetting = null;
        [SerializeField] UISettingToggle inventoryAutoHideSetting = null;

        [Header("Audio Settings")]
        [SerializeField] UISettingDropdownString microphoneSetting = null;
        [SerializeField] UISettingToggle pushToTalkSetting = null;
        [SerializeField] UISettingRebind pushToTalkRebindKMBSetting = null;
        [SerializeField] UISettingRebind pushToTalkRebindGamepadSetting = null;
        [SerializeField] UICustomSlider masterVolumeSetting = null;
        [SerializeField] UICustomSlider soundsVolumeSetting = null;
        [SerializeField] UICustomSlider uiVolumeSetting = null;
        [SerializeField] UICustomSlider voiceVolumeSetting = null;
        [SerializeField] UICustomSlider ambienceVolumeSetting = null;
        [SerializeField] UICustomSlider musicVolumeSetting = null;

        [Header("Display Settings")]
        [SerializeField] UISettingDropdown screenMode = null;
        /// <summary>
        /// Display strings indexed by ScreenMode value. The dropdown index is cast or compared
        /// straight to the enum, so the entries must follow Fullscreen, BorderlessFullscreen,
        /// Windowed. The same list is handed to Localise on each language change.
        /// </summary>
        [NamedArray(typeof(ScreenMode))]
        [SerializeField] string[] screenModeOptions = null;
        [SerializeField] UISettingDropdown resolutionSetting = null;
        [SerializeField] UISettingToggle vSyncToggle = null;
        [SerializeField] UISettingDropdown frameRateLimitMode = null;
        /// <summary>
        /// Indexed by FrameRateLimitMode. Entry 0 is also the one displayed while vsync locks the
        /// dropdown.
        /// </summary>
        [NamedArray(typeof(FrameRateLimitMode))]
        [SerializeField] string[] frameRateLimitModeOptions;

        [Header("Graphics Settings")]
        [SerializeField] UISettingDropdown realtimeShadowsMode = null;
        /// <summary>
        /// Indexed by RealtimeShadowsMode. SetRealtimeShadowsMode casts the dropdown index
        /// directly, so order matters.
        /// </summary>
        [NamedArray(typeof(RealtimeShadowsMode))]
        [SerializeField] string[] realtimeShadowsModeOptions = null;
        [SerializeField] UISettingDropdown ssaoMode = null;
        /// <summary>
        /// Indexed by SSAOMode, in the same order SetSSAOMode casts to.
        /// </summary>
        [NamedArray(typeof(SSAOMode))]
        [SerializeField] string[] ssaoModeOptions = null;
        [SerializeField] UICustomSlider fovSetting = null;
        [SerializeField] UICustomSlider brightnessSetting = null;
        [SerializeField] UISettingToggle vhsSetting = null;

        [Header("Accessibility Settings")]
        [SerializeField] UISettingToggle enableCompassSetting = null;
        [SerializeField] UISettingToggle voiceSpellSelectSetting = null;
        [SerializeField] UISettingToggle reducedMotionSetting = null;
        [SerializeField] UISettingToggle voiceChatSetting = null;
        [SerializeField] UISettingToggle arachnophobiaSetting = null;

        [Header("Controls Settings")]
        [SerializeField] GameObject controlsRebindsContainer = null;
        [SerializeField] GameObject kbmRebindsContainer = null;
        [SerializeField] GameObject gamepadRebindsContainer = null;
        /// <summary>
        /// Keyboard/mouse and controller variants are stored separately. ApplyAllSettings and
        /// OnInputModeChanged apply only the pair for the current input mode, but a change to any
        /// of the four still applies at once through its listener.
        /// </summary>
        [SerializeField] UISettingToggle toggleCrouchSetting = null;
        [SerializeField] UISettingToggle toggleSprintSetting = null;
        [SerializeField] UISettingToggle controllerToggleCrouchSetting = null;
        [SerializeField] UISettingToggle controllerToggleSprintSetting = null;

        [Header("Application Settings")]
        [SerializeField] Button mainMenuButton = null;
        [SerializeField] Button quitAppButton = null;

        /// <summary>
        /// Set in Awake to the first tab button. LastFocusedSelectable falls back to it while
        /// nothing has been recorded.
        /// </summary>
        private GameObject _defaultFocusSelectable;
        /// <summary>
        /// CloseSettings records this from the EventSystem's current selection, which can be null
        /// or lie outside the panel. OpenSettings checks both conditions before reusing it.
        /// </summary>
        private GameObject _lastFocusedSelectable;

        /// <summary>
        /// The button handlers read these fields when clicked, so an action assigned after Awake
        /// still takes effect. While an action is null, its button's click does nothing.
        /// </summary>
        private Action _mainMenuAction;
        private Action _exitGameAction;

        /// <summary>
        /// Holds the last value passed to SetReflectionsQuality, and the enum's default until then.
        /// </summary>
        public ReflectionsQuality ReflectionsQuality { get; private set; }
        /// <summary>
        /// Null-guarded because the compass toggle may be unassigned; in that case this reads
        /// false.
        /// </summary>
        public bool CompassEnabled => enableCompassSetting != null && enableCompassSetting.GetValue();
        /// <summary>
        /// Reads the toggle's current value on every access instead of caching it.
        /// </summary>
        public bool ArachnophobiaMode => arachnophobiaSetting.GetValue();
        public bool OnlyVoiceCastHold => voiceCastHoldSetting.GetValue();
        public UISettingDropdownString MicrophoneSetting => microphoneSetting;
        public UICustomSlider BrightnessSetting => brightnessSetting;
        public UISettingDropdown LanguageSetting => languageSetting;

        public event Action OnOpen;
        public event Action OnClose;
        /// <summary>
        /// The getter substitutes the default tab button while nothing is recorded. Unity's
        /// overloaded null check also treats a destroyed object as null, so a destroyed selection
        /// falls back as well.
        /// </summary>
        public GameObject LastFocusedSelectable
        {
            get
            {
                if (_lastFocusedSelectable == null)
                {
                    return _defaultFocusSelectable;
                }
                return _lastFocusedSelectable;
            }
            set => _lastFocusedSelectable = value;
        }
        /// <summary>
        /// Set only by OpenSettings and CloseSettings. It gates the section-change sound and the
        /// rebind layout rebuild, and it lets settings input still toggle while the component is
        /// disabled.
        /// </summary>
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Numeric values equal dropdown indices, because SetRealtimeShadowsMode casts the index
        /// straight to this enum.
        /// </summary>
        public enum RealtimeShadowsMode
        {
            Low,
            Medium,
            High
        }
        /// <summary>
        /// Values equal dropdown indices; SetScreenMode and OnScreenStateChanged convert between
        /// these and Unity's FullScreenMode.
        /// </summary>
        public enum ScreenMode
        {
            Fullscreen,
            BorderlessFullscreen,
            Windowed
        }
        /// <summary>
        /// Values equal dropdown indices. Default and Unlimited both map to a targetFrameRate of -1
        /// in SetFrameRateLimitMode.
        /// </summary>
        public enum FrameRateLimitMode
        {
            Default,
            _30_FPS,
            _60_FPS,
            _120_FPS,
            _144_FPS,
            Unlimited
        }
        /// <summary>
        /// Values equal dropdown indices, as cast by SetSSAOMode.
        /// </summary>
        public enum SSAOMode
        {
            None,
            Low,
            High
        }

        /// <summary>
        /// Settings are applied before the tabs are wired. If the panel is not open yet, the first
        /// ChangeSection plays no section sound.
        /// </summary>
        public void Initialise()
        {
            ApplyAllSettings();
            InitSections();
        }

        public void SetMainMenuAction(Action action)
        {
            _mainMenuAction = action;
        }

        public void SetExitGameAction(Action action)
        {
            _exitGameAction = action;
        }

        /// <summary>
        /// Copies the device array into a list for PopulateOptions. Start subscribes this to
        /// VoiceManager and OnDestroy removes it.
        /// </summary>
        private void OnMicrophoneDevicesChanged(string[] devices)
        {
            List<string> microphones = new List<string>(devices);
            microphoneSetting.PopulateOptions(microphones);
        }

        /// <summary>
        /// Mirrors a device chosen elsewhere into the dropdown without notifying, so SetMicrophone
        /// is not called back into VoiceManager. Null or empty names are ignored.
        /// </summary>
        private void OnMicrophoneDeviceChanged(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
            {
                return;
            }
            microphoneSetting.SetValueNoNotify(deviceName);
        }

        /// <summary>
        /// Subscribes to static events and to the settings input action, and OnDestroy undoes each
        /// one. The handlers check this == null, because a destroyed component can still be reached
        /// through a static event.
        /// </summary>
        private void Awake()
        {
            UIManager.OnInputModeChangedAction += OnInputModeChanged;
            GameManager.OnGameStateChangedAction += OnGameStateChanged;
            // InputManager.Instance must already exist here, since it is dereferenced without a
            // check.
            InputManager.Instance.GetActionByInputTarget(InputTarget.Settings).performed += OnSettingsInput;

            // Populate Options
            string[] microphonesPCA = Microphone.devices;
            // A snapshot of the devices present at startup. Later device changes arrive through
            // OnMicrophoneDevicesChanged.
            List<string> microphones = new List<string>();
            foreach (string name in microphonesPCA)
            {
                microphones.Add(name);
            }

            settingsPanel.SetActive(false);

            // Indexing sections[0] requires a non-empty array; an empty one throws here before any
            // listener is registered.
            _defaultFocusSelectable = sections[0].TabButton.gameObject;

            microphoneSetting.PopulateOptions(microphones);

            screenMode.PopulateOptions(screenModeOptions.ToList());
            // The index order of these strings is what SetResolution receives and what
            // FindSupportedResolutionMatch returns.
            resolutionSetting.PopulateOptions(ScreenUtility.GetSupportedResolutionStrings());

            realtimeShadowsMode.PopulateOptions(realtimeShadowsModeOptions.ToList());
            frameRateLimitMode.PopulateOptions(frameRateLimitModeOptions.ToList());
            ssaoMode.PopulateOptions(ssaoModeOptions.ToList());

            // The language dropdown lists LanguageName for each localisation in list order, so the
            // index SetLanguage receives maps back into the same list. SetValueNoNotify keeps the
            // current language from being re-applied.
            if (Service.Get(out LocalisationManager localiser))
            {
                List<string> languageKeys = localiser.Localisations
                    .Select(x => x.LanguageName)
                    .ToList();
                int languageIndex = localiser.CurrentLanguageIndex;

                languageSetting.PopulateOptions(languageKeys);
                languageSetting.SetValueNoNotify(languageIndex);

                localiser.OnLanguageChanged += OnLanguageChanged;

                // Runs once now so the enum dropdowns and costume names are translated before any
                // language change event arrives.
                OnLanguageChanged(localiser.CurrentTranslator);
            }
            else
            {
                // Without a LocalisationManager the language dropdown is hidden. Costume options
                // stay empty too, because PopulateCostumeDropdown returns early.
                languageSetting.gameObject.SetActive(false);
                Debug.LogWarning("[UISettings] Unable to localise dropdown options");
            }

            // RefreshVoiceLanguages is subscribed here and again in Start. Start removes it before
            // adding it, so it stays registered once.
            if (Service.Get(out VoiceManager voiceManager))
            {
                RefreshVoiceLanguages();
                voiceManager.OnLocalisationsChanged += RefreshVoiceLanguages;
                UpdateMainMenuChineseVoiceNotice();
            }

            // Register Listeners
            microphoneSetting.OnSettingChanged.AddListener(SetMicrophone);

            pushToTalkSetting.OnSettingChanged.AddListener(SetPushToTalk);

            masterVolumeSetting.OnSettingChanged.AddListener(SetMasterVolume);
            soundsVolumeSetting.OnSettingChanged.AddListener(SetSoundsVolume);
            uiVolumeSetting.OnSettingChanged.AddListener(SetUIVolume);
            voiceVolumeSetting.OnSettingChanged.AddListener(SetVoiceVolume);
            ambienceVolumeSetting.OnSettingChanged.AddListener(SetAmbienceVolume);
            musicVolumeSetting.OnSettingChanged.AddListener(SetMusicVolume);

            screenMode.OnSettingChanged.AddListener(SetScreenMode);
            resolutionSetting.OnSettingChanged.AddListener(SetResolution);
            fovSetting.OnSettingChanged.AddListener(SetFov);
            brightnessSetting.OnSettingChanged.AddListener(SetBrightness);
            smoothingSetting.OnSettingChanged.AddListener(SetSmoothing);

            lookSensitivitySetting.OnSettingChanged.AddListener(SetLookSensitivity);
            invertVerticalMouseSetting.OnSettingChanged.AddListener(SetInvertVerticalLook);

            vhsSetting.OnSettingChanged.AddListener(SetVhs);
            costumeSetting.OnSettingChanged.AddListener(SetCostume);
            languageSetting.OnSettingChanged.AddListener(SetLanguage);
            voiceLanguageSetting.OnSettingChanged.AddListener(SetVoiceLanguage);
            enableCompassSetting.OnSettingChanged.AddListener(SetCompassEnabled);
            voiceSpellSelectSetting.OnSettingChanged.AddListener(SetVoiceSpellSelect);
            reducedMotionSetting.OnSettingChanged.AddListener(SetReducedMotion);
            voiceChatSetting.OnSettingChanged.AddListener(SetVoiceChat);
            arachnophobiaSetting.OnSettingChanged.AddListener(SetArachnophobia);
            voiceCastHoldSetting.OnSettingChanged.AddListener(SetVoiceCastHold);
            inventoryAutoHideSetting.OnSettingChanged.AddListener(SetInventoryAutoHide);

            realtimeShadowsMode.OnSettingChanged.AddListener(SetRealtimeShadowsMode);
            frameRateLimitMode.OnSettingChanged.AddListener(SetFrameRateLimitMode);
            vSyncToggle.OnSettingChanged.AddListener(SetVSyncModeEnabled);
            ssaoMode.OnSettingChanged.AddListener(SetSSAOMode);

            // Both the keyboard and controller toggles call the same setters. Changing either one
            // overwrites the InputManager flag whatever the current mode, until OnInputModeChanged
            // or ApplyAllSettings re-applies the matching pair.
            toggleCrouchSetting.OnSettingChanged.AddListener(SetToggleCrouch);
            toggleSprintSetting.OnSettingChanged.AddListener(SetToggleSprint);
            controllerToggleCrouchSetting.OnSettingChanged.AddListener(SetToggleCrouch);
            controllerToggleSprintSetting.OnSettingChanged.AddListener(SetToggleSprint);

            // quitAppButton is optional; mainMenuButton must be assigned.
            mainMenuButton.onClick.AddListener(() => { _mainMenuAction?.Invoke(); });
            quitAppButton?.onClick.AddListener(() => { _exitGameAction?.Invoke(); });

            // OnDisable writes the JSON read here under the same key. A missing or empty key
            // leaves the default bindings.
            string rebinds = PlayerPrefs.GetString("rebinds");
            if (!string.IsNullOrEmpty(rebinds))
            {
                inputActionAsset.LoadBindingOverridesFromJson(rebinds);
            }

            // Each change of local pawn syncs the costume dropdown and runs every setter again
            // through ApplyAllSettings.
            Pawn.OnLocalInstanceChanged += OnLocalPawnChanged;
            ScreenUtility.OnScreenStateChanged += OnScreenStateChanged;

            unstuckPlayerButton.gameObject.SetActive(false);
            // The panel closes even when there is no local pawn to unstick.
            unstuckPlayerButton.onClick.AddListener(() =>
            {
                if (Pawn.LocalInstance != null)
                {
                    Pawn.LocalInstance.BeginUnstuckProcess();
                }
                CloseSettings();
            });
        }

        /// <summary>
        /// Re-translates the enum dropdowns from their option lists, rebuilds the translated
        /// costume names, and re-localises every registered rebind row.
        /// </summary>
        private void OnLanguageChanged(Translator translator)
        {
            screenMode.Localise(translator, screenModeOptions.ToList());
            realtimeShadowsMode.Localise(translator, realtimeShadowsModeOptions.ToList());
            frameRateLimitMode.Localise(translator, frameRateLimitModeOptions.ToList());
            ssaoMode.Localise(translator, ssaoModeOptions.ToList());
            PopulateCostumeDropdown();

            foreach (var rebind in UISettingRebind.RebindActionUIs)
            {
                rebind.Localise(translator);
            }
        }

        /// <summary>
        /// Microphone events are hooked here, after Awake. The remove-then-add pair leaves
        /// RefreshVoiceLanguages with one subscription even though Awake already added it.
        /// </summary>
        private void Start()
        {
            if (Service.Get(out VoiceManager voiceManager))
            {
                voiceManager.OnMicrophoneDevicesChanged += OnMicrophoneDevicesChanged;
                voiceManager.OnMicrophoneDeviceChanged += OnMicrophoneDeviceChanged;
                voiceManager.OnLocalisationsChanged -= RefreshVoiceLanguages;
                voiceManager.OnLocalisationsChanged += RefreshVoiceLanguages;
            }
        }

        /// <summary>
        /// Runs on every disable, including just before destruction, so rebinds persist under the
        /// key Awake reads.
        /// </summary>
        private void OnDisable()
        {
            string rebinds = inputActionAsset.SaveBindingOverridesAsJson();
            PlayerPrefs.SetString("rebinds", rebinds);
        }

        /// <summary>
        /// Undoes the Awake and Start subscriptions. InputManager.Instance and the services are
        /// re-checked because they may already be gone at this point.
        /// </summary>
        private void OnDestroy()
        {
            microphoneSetting.OnSettingChanged.RemoveListener(SetMicrophone);

            pushToTalkSetting.OnSettingChanged.RemoveListener(SetPushToTalk);

            masterVolumeSetting.OnSettingChanged.RemoveListener(SetMasterVolume);
            soundsVolumeSetting.OnSettingChanged.RemoveListener(SetSoundsVolume);
            uiVolumeSetting.OnSettingChanged.RemoveListener(SetUIVolume);
            voiceVolumeSetting.OnSettingChanged.RemoveListener(SetVoiceVolume);
            ambienceVolumeSetting.OnSettingChanged.RemoveListener(SetAmbienceVolume);
            musicVolumeSetting.OnSettingChanged.RemoveListener(SetMusicVolume);

            screenMode.OnSettingChanged.RemoveListener(SetScreenMode);
            resolutionSetting.OnSettingChanged.RemoveListener(SetResolution);
            fovSetting.OnSettingChanged.RemoveListener(SetFov);
            brightnessSetting.OnSettingChanged.RemoveListener(SetBrightness);
            smoothingSetting.OnSettingChanged.RemoveListener(SetSmoothing);

            lookSensitivitySetting.OnSettingChanged.RemoveListener(SetLookSensitivity);
            invertVerticalMouseSetting.OnSettingChanged.RemoveListener(SetInvertVerticalLook);

            vhsSetting.OnSettingChanged.RemoveListener(SetVhs);
            costumeSetting.OnSettingChanged.RemoveListener(SetCostume);
            languageSetting.OnSettingChanged.RemoveListener(SetLanguage);
            enableCompassSetting.OnSettingChanged.RemoveListener(SetCompassEnabled);
            voiceSpellSelectSetting.OnSettingChanged.RemoveListener(SetVoiceSpellSelect);
            reducedMotionSetting.OnSettingChanged.RemoveListener(SetReducedMotion);
            voiceChatSetting.OnSettingChanged.RemoveListener(SetVoiceChat);
            arachnophobiaSetting.OnSettingChanged.RemoveListener(SetArachnophobia);
            voiceCastHoldSetting.OnSettingChanged.RemoveListener(SetVoiceCastHold);
            inventoryAutoHideSetting.OnSettingChanged.RemoveListener(SetInventoryAutoHide);

            realtimeShadowsMode.OnSettingChanged.RemoveListener(SetRealtimeShadowsMode);
            frameRateLimitMode.OnSettingChanged.RemoveListener(SetFrameRateLimitMode);
            vSyncToggle.OnSettingChanged.RemoveListener(SetVSyncModeEnabled);
            ssaoMode.OnSettingChanged.RemoveListener(SetSSAOMode);

            toggleCrouchSetting.OnSettingChanged.RemoveListener(SetToggleCrouch);
            toggleSprintSetting.OnSettingChanged.RemoveListener(SetToggleSprint);

            controllerToggleCrouchSetting.OnSettingChanged.RemoveListener(SetToggleCrouch);
            controllerToggleSprintSetting.OnSettingChanged.RemoveListener(SetToggleSprint);

            Pawn.OnLocalInstanceChanged -= OnLocalPawnChanged;
            UIManager.OnInputModeChangedAction -= OnInputModeChanged;
            if (InputManager.Instance != null)
            {
                InputManager.Instance.GetActionByInputTarget(InputTarget.Settings).performed -= OnSettingsInput;
            }
            GameManager.OnGameStateChangedAction -= OnGameStateChanged;
            if (Service.Get(out VoiceManager voiceManager))
            {
                voiceManager.OnMicrophoneDevicesChanged -= OnMicrophoneDevicesChanged;
                voiceManager.OnMicrophoneDeviceChanged -= OnMicrophoneDeviceChanged;
                voiceManager.OnLocalisationsChanged -= RefreshVoiceLanguages;
            }
            ScreenUtility.OnScreenStateChanged -= OnScreenStateChanged;

            if (Service.Get(out LocalisationManager localiser))
            {
                localiser.OnLanguageChanged -= OnLanguageChanged;
            }
        }

        /// <summary>
        /// this == null uses Unity's overloaded comparison to catch a destroyed component that is
        /// still subscribed. A disabled component ignores the input unless the panel is open, so an
        /// open panel can still be closed. Only a positive reading toggles; zero or negative does
        /// nothing.
        /// </summary>
        private void OnSettingsInput(InputAction.CallbackContext context)
        {
            if (this == null)
            {
                return;
            }
            if (!enabled && !IsOpen)
            {
                return;
            }

            float value = context.ReadValue<float>();
            if (value > 0)
            {
                ToggleSettings();
            }
        }

        /// <summary>
        /// OpenSettings adds this handler and CloseSettings removes it. Cancel acts only in gamepad
        /// mode. With credits open it closes them and refocuses; otherwise it forwards to
        /// OnSettingsInput, so a positive cancel reading closes the panel.
        /// </summary>
        private void OnCancelInput(InputAction.CallbackContext context)
        {
            if (this == null)
            {
                return;
            }

            if (InputManager.Instance == null)
            {
                return;
            }

            if (InputManager.Instance.InputMode != InputMode.Gamepad)
            {
                return;
            }

            if (uiCredits.IsOpen)
            {
                uiCredits.Close();

                // After credits close, focus goes to the first selectable in the visible section,
                // or else to LastFocusedSelectable, and only if that object is active in the
                // hierarchy.
                GameObject firstSelectable = GetFirstSelectableInActiveSection();
                if (firstSelectable == null)
                {
                    firstSelectable = LastFocusedSelectable;
                }

                if (firstSelectable != null && firstSelectable.activeInHierarchy)
                {
                    UIManager.Focus(firstSelectable);
                }
            }
            else
            {
                OnSettingsInput(context);
            }
        }

        /// <summary>
        /// Swaps which rebind list and which crouch/sprint pair is active for the new device. It
        /// also re-runs SetPushToTalk so the matching push-to-talk rebind row shows.
        /// </summary>
        private void OnInputModeChanged(InputMode inputMode)
        {
            if (this == null)
            {
                return;
            }

            if (inputMode == InputMode.Gamepad)
            {
                // Restores a selection on switching to gamepad, so gamepad navigation has an
                // object to start from.
                UIManager.Focus(LastFocusedSelectable);
            }

            kbmRebindsContainer.SetActive(inputMode == InputMode.KBM);
            gamepadRebindsContainer.SetActive(inputMode == InputMode.Gamepad);

            if (IsOpen)
            {
                // Rebuilds only while the panel is open, so the newly shown rebind container is
                // laid out immediately.
                LayoutRebuilder.ForceRebuildLayoutImmediate(controlsRebindsContainer.GetComponent<RectTransform>());
            }

            if (inputMode == InputMode.Gamepad)
            {
                SetToggleCrouch(controllerToggleCrouchSetting.GetValue());
                SetToggleSprint(controllerToggleSprintSetting.GetValue());
            }
            else
            {
                SetToggleCrouch(toggleCrouchSetting.GetValue());
                SetToggleSprint(toggleSprintSetting.GetValue());
            }

            SetPushToTalk(pushToTalkSetting.GetValue());
        }

        /// <summary>
        /// Guards against a destroyed instance still subscribed to the static pawn event, then
        /// syncs the costume and runs every setter again.
        /// </summary>
        private void OnLocalPawnChanged(Pawn pawn)
        {
            if (this == null)
            {
                return;
            }
            OnLocalPawnCostumeChanged();
            ApplyAllSettings();
        }

        /// <summary>
        /// Costume changes are blocked while a round is active, and the unstuck button is offered
        /// only in the Lobby or Dungeon states. GameManager.Instance must exist when this fires.
        /// </summary>
        private void OnGameStateChanged()
        {
            costumeSetting.SetInteractable(!GameManager.Instance.RoundActive);
            bool onWoke = GameManager.Instance.CurrentGameState is GameManager.GameState.Lobby or GameManager.GameState.Dungeon;
            unstuckPlayerButton.gameObject.SetActive(onWoke);
        }

        /// <summary>
        /// Uses SetValueNoNotify so the dropdown follows the pawn without calling SetCostume, which
        /// would re-apply the costume and request the poof again.
        /// </summary>
        public void OnLocalPawnCostumeChanged()
        {
            if (Pawn.LocalInstance != null)
            {
                costumeSetting.SetValueNoNotify(Pawn.LocalInstance.CostumeId);
            }
        }

        /// <summary>
        /// The dropdown index passed to SetCostume is the position in this key list, so the list
        /// order from UIManager defines the costume indices. Without a LocalisationManager the
        /// options are left as they were.
        /// </summary>
        private void PopulateCostumeDropdown()
        {
            if (!Service.Get(out LocalisationManager localiser))
            {
                return;
            }

            List<string> localisationKeys = UIManager.Instance.GetAvailableCostumeLocalisationKeys();
            List<string> translatedKeys = new List<string>(localisationKeys.Count);
            for (int i = 0; i < localisationKeys.Count; i++)
            {
                translatedKeys.Add(localiser.CurrentTranslator.Translate(localisationKeys[i]));
            }

            costumeSetting.PopulateOptions(translatedKeys);
        }

        /// <summary>
        /// RemoveAllListeners comes first so repeated Initialise calls do not stack click handlers.
        /// Each foreach iteration has its own section variable, so each lambda opens its own tab.
        /// </summary>
        private void InitSections()
        {
            foreach (SettingsSection section in sections)
            {
                section.TabButton.onClick.RemoveAllListeners();
                section.TabButton.onClick.AddListener(() => { ChangeSection(section); });
            }

            if (sections.Length > 0)
            {
                ChangeSection(sections[0]);
            }
        }

        /// <summary>
        /// Earlier entries are already hidden when the loop reaches the target.
        /// GetFirstSelectableInActiveSection therefore finds the target first if it contains a
        /// Selectable; otherwise focus falls back to its tab button. Focus is set on the
        /// EventSystem directly, and the sound plays only while the panel is open.
        /// </summary>
        private void ChangeSection(SettingsSection targetSection)
        {
            foreach (SettingsSection section in sections)
            {
                section.SectionObj.SetActive(section == targetSection);
                if (section == targetSection)
                {
                    section.Indictor.FadeIn();

                    GameObject firstSelectable = GetFirstSelectableInActiveSection();
                    if (firstSelectable == null)
                    {
                        firstSelectable = section.TabButton.gameObject;
                    }

                    if (firstSelectable != null && firstSelectable.activeInHierarchy)
                    {
                        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(firstSelectable);
                    }
                }
                else
                {
                    section.Indictor.FadeOut();
                }
            }

            if (IsOpen && Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(changeSectionSfx, transform.position);
            }
        }

        /// <summary>
        /// Pushes each listed control's current value through its setter, the same path a user
        /// change takes. Language, voice language and costume are not included.
        /// </summary>
        private void ApplyAllSettings()
        {
            SetMasterVolume(masterVolumeSetting.GetValue());
            SetPushToTalk(pushToTalkSetting.GetValue());
            SetSoundsVolume(soundsVolumeSetting.GetValue());
            SetUIVolume(uiVolumeSetting.GetValue());
            SetVoiceVolume(voiceVolumeSetting.GetValue());
            SetAmbienceVolume(ambienceVolumeSetting.GetValue());
            SetMusicVolume(musicVolumeSetting.GetValue());
            SetVoiceSpellSelect(voiceSpellSelectSetting.GetValue());
            SetScreenMode(screenMode.GetValue());
            // Runs right after SetScreenMode to read the actual mode and window size back into the
            // dropdowns. The SetResolution call below then applies the index matched to the window
            // size as read here.
            OnScreenStateChanged();
            SetVSyncModeEnabled(vSyncToggle.GetValue());
            SetFrameRateLimitMode(frameRateLimitMode.GetValue());
            SetResolution(resolutionSetting.GetValue());
            SetFov(fovSetting.GetValue());
            SetBrightness(brightnessSetting.GetValue());
            SetLookSensitivity(lookSensitivitySetting.GetValue());
            SetInvertVerticalLook(invertVerticalMouseSetting.GetValue());
            SetSmoothing(smoothingSetting.GetValue());
            SetRealtimeShadowsMode(realtimeShadowsMode.GetValue());
            SetFrameRateLimitMode(frameRateLimitMode.GetValue());
            SetVSyncModeEnabled(vSyncToggle.GetValue());
            SetSSAOMode(ssaoMode.GetValue());
            SetMicrophone(microphoneSetting.GetValue());
            // Same null guard as CompassEnabled; without the toggle the compasses are turned off.
            SetCompassEnabled(enableCompassSetting != null && enableCompassSetting.GetValue());
            SetReducedMotion(reducedMotionSetting.GetValue());
            SetVoiceChat(voiceChatSetting.GetValue());
            SetArachnophobia(arachnophobiaSetting.GetValue());
            SetVoiceCastHold(voiceCastHoldSetting.GetValue());
            SetInventoryAutoHide(inventoryAutoHideSetting.GetValue());

            // Picks the crouch/sprint pair for the current device, and defaults to the keyboard
            // pair when there is no InputManager.
            bool gamepad = InputManager.Instance != null && InputManager.Instance.InputMode == InputMode.Gamepad;
            SetToggleCrouch(gamepad ? controllerToggleCrouchSetting.GetValue() : toggleCrouchSetting.GetValue());
            SetToggleSprint(gamepad ? controllerToggleSprintSetting.GetValue() : toggleSprintSetting.GetValue());
            SetVhs(vhsSetting.GetValue());
        }

        public void ToggleSettings()
        {
            if (IsOpen)
            {
                CloseSettings();
            }
            else
            {
                OpenSettings();
            }
        }

        /// <summary>
        /// Order matters here. The panel is marked open and the screen dropdowns synced before
        /// listeners are notified; then input focus is taken and locked, the layout rebuilt, focus
        /// chosen, cancel hooked and the sound played.
        /// </summary>
        public void OpenSettings()
        {
            settingsPanelFade.FadeIn();
            IsOpen = true;

            OnScreenStateChanged();
            OnOpen?.Invoke();

            if (InputManager.Instance != null)
            {
                InputManager.Instance.AddToInputFocusStack(this);
                InputManager.Instance.IsInputLocked = true;
            }

            // Rebuilds the panel layout before a selection is focused, so sizes are current at
            // that point.
            LayoutRebuilder.ForceRebuildLayoutImmediate(settingsPanel.GetComponent<RectTransform>());
            GameObject firstSelectable = null;

            // The last selection is reused only if it is still active and sits inside this panel.
            // CloseSettings may have recorded an object elsewhere, or nothing at all.
            if (LastFocusedSelectable != null && LastFocusedSelectable.activeInHierarchy && LastFocusedSelectable.transform.IsChildOf(settingsPanel.transform))
            {
                firstSelectable = LastFocusedSelectable;
            }
            else
            {
                firstSelectable = GetFirstSelectableInActiveSection();
                if (firstSelectable == null)
                {
                    firstSelectable = _defaultFocusSelectable;
                }
            }

            if (firstSelectable != null && firstSelectable.activeInHierarchy)
            {
                UIManager.Focus(firstSelectable);
            }

            // Paired with the removal in CloseSettings. Opening twice without closing would add
            // the handler twice.
            InputManager.Instance.CancelAction.performed += OnCancelInput;

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(openSfx, transform.position);
            }
        }

        /// <summary>
        /// Searches sections in array order and returns the first Selectable found under a section
        /// whose SectionObj is activeSelf. GetComponentInChildren skips inactive children by
        /// default, and null comes back if nothing matches.
        /// </summary>
        private GameObject GetFirstSelectableInActiveSection()
        {
            foreach (SettingsSection section in sections)
            {
                if (section.SectionObj == null || !section.SectionObj.activeSelf)
                {
                    continue;
                }

                Selectable selectable = section.SectionObj.GetComponentInChildren<Selectable>();
                if (selectable != null)
                {
                    return selectable.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Also closes the credits. The current EventSystem selection is stored after input focus
        /// is released, and OpenSettings validates it before reusing it.
        /// </summary>
        public void CloseSettings()
        {
            settingsPanelFade.FadeOut();
            uiCredits.Close();
            IsOpen = false;

            OnClose?.Invoke();

            if (InputManager.Instance != null)
            {
                InputManager.Instance.RemoveFromInputFocusStack(this);
                InputManager.Instance.IsInputLocked = false;
            }
            LastFocusedSelectable = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            InputManager.Instance.CancelAction.performed -= OnCancelInput;

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(closeSfx, transform.position);
            }
        }

        /// <summary>
        /// The slider value is treated as a percentage: 0–1 for AudioManager, and decibels for the
        /// Unity mixer. For example, 50 gives 0.5 and about −6.02 dB, and 100 gives 1 and 0 dB.
        /// Without an AudioManager neither is written.
        /// </summary>
        private void SetMasterVolume(int value)
        {
            if (!Service.Get(out AudioManager audioManager))
            {
                return;
            }

            float floatValue = value / 100f;
            audioManager.SetMasterVolume(floatValue);
            masterMixer.SetFloat(MASTER_VOLUME_PARAM, ConvertToDecibel(floatValue));
        }

        /// <summary>
        /// The same percentage-to-fraction conversion as master volume, with no mixer write; it is
        /// skipped when there is no AudioManager. The ambience, music, sounds and UI setters below
        /// work the same way.
        /// </summary>
        private void SetVoiceVolume(int value)
        {
            if (!Service.Get(out AudioManager audioManager))
            {
                return;
            }

            float floatValue = value / 100f;
            audioManager.SetVoiceVolume(floatValue);
        }

        private void SetAmbienceVolume(int value)
        {
            if (!Service.Get(out AudioManager audioManager))
            {
                return;
            }

            float floatValue = value / 100f;
            audioManager.SetAmbienceVolume(floatValue);
        }

        private void SetMusicVolume(int value)
        {
            if (!Service.Get(out AudioManager audioManager))
            {
                return;
            }

            float floatValue = value / 100f;
            audioManager.SetMusicVolume(floatValue);
        }

        private void SetSoundsVolume(int value)
        {
            if (!Service.Get(out AudioManager audioManager))
            {
                return;
            }

            float floatValue = value / 100f;
            audioManager.SetSoundsVolume(floatValue);
        }

        private void SetUIVolume(int value)
        {
            if (!Service.Get(out AudioManager audioManager))
            {
                return;
            }

            float floatValue = value / 100f;
            audioManager.SetUIVolume(floatValue);
        }

        /// <summary>
        /// Passes the value through unscaled, unlike the percentage-based volumes and look
        /// sensitivity; it does nothing without a CameraManager.
        /// </summary>
        private void SetFov(int value)
        {
            if (CameraManager.Instance != null)
            {
                CameraManager.Instance.SetBaseFOV(value);
            }
        }

        /// <summary>
        /// Without a CameraManager it searches the scene for a MenuController. If neither exists,
        /// the value is dropped.
        /// </summary>
        private void SetBrightness(int value)
        {
            if (CameraManager.Instance != null)
            {
                CameraManager.Instance.SetBrightness(value);
            }
            else // Called from main menu
            {
                MenuController mainMenu = FindFirstObjectByType<MenuController>();
                if (mainMenu != null)
                {
                    mainMenu.SetBrightness(value);
                }
            }
        }

        /// <summary>
        /// Converts a percentage to a multiplier: 150 becomes 1.5.
        /// </summary>
        private void SetLookSensitivity(int value)
        {
            if (InputManager.Instance != null)
            {
                InputManager.Instance.SetLookSensitivity(value / 100f);
            }
        }

        private void SetSmoothing(int value)
        {
            if (CameraManager.Instance != null)
            {
                CameraManager.Instance.SetSmoothing(value);
            }
        }

        /// <summary>
        /// The flag is set on InputManager before CameraManager.SetInvertVerticalLook is called,
        /// and that call takes no value.
        /// </summary>
        private void SetInvertVerticalLook(bool isInverted)
        {
            if (InputManager.Instance != null)
            {
                InputManager.Instance.VerticalLookInverted = isInverted;
            }

            if (CameraManager.Instance != null)
            {
                CameraManager.Instance.SetInvertVerticalLook();
            }
        }

        /// <summary>
        /// The same flag goes to both the camera animator and the screen shake.
        /// </summary>
        private void SetReducedMotion(bool isEnabled)
        {
            if (CameraManager.Instance != null)
            {
                CameraManager.Instance.camAnimator.ReducedMotion = isEnabled;
                CameraManager.Instance.screenShake.ReducedMotion = isEnabled;
            }
        }

        /// <summary>
        /// FindObjectsInactive.Include reaches hidden compasses too. Compasses created later get
        /// the value only on the next ApplyAllSettings.
        /// </summary>
        private void SetCompassEnabled(bool isEnabled)
        {
            UICompass[] compasses = FindObjectsByType<UICompass>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (UICompass compass in compasses)
            {
                compass.SetEnabled(isEnabled);
            }
        }

        /// <summary>
        /// Each active SpiderStateMachine receives the toggle's current value read through
        /// ArachnophobiaMode. This FindObjectsByType overload excludes inactive objects.
        /// </summary>
        private void SetArachnophobia(bool isEnabled)
        {
            SpiderStateMachine[] spiders = FindObjectsByType<SpiderStateMachine>(FindObjectsSortMode.None);
            foreach (SpiderStateMachine spider in spiders)
            {
                spider.SetArachnophobiaMode(ArachnophobiaMode);
            }
        }

        private void SetToggleCrouch(bool isEnabled)
        {
            if (InputManager.Instance != null)
            {
                InputManager.Instance.ToggleCrouch = isEnabled;
            }
        }

        private void SetToggleSprint(bool isEnabled)
        {
            if (InputManager.Instance != null)
            {
                InputManager.Instance.ToggleSprint = isEnabled;
            }
        }

        /// <summary>
        /// Null entries in scalers are skipped.
        /// </summary>
        private void SetPixelation(int modeIndex)
        {
            foreach (PixelPerfectScaler scaler in scalers)
            {
                if (scaler != null)
                {
                    scaler.SetReferenceWidthMode(modeIndex);
                }
            }
        }

        /// <summary>
        /// Casts the index to ReflectionsQuality and stores it in the public property, then passes
        /// it to each active ReflectionProbeQualityController.
        /// </summary>
        private void SetReflectionsQuality(int modeIndex)
        {
            ReflectionsQuality = (ReflectionsQuality)modeIndex;

            ReflectionProbeQualityController[] reflectionProbeControllers = FindObjectsByType<ReflectionProbeQualityController>(FindObjectsSortMode.None);
            foreach (ReflectionProbeQualityController reflectionProbeController in reflectionProbeControllers)
            {
                reflectionProbeController.SetQuality(ReflectionsQuality);
            }
        }

        /// <summary>
        /// The index refers to the list from GetSupportedResolutionStrings that Awake placed in the
        /// dropdown.
        /// </summary>
        private void SetResolution(int resolutionIndex)
        {
            ScreenUtility.SetResolution(resolutionIndex);
        }

        /// <summary>
        /// Maps the dropdown index to Unity's mode: 0 is ExclusiveFullScreen, 1 is FullScreenWindow
        /// and 2 is Windowed. Any other index logs a warning and changes nothing, not even the
        /// cursor state.
        /// </summary>
        private void SetScreenMode(int modeIndex)
        {
            FullScreenMode mode;

            switch (modeIndex)
            {
                case (int)ScreenMode.Fullscreen:
                    mode = FullScreenMode.ExclusiveFullScreen;
                    break;
                case (int)ScreenMode.BorderlessFullscreen:
                    mode = FullScreenMode.FullScreenWindow;
                    break;
                case (int)ScreenMode.Windowed:
                    mode = FullScreenMode.Windowed;
                    break;
                default:
                    Debug.LogWarning($"Unknown screen mode index: {modeIndex}");
                    return;
            }

            InputManager.Instance?.UpdateCursorState();
            ScreenUtility.SetFullscreenMode(mode);
        }

        /// <summary>
        /// Switches the VHS post-processing Volume component; the field is optional.
        /// </summary>
        private void SetVhs(bool enabled)
        {
            if (vhsVolume != null)
                vhsVolume.enabled = enabled;
        }

        /// <summary>
        /// Applies the costume on the local pawn's PawnMaterial, then calls CmdSpawnMagicPoof on
        /// its View. Without a local pawn or a PawnMaterial the choice is not applied.
        /// </summary>
        private void SetCostume(int costumeIndex)
        {
            if (Pawn.LocalInstance != null)
            {
                PawnMaterial pawnMaterial = Pawn.LocalInstance.GetComponent<PawnMaterial>();
                if (pawnMaterial != null)
                {
                    pawnMaterial.ApplyCostume(costumeIndex);
                    Pawn.LocalInstance.View.CmdSpawnMagicPoof();
                }
            }
        }

        /// <summary>
        /// An out-of-range index is ignored. The manager receives both the Language value and the
        /// dropdown index.
        /// </summary>
        private void SetLanguage(int index)
        {
            if (Service.Get(out LocalisationManager localiser))
            {
                List<LocalisationManager.Localisation> localisations = localiser.Localisations;
                if (index >= 0 && index < localisations.Count)
                {
                    LocalisationManager.Localisation localisation = localisations[index];
                    localiser.SetLanguage(localisation.Language, index);
                }
            }
        }

        /// <summary>
        /// The notices are updated even without a VoiceManager, and in that case both are hidden.
        /// </summary>
        private void SetVoiceLanguage(int index)
        {
            if (Service.Get(out VoiceManager voiceManager))
            {
                List<VoskLocalisation> localisations = voiceManager.VoskLocalisations;
                if (index >= 0 && index < localisations.Count)
                {
                    VoskLocalisation localisation = localisations[index];
                    voiceManager.SetLanguage(localisation.Language, index);
                }
            }

            UpdateMainMenuChineseVoiceNotice();
        }

        /// <summary>
        /// FindIndex returns -1 if the current localisation's language is not in the list, and that
        /// -1 goes to SetValueNoNotify. The options are rebuilt from Name in list order, matching
        /// the indices SetVoiceLanguage uses.
        /// </summary>
        private void RefreshVoiceLanguages()
        {
            if (Service.Get(out VoiceManager voiceManager))
            {
                List<VoskLocalisation> voskLocalisations = voiceManager.VoskLocalisations;
                List<string> languageKeys = voskLocalisations
                    .Select(x => x.Name)
                    .ToList();
                int languageIndex = voskLocalisations.FindIndex(x => x.Language == voiceManager.CurrentVoskLocalisation.Language);

                voiceLanguageSetting.PopulateOptions(languageKeys);
                voiceLanguageSetting.SetValueNoNotify(languageIndex);
            }
        }

        /// <summary>
        /// Any of the three Chinese SystemLanguage values turns the notices on. Without a
        /// VoiceManager, showNotice stays false and both notices are hidden.
        /// </summary>
        private void UpdateMainMenuChineseVoiceNotice()
        {
            bool showNotice = false;
            if (Service.Get(out VoiceManager voiceManager))
            {
                showNotice = voiceManager.CurrentVoskLocalisation.Language == SystemLanguage.Chinese ||
                             voiceManager.CurrentVoskLocalisation.Language == SystemLanguage.ChineseSimplified ||
                             voiceManager.CurrentVoskLocalisation.Language == SystemLanguage.ChineseTraditional;
            }

            if (chineseVoiceNoticeText != null)
            {
                chineseVoiceNoticeText.gameObject.SetActive(showNotice);
            }

            if (mainMenuChineseVoiceNoticeText != null)
            {
                mainMenuChineseVoiceNoticeText.gameObject.SetActive(showNotice);
            }
        }

        /// <summary>
        /// Skipped when there is no UIManager or game UI, for example in the main menu.
        /// </summary>
        private void SetVoiceSpellSelect(bool enabled)
        {
            if (UIManager.Instance?.uiGame != null)
            {
                UIManager.Instance.uiGame.uiSpellVoiceWheel.SelectEnabled = enabled;
            }
        }

        /// <summary>
        /// Skipped when there is no UIManager or chat UI.
        /// </summary>
        private void SetVoiceChat(bool enabled)
        {
            if (UIManager.Instance?.uiChat != null)
            {
                UIManager.Instance.uiChat.sendVoiceEvents = enabled;
            }
        }

        private void SetVoiceCastHold(bool isEnabled)
        {

        }

        /// <summary>
        /// Skipped without a UIManager or game UI; uiPlayer and its inventory are then used without
        /// further checks.
        /// </summary>
        private void SetInventoryAutoHide(bool isEnabled)
        {
            if (UIManager.Instance != null && UIManager.Instance.uiGame != null)
            {
                UIManager.Instance.uiGame.uiPlayer.uiInventory.SetAutoHide(isEnabled);
            }
        }

        /// <summary>
        /// Null or empty names are ignored, so an empty dropdown never sends a blank device to
        /// VoiceManager.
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
        }

        /// <summary>
        /// Shows the rebind row for the current device only while push-to-talk is on: the keyboard
        /// row outside Gamepad mode, the gamepad row in it. The bool &amp; gives the same result as
        /// &amp;&amp;. InputManager.Instance must exist, since it is read without a check.
        /// </summary>
        private void SetPushToTalk(bool pushToTalk)
        {
            if (Service.Get(out VoiceManager voiceManager))
            {
                voiceManager.SetPushToTalk(pushToTalk);
            }

            pushToTalkRebindKMBSetting.gameObject.SetActive(InputManager.Instance.InputMode != InputMode.Gamepad & pushToTalk);
            pushToTalkRebindGamepadSetting.gameObject.SetActive(InputManager.Instance.InputMode == InputMode.Gamepad & pushToTalk);
        }

        /// <summary>
        /// Every level turns shadows on and makes the main light cast them. Low uses a 1024 main
        /// map with no additional-light shadows, Medium uses 2048 and 1024, and High uses 4096 and
        /// 2048. An index outside 0–2 changes nothing.
        /// </summary>
        private void SetRealtimeShadowsMode(int selectedModeId)
        {
            RealtimeShadowsMode mode = (RealtimeShadowsMode)selectedModeId;
            switch (mode)
            {
                case RealtimeShadowsMode.Low:
                    QualitySettings.shadows = ShadowQuality.All;
                    GraphicsUtility.MainLightCastShadows = true;
                    GraphicsUtility.MainLightShadowResolution = UnityEngine.Rendering.Universal.ShadowResolution._1024;
                    GraphicsUtility.AdditionalLightCastShadows = false;
                    break;
                case RealtimeShadowsMode.Medium:
                    QualitySettings.shadows = ShadowQuality.All;
                    GraphicsUtility.MainLightCastShadows = true;
                    GraphicsUtility.MainLightShadowResolution = UnityEngine.Rendering.Universal.ShadowResolution._2048;
                    GraphicsUtility.AdditionalLightCastShadows = true;
                    GraphicsUtility.AdditionalLightShadowResolution = UnityEngine.Rendering.Universal.ShadowResolution._1024;
                    break;
                case RealtimeShadowsMode.High:
                    QualitySettings.shadows = ShadowQuality.All;
                    GraphicsUtility.MainLightCastShadows = true;
                    GraphicsUtility.MainLightShadowResolution = UnityEngine.Rendering.Universal.ShadowResolution._4096;
                    GraphicsUtility.AdditionalLightCastShadows = true;
                    GraphicsUtility.AdditionalLightShadowResolution = UnityEngine.Rendering.Universal.ShadowResolution._2048;
                    break;
            }
        }

        /// <summary>
        /// Default and Unlimited both set -1. An index outside 0–5 leaves the previous target frame
        /// rate in place.
        /// </summary>
        private void SetFrameRateLimitMode(int selectedModeId)
        {
            FrameRateLimitMode mode = (FrameRateLimitMode)selectedModeId;
            switch (mode)
            {
                case FrameRateLimitMode.Default:
                    Application.targetFrameRate = -1;
                    break;
                case FrameRateLimitMode._30_FPS:
                    Application.targetFrameRate = 30;
                    break;
                case FrameRateLimitMode._60_FPS:
                    Application.targetFrameRate = 60;
                    break;
                case FrameRateLimitMode._120_FPS:
                    Application.targetFrameRate = 120;
                    break;
                case FrameRateLimitMode._144_FPS:
                    Application.targetFrameRate = 144;
                    break;
                case FrameRateLimitMode.Unlimited:
                    Application.targetFrameRate = -1;
                    break;
            }
        }

        /// <summary>
        /// A vSyncCount of 1 syncs to every vertical blank. While vsync is on, the frame-rate
        /// dropdown is locked and shows entry 0. Turning vsync off unlocks it and redisplays
        /// whatever GetValue returns.
        /// </summary>
        private void SetVSyncModeEnabled(bool isEnabled)
        {
            QualitySettings.vSyncCount = isEnabled ? 1 : 0;

            if (!isEnabled)
            {
                frameRateLimitMode.SetInteractable(true);
                frameRateLimitMode.DisplayValue(frameRateLimitMode.GetValue());

            }
            else
            {
                frameRateLimitMode.SetInteractable(false);
                frameRateLimitMode.DisplayValue(0);
            }
        }

        /// <summary>
        /// Low and High each set all four fields. None only clears SSAOEnabled and leaves the
        /// quality fields as they were.
        /// </summary>
        private void SetSSAOMode(int selectedModeId)
        {
            SSAOMode mode = (SSAOMode)selectedModeId;
            switch (mode)
            {
                case SSAOMode.None:
                    GraphicsUtility.SSAOEnabled = false;
                    break;
                case SSAOMode.Low:
                    GraphicsUtility.SSAOEnabled = true;
                    GraphicsUtility.SSAODownsample = true;
                    GraphicsUtility.SSAOBlurQuality = 1;
                    GraphicsUtility.SSAOSamples = 2;
                    break;
                case SSAOMode.High:
                    GraphicsUtility.SSAOEnabled = true;
                    GraphicsUtility.SSAODownsample = false;
                    GraphicsUtility.SSAOBlurQuality = 0;
                    GraphicsUtility.SSAOSamples = 0;
                    break;
            }
        }

        /// <summary>
        /// Reads the actual Screen.fullScreenMode back into the dropdown, treating any mode other
        /// than the two fullscreen ones as Windowed. It then selects the resolution entry that
        /// matches the window size. NoNotify keeps SetScreenMode and SetResolution from firing
        /// again.
        /// </summary>
        private void OnScreenStateChanged()
        {
            ScreenMode screenModeValue;
            switch (Screen.fullScreenMode)
            {
                case FullScreenMode.ExclusiveFullScreen:
                    screenModeValue = ScreenMode.Fullscreen;
                    break;
                case FullScreenMode.FullScreenWindow:
                    screenModeValue = ScreenMode.BorderlessFullscreen;
                    break;
                default:
                    screenModeValue = ScreenMode.Windowed;
                    break;
            }

            screenMode.SetValueNoNotify((int)screenModeValue);

            InputManager.Instance?.UpdateCursorState();

            int resolutionIndex = ScreenUtility.FindSupportedResolutionMatch(ScreenUtility.GetWindowSize());
            resolutionSetting.SetValueNoNotify(resolutionIndex);
        }

        private float ConvertToDecibel(float value)
        {
            // Converts a linear gain to decibels: 1 gives 0 dB, 0.5 about −6.02 dB, and 0.1 gives
            // −20 dB. Zero or negative input is clamped to 0.0001, which gives −80 dB instead of
            // negative infinity.
            return Mathf.Log10(Mathf.Max(value, 0.0001f)) * 20;
        }
    }
}
