/*
 * Boot lands on the first start's setup screens: each Continue moves on from brightness, then
 * language, and Skip passes the title. Settings chosen there must survive a Restart, which also
 * skips the setup. The microphone test swaps the device list through Microphone.SetDevices and
 * restores it in a finally block, so later tests find the usual single device.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;
using ZALVIFEN;

// MenuController: the first start's setup (brightness, language), the title with its microphone check, the menu's
// buttons, and the setup skipped on later starts.
[Collection("UnityPlayerLoop")]
public class MainMenuTests
{
    [Fact]
    public void Setup_sets_the_brightness_then_title_and_menu_follow_and_later_starts_skip_the_setup()
    {
        using GameWorld world = GameWorld.Boot();
        // A slider value of 80 gives the dark overlay an alpha of 0.8, and the post-process
        // exposure must read 1 after one frame.
        GameObject.Find("Brightness").GetComponentInChildren<Slider>().value = 80;
        world.Frames(1);

        Assert.Equal(0.8f, GameObject.Find("Dark").GetComponent<Image>().color.a, 3);
        Assert.True(GameObject.Find("PostProcess").GetComponent<Volume>().profile.TryGet(out ColorAdjustments colour));
        Assert.Equal(1f, colour.postExposure.value, 3);

        world.Click("Continue");
        // The language screen must be fully faded in before the second Continue is clicked.
        world.RunUntil(() => GameObject.Find("LanguageScreen").GetComponent<CanvasGroup>().alpha == 1f, 200);
        world.Click("Continue");
        world.Click("Skip");
        world.RunUntil(MenuSteps.MenuIsIn, 1000);
        Assert.False(world.Player.CanClick("Continue"));
        Assert.False(world.Player.CanClick("Skip"));
        Assert.True(world.Player.CanClick("Play"));

        // Restart keeps the saved settings, so the menu comes up without the setup and with
        // brightness still at 80.
        world.Restart();
        world.RunUntil(MenuSteps.MenuIsIn, 1000);
        Assert.False(world.Player.CanClick("Continue"));
        Assert.False(world.Player.CanClick("Skip"));
        Assert.Equal(80, UIManager.Instance.uiSettings.BrightnessSetting.GetValue());
        Assert.True(GameObject.Find("PostProcess").GetComponent<Volume>().profile.TryGet(out colour));
        Assert.Equal(1f, colour.postExposure.value, 3);
    }

    [Fact]
    public void The_title_lists_the_microphones_warns_when_there_is_none_and_records_from_the_chosen_one()
    {
        using GameWorld world = GameWorld.Boot();
        world.Click("Continue");
        world.Click("Continue");
        // The title screen is reached once Skip can be clicked.
        world.RunUntil(() => world.Player.CanClick("Skip"), 200);
        Transform title = Object.FindObjectsByType<UIFader>(FindObjectsSortMode.None).First(f => f.name == "Voice").transform;
        TMP_Dropdown microphones = title.GetComponentInChildren<TMP_Dropdown>();
        GameObject warning = title.Find("NoMicrophone").gameObject;
        // The dropdown lists the devices currently reported by Microphone, and the warning stays
        // hidden while one exists.
        Assert.Equal(new[] { "Stand-in Microphone" }, microphones.options.Select(o => o.text));
        Assert.False(warning.activeSelf);
        try
        {
            // With no arguments the device list is empty; after 100 frames the warning shows and
            // the dropdown's parent is hidden.
            Microphone.SetDevices();
            world.Frames(100);
            Assert.True(warning.activeSelf);
            Assert.False(microphones.transform.parent.gameObject.activeSelf);

            Microphone.SetDevices("Headset", "Webcam");
            world.Frames(100);
            Assert.True(microphones.transform.parent.gameObject.activeSelf);
            Assert.Equal(new[] { "Headset", "Webcam" }, microphones.options.Select(o => o.text));
            // Picking index 1 selects Webcam, which becomes the voice device and is stored in
            // PlayerPrefs.
            microphones.value = 1;
            Assert.True(Service.Get(out VoiceManager voice));
            Assert.Equal("Webcam", voice.Device);
            Assert.Equal("Webcam", PlayerPrefs.GetString("Settings_Microphone"));
        }
        finally
        {
            // The single default device is restored even if an assert above fails.
            Microphone.SetDevices("Stand-in Microphone");
        }
    }

    [Fact]
    public void Options_hold_the_menu_buttons_until_closed_and_quit_ends_the_game()
    {
        using GameWorld world = MenuSteps.ToMainMenu();

        // While the settings are open, Play and Quit cannot be clicked; closing them makes Play
        // clickable again.
        world.Click("Options");
        Assert.True(UIManager.Instance.uiSettings.IsOpen);
        Assert.False(world.Player.CanClick("Play"));
        Assert.False(world.Player.CanClick("Quit"));

        world.Click("CloseSettings");
        Assert.False(UIManager.Instance.uiSettings.IsOpen);
        Assert.True(world.Player.CanClick("Play"));

        world.Click("Quit");
        world.RunUntil(() => world.Player.Quitting, 100);
        // Quitting passes through the quit state of the boot machine, as the log shows.
        Assert.Contains(">STATE_QUIT", world.Player.Log);
    }
}
