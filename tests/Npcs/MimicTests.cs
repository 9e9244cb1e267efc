/*
 * Runs the mimic's state machine in generated dungeon rounds. NpcTest's helpers place the pawn and
 * then wait, frame by frame, for each state. The tests cover the full grab, chew and release
 * cycle, a chase that stays at floor height, and a release that leaves the pawn inside the mimic's
 * room.
 */
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Mimic;
using static NpcTest;

// The mimic (MimicStateMachine) of the dungeon: a prop until a pawn comes close, then it grabs and chews on the
// pawn, spits it out and crawls off to wait again.
[Collection("UnityPlayerLoop")]
public class MimicTests
{
    [Fact]
    public void A_mimic_reveals_itself_to_a_pawn_close_by_grabs_chews_and_spits_it_out()
    {
        using GameWorld world = InDungeon(level: 0, seed: 14);
        GameObject mimic = Find<MimicStateMachine>();
        var machine = mimic.GetComponent<MimicStateMachine>();
        // A mimic found right after the round starts is still waiting, before the pawn has come
        // near it.
        Assert.True(machine.isWaiting);

        InRoom(world, mimic, new Vector3(0f, 0f, 0.5f));
        RunUntilIn<Alert.RevealState>(world, mimic, 150);
        RunUntilIn<Alert.EatingState>(world, mimic, 300);
        Assert.Same(world.Pawn, machine.GrabbedPawn);
        int bites = 0;
        // The bite counter subscribes only once the eating state is reached, so it counts blows
        // dealt from that point on.
        world.Pawn.Hurtbox.HitEvent += () => bites++;
        world.RunUntil(() => bites > 0, 30);
        RunUntilIn<Alert.RetreatState>(world, mimic, 300);
        // Zero grab locks means the retreat has let go of the pawn completely.
        Assert.Equal(0, world.Pawn.GrabbedByNpcLocks);
    }

    [Fact]
    public void A_mimic_chases_a_pawn_standing_on_it_from_the_floor()
    {
        using GameWorld world = InDungeon(level: 0, seed: 1);
        GameObject mimic = Find<MimicStateMachine>();
        InRoom(world, mimic, new Vector3(1f, 0f, 1f));
        float floor = world.Pawn.transform.position.y;

        world.GoTo(mimic.transform.position + Vector3.up);
        RunUntilIn<Alert.ChaseState>(world, mimic, 150);
        world.Frames(100);
        // While chasing a pawn that stood one unit above it, the mimic must stay within 0.3 of the
        // pawn's floor height.
        Assert.InRange(mimic.transform.position.y, floor - 0.3f, floor + 0.3f);
    }

    [Fact]
    public void A_mimic_spits_the_pawn_out_inside_its_room()
    {
        using GameWorld world = InDungeon(level: 0, seed: 1);
        GameObject mimic = Find<MimicStateMachine>();
        var room = DungeonManager.Instance.Generator.GetRoomAtPosition(mimic.transform.position + Vector3.up);

        InRoom(world, mimic, new Vector3(0f, 0f, 0.5f));
        RunUntilIn<Alert.ReleaseState>(world, mimic, 600);
        RunUntilIn<Alert.RetreatState>(world, mimic, 100);
        world.Frames(100);
        Assert.Same(room, DungeonManager.Instance.Generator.GetRoomAtPosition(world.Pawn.transform.position + Vector3.up));
    }
}
