/*
 * Drives the hub inventory through simulated input. The pawn goes to an item stand by index and
 * presses bindings, and the test reads the slots and hand props. Items fill the right hand, then
 * the left hand, then the storage slots. Slot keys and the wheel change the main-hand slot, while
 * Drop and SwitchHands move props between hands. Stocked stands and the pedestal stay empty until
 * a dungeon round ends. Carried items survive leaving the game and loading the save again.
 */
using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The pawn's hands and its three inventory slots as the player fills them at the hub's item stands
// (Interact), picks a slot (slot keys, scroll wheel), drops (Drop) and swaps hands (SwitchHands); a stand
// with a stock and the pedestal that puts an item out.
[Collection("UnityPlayerLoop")]
public class InventoryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test and calls Dispose after it, so each test gets a fresh
    /// hub world.
    /// </summary>
    private readonly GameWorld _world = GameWorld.StartInHub();

    private ZALVIFEN.Pawn Pawn => _world.Pawn;
    private PawnPropInteractions Hands => Pawn.PropInteractions;

    public void Dispose() => _world.Dispose();

    /// <summary>
    /// Index 0 is the main hand's slot. PropInstance is null for an empty slot, as the bread test
    /// checks.
    /// </summary>
    private NetworkPuppetProp Slot(int index) => Pawn.Inventory.Items[index].PropInstance;

    /// <summary>
    /// Matches props by the "(Clone)" name Unity gives instantiated objects, so "Bread" counts
    /// every "Bread(Clone)".
    /// </summary>
    private static int Count(string item) => UnityEngine.Object.FindObjectsByType<NetworkPuppetProp>(FindObjectsSortMode.None).Count(p => p.name == item + "(Clone)");

    [Fact]
    public void Items_fill_the_main_hand_the_other_hand_then_the_slots()
    {
        _world.GoToStand(Items.Prefabs.IndexOf(Items.Get("PotionHp")));
        // Five presses fill slot 0 in the right hand, the left hand, and storage slots 1 and 2.
        // The fifth press leaves one potion idle by the stand.
        for (int i = 0; i < 5; i++)
        {
            _world.Press("Interact");
        }

        Assert.Same(Slot(0), Hands.NetworkCurrentRightHandNetworkProp);
        Assert.NotNull(Hands.NetworkCurrentLeftHandNetworkProp);
        Assert.Equal(PropState.InInventory, Slot(1).CurrentState.state);
        Assert.Equal(PropState.InInventory, Slot(2).CurrentState.state);
        Assert.True(Pawn.Inventory.IsFull());
        NetworkPuppetProp left = UnityEngine.Object.FindObjectsByType<NetworkPuppetProp>(FindObjectsSortMode.None).Single(p => p.name == "PotionHp(Clone)" && p.CurrentState.state == PropState.Idle);
        // With the inventory full, the pawn cannot pick up that extra potion.
        Assert.False(left.CanInteract(Pawn.netIdentity));
    }

    [Fact]
    public void Slot_keys_and_the_wheel_bring_a_stored_item_to_the_main_hand()
    {
        _world.GoToStand(0);
        _world.Press("Interact");
        _world.GoToStand(1);
        _world.Press("Interact");
        _world.Press("Interact");
        NetworkPuppetProp stored = Slot(1);
        Assert.Equal(PropState.InInventory, stored.CurrentState.state);

        // Slot2 selects index 1. The stored prop moves to the right hand, and slot 0's item stays
        // in storage.
        _world.Press("Slot2");
        Assert.Same(stored, Hands.NetworkCurrentRightHandNetworkProp);
        Assert.Equal(PropState.InInventory, Slot(0).CurrentState.state);

        // Setting and then clearing the scroll input is one wheel step, which moves the main-hand
        // slot from 1 back to 0.
        _world.Do("set Scroll 0 1");
        _world.Do("set Scroll 0 0");
        _world.Frames(2);
        Assert.Equal(0, Pawn.Inventory.CurrentMainHandSlot);
        Assert.Same(Slot(0), Hands.NetworkCurrentRightHandNetworkProp);
    }

    [Fact]
    public void Dropping_frees_the_main_slot_and_switching_hands_fills_it()
    {
        _world.GoToStand(0);
        _world.Press("Interact");
        _world.Press("Interact");
        NetworkPuppetProp main = Hands.NetworkCurrentRightHandNetworkProp;
        NetworkPuppetProp other = Hands.NetworkCurrentLeftHandNetworkProp;

        // Drop empties slot 0 and the right hand. SwitchHands then moves the left-hand prop into
        // both.
        _world.Press("Drop");
        Assert.Null(Hands.NetworkCurrentRightHandNetworkProp);
        Assert.True(Pawn.Inventory.Items[0].IsEmpty);
        Assert.Equal(PropState.Idle, main.CurrentState.state);

        _world.Press("SwitchHands");
        Assert.Same(other, Hands.NetworkCurrentRightHandNetworkProp);
        Assert.Null(Hands.NetworkCurrentLeftHandNetworkProp);
        Assert.Same(other, Slot(0));
    }

    [Fact]
    public void A_stocked_stand_and_the_pedestal_run_out_until_the_round_is_over()
    {
        Transform stand = GameObject.Find("BreadStand").transform;
        _world.GoToStand(Items.Prefabs.IndexOf(Items.Get("Bread")));
        // The stand holds three loaves, so four presses yield three breads. Slot 2 stays empty,
        // and each loaf model on the stand is hidden.
        for (int i = 0; i < 4; i++)
        {
            _world.Press("Interact");
        }
        Assert.Equal(3, Count("Bread"));
        Assert.Null(Slot(2));
        Assert.All(new[] { "Loaf1", "Loaf2", "Loaf3" }, loaf => Assert.False(stand.Find(loaf).gameObject.activeSelf));
        var pedestal = GameObject.Find("Pedestal").GetComponent<InteractableSpawnItem>();
        // The pedestal's stand index comes right after the last item prefab's index.
        _world.GoToStand(Items.Prefabs.Count);
        _world.Press("Interact");
        Assert.False(pedestal.enabled);

        // Entering the dungeon and extracting returns the game to Lobby, which restocks the loaves
        // and re-enables the pedestal.
        DungeonPlay.EnterDungeon(_world);
        DungeonPlay.Extract(_world);
        _world.RunUntil(() => GameManager.Instance.CurrentGameState == GameManager.GameState.Lobby, 300);
        Assert.All(new[] { "Loaf1", "Loaf2", "Loaf3" }, loaf => Assert.True(stand.Find(loaf).gameObject.activeSelf));
        Assert.True(pedestal.enabled);
    }

    [Fact]
    public void The_pedestal_puts_out_one_potion_to_pick_up()
    {
        // The first press puts one potion out without filling the hand and disables the pedestal.
        // The second press picks that same potion up, so the count stays at 1.
        _world.GoToStand(Items.Prefabs.Count);
        _world.Press("Interact");
        Assert.Equal(1, Count("PotionHp"));
        Assert.Null(Hands.NetworkCurrentRightHandNetworkProp);
        Assert.False(GameObject.Find("Pedestal").GetComponent<InteractableSpawnItem>().enabled);

        _world.Press("Interact");
        Assert.Equal(1, Count("PotionHp"));
        Assert.Equal("PotionHp(Clone)", Hands.NetworkCurrentRightHandNetworkProp?.name);
    }

    [Fact]
    public void What_the_pawn_carries_is_saved_with_the_game_and_given_back_when_it_is_played_again()
    {
        foreach (string item in new[] { "PotionHp", "Bread", "PotionStamina" })
        {
            _world.GoToStand(Items.Prefabs.IndexOf(Items.Get(item)));
            _world.Press("Interact");
        }
        MenuSteps.LeaveGame(_world);

        _world.Click("Play");
        _world.RunUntil(() => _world.Player.CanClick("SaveSlot"), 500);
        int from = _world.Player.Log.Count;
        UIManager.Submit(MenuSteps.Slots()[0].Selectable);
        // Only log lines after the submit are searched, so a state line from the first session
        // cannot end the wait. Pawn must also be present again.
        _world.RunUntil(() => _world.Player.Log.Skip(from).Contains(">STATE_GAME_ACTIVE") && Pawn != null, 1000);
        _world.Frames(10);

        // The items return to where they were: the first in the right hand, the second in the left
        // hand, and the third stored in slot 1.
        Assert.Equal("PotionHp(Clone)", Hands.NetworkCurrentRightHandNetworkProp?.name);
        Assert.Equal("Bread(Clone)", Hands.NetworkCurrentLeftHandNetworkProp?.name);
        Assert.Equal("PotionStamina(Clone)", Slot(1)?.name);
        Assert.Equal(PropState.InInventory, Slot(1).CurrentState.state);
    }
}
