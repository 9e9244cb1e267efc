/*
 * Runs the dungeon slime's alert states. A slime seen by the pawn goes from spotted to chasing
 * until its goo raises the pawn's linear damping to at least 5 and locks air movement. A pawn
 * standing on the slime is chased while the slime keeps to its floor height.
 */
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Slime;
using static NpcTest;

// The slime (SlimeStateMachine) of the dungeon: creeps onto a pawn it sees, and its goo (AreaSlowZone) holds it.
[Collection("UnityPlayerLoop")]
public class SlimeTests
{
    [Fact]
    public void A_slime_creeps_onto_the_pawn_and_its_goo_holds_it()
    {
        using GameWorld world = InDungeon(level: 0, seed: 3);
        GameObject slime = Find<SlimeStateMachine>();

        InRoom(world, slime, Vector3.forward);
        RunUntilIn<Alert.SpottedState>(world, slime, 20);
        RunUntilIn<Alert.ChaseState>(world, slime, 100);
        world.RunUntil(() => world.Pawn.Rigidbody.linearDamping >= 5f, 200);
        Assert.True(world.Pawn.ControllerStateMachine.JumpComponent.airMovementLocks > 0);
    }

    [Fact]
    public void A_slime_chases_a_pawn_standing_on_it_from_the_floor()
    {
        using GameWorld world = InDungeon(level: 0, seed: 1);
        GameObject slime = Find<SlimeStateMachine>();
        // The height is read before the pawn is moved on top, so the check below compares against
        // the slime's own starting height.
        float floor = slime.transform.position.y;

        world.GoTo(slime.transform.position + Vector3.up);
        RunUntilIn<Alert.ChaseState>(world, slime, 100);
        world.Frames(100);
        Assert.InRange(slime.transform.position.y, floor - 0.3f, floor + 0.3f);
    }
}
