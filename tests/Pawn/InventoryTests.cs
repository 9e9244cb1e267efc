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
    private readonly GameWorld _world = GameWorld.StartInHub();

    private ZALVIFEN.Pawn Pawn => _world.Pawn;
    private PawnPropInteractions Hands => Pawn.PropInteractions;

    public void Dispose() => _world.Dispose();

    private void GoTo(int stand)
    {
        Pawn.SvTeleport(Items.FirstStand + new Vector3(stand * Items.StandSpacing, 0f, -1f), false, false);
        _world.Frames(5);
    }

    private void Press(string action)
    {
        _world.Do("press " + action);
        _world.Frames(2);
    }

    private NetworkPuppetProp Slot(int index) => Pawn.Inventory.Items[index].PropInstance;

    private static int Count(string item) => UnityEngine.Object.FindObjectsByType<NetworkPuppetProp>(FindObjectsSortMode.None).Count(p => p.name == item + "(Clone)");

    [Fact]
    public void Items_fill_the_main_hand_the_other_hand_then_the_slots()
    {
        GoTo(Items.Prefabs.IndexOf(Items.Get("PotionHp")));
        for (int i = 0; i < 5; i++)
        {
            Press("Interact");
        }

        Assert.Same(Slot(0), Hands.NetworkCurrentRightHandNetworkProp);
        Assert.NotNull(Hands.NetworkCurrentLeftHandNetworkProp);
        Assert.Equal(PropState.InInventory, Slot(1).CurrentState.state);
        Assert.Equal(PropState.InInventory, Slot(2).CurrentState.state);
        Assert.True(Pawn.Inventory.IsFull());
        NetworkPuppetProp left = UnityEngine.Object.FindObjectsByType<NetworkPuppetProp>(FindObjectsSortMode.None).Single(p => p.name == "PotionHp(Clone)" && p.CurrentState.state == PropState.Idle);
        Assert.False(left.CanInteract(Pawn.netIdentity));
    }

    [Fact]
    public void Slot_keys_and_the_wheel_bring_a_stored_item_to_the_main_hand()
    {
        GoTo(0);
        Press("Interact");
        GoTo(1);
        Press("Interact");
        Press("Interact");
        NetworkPuppetProp stored = Slot(1);
        Assert.Equal(PropState.InInventory, stored.CurrentState.state);

        Press("Slot2");
        Assert.Same(stored, Hands.NetworkCurrentRightHandNetworkProp);
        Assert.Equal(PropState.InInventory, Slot(0).CurrentState.state);

        _world.Do("set Scroll 0 1");
        _world.Do("set Scroll 0 0");
        _world.Frames(2);
        Assert.Equal(0, Pawn.Inventory.CurrentMainHandSlot);
        Assert.Same(Slot(0), Hands.NetworkCurrentRightHandNetworkProp);
    }

    [Fact]
    public void Dropping_frees_the_main_slot_and_switching_hands_fills_it()
    {
        GoTo(0);
        Press("Interact");
        Press("Interact");
        NetworkPuppetProp main = Hands.NetworkCurrentRightHandNetworkProp;
        NetworkPuppetProp other = Hands.NetworkCurrentLeftHandNetworkProp;

        Press("Drop");
        Assert.Null(Hands.NetworkCurrentRightHandNetworkProp);
        Assert.True(Pawn.Inventory.Items[0].IsEmpty);
        Assert.Equal(PropState.Idle, main.CurrentState.state);

        Press("SwitchHands");
        Assert.Same(other, Hands.NetworkCurrentRightHandNetworkProp);
        Assert.Null(Hands.NetworkCurrentLeftHandNetworkProp);
        Assert.Same(other, Slot(0));
    }

    [Fact]
    public void A_stocked_stand_runs_out()
    {
        int food = Items.Prefabs.IndexOf(Items.Get("Bread"));
        Transform stand = GameObject.Find("BreadStand").transform;
        GoTo(food);
        for (int i = 0; i < 4; i++)
        {
            Press("Interact");
        }

        Assert.Equal(3, Count("Bread"));
        Assert.NotNull(Slot(1));
        Assert.Null(Slot(2));
        Assert.All(new[] { "Loaf1", "Loaf2", "Loaf3" }, loaf => Assert.False(stand.Find(loaf).gameObject.activeSelf));
    }

    [Fact]
    public void The_pedestal_puts_out_one_potion_to_pick_up()
    {
        GoTo(Items.Prefabs.Count);
        Press("Interact");
        Assert.Equal(1, Count("PotionHp"));
        Assert.Null(Hands.NetworkCurrentRightHandNetworkProp);
        Assert.False(GameObject.Find("Pedestal").GetComponent<InteractableSpawnItem>().enabled);

        Press("Interact");
        Assert.Equal(1, Count("PotionHp"));
        Assert.Equal("PotionHp(Clone)", Hands.NetworkCurrentRightHandNetworkProp?.name);
    }
}
