using Host;
using Mirror;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.CatacombMerchant;
using static NpcTest;

// The catacomb merchant (CatacombMerchantStateMachine): rises when a pawn comes near, takes a valuable laid
// before it and gives one of its wares for it, then sinks away for a while.
[Collection("UnityPlayerLoop")]
public class CatacombMerchantTests
{
    [Fact]
    public void Merchant_rises_for_the_pawn_and_trades_a_laid_valuable_for_one_of_its_wares()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject merchant = SpawnFacingPawn(world, "CatacombMerchant", 7f);
        var machine = merchant.GetComponent<CatacombMerchantStateMachine>();
        world.Frames(20);
        Assert.True(machine.IsHidden);
        Assert.False(merchant.transform.Find("Model").gameObject.activeSelf);

        world.GoTo(merchant.transform.position + new Vector3(0f, 0f, -3f));
        RunUntilIn<Idle.SearchState>(world, merchant, 150);
        Assert.False(machine.IsHidden);

        GameObject vase = Laid(merchant, Economy.ValuablePrefab);
        RunUntilIn<Trade.TradeDropItemState>(world, merchant, 300);
        NetworkIdentity ware = machine.CurrentItem;
        Assert.True(vase == null);
        Assert.Contains(Economy.ShopItemPrefabs, p => p.GetComponent<NetworkIdentity>().assetId == ware.assetId);

        RunUntilIn<Idle.DisappearState>(world, merchant, 100);
        Assert.Null(machine.CurrentItem);
        Assert.False(ware.GetComponent<Rigidbody>().isKinematic);
        RunUntilIn<Idle.CooldownState>(world, merchant, 150);
        Assert.True(machine.IsHidden);
    }

    [Fact]
    public void Merchant_leaves_its_own_ware_where_it_lies_but_takes_the_next_valuable()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject merchant = SpawnFacingPawn(world, "CatacombMerchant", 3f);
        var machine = merchant.GetComponent<CatacombMerchantStateMachine>();
        RunUntilIn<Idle.SearchState>(world, merchant, 150);
        Laid(merchant, Economy.ValuablePrefab);
        RunUntilIn<Trade.TradeDropItemState>(world, merchant, 300);
        NetworkIdentity ware = machine.CurrentItem;
        RunUntilIn<Idle.CooldownState>(world, merchant, 200);
        Assert.True(Vector3.Distance(ware.transform.position, merchant.transform.position + merchant.transform.forward) < 2f);

        bool tookIt = false;
        Machine(merchant).OnStateChange += (from, to) => tookIt |= to is Trade.PickUpState;
        RunUntilIn<Idle.SearchState>(world, merchant, 400);
        world.Frames(100);
        Assert.False(tookIt);

        GameObject vase = Laid(merchant, Economy.ValuablePrefab);
        RunUntilIn<Trade.PickUpState>(world, merchant, 20);
        Assert.Same(vase, machine.CurrentItem.gameObject);
    }

    // A valuable laid on the floor just before the merchant.
    private static GameObject Laid(GameObject merchant, GameObject prefab)
    {
        return ShopTests.Spawn(prefab, merchant.transform.position + merchant.transform.forward + Vector3.up * 0.2f);
    }
}
