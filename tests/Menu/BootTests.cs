/*
 * GameWorld.Boot stops at the first start's setup, while StartInHub goes on into the game. The
 * tests check the player's log lines, the services fetched through Service.Get, and the save files
 * on disk across a Restart.
 */
using System.IO;
using System.Linq;
using FMODUnity;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The boot machine's first state: services installed, FMOD banks, language, Steam, then the menu with the saves.
[Collection("UnityPlayerLoop")]
public class BootTests
{
    [Fact]
    public void First_start_loads_banks_language_and_steam_before_the_menu_and_its_setup()
    {
        using GameWorld world = GameWorld.Boot();

        var log = world.Player.Log.ToList();
        // The order is checked by comparing the positions of the two lines in the log.
        Assert.True(log.IndexOf("[AudioManager] FMOD sound banks loaded") < log.IndexOf(">STATE_MENU"));
        Assert.True(RuntimeManager.HaveMasterBanksLoaded);
        Assert.Contains("[SteamManager] Signed in as Tester", log);
        Assert.True(Service.Get(out LocalisationManager localisation));
        Assert.Equal(SystemLanguage.English, localisation.CurrentTranslator.Language);
        Assert.True(Service.Get(out SaveManager saves));
        Assert.Equal(3, saves.SlotCount);
        // A first start finds no save data in any of the 3 slots.
        Assert.False(saves.AnyDataExists());
        // On the first start the brightness setup screen is fully shown.
        Assert.Equal(1f, GameObject.Find("BrightnessScreen").GetComponent<CanvasGroup>().alpha);
    }

    [Fact]
    public void A_save_that_cannot_be_read_is_loaded_from_its_backup_and_one_without_stays_empty()
    {
        using GameWorld world = GameWorld.StartInHub();
        // The 42 gold is saved when leaving; both slot files are then overwritten with broken
        // JSON. Slot 0 has a backup from that save, and slot 1 was never saved, so it has none.
        GameManager.Instance.ModifyGold(42);
        MenuSteps.LeaveGame(world);
        string saves = Path.Combine(Application.persistentDataPath, "saves");
        File.WriteAllText(Path.Combine(saves, "save_slot_0.json"), "{ not json");
        File.WriteAllText(Path.Combine(saves, "save_slot_1.json"), "{ not json");

        // Restart reloads the saves from disk, so the broken files must be read again.
        world.Restart();

        Assert.True(Service.Get(out SaveManager saveManager));
        Assert.True(saveManager.TryGetSlot(0, out SaveManager.GameData slot));
        Assert.True(slot.TryGetInt("GAME.GOLD", out int gold));
        Assert.Equal(42, gold);
        // Slot 1 has no backup to fall back on, so it stays empty.
        Assert.False(saveManager.TryGetSlot(1, out _));
        Assert.Contains("[SaveManager] Failed to load save data for slot 1, attempting backup", world.Player.Log);
    }
}
