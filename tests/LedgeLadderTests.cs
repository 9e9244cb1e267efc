/*
 * JumpAtTheBlock runs the pawn from 2.5 in front of the block and 1 to the right of its centre,
 * and presses Jump once it is within 0.9 of the front face. The tests compare the resulting
 * position against BlockTop and BlockFront, which are derived from the shared PawnCourse block.
 */
using UnityEngine;
using Xunit;
using ZALVIFEN;
using static Host.PawnCourse;

// Climbing in the hub: jumping at the block pulls the pawn up over its ledge, and the ladder at its side
// climbs up onto it.
[Collection("UnityPlayerLoop")]
public class LedgeLadderTests
{
    /// <summary>
    /// Both are centre plus or minus half the size: the y of the top face and the z of the face the
    /// pawn approaches.
    /// </summary>
    private static readonly float BlockTop = BlockCenter.y + BlockSize.y / 2f;
    private static readonly float BlockFront = BlockCenter.z - BlockSize.z / 2f;

    private static void JumpAtTheBlock(GameWorld world, bool sprint = false)
    {
        world.GoTo(new Vector3(BlockCenter.x + 1f, 0f, BlockFront - 2.5f));
        world.Do("set Move 0 1");
        // Without sprint, wait 0 holds nothing and takes the place of the sprint hold.
        world.Do(sprint ? "hold Sprint 100" : "wait 0");
        world.RunUntil(() => world.Pawn.transform.position.z > BlockFront - 0.9f, 100);
        world.Do("press Jump");
    }

    [Fact]
    public void Jumping_at_the_block_mantles_onto_its_top_for_half_the_stamina()
    {
        using GameWorld world = GameWorld.StartInHub();
        JumpAtTheBlock(world);

        world.RunUntil(() => world.State() is ControllerStateLedgeMantle, 20);
        Assert.IsType<ViewStateLedgeMantle>(world.Pawn.View.StateMachine.CurrentState);
        // Stamina is read as soon as the mantle state begins, so the cost must already be charged.
        Assert.InRange(world.Pawn.Blackboard.Stamina, 4f, 6f);
        world.Do("set Move 0 0");
        world.RunUntil(() => world.State() is ControllerStateMoveJump, 60);
        world.Frames(30);

        Assert.InRange(world.Pawn.transform.position.y, BlockTop - 0.1f, BlockTop + 0.1f);
        Assert.InRange(world.Pawn.transform.position.z, BlockFront, BlockFront + BlockSize.z);
    }

    [Fact]
    public void A_pawn_out_of_breath_does_not_mantle()
    {
        using GameWorld world = GameWorld.StartInHub();
        // Starting with 0.3 stamina and sprinting through the run-up uses it all before the jump,
        // as the next assert checks.
        world.Pawn.Blackboard.Stamina = 0.3f;
        JumpAtTheBlock(world, sprint: true);
        Assert.Equal(0f, world.Pawn.Blackboard.Stamina);

        world.Frames(40);
        world.Do("set Move 0 0");
        world.Frames(40);

        Assert.IsType<ControllerStateMoveJump>(world.State());
        // A y below 0.5 shows the pawn stayed on the floor rather than climbing.
        Assert.True(world.Pawn.transform.position.y < 0.5f);
    }

    [Fact]
    public void The_ladder_climbs_onto_the_block_and_jump_lets_go()
    {
        using GameWorld world = GameWorld.StartInHub();
        Transform ladder = GameObject.Find("Ladder").transform;
        world.GoTo(ladder.position + new Vector3(0f, 0f, -1.5f));
        // The pawn looks 1 unit up the ladder from 1.5 in front of it before interacting.
        world.LookAt(ladder.position + Vector3.up);

        world.Do("press Interact");
        world.RunUntil(() => world.State() is ControllerStateLadderClimbing, 10);
        // The climbing state must hold this ladder's own Ladder component.
        Assert.Same(ladder.GetComponent<Ladder>(), ((ControllerStateLadderClimbing)world.State()).CurrentLadder);
        world.Do("set Move 0 1");
        world.Frames(45);
        Assert.IsType<ViewStateLadderClimbing>(world.Pawn.View.StateMachine.CurrentState);
        Assert.True(world.Pawn.transform.position.y > 0.5f);
        world.Do("press Jump");
        world.Frames(2);
        Assert.IsType<ControllerStateMoveJump>(world.State());

        world.Do("set Move 0 0");
        world.Frames(60);
        // The second climb is left to run: normal movement returns only once the climb ends at the
        // top, and the pawn then rests on the block's top.
        world.LookAt(ladder.position + Vector3.up);
        world.Do("press Interact");
        world.Do("set Move 0 1");
        world.RunUntil(() => world.State() is ControllerStateMoveJump, 150);
        world.Do("set Move 0 0");
        world.Frames(60);

        Assert.InRange(world.Pawn.transform.position.y, BlockTop - 0.1f, BlockTop + 0.1f);
    }
}
