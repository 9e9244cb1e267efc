using System.Linq;
using Host;
using Mirror;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The hub's basement: a quota met unlocks the hub key and opens it; then holding Interact on an ingredient (the
// shop's mushroom) sends it to the basement's shelf for its kind.
[Collection("UnityPlayerLoop")]
public class BasementTests
{
    [Fact]
    public void A_mushroom_bought_at_the_shop_and_held_on_goes_to_its_basement_shelf_once_the_hub_key_is_unlocked()
    {
        using GameWorld world = GameWorld.StartInHub();
        // With the key unlocked, the hatch is already gone before anything is bought.
        GameManager.Instance.SetUnlockedHubKey(true);
        Assert.False(Economy.BasementHatch.activeSelf);
        Shop shop = Object.FindAnyObjectByType<Shop>();
        // Listing 3 must hold the mushroom, an ingredient.
        var mushroom = NetworkServer.spawned[shop.ListingObjectNetIds[3]].GetComponent<NetworkPuppetProp>();
        Assert.NotNull(mushroom.GetComponent<PropIngredient>());
        // Exactly its price in gold, so holding Interact buys it.
        GameManager.Instance.ModifyGold(mushroom.purchasePrice);
        ShopTests.Stand(world, Economy.ListingStand(3));
        ShopTests.Hold(world, "Interact");
        Assert.Same(mushroom, world.Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp);

        world.Do("press Drop");
        // Waits until it rests idle below 0.3 m before looking at it, so the second hold is aimed
        // at where it settled.
        world.RunUntil(() => mushroom.CurrentState.state == PropState.Idle && mushroom.transform.position.y < 0.3f, 100);
        world.LookAt(mushroom.transform.position);
        ShopTests.Hold(world, "Interact");

        // Unity's == treats a destroyed object as null: the bought prop is gone, and a new
        // non-shop ingredient stands at the shelf.
        Assert.True(mushroom == null);
        PropIngredient stashed = Assert.Single(Object.FindObjectsByType<PropIngredient>(FindObjectsSortMode.None), i => !i.GetComponent<NetworkPuppetProp>().IsShopItem);
        Vector3 offShelf = stashed.transform.position - Economy.MushroomShelf;
        // Only the horizontal offset from the shelf is checked, not the height.
        Assert.True(new Vector2(offShelf.x, offShelf.z).magnitude < 0.01f, "stashed at " + stashed.transform.position);
    }

    [Fact]
    public void A_locked_basement_takes_no_ingredients()
    {
        using GameWorld world = GameWorld.StartInHub();
        // The hatch is present, so the basement is locked.
        Assert.True(Economy.BasementHatch.activeSelf);

        ShopTests.Stand(world, Economy.CounterEndStand);
        GameObject ingredient = ShopTests.Spawn(Economy.IngredientPrefab, Economy.CounterEnd, still: true);
        ShopTests.Hold(world, "Interact");

        // The same spawned object is still the only non-shop ingredient, so nothing was taken.
        Assert.Same(ingredient, Object.FindObjectsByType<PropIngredient>(FindObjectsSortMode.None).Single(i => !i.GetComponent<NetworkPuppetProp>().IsShopItem).gameObject);
    }

    // On the last night, a little short of the quota: the stream soils or fills a valuable in a dungeon hall for
    // its worth, and the quota met at the round's end unlocks the hub key, which opens the basement.
    [Fact]
    public void A_quota_met_with_a_valuable_defaced_in_the_dungeon_unlocks_the_basement()
    {
        using GameWorld world = DungeonPlay.StartInHub(round: 2, score: 1290);
        Wands.Take(world);
        DungeonPlay.EnterDungeon(world);
        // Stood south of it, where the pawn faces as it comes in (turning the camera does not turn the body), with room
        // for the pawn there.
        Vector3 away = Vector3.back;
        // Below y = 0 is the dungeon, not the hub. The first target taken is the one with a 0.5 m
        // sphere clear for 2 m behind it, starting 0.8 m out.
        Vector3 at = Object.FindObjectsByType<DefaceStreamTarget>(FindObjectsSortMode.None).Where(t => t.transform.position.y < 0f)
            .Select(t => t.GetComponent<Collider>().bounds.center)
            .First(p => !Physics.SphereCast(p + away * 0.8f, 0.5f, away, out _, 2f));
        // On the entrance floor's height, 2.1 m south of the target.
        world.GoTo(new Vector3(at.x, Rooms.Floor(Vector3.up * Rooms.EntranceDepth).y, at.z) + away * 2.1f);
        world.LookAt(at);
        world.Do("say stream");
        world.RunUntil(() => GameManager.Instance.IsQuotaMet, 100);
        world.Do("say stream");

        DungeonPlay.Extract(world);
        // The key unlocks only once extraction has ended the round with the quota met.
        world.RunUntil(() => GameManager.Instance.UnlockedHubKey, 3000);
        Assert.False(Economy.BasementHatch.activeSelf);
    }
}
