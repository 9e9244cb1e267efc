/*
 * Drives the settings menu through clicks and key presses, checking each change both on the engine
 * or FMOD side and in the widgets. Volume, language and a jump rebind are checked again after a
 * restart by playing, with the pawn's height showing which key jumps. A rebind left waiting and
 * the VSync lock on the frame-rate limit are checked on their own.
 */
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
        // Reads the FMOD bus's volume by its path; "bus:/" is the master bus.
        RuntimeManager.GetBus(path).getVolume(out float volume);
        return volume;
    }

    [Fact]
    public void Volume_language_and_a_rebound_key_set_in_the_options_apply_at_once_and_are_kept_after_a_restart()
    {
        using GameWorld world = MenuSteps.ToMainMenu();
        InputAction jump = InputManager.Instance.GetActionByInputTarget(InputTarget.Jump);
        world.Click("Options");
        world.Click("AudioTab");
        world.Do("set MasterVolume 30");
        // A slider value of 30 is 0.3 on the bus, compared to 3 decimals.
        Assert.Equal(0.3f, BusVolume("bus:/"), 3);
        world.Click("GeneralTab");
        world.Do("set Language Français");
        // The screen mode dropdown's first option shows the language took effect without a
        // restart.
        Assert.Equal("Plein écran", MenuSteps.Setting<TMP_Dropdown>("ScreenMode").options[0].text);

        world.Click("ControlsTab");
        world.Do("click JumpKey");
        // PressKey shows while the rebind waits for a key.
        Assert.True(MenuSteps.Setting<Transform>("JumpKey").Find("PressKey").gameObject.activeSelf);
        world.Do("key y");
        Assert.Equal("<Keyboard>/y", jump.bindings[0].effectivePath);
        Assert.False(MenuSteps.Setting<Transform>("JumpKey").Find("PressKey").gameObject.activeSelf);
        // Movement and the UI clear action must be enabled again once the rebind ends.
        Assert.True(InputManager.Instance.GetActionByInputTarget(InputTarget.Move).enabled && InputManager.Instance.UIClearAction.enabled);
        world.Click("CloseSettings");

        world.Restart();
        world.Click("Play");
        world.RunUntil(() => world.Player.CanClick("SaveSlot"), 500);
        // The French slot title shows the language came back from the preferences after the
        // restart.
        Assert.Equal("Emplacement 1", MenuSteps.Text(MenuSteps.Slots()[0], "Title"));
        world.Click("SaveSlot");
        world.RunUntil(() => world.Pawn != null, 1000);
        world.Frames(20);
        Assert.Equal(0.3f, BusVolume("bus:/"), 3);
        Vector3 start = world.Pawn.transform.position;
        world.Do("key space");
        world.Frames(10);
        // Space, the old key, must no longer lift the pawn (its height is equal to 2 decimals),
        // while y must lift it by over 0.3.
        Assert.Equal(start.y, world.Pawn.transform.position.y, 2);
        world.Do("key y");
        world.Frames(10);
        Assert.True(world.Pawn.transform.position.y > start.y + 0.3f);
        world.Frames(60);
        world.Do("set Move 0 1");
        world.Frames(30);
        Assert.True(world.Pawn.transform.position.z > start.z + 1f);

        world.Do("press Settings");
        world.Click("ControlsTab");
        world.Do("click Reset");
        // Reset brings the jump binding back to space.
        Assert.Equal("<Keyboard>/space", InputManager.Instance.GetActionByInputTarget(InputTarget.Jump).bindings[0].effectivePath);
    }

    [Fact]
    public void Closing_the_options_while_a_rebind_waits_for_a_key_gives_the_controls_back()
    {
        using GameWorld world = MenuSteps.ToMainMenu();
        world.Click("Options");
        world.Click("ControlsTab");
        world.Do("click JumpKey");
        Assert.True(MenuSteps.Setting<Transform>("JumpKey").Find("PressKey").gameObject.activeSelf);
        world.Click("CloseSettings");
        world.Frames(100);
        Assert.True(InputManager.Instance.GetActionByInputTarget(InputTarget.Move).enabled && InputManager.Instance.UIClearAction.enabled);
        Assert.False(MenuSteps.Setting<Transform>("JumpKey").Find("PressKey").gameObject.activeSelf);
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
        // Dropdown index 2 sets a target of 60 frames per second.
        Assert.Equal(60, Application.targetFrameRate);

        world.Do("click VSync");
        Assert.Equal(1, QualitySettings.vSyncCount);
        Assert.False(limit.PropertySelectable.interactable);
        // With VSync on, the label reads Default but the stored choice stays 2, so it can apply
        // again once VSync is off.
        Assert.Equal("Default", MenuSteps.Text(limit, "Value"));
        Assert.Equal(2, limit.GetValue());
    }
}
