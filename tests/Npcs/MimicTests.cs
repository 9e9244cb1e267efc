using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Mimic;
using static NpcTest;

// The mimic (MimicStateMachine): a prop until a pawn comes close or stirs it, then it grabs and chews on the
// pawn, spits it out and crawls off to wait again.
[Collection("UnityPlayerLoop")]
public class MimicTests
{
    [Fact]
    public void Mimic_reveals_itself_to_a_pawn_close_by_grabs_chews_and_spits_it_out()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject mimic = SpawnFacingPawn(world, "Mimic", 6f);
        var machine = mimic.GetComponent<MimicStateMachine>();
        world.Frames(5);
        Assert.True(machine.isWaiting);
        Assert.False(mimic.GetComponent<NpcBehaviour>().Animator.enabled);

        world.GoTo(mimic.transform.position + new Vector3(0f, 0f, -2f));
        RunUntilIn<Alert.RevealState>(world, mimic, 150);
        Assert.False(machine.isWaiting);
        Assert.True(mimic.GetComponent<NpcBehaviour>().Animator.enabled);

        RunUntilIn<Alert.EatingState>(world, mimic, 300);
        Assert.Same(world.Pawn, machine.GrabbedPawn);
        Assert.True(world.Pawn.GrabbedByNpcLocks > 0);
        int bites = 0;
        world.Pawn.Hurtbox.HitEvent += () => bites++;
        world.RunUntil(() => bites > 0, 30);

        RunUntilIn<Alert.RetreatState>(world, mimic, 300);
        Assert.Null(machine.GrabbedPawn);
        Assert.Equal(0, world.Pawn.GrabbedByNpcLocks);
    }

    [Fact]
    public void A_settling_mimic_holds_still_for_a_while_even_with_the_pawn_beside_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject mimic = SpawnFacingPawn(world, "Mimic", 2f);
        world.Frames(90);
        Assert.True(In<Waiting.WaitingState>(mimic));
        RunUntilIn<Alert.RevealState>(world, mimic, 30);
    }

    [Fact]
    public void A_push_from_a_pawn_out_of_reach_stirs_the_waiting_mimic()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject mimic = SpawnFacingPawn(world, "Mimic", 6f);
        world.Frames(150);
        Assert.True(In<Waiting.WaitingState>(mimic));

        mimic.GetComponent<NpcBehaviour>().OnAggro(world.Pawn.netIdentity);
        RunUntilIn<Alert.ChaseState>(world, mimic, 80);
        Assert.Equal(world.Pawn.transform, mimic.GetComponent<NpcBehaviour>().CurrentTarget);
    }
}
