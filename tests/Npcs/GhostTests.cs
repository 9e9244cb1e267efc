using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Ghost;
using static NpcTest;

// The ghost (GhostStateMachine): sent when the round's time runs out, it rises from below, haunts the
// lowest living player from in front, closes in and catches it (a kill in a round).
[Collection("UnityPlayerLoop")]
public class GhostTests
{
    [Fact]
    public void The_ghost_rises_haunts_the_pawn_then_catches_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        // The ghost is spawned 20 m below the hub, so it has to rise to reach the pawn.
        GameObject ghost = Npcs.Spawn("Ghost", new Vector3(0f, -20f, 0f));
        var machine = ghost.GetComponent<GhostStateMachine>();

        RunUntilIn<Chase.HauntState>(world, ghost, 100);
        // The local pawn is the only one in the hub, so it is the target.
        Assert.Same(world.Pawn, machine.Target);
        world.Frames(150);
        // After 150 frames of haunting, the ghost hovers 4 m ahead of where the pawn faces. It
        // must be within 1 m on the ground plane, with height ignored.
        Vector3 inFront = world.Pawn.transform.position + world.Pawn.transform.forward * 4f;
        Assert.True(Vector3.Distance(new Vector3(ghost.transform.position.x, 0f, ghost.transform.position.z), new Vector3(inFront.x, 0f, inFront.z)) < 1f);

        RunUntilIn<Chase.ChaseState>(world, ghost, 300);
        RunUntilIn<Chase.CaughtState>(world, ghost, 300);
        world.RunUntil(() => world.Pawn.ControllerStateMachine.CurrentState is ControllerCaughtState, 10);
        // The catch kills only while a round is being played; in the hub the pawn is let go.
        RunUntilIn<Chase.FindTargetState>(world, ghost, 150);
        Assert.False(world.Pawn.IsDead);
        Assert.False(world.Pawn.ControllerStateMachine.CurrentState is ControllerCaughtState);
    }
}
