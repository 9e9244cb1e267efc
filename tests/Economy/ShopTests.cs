/*
 * Plays the hub shop through the pawn's own input. It buys, sells and restocks by standing at
 * fixed spots and holding Interact, and checks gold, the held item, the listing ids, the
 * shopkeeper's animation and voice line, and a catacomb merchant's trade. Stand, Hold and Spawn
 * are shared with the other test classes, so they fix how every test approaches a counter. Stand
 * teleports the pawn, faces it north and waits ten frames; Hold holds an action and then steps 55
 * frames; Spawn creates a networked prefab whose body can be made kinematic.
 */
using System.Linq;
using Host;
using Mirror;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The hub's shop: the player pays for a listing by holding Interact on it, sells the held item at the
// sell counter and pays for a restock at the bell; gold comes from the gold piles they pick up.
[Collection("UnityPlayerLoop")]
public class ShopTests
{
    [Fact]
    public void Gold_picked_up_pays_for_a_listing_that_goes_into_the_hand()
    {
        using GameWorld world = GameWorld.StartInHub();
        Stand(world, Economy.CounterEndStand);
        GameObject gold = Spawn(Economy.GoldPrefab, Economy.CounterEnd);
        world.Do("press Interact");
        world.Frames(5);
        // The gold pile picked up here is worth 5, and picking it up destroys it.
        Assert.Equal(5, GameManager.Instance.Gold);
        Assert.True(gold == null);

        Shop shop = Object.FindAnyObjectByType<Shop>();
        NetworkPuppetProp item = Listing(shop, 0);
        Stand(world, Economy.ListingStand(0));
        Hold(world, "Interact");

        // Buying takes the price off the gold, moves the listing into the right hand, clears its
        // shop flag, sets its slot's net id to 0 and shows the slot's SoldOut child.
        Assert.Equal(5 - item.purchasePrice, GameManager.Instance.Gold);
        Assert.Same(item, world.Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp);
        Assert.False(item.IsShopItem);
        Assert.Equal(0u, shop.ListingObjectNetIds[0]);
        Assert.True(shop.transform.Find("Listing0/SoldOut").gameObject.activeSelf);
        var shopkeeper = Object.FindAnyObjectByType<ZALVIFEN.Npc.Shopkeeper.ShopkeeperStateMachine>();
        // The purchase reaction plays on animator layer 1.
        Assert.Equal("Purchase", shopkeeper._npcBehaviour.Animator.GetCurrentStateName(1));
        Assert.Equal("event:/Voice/Shopkeeper/Purchase", Voice(shopkeeper));
    }

    [Fact]
    public void A_listing_dearer_than_the_gold_stays_on_the_counter()
    {
        using GameWorld world = GameWorld.StartInHub();
        Shop shop = Object.FindAnyObjectByType<Shop>();
        NetworkPuppetProp item = Listing(shop, 1);
        // The gold is one short of the price, so the hold buys nothing: the gold, the empty hand
        // and the slot's net id all stay as they were.
        GameManager.Instance.ModifyGold(item.purchasePrice - 1);
        Stand(world, Economy.ListingStand(1));
        Hold(world, "Interact");

        Assert.Equal(item.purchasePrice - 1, GameManager.Instance.Gold);
        Assert.Null(world.Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp);
        Assert.Equal(item.netId, shop.ListingObjectNetIds[1]);
    }

    [Fact]
    public void Selling_the_held_item_pays_back_three_quarters_of_its_price()
    {
        using GameWorld world = GameWorld.StartInHub();
        Shop shop = Object.FindAnyObjectByType<Shop>();
        NetworkPuppetProp item = Listing(shop, 2);
        // Exactly the price is given, so the gold reads 0 after buying and the sale alone sets the
        // final amount.
        GameManager.Instance.ModifyGold(item.purchasePrice);
        Stand(world, Economy.ListingStand(2));
        Hold(world, "Interact");
        Assert.Equal(0, GameManager.Instance.Gold);

        Stand(world, Economy.SellStand);
        Hold(world, "Interact");
        // The refund is three quarters of the price, rounded, and never below 1. A price of 6
        // gives 4.5, which RoundToInt rounds to 4; a price of 1 gives 0.75, which rounds to 1.
        Assert.Equal(Mathf.Max(1, Mathf.RoundToInt(item.purchasePrice * 0.75f)), GameManager.Instance.Gold);
        Assert.Null(world.Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp);
        Assert.True(item == null);
    }

    [Fact]
    public void Each_restock_refills_the_listings_and_costs_one_gold_more()
    {
        using GameWorld world = GameWorld.StartInHub();
        Shop shop = Object.FindAnyObjectByType<Shop>();
        // The ids are copied to an array so the pre-restock set stays available for comparison.
        uint[] before = shop.ListingObjectNetIds.ToArray();
        GameManager.Instance.ModifyGold(4);
        Stand(world, Economy.RestockStand);
        Hold(world, "Interact");
        // Starting from 4 gold, the first restock costs 1 (4 to 3) and the second costs 2 (3 to
        // 1). A third would cost 3, so with 1 gold it does nothing.
        Assert.Equal(3, GameManager.Instance.Gold);
        Assert.All(shop.ListingObjectNetIds, id => Assert.DoesNotContain(id, before));
        // The old listing objects are removed from the server, not only dropped from their slots.
        Assert.All(before, id => Assert.False(NetworkServer.spawned.ContainsKey(id)));

        Hold(world, "Interact");
        Assert.Equal(1, GameManager.Instance.Gold);
        Hold(world, "Interact");
        Assert.Equal(1, GameManager.Instance.Gold);
    }

    [Fact]
    public void A_finished_round_restocks_the_shop_and_resets_the_restock_price()
    {
        using GameWorld world = GameWorld.StartInHub();
        Shop shop = Object.FindAnyObjectByType<Shop>();
        // One gold pays the first restock and raises the next price. After the round the price
        // must be back to 1, so the final single gold is spent down to 0.
        GameManager.Instance.ModifyGold(1);
        Stand(world, Economy.RestockStand);
        Hold(world, "Interact");
        uint[] stocked = shop.ListingObjectNetIds.ToArray();

        DungeonPlay.EnterDungeon(world);
        DungeonPlay.Extract(world);
        world.RunUntil(() => GameManager.Instance.CurrentGameState == GameManager.GameState.Lobby, 500);
        Assert.All(shop.ListingObjectNetIds, id => Assert.DoesNotContain(id, stocked));
        // Every new listing must also be spawned on the server.
        Assert.All(shop.ListingObjectNetIds, id => Assert.True(NetworkServer.spawned.ContainsKey(id)));

        GameManager.Instance.ModifyGold(1);
        Stand(world, Economy.RestockStand);
        Hold(world, "Interact");
        Assert.Equal(0, GameManager.Instance.Gold);
    }

    [Fact]
    public void The_catacomb_merchant_trades_a_valuable_left_before_it_for_one_of_its_items()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        GameplayTask task = TaskTests.Task<TradeWithCatacombMerchantTaskSO>(world);
        Vector3 across = new Vector3(1f, 0f, 1f).normalized;
        // The merchant is spawned 5 units from the pawn along the diagonal and turned to face back
        // toward it.
        GameObject merchant = GameManager.SpawnNetworkPrefab(Economy.Merchant().GetComponent<NetworkIdentity>(), world.Pawn.transform.position + across * 5f, Quaternion.LookRotation(-across));
        var trader = merchant.GetComponent<ZALVIFEN.Npc.CatacombMerchant.CatacombMerchantStateMachine>();
        world.Frames(10);
        // The merchant starts hidden. The vase is then laid 1.2 units in front of it and slightly
        // raised, with gravity off so it stays in place.
        Assert.True(trader.IsHidden);

        GameObject vase = Spawn(Economy.ValuablePrefab, merchant.transform.position - across * 1.2f + Vector3.up * 0.3f);
        vase.GetComponent<Rigidbody>().useGravity = false;
        // The merchant takes the vase, destroying it, and offers one of two items. Its CurrentItem
        // then clears, and the traded item ends within 2 units of the merchant.
        world.RunUntil(() => vase == null, 400);
        NetworkIdentity traded = trader.CurrentItem;
        Assert.Contains(traded.name, new[] { "Lantern(Clone)", "Gold(Clone)" });
        world.RunUntil(() => trader.CurrentItem == null, 100);
        Assert.Equal(1, task.CurrentProgress);
        Assert.True(Vector3.Distance(traded.transform.position, merchant.transform.position) < 2f);
    }

    // The path of the line the shopkeeper speaks last.
    private static string Voice(Component shopkeeper)
    {
        // Reads the currentVoiceSfx FMOD event instance by its field name through
        // RenderingTests.Field, then asks its description for the event path.
        RenderingTests.Field<FMOD.Studio.EventInstance>(shopkeeper, "currentVoiceSfx").getDescription(out FMOD.Studio.EventDescription description);
        description.getPath(out string path);
        return path;
    }

    private static NetworkPuppetProp Listing(Shop shop, int index)
    {
        // Looks up the listing's object on the server by the net id held in that slot, so it is
        // only called before the slot is sold.
        return NetworkServer.spawned[shop.ListingObjectNetIds[index]].GetComponent<NetworkPuppetProp>();
    }

    // A prop laid where a room would hold it; a still one rests there (it sits on its shelf).
    internal static GameObject Spawn(GameObject prefab, Vector3 position, bool still = false)
    {
        GameObject spawned = GameManager.SpawnNetworkPrefab(prefab.GetComponent<NetworkIdentity>(), position, Quaternion.identity);
        // A kinematic body is not moved by physics, so the prop stays where it was laid.
        spawned.GetComponent<Rigidbody>().isKinematic = still;
        return spawned;
    }

    // The player walks up to the spot, facing the counter (north).
    internal static void Stand(GameWorld world, Vector3 at)
    {
        // The ten frames let the teleport and the forced look take effect before any input is
        // sent.
        world.Pawn.SvTeleport(at, false);
        CameraManager.Instance.ForceLookAtDirection(Vector3.forward);
        world.Frames(10);
    }

    internal static void Hold(GameWorld world, string action)
    {
        // Steps 55 frames before returning, so the caller's assertions see the state after the
        // hold.
        world.Do("hold " + action + " 50");
        world.Frames(55);
    }
}
