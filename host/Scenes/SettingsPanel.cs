/*
 * Builds the settings menu in code. A root object carries a UISettings script, and under it sits a
 * fading panel with four tabbed sections, one widget per setting and a credits view. Each widget
 * or list is handed to a UISettings field that is named by a string. Section registers each page,
 * with its tab and tab indicator, in UISettings' sections list. Credits builds the UICredits part.
 * The input action asset is stored on UISettings and also read to create rebind widgets.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Host
{
    // The settings menu (UISettings) that the menu and the game scene each hold: its sections with their
    // tabs, and one widget for each setting it keeps.
    public static class SettingsPanel
    {
        /// <summary>
        /// Everything built here hangs under root, which is parented to parent and returned to the
        /// caller to place.
        /// </summary>
        public static GameObject Create(GameObject parent, InputActionAsset actions)
        {
            GameObject root = Ui.Node("Settings", parent);
            Component settings = Build.Script(root, "UISettings");

            GameObject panel = Ui.Node("SettingsPanel", root);
            Build.Set(settings, "settingsPanel", panel);
            Build.Set(settings, "settingsPanelFade", Ui.Fader(panel));

            // The widgets below go into whichever of these four section objects they are given.
            GameObject general = Section(settings, panel, "General");
            GameObject audio = Section(settings, panel, "Audio");
            GameObject graphics = Section(settings, panel, "Graphics");
            GameObject controls = Section(settings, panel, "Controls");

            // UISettings fields are named by string, so a field renamed in that script no longer
            // matches the names written here.
            Build.Set(settings, "inputActionAsset", actions);
            Build.Set(settings, "masterMixer", new AudioMixer());
            // The VHS volume sits on its own object under root rather than under the panel.
            Build.Set(settings, "vhsVolume", Build.Add<Volume>(Build.Object("VhsVolume", root)));
            Build.Set(settings, "uiCredits", Credits(panel));
            Build.Set(settings, "chineseVoiceNoticeText", Ui.Text("ChineseVoiceNotice", general));
            Build.Set(settings, "unstuckPlayerButton", Ui.Button("Unstuck", general));

            // Dropdowns take a name, a section and a key string. Toggles add a bool after the key,
            // and sliders add a number such as 100, 50 or 0.
            Build.Set(settings, "languageSetting", Ui.SettingDropdown("Language", general, "Settings_LanguageIndex"));
            Build.Set(settings, "voiceLanguageSetting", Ui.SettingDropdown("VoiceLanguage", general, "Settings_VoiceLanguageIndex"));
            Build.Set(settings, "costumeSetting", Ui.SettingDropdown("Costume", general, "Settings_Costume"));
            Build.Set(settings, "enableCompassSetting", Ui.SettingToggle("Compass", general, "Settings_Compass", true));
            Build.Set(settings, "voiceSpellSelectSetting", Ui.SettingToggle("VoiceSpellSelect", general, "Settings_VoiceSpellSelect", true));
            Build.Set(settings, "reducedMotionSetting", Ui.SettingToggle("ReducedMotion", general, "Settings_ReducedMotion", false));
            Build.Set(settings, "voiceChatSetting", Ui.SettingToggle("VoiceChat", general, "Settings_VoiceChat", true));
            Build.Set(settings, "arachnophobiaSetting", Ui.SettingToggle("Arachnophobia", general, "Settings_Arachnophobia", false));
            Build.Set(settings, "voiceCastHoldSetting", Ui.SettingToggle("VoiceCastHold", general, "Settings_VoiceCastHold", false));
            Build.Set(settings, "inventoryAutoHideSetting", Ui.SettingToggle("InventoryAutoHide", general, "Settings_InventoryAutoHide", false));

            Build.Set(settings, "microphoneSetting", Ui.SettingDropdownString("Microphone", audio, "Settings_Microphone"));
            Build.Set(settings, "pushToTalkSetting", Ui.SettingToggle("PushToTalk", audio, "Settings_PushToTalk", false));
            // Both push-to-talk rebind widgets point at the same PushToTalk action and differ only
            // in their widget names.
            Build.Set(settings, "pushToTalkRebindKMBSetting", Ui.SettingRebind("PushToTalkKey", audio, actions, "PushToTalk"));
            Build.Set(settings, "pushToTalkRebindGamepadSetting", Ui.SettingRebind("PushToTalkButton", audio, actions, "PushToTalk"));
            Build.Set(settings, "masterVolumeSetting", Ui.SettingSlider("MasterVolume", audio, "Settings_MasterVolume", 100));
            Build.Set(settings, "soundsVolumeSetting", Ui.SettingSlider("SoundsVolume", audio, "Settings_SoundsVolume", 100));
            Build.Set(settings, "uiVolumeSetting", Ui.SettingSlider("UIVolume", audio, "Settings_UIVolume", 100));
            Build.Set(settings, "voiceVolumeSetting", Ui.SettingSlider("VoiceVolume", audio, "Settings_VoiceVolume", 100));
            Build.Set(settings, "ambienceVolumeSetting", Ui.SettingSlider("AmbienceVolume", audio, "Settings_AmbienceVolume", 100));
            Build.Set(settings, "musicVolumeSetting", Ui.SettingSlider("MusicVolume", audio, "Settings_MusicVolume", 100));

            Build.Set(settings, "screenMode", Ui.SettingDropdown("ScreenMode", graphics, "Settings_ScreenMode"));
            // SetList takes the option keys in the order written: three for screen mode, six for
            // the frame-rate limit, and three each for shadows and SSAO.
            Build.SetList(settings, "screenModeOptions", "SETTINGS_SCREEN_FULLSCREEN", "SETTINGS_SCREEN_BORDERLESS", "SETTINGS_SCREEN_WINDOWED");
            Build.Set(settings, "resolutionSetting", Ui.SettingDropdown("Resolution", graphics, "Settings_Resolution"));
            Build.Set(settings, "vSyncToggle", Ui.SettingToggle("VSync", graphics, "Settings_VSync", true));
            Build.Set(settings, "frameRateLimitMode", Ui.SettingDropdown("FrameRateLimit", graphics, "Settings_FrameRateLimit"));
            Build.SetList(settings, "frameRateLimitModeOptions", "SETTINGS_FPS_DEFAULT", "SETTINGS_FPS_30", "SETTINGS_FPS_60", "SETTINGS_FPS_120", "SETTINGS_FPS_144", "SETTINGS_FPS_UNLIMITED");
            // Only these two dropdowns pass a trailing 2, and the field-of-view slider passes a
            // second number, 120f.
            Build.Set(settings, "realtimeShadowsMode", Ui.SettingDropdown("RealtimeShadows", graphics, "Settings_RealtimeShadows", 2));
            Build.SetList(settings, "realtimeShadowsModeOptions", "SETTINGS_QUALITY_LOW", "SETTINGS_QUALITY_MEDIUM", "SETTINGS_QUALITY_HIGH");
            Build.Set(settings, "ssaoMode", Ui.SettingDropdown("SSAO", graphics, "Settings_SSAO", 2));
            Build.SetList(settings, "ssaoModeOptions", "SETTINGS_QUALITY_NONE", "SETTINGS_QUALITY_LOW", "SETTINGS_QUALITY_HIGH");
            Build.Set(settings, "fovSetting", Ui.SettingSlider("FieldOfView", graphics, "Settings_FOV", 80, 120f));
            Build.Set(settings, "brightnessSetting", Ui.SettingSlider("Brightness", graphics, "Settings_Brightness", 50));
            Build.Set(settings, "vhsSetting", Ui.SettingToggle("Vhs", graphics, "Settings_VHS", true));

            Build.Set(settings, "lookSensitivitySetting", Ui.SettingSlider("LookSensitivity", controls, "Settings_LookSensitivity", 50));
            Build.Set(settings, "smoothingSetting", Ui.SettingSlider("Smoothing", controls, "Settings_Smoothing", 0));
            Build.Set(settings, "invertVerticalMouseSetting", Ui.SettingToggle("InvertVerticalLook", controls, "Settings_InvertVerticalLook", false));
            // Rebinds holds two containers, KeyboardMouse and Gamepad, and each is also handed to
            // UISettings.
            GameObject rebinds = Ui.Node("Rebinds", controls);
            Build.Set(settings, "controlsRebindsContainer", rebinds);
            GameObject keyboard = Ui.Node("KeyboardMouse", rebinds);
            Build.Set(settings, "kbmRebindsContainer", keyboard);
            // This needs an action map named Player in actions. Each of its Button-type actions,
            // in map order, gets a rebind widget named after the action plus "Key". These widgets
            // are stored in no field, so they can only be reached through kbmRebindsContainer.
            foreach (InputAction action in actions.FindActionMap("Player").actions.Where(a => a.type == InputActionType.Button))
            {
                Ui.SettingRebind(action.name + "Key", keyboard, actions, action.name);
            }
            // The gamepad container gets no rebind widgets from this method.
            Build.Set(settings, "gamepadRebindsContainer", Ui.Node("Gamepad", rebinds));
            Build.Set(settings, "toggleCrouchSetting", Ui.SettingToggle("ToggleCrouch", controls, "Settings_ToggleCrouch", false));
            Build.Set(settings, "toggleSprintSetting", Ui.SettingToggle("ToggleSprint", controls, "Settings_ToggleSprint", false));
            // The controller toggles are given the same Settings_ToggleCrouch and
            // Settings_ToggleSprint key strings as the pair above.
            Build.Set(settings, "controllerToggleCrouchSetting", Ui.SettingToggle("ControllerToggleCrouch", controls, "Settings_ToggleCrouch", false));
            Build.Set(settings, "controllerToggleSprintSetting", Ui.SettingToggle("ControllerToggleSprint", controls, "Settings_ToggleSprint", false));

            // These two buttons are children of the panel itself, outside every section.
            Build.Set(settings, "mainMenuButton", Ui.Button("MainMenu", panel));
            Build.Set(settings, "quitAppButton", Ui.Button("QuitGame", panel));
            return root;
        }

        // One page of the settings, shown by its tab button.
        private static GameObject Section(Component settings, GameObject panel, string name)
        {
            GameObject section = Ui.Node(name + "Section", panel);
            // The tab button is a child of the panel rather than its section, so the tabs sit
            // beside the pages. Its indicator fader is a child of the tab.
            Button tab = Ui.Button(name + "Tab", panel);
            GameObject indicator = Ui.Fader(name + "TabIndicator", tab.gameObject);
            // Each call appends one entry with the SectionObj, TabButton and Indictor members,
            // spelled as the field stands. The order of the Section calls is therefore the order
            // of the list.
            Build.Append(settings, "sections", ("SectionObj", section), ("TabButton", tab), ("Indictor", indicator));
            return section;
        }

        private static Component Credits(GameObject panel)
        {
            // The credits object, with its UICredits script, is a child of the settings panel.
            GameObject go = Ui.Node("Credits", panel);
            Component credits = Build.Script(go, "UICredits");
            Build.Set(credits, "fader", Ui.Fader("CreditsPanel", go));
            // The open button is placed on the settings panel beside the credits object. The close
            // button and the CreditsPanel fader are inside the credits object.
            Build.Set(credits, "openButton", Ui.Button("OpenCredits", panel));
            Build.Set(credits, "closeButton", Ui.Button("CloseCredits", go));
            return credits;
        }
    }
}
