using System;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Jester;
using static NpcTest;

// The jester (JesterStateMachine) of the dungeon: springs in, patrols and roams, and chases and slashes the pawn it
// spots.
[Collection("UnityPlayerLoop")]
public class JesterTests
{
    [Fact]
    public void A_jester_spots_the_pawn_chases_and_slashes_it()
    {
        using GameWorld world = InDungeon(level: 1, seed: 39);
        GameObject jester = Find<JesterStateMachine>();
        Func<int> hits = Hits(world);

        // The pawn walks to within 2.5 m for the jester to spot it.
        InRoom(world, jester, Vector3.forward, reach: 2.5f);
        RunUntilIn<Alert.ChaseState>(world, jester, 200);
        // The chase flag is set together with the chase state.
        Assert.True(jester.GetComponent<JesterStateMachine>().isChasing);
        RunUntilIn<Alert.AttackState>(world, jester, 200);
        world.RunUntil(() => hits() > 0, 100);
    }
}
