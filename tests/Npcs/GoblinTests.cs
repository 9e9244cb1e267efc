using System;
using System.Linq;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Goblin;
using static NpcTest;

// Goblins (GoblinStateMachine, GoblinBehaviour) of the dungeon: a band of three stalks the pawn, surrounds it and
// rushes in with knives to rob it.
[Collection("UnityPlayerLoop")]
public class GoblinTests
{
    [Fact]
    public void A_band_of_goblins_surrounds_the_pawn_then_stabs_it()
    {
        using GameWorld world = InDungeon(level: 0, seed: 5);
        GameObject[] goblins = All<GoblinStateMachine>();
        Assert.Equal(3, goblins.Length);
        Func<int> hits = Hits(world);

        InRoom(world, goblins[0], Vector3.forward, reach: 2f);
        world.RunUntil(() => goblins.All(In<GoblinBehaviour.SurroundState>), 200);
        world.RunUntil(() => goblins.Any(In<GoblinBehaviour.RobbingState>), 400);
        world.RunUntil(() => hits() > 0, 400);
    }

    [Fact]
    public void A_friend_looking_at_the_back_of_a_goblin_that_stalks_the_pawn_startles_it_away()
    {
        using GameWorld world = GameWorld.StartInHub();
        RemotePlayer friend = RemotePlayer.Join(world, "Friend");
        // The pawn faces north; the goblin south of it faces it, its back to the friend further south, who faces north.
        Vector3 pawn = world.Pawn.transform.position;
        GameObject goblin = Host.Npcs.Spawn("Goblin", pawn + new Vector3(0f, 0f, -5f));
        friend.Pawn.SvTeleport(pawn + new Vector3(0f, 0f, -12f), false, false);

        RunUntilIn<GoblinBehaviour.StalkingState>(world, goblin, 50);
        RunUntilIn<GoblinBehaviour.FleeingState>(world, goblin, 250);
    }
}
