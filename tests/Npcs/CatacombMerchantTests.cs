using Host;
using Mirror;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.CatacombMerchant;
using static NpcTest;

// The catacomb merchant (CatacombMerchantStateMachine): rises when a pawn comes close, takes a valuable laid
// before it and gives one of its wares for it, never the same kind of thing, then sinks away for a while.
[Collection("UnityPlayerLoop")]
public class CatacombMerchantTests
{
    [Fact]
    public void Merchant_rises_for_the_pawn_trades_a_laid_valuable_and_sinks_away()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject merchant = SpawnFacingPawn(world, "CatacombMerchant", 7f);
        var machine = merchant.GetComponent<CatacombMerchantStateMachine>();
        world.Frames(20);
        Assert.True(machine.IsHidden);
        Assert.False(merchant.transform.Find("View").gameObject.activeSelf);

        world.GoTo(merchant.transform.position + new Vector3(0f, 0f, -1.5f));
        RunUntilIn<Idle.SearchState>(world, merchant, 150);
        Assert.False(machine.IsHidden);

        GameObject vase = Laid(merchant, Economy.ValuablePrefab);
        RunUntilIn<Trade.TradeDropItemState>(world, merchant, 300);
        NetworkIdentity ware = machine.CurrentItem;
        Assert.True(vase == null);
        RunUntilIn<Idle.DisappearState>(world, merchant, 100);
        Assert.Null(machine.CurrentItem);
        Assert.False(ware.GetComponent<Rigidbody>().isKinematic);
        RunUntilIn<Idle.CooldownState>(world, merchant, 150);
        Assert.True(machine.IsHidden);
    }

    [Fact]
    public void Merchant_never_gives_back_the_kind_of_thing_it_was_given()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject merchant = SpawnFacingPawn(world, "CatacombMerchant", 1.5f);
        var machine = merchant.GetComponent<CatacombMerchantStateMachine>();
        RunUntilIn<Idle.SearchState>(world, merchant, 150);

        // Its wares are a lantern and gold: for a lantern it can only give gold.
        Laid(merchant, Economy.ShopItemPrefabs[0]);
        RunUntilIn<Trade.TradeDropItemState>(world, merchant, 300);
        Assert.Equal(Economy.GoldPrefab.GetComponent<NetworkIdentity>().assetId, machine.CurrentItem.assetId);
    }

    // A valuable laid on the floor just before the merchant.
    private static GameObject Laid(GameObject merchant, GameObject prefab)
    {
        return ShopTests.Spawn(prefab, merchant.transform.position + merchant.transform.forward + Vector3.up * 0.2f);
    }
}
