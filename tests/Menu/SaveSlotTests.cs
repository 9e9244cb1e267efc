/*
 * Plays through the saved games window with clicks and restarts, then reads the slot widgets and
 * the save files. The second slot in the UI is index 1 in both Slots() and SaveManager, and its
 * file is save_slot_1.json. The first slot stays empty throughout.
 */
using System.IO;
using System.Linq;
using Xunit;
using ZALVIFEN;

// The saved games window as the player uses it: a game started on the second slot is saved there when left, shown
// there after a restart, and deleted by holding Delete on the slot for two seconds.
[Collection("UnityPlayerLoop")]
public class SaveSlotTests
{
    [Fact]
    public void A_game_on_slot_two_is_kept_there_after_a_restart_and_deleted_by_holding_delete_on_it()
    {
        using GameWorld world = MenuSteps.ToMainMenu();
        world.Click("Play");
        world.RunUntil(() => world.Player.CanClick("SaveSlot"), 500);
        world.Do("click SaveSlot 2");
        // Waits until the game state is active and the pawn exists before the gold is changed.
        world.RunUntil(() => world.Player.Log.Contains(">STATE_GAME_ACTIVE") && world.Pawn != null, 1000);
        Assert.False(world.Player.CanClick("GameOverContinue"));
        // 42 gold gives a value the slot must show as "42 Gold" after the restart.
        GameManager.Instance.ModifyGold(42);
        MenuSteps.LeaveGame(world);

        world.Restart();
        world.Click("Play");
        world.RunUntil(() => world.Player.CanClick("SaveSlot"), 500);
        UISaveSlot[] slots = MenuSteps.Slots();
        Assert.True(slots[0].transform.Find("EmptySave").gameObject.activeSelf);
        Assert.True(slots[1].transform.Find("SaveInfo").gameObject.activeSelf);
        Assert.Equal("42 Gold", MenuSteps.Text(slots[1], "Gold"));

        world.Do("select SaveSlot 2");
        // The first, shorter hold must leave the save in place; only the longer one clears it.
        world.Do("key delete 50");
        world.Frames(60);
        Assert.True(slots[1].transform.Find("SaveInfo").gameObject.activeSelf);
        world.Do("key delete 110");
        world.Frames(120);
        Assert.True(slots[1].transform.Find("EmptySave").gameObject.activeSelf);
        Assert.True(Service.Get(out SaveManager saves));
        // The slot must be gone from SaveManager too, not only from the widget.
        Assert.False(saves.TryGetSlot(1, out _));
    }

    [Fact]
    public void A_game_whose_save_file_was_lost_mid_write_is_shown_from_its_backup()
    {
        using GameWorld world = MenuSteps.ToMainMenu();
        world.Click("Play");
        world.RunUntil(() => world.Player.CanClick("SaveSlot"), 500);
        world.Do("click SaveSlot 2");
        world.RunUntil(() => world.Player.Log.Contains(">STATE_GAME_ACTIVE") && world.Pawn != null, 1000);
        MenuSteps.LeaveGame(world);
        string saves = Path.Combine(UnityEngine.Application.persistentDataPath, "saves");
        Assert.True(File.Exists(Path.Combine(saves, "save_slot_1.bak.json")));
        // Only the main file is removed, so the slot's info after the restart has to come from the
        // .bak.json copy.
        File.Delete(Path.Combine(saves, "save_slot_1.json"));

        world.Restart();
        world.Click("Play");
        world.RunUntil(() => world.Player.CanClick("SaveSlot"), 500);
        Assert.True(MenuSteps.Slots()[1].transform.Find("SaveInfo").gameObject.activeSelf);
    }
}
