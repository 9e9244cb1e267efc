using System;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Angel;
using static NpcTest;

// The angel (AngelStateMachine) of the dungeon: waits out of the world, appears beside a pawn that comes near its post,
// watches, smites and fades.
[Collection("UnityPlayerLoop")]
public class AngelTests
{
    [Fact]
    public void An_angel_appears_beside_the_pawn_watches_smites_and_fades_away()
    {
        using GameWorld world = InDungeon(level: 1, seed: 39);
        var angel = Object.FindFirstObjectByType<AngelStateMachine>();
        // The angel must start out of the world; the appearance below is only checked from that
        // state.
        Assert.True(angel.isWaiting);
        // Hook the counter before the pawn moves, so that every blow from here on is counted.
        Func<int> hits = Hits(world);

        // Out of the world, it watches over the room point it came to.
        world.GoTo(RenderingTests.Field<Vector3>(angel, "_startingPosition"));

        // Each wait is capped at the given number of frames.
        RunUntilIn<Hidden.AppearState>(world, angel.gameObject, 500);
        // Within its near radius (3 m), moved off the navmesh's edges.
        Assert.True(Vector3.Distance(angel.transform.position, world.Pawn.transform.position) < 4f);
        RunUntilIn<Visible.WatchState>(world, angel.gameObject, 60);
        world.RunUntil(() => hits() > 0, 200);
        RunUntilIn<Hidden.InactiveState>(world, angel.gameObject, 200);
    }

    [Fact]
    public void With_no_pawn_near_its_post_the_angel_stays_hidden()
    {
        using GameWorld world = InDungeon(level: 1, seed: 39);
        var angel = Object.FindFirstObjectByType<AngelStateMachine>();

        RunUntilIn<Hidden.AppearStartState>(world, angel.gameObject, 500);
        // With no pawn near its post, the appear attempt drops back to inactive within 5 frames
        // and never shows.
        RunUntilIn<Hidden.InactiveState>(world, angel.gameObject, 5);
        Assert.True(angel.isWaiting);
    }
}
