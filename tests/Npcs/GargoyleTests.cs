using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Gargoyle;
using static NpcTest;

// The gargoyle (GargoyleStateMachine) of the last round's dungeon: a statue that wakes when a pawn comes near, flies
// at it, carries it off and drops it.
[Collection("UnityPlayerLoop")]
public class GargoyleTests
{
    [Fact]
    public void A_gargoyle_wakes_swoops_carries_the_pawn_off_and_drops_it()
    {
        using GameWorld world = InDungeon(level: 2, seed: 14);
        GameObject gargoyle = Find<GargoyleStateMachine>();
        var machine = gargoyle.GetComponent<GargoyleStateMachine>();

        InRoom(world, gargoyle, Vector3.forward);
        // The floor height is taken before the grab, to measure the lift.
        float floor = world.Pawn.transform.position.y;
        RunUntilIn<Spotted.SpottedState>(world, gargoyle, 20);
        RunUntilIn<Grab.GrabState>(world, gargoyle, 150);
        Assert.Same(world.Pawn, machine.GrabbedPawn);
        world.Frames(10);
        // Ten frames into the grab, the pawn is more than 1 m above where it stood.
        Assert.True(world.Pawn.transform.position.y > floor + 1f);
        world.RunUntil(() => machine.GrabbedPawn == null, 400);
        // Dropping releases every grab lock on the pawn. A lock left over would keep the count
        // above 0.
        Assert.Equal(0, world.Pawn.GrabbedByNpcLocks);
    }
}
