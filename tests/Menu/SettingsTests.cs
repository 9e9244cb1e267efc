using System.Linq;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using ZALVIFEN;

// The settings menu (UISettings and its setting widgets), from the main menu's Options and in the game: each setting
// applies at once, is kept in the player's preferences and is applied again by the next scene and the next start.
[Collection("UnityPlayerLoop")]
public class SettingsTests
{
    private static float BusVolume(string path)
    {
        RuntimeManager.GetBus(path).getVolume(out float volume);
        return volume;
    }

    [Fact]
    public void Volumes_set_in_the_menu_options_apply_to_their_buses_and_carry_into_the_game()
    {
        using GameWorld world = MenuSteps.ToMainMenu();
        world.Click("Options");
        world.Click("AudioTab");
        MenuSteps.Setting<Slider>("MasterVolume").value = 30;
        MenuSteps.Setting<Slider>("MusicVolume").value = 55;

        Assert.Equal(0.3f, BusVolume("bus:/"), 3);
        Assert.Equal(0.55f, BusVolume("bus:/Music"), 3);

        world.Click("CloseSettings");
        world.Click("Play");
        world.Click("SaveSlot");
        world.RunUntil(() => world.Pawn != null, 1000);
        Assert.Equal(30, MenuSteps.Setting<UICustomSlider>("MasterVolume").GetValue());
        Assert.Equal(0.3f, BusVolume("bus:/"), 3);
    }

    [Fact]
    public void A_language_chosen_in_options_relocalises_the_menus_and_is_kept_for_the_next_start()
    {
        using GameWorld world = MenuSteps.ToMainMenu();
        world.Click("Options");
        ((TMP_Dropdown)UIManager.Instance.uiSettings.LanguageSetting.PropertySelectable).value = 1;

        Assert.True(Service.Get(out LocalisationManager localisation));
        Assert.Equal(SystemLanguage.French, localisation.CurrentTranslator.Language);
        Assert.Equal("Plein écran", MenuSteps.Setting<TMP_Dropdown>("ScreenMode").options[0].text);

        world.Restart();
        Assert.True(Service.Get(out localisation));
        Assert.Equal(SystemLanguage.French, localisation.CurrentTranslator.Language);
        world.Click("Play");
        world.RunUntil(() => world.Player.CanClick("SaveSlot"), 500);
        Assert.Equal("Emplacement 1", MenuSteps.Text(MenuSteps.Slots()[0], "Title"));
    }

    [Fact]
    public void A_rebind_waits_for_the_next_key_is_kept_and_reset_restores_the_default()
    {
        using GameWorld world = MenuSteps.ToMainMenu();
        InputAction pushToTalk = InputManager.Instance.GetActionByInputTarget(InputTarget.PushToTalk);
        world.Click("Options");
        world.Click("AudioTab");
        Assert.False(world.Player.CanClick("Bind"));
        world.Do("click PushToTalk");

        world.Click("Bind");
        Assert.True(MenuSteps.Setting<Transform>("PressKey").gameObject.activeSelf);
        Assert.True(InputSystem.CompleteRebind("<Keyboard>/y"));
        world.Frames(1);
        Assert.Equal("<Keyboard>/y", pushToTalk.bindings[0].effectivePath);
        Assert.False(MenuSteps.Setting<Transform>("PressKey").gameObject.activeSelf);

        world.Click("CloseSettings");
        Assert.Contains("<Keyboard>/y", PlayerPrefs.GetString("rebinds"));

        world.Click("Options");
        world.Click("Reset");
        Assert.Equal("<Keyboard>/t", pushToTalk.bindings[0].effectivePath);
        Assert.False(world.Player.CanClick("Reset"));
    }

    [Fact]
    public void VSync_locks_the_frame_rate_limit_which_applies_again_when_it_is_off()
    {
        using GameWorld world = MenuSteps.ToMainMenu();
        world.Click("Options");
        world.Click("GraphicsTab");
        UISettingDropdown limit = MenuSteps.Setting<UISettingDropdown>("FrameRateLimit");
        Assert.True(MenuSteps.Setting<UISettingToggle>("VSync").GetValue());
        Assert.False(limit.PropertySelectable.interactable);

        world.Do("click VSync");
        Assert.Equal(0, QualitySettings.vSyncCount);
        Assert.True(limit.PropertySelectable.interactable);
        ((TMP_Dropdown)limit.PropertySelectable).value = 2;
        Assert.Equal(60, Application.targetFrameRate);

        world.Do("click VSync");
        Assert.Equal(1, QualitySettings.vSyncCount);
        Assert.False(limit.PropertySelectable.interactable);
        Assert.Equal("Default", MenuSteps.Text(limit, "Value"));
        Assert.Equal(2, limit.GetValue());
    }
}
