using System;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Fetch;
using static NpcTest;

// The fetch (FetchStateMachine) of the dungeon: a pawn in the player's likeness that follows the pawn it spots,
// screams at it and flees out of the world.
[Collection("UnityPlayerLoop")]
public class FetchTests
{
    [Fact]
    public void A_fetch_in_the_players_likeness_follows_the_pawn_screams_and_flees()
    {
        using GameWorld world = InDungeon(level: 1, seed: 10);
        GameObject fetch = Find<FetchStateMachine>();
        // The fetch wears the pawn's costume.
        Assert.Equal(world.Pawn.CostumeId, fetch.GetComponent<Pawn>().CostumeId);
        // No state of the fetch may have failed to set up, as the player's log would show.
        Assert.DoesNotContain(world.Player.Log, line => line.Contains("State failed to initialize"));
        Func<int> hits = Hits(world);

        // The pawn walks to within 2 m so the fetch picks it up.
        InRoom(world, fetch, Vector3.forward, reach: 2f);
        RunUntilIn<Alert.FollowState>(world, fetch, 200);
        RunUntilIn<Alert.AttackState>(world, fetch, 400);
        world.RunUntil(() => hits() > 0, 60);
        RunUntilIn<Caution.FleeState>(world, fetch, 200);
        // Fleeing ends with the fetch removed. Unity's == null holds once it is destroyed.
        world.RunUntil(() => fetch == null, 400);
    }
}
