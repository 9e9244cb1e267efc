using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The saved games window: each slot shows its save or that it is empty, starts the game on it, and is deleted by
// holding Clear on it for two seconds.
[Collection("UnityPlayerLoop")]
public class SaveSlotTests
{
    [Fact]
    public void Leaving_a_game_saves_its_slot_which_is_listed_and_loaded_when_started_again()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameManager.Instance.ModifyGold(42);
        MenuSteps.LeaveGame(world);

        world.Click("Play");
        world.RunUntil(() => world.Player.CanClick("SaveSlot"), 500);
        UISaveSlot[] slots = MenuSteps.Slots();
        Assert.Equal(3, slots.Length);
        Assert.Equal("Slot 1", MenuSteps.Text(slots[0], "Title"));
        Assert.Equal("42 Gold", MenuSteps.Text(slots[0], "Gold"));
        Assert.True(slots[0].transform.Find("SaveInfo").gameObject.activeSelf);
        Assert.False(slots[1].transform.Find("SaveInfo").gameObject.activeSelf);
        Assert.True(slots[1].transform.Find("EmptySave").gameObject.activeSelf);

        int from = world.Player.Log.Count;
        UIManager.Submit(slots[0].Selectable);
        world.RunUntil(() => world.Player.Log.Skip(from).Contains(">STATE_GAME_ACTIVE") && world.Pawn != null, 1000);
        Assert.Equal(42, GameManager.Instance.Gold);
    }

    [Fact]
    public void Holding_clear_on_a_selected_slot_deletes_it_only_after_two_seconds()
    {
        using GameWorld world = GameWorld.StartInHub();
        MenuSteps.LeaveGame(world);
        string file = Path.Combine(Application.persistentDataPath, "saves", "save_slot_0.json");
        Assert.True(File.Exists(file));
        world.Click("Play");
        world.RunUntil(() => world.Player.CanClick("SaveSlot"), 500);
        UISaveSlot slot = MenuSteps.Slots()[0];
        UIManager.Focus(slot.gameObject);

        world.Do("hold UIClear 50");
        world.Frames(60);
        Assert.True(File.Exists(file));
        Assert.True(slot.transform.Find("SaveInfo").gameObject.activeSelf);

        world.Do("hold UIClear 110");
        world.Frames(120);
        Assert.False(File.Exists(file));
        Assert.True(slot.transform.Find("EmptySave").gameObject.activeSelf);
        Assert.True(Service.Get(out SaveManager saves));
        Assert.False(saves.TryGetSlot(0, out _));
    }
}
