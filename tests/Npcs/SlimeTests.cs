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
}
