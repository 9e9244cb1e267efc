using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Gargoyle;
using static NpcTest;

// The gargoyle (GargoyleStateMachine): a statue that wakes when a pawn comes near, flies at it, carries it
// off and drops it, then flies home and rests before it wakes again.
[Collection("UnityPlayerLoop")]
public class GargoyleTests
{
    [Fact]
    public void Gargoyle_wakes_swoops_carries_the_pawn_off_and_drops_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject gargoyle = SpawnFacingPawn(world, "Gargoyle", 5f);
        var machine = gargoyle.GetComponent<GargoyleStateMachine>();

        RunUntilIn<Spotted.SpottedState>(world, gargoyle, 20);
        Assert.True(machine.isFlying);
        RunUntilIn<Grab.GrabState>(world, gargoyle, 150);
        Assert.Same(world.Pawn, machine.GrabbedPawn);
        Assert.True(world.Pawn.GrabbedByNpcLocks > 0);
        world.Frames(10);
        Assert.True(world.Pawn.transform.position.y > 1f);

        world.RunUntil(() => machine.GrabbedPawn == null, 400);
        Assert.Equal(0, world.Pawn.GrabbedByNpcLocks);
    }

    [Fact]
    public void After_carrying_a_pawn_the_gargoyle_rests_on_its_perch_before_it_wakes_again()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject gargoyle = SpawnFacingPawn(world, "Gargoyle", 5f);
        Vector3 perch = gargoyle.transform.position;
        RunUntilIn<Grab.GrabState>(world, gargoyle, 150);
        RunUntilIn<Idle.IdleState>(world, gargoyle, 800);
        Assert.Equal(perch, gargoyle.transform.position);

        world.Pawn.transform.position = perch + new Vector3(0f, 0f, -3f);
        world.Frames(100);
        Assert.True(In<Idle.IdleState>(gargoyle));
        Assert.True(Machine(gargoyle).GetState<Idle.IdleState>().IsInCooldown);
    }
}
