using System;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.CursedCouch;
using static NpcTest;

// The cursed couch (CursedCouchStateMachine) of the dungeon: furniture until a pawn comes into view, then it chases
// and rams.
[Collection("UnityPlayerLoop")]
public class CursedCouchTests
{
    [Fact]
    public void The_couch_springs_to_life_chases_and_rams_the_pawn()
    {
        using GameWorld world = InDungeon(level: 0, seed: 34);
        // The one the NPC spawner brought, not the crypt niche's.
        GameObject couch = Array.Find(All<CursedCouchStateMachine>(), c => RoomOf(c.transform) != "Crypt");
        Func<int> hits = Hits(world);

        // One voxel into the couch's room is enough for it to see the pawn, so there is no walking
        // up.
        InRoom(world, couch, Vector3.forward);
        // Spotting must follow within 20 frames of the pawn arriving.
        RunUntilIn<Alert.SpottedState>(world, couch, 20);
        RunUntilIn<Alert.ChaseState>(world, couch, 50);
        RunUntilIn<Alert.AttackState>(world, couch, 150);
        world.RunUntil(() => hits() > 0, 100);
    }
}
