/*
 * Runs the hub shopkeeper's Idle states. A pawn given gold equal to the second listing's price
 * stands at that listing, and the keeper switches to selling. A held Interact then puts the item
 * in the pawn's right hand and plays Purchase on animator layer 1, and stepping 14 units back
 * returns the keeper to idle. A second test shows a pawn bumping the keeper leaves it calm, while
 * a flying crate makes it crouch for at least two seconds.
 */
using Host;
using Mirror;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Shopkeeper;
using static NpcTest;

// The shopkeeper (ShopkeeperStateMachine) behind the hub's shop counter: sells to a pawn that comes up,
// gestures at a purchase, ducks when something hits it.
[Collection("UnityPlayerLoop")]
public class ShopkeeperTests
{
    [Fact]
    public void Shopkeeper_serves_the_pawn_at_the_counter_and_gestures_at_its_purchase()
    {
        using GameWorld world = GameWorld.StartInHub();
        var keeper = Object.FindAnyObjectByType<ShopkeeperStateMachine>();
        Assert.True(In<Idle.IdleState>(keeper.gameObject));

        Shop shop = Object.FindAnyObjectByType<Shop>();
        NetworkPuppetProp item = NetworkServer.spawned[shop.ListingObjectNetIds[1]].GetComponent<NetworkPuppetProp>();
        GameManager.Instance.ModifyGold(item.purchasePrice);
        ShopTests.Stand(world, Economy.ListingStand(1));
        RunUntilIn<Idle.SellingState>(world, keeper.gameObject, 20);

        ShopTests.Hold(world, "Interact");
        Assert.Same(item, world.Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp);
        Assert.Equal("Purchase", keeper._npcBehaviour.Animator.GetCurrentStateName(1));

        ShopTests.Stand(world, Economy.ListingStand(1) + new Vector3(0f, 0f, -14f));
        RunUntilIn<Idle.IdleState>(world, keeper.gameObject, 20);
    }

    [Fact]
    public void A_thrown_prop_makes_the_shopkeeper_duck_for_a_while_but_a_pawn_bumping_it_does_not()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject keeper = Object.FindAnyObjectByType<ShopkeeperStateMachine>().gameObject;
        ShopTests.Stand(world, Npcs.ShopkeeperSpot + new Vector3(1.5f, 0f, 0f));
        world.Do("set Move -1 0");
        world.Frames(30);
        world.Do("set Move 0 0");
        // Starting 1.5 units to the keeper's +x and walking -x for 30 frames brings the pawn
        // within a unit of it. That contact alone must not trigger ReactState.
        Assert.True(Vector3.Distance(world.Pawn.transform.position, keeper.transform.position) < 1f);
        Assert.False(In<Idle.ReactState>(keeper));

        // The crate starts two units to the keeper's -x and one unit up, flying at 12 along +x
        // without gravity, with the pawn recorded as its recent interactor.
        ThrownProp(world, keeper.transform.position + new Vector3(-2f, 1f, 0f), new Vector3(12f, 0f, 0f));
        RunUntilIn<Idle.ReactState>(world, keeper, 20);
        Assert.Equal("Crouch", keeper.GetComponent<NpcBehaviour>().Animator.GetCurrentStateName(0));
        float ducked = Time.time;
        world.RunUntil(() => !In<Idle.ReactState>(keeper), 200);
        // The 0.05 slack allows for frame timing around the two-second duck measured from entering
        // ReactState.
        Assert.True(Time.time - ducked >= 2f - 0.05f);
    }
}
