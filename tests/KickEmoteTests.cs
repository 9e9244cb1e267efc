/*
 * The tests find hub objects by name (Crate, Bench), then place and aim the pawn with GoTo and
 * LookAt. After pressing or holding inputs, they check the controller state, the view state and
 * the physics bodies over the frames that follow.
 */
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The kick, the emote wheel and the bench the pawn sits on (an emote trigger).
[Collection("UnityPlayerLoop")]
public class KickEmoteTests
{
    [Fact]
    public void A_kick_knocks_the_crate_away_and_the_pawn_recovers()
    {
        using GameWorld world = GameWorld.StartInHub();
        Rigidbody crate = GameObject.Find("Crate").GetComponent<Rigidbody>();
        // The pawn stands 0.9 behind the crate and 0.2 lower, facing it.
        world.GoTo(crate.position + new Vector3(0f, -0.2f, -0.9f));
        world.LookAt(crate.position);
        Vector3 before = crate.position;

        world.Do("press Kick");
        Assert.IsType<ControllerStateKick>(world.State());
        Assert.IsType<ViewStateKick>(world.Pawn.View.StateMachine.CurrentState);
        world.Do("set Move 0 1");
        world.Frames(20);
        // For the first 20 frames the kick has not landed: the crate has not moved, and the pawn
        // is held still even with forward input.
        Assert.True(Vector3.Distance(before, crate.position) < 0.01f);
        Assert.Equal(Vector3.zero, world.Pawn.Rigidbody.linearVelocity);

        world.Frames(15);
        // Fifteen frames later the crate is pushed along +z faster than 1.
        Assert.True(crate.linearVelocity.z > 1f);
        world.Do("set Move 0 0");
        // RunUntil waits up to 100 frames for the kick to end and normal movement to resume.
        world.RunUntil(() => world.State() is ControllerStateMoveJump, 100);
        Assert.True(crate.position.z > before.z + 1f);
    }

    [Fact]
    public void The_wheel_plays_the_picked_emote_until_the_pawn_moves()
    {
        using GameWorld world = GameWorld.StartInHub();
        PawnEmotes emotes = world.Pawn.Emotes;

        // The hold opens the wheel at once; a sideways look of 20 over 10 frames then moves the
        // choice to the emote at index 1 of PawnCourse.Emotes.
        world.Do("hold Emote 20");
        Assert.True(UIManager.Instance.uiGame.uiEmoteWheel.WheelIsActive);
        world.Do("set Look 20 0");
        world.Frames(10);
        world.Do("set Look 0 0");
        world.Frames(15);

        Assert.IsType<ControllerStateEmote>(world.State());
        // The emote is identified by its Animator state hash, so the name is hashed the same way.
        Assert.Equal(Animator.StringToHash(Host.PawnCourse.Emotes[1]), emotes.StateEmoteHash);
        world.Do("set Move 0 1");
        world.Frames(20);
        Assert.IsType<ControllerStateMoveJump>(world.State());
        Assert.False(emotes.IsEmoting);
    }

    [Fact]
    public void No_emotes_while_flying()
    {
        using GameWorld world = GameWorld.StartInHub();
        world.Pawn.ControllerStateMachine.EnqueueTransition<ControllerStateFlying>();
        world.Frames(2);

        world.Do("hold Emote 20");
        // While flying, the hold does not open the wheel, and no emote starts over the 25 frames.
        Assert.False(UIManager.Instance.uiGame.uiEmoteWheel.WheelIsActive);
        world.Frames(25);
        Assert.False(world.Pawn.Emotes.IsEmoting);
    }

    [Fact]
    public void The_bench_seats_the_pawn_and_jump_stands_it_up_in_front()
    {
        using GameWorld world = GameWorld.StartInHub();
        Transform bench = GameObject.Find("Bench").transform;
        world.GoTo(bench.position + new Vector3(0f, -0.25f, -2f));
        world.LookAt(bench.position);

        world.Do("press Interact");
        world.Frames(25);
        Assert.IsType<ControllerStateEmote>(world.State());
        Assert.Equal(Animator.StringToHash("Sit"), world.Pawn.Emotes.StateEmoteHash);
        // The pawn is placed exactly at the bench's Seat child and held there as a kinematic body.
        Assert.Equal(bench.Find("Seat").position, world.Pawn.transform.position);
        Assert.True(world.Pawn.Rigidbody.isKinematic);

        world.Do("press Jump");
        world.Frames(2);
        Assert.IsType<ControllerStateMoveJump>(world.State());
        // Standing up puts the pawn exactly at the Stand child and returns it to physics.
        Assert.Equal(bench.Find("Stand").position, world.Pawn.transform.position);
        Assert.False(world.Pawn.Rigidbody.isKinematic);
    }
}
