using System;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Eye;
using static NpcTest;

// The eye (EyeStateMachine) of the last round's dungeon: waits hidden, appears floating near the pawn, spots it,
// marks it with its laser and strikes, then fades away.
[Collection("UnityPlayerLoop")]
public class EyeTests
{
    [Fact]
    public void The_eye_appears_near_the_pawn_spots_it_and_strikes()
    {
        using GameWorld world = InDungeon(level: 2, seed: 4);
        GameObject eye = Find<EyeStateMachine>();
        var machine = eye.GetComponent<EyeStateMachine>();
        Assert.True(machine.isWaiting);
        Func<int> hits = Hits(world);

        // Nothing moves the pawn here, because the eye comes to it on its own. That is why the
        // budget is long.
        RunUntilIn<Visibility.AppearState>(world, eye, 400);
        // It appears within 6 m of the pawn.
        Assert.True(Vector3.Distance(eye.transform.position, world.Pawn.transform.position) < 6f);
        // Spotting may take up to 1500 frames after it appears.
        RunUntilIn<Attack.SpottedState>(world, eye, 1500);
        Assert.Same(world.Pawn, machine.targetedPawn);
        world.RunUntil(() => hits() > 0, 250);
        RunUntilIn<Visibility.WaitingState>(world, eye, 200);
    }
}
