using Host;
using Mirror;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.CatacombMerchant;
using static NpcTest;

// The catacomb merchant (CatacombMerchantStateMachine) in the dungeon's catacomb: rises when a pawn comes close,
// takes a valuable laid before it and gives one of its wares for it, then sinks away for a while.
[Collection("UnityPlayerLoop")]
public class CatacombMerchantTests
{
    [Fact]
    public void The_catacombs_merchant_rises_for_the_pawn_trades_a_laid_valuable_and_sinks_away()
    {
        using GameWorld world = InDungeon(level: 0, seed: 15);
        GameObject merchant = Find<CatacombMerchantStateMachine>();
        var machine = merchant.GetComponent<CatacombMerchantStateMachine>();
        Assert.Equal("Catacomb", RoomOf(merchant.transform));
        Assert.True(machine.IsHidden);

        // This spot is just off the room's first voxel, where the merchant stands, and is close
        // enough to make it rise.
        InRoom(world, merchant, new Vector3(0.5f, 0f, 0.8f));
        RunUntilIn<Idle.SearchState>(world, merchant, 150);
        // The valuable is laid 1 m in front of the merchant and 0.2 m up, so it does not start
        // inside the floor.
        GameObject vase = ShopTests.Spawn(Economy.ValuablePrefab, merchant.transform.position + merchant.transform.forward + Vector3.up * 0.2f);
        RunUntilIn<Trade.TradeDropItemState>(world, merchant, 300);
        NetworkIdentity ware = machine.CurrentItem;
        // The trade used up the valuable. Unity's == null is true for a destroyed object.
        Assert.True(vase == null);
        RunUntilIn<Idle.DisappearState>(world, merchant, 100);
        // Once the merchant sinks, the ware it gave is left as a loose physics body.
        Assert.False(ware.GetComponent<Rigidbody>().isKinematic);
        RunUntilIn<Idle.CooldownState>(world, merchant, 150);
        Assert.True(machine.IsHidden);
    }
}
