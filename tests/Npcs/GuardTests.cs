using System;
using FMODUnity;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Guard;
using static NpcTest;

// The castle guard (GuardStateMachine) of the dungeon: idle at its post, alerted by a pawn in sight, it chases it to
// the chase music and strikes.
[Collection("UnityPlayerLoop")]
public class GuardTests
{
    [Fact]
    public void A_guard_sees_the_pawn_chases_it_to_the_chase_music_and_strikes_it()
    {
        using GameWorld world = InDungeon(level: 0, seed: 2);
        GameObject guard = Find<GuardStateMachine>();
        // The guard is idle before the pawn arrives, so the chase below is started by the pawn.
        Assert.True(In<Idle.IdleState>(guard));
        Func<int> hits = Hits(world);

        InRoom(world, guard, Vector3.forward);
        RunUntilIn<Alert.ChaseState>(world, guard, 100);
        // The target is held by network id.
        Assert.Equal(world.Pawn.netId, guard.GetComponent<GuardStateMachine>().currentTargetNetId);
        // The playing music is read from the audio manager's private field, and the chase event
        // must become the current one.
        world.RunUntil(() => RenderingTests.Field<EventReference>(UnityEngine.Object.FindFirstObjectByType<AudioManager>(), "_playingMusicEvent").Path == "event:/Music/Chase", 100);
        world.RunUntil(() => hits() > 0, 300);
    }
}
