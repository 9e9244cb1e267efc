/*
 * Each test fetches the hub's crate with LookAtCrate, drives the pawn through GameWorld commands
 * (press, hold for a number of frames, set Move), and checks where the crate and its state end up.
 * Holding in the hand moves the crate into the Held state and onto the right-hand muscle. Grabbing
 * keeps it Idle and sets the grab fields. How long the Drop or Fire button is held sets how long
 * the hold or grab lasts.
 */
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The crate in the hub: picked up into the hand, used, dropped, thrown, and grabbed and dragged.
[Collection("UnityPlayerLoop")]
public class PropInteractionTests
{
    /// <summary>
    /// Stands before the crate and looks at it, then asserts that the crate is the current
    /// interactable, which every test needs before pressing anything.
    /// </summary>
    private static NetworkPuppetProp LookAtCrate(GameWorld world)
    {
        NetworkPuppetProp crate = GameObject.Find("Crate").GetComponent<NetworkPuppetProp>();
        world.GoBefore(crate.transform.position);
        world.LookAt(crate.transform.position);
        Assert.Equal(crate, world.Pawn.PropInteractions.CurrentInteractable);
        return crate;
    }

    [Fact]
    public void The_crate_is_picked_up_into_the_hand_used_and_dropped_in_front()
    {
        using GameWorld world = GameWorld.StartInHub();
        NetworkPuppetProp crate = LookAtCrate(world);
        int used = 0;
        // Counts only presses, not releases, of the use callback.
        crate.SvOnPropUsed += pressed => used += pressed ? 1 : 0;

        world.Do("press Interact");
        world.Frames(2);
        // Two frames after Interact, the crate is the right-hand prop and in the BeingHeld state.
        Assert.Equal(crate, world.Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp);
        Assert.Equal(PropState.BeingHeld, crate.CurrentState.state);
        world.Do("set Move 0 1");
        world.Frames(30);
        world.Do("set Move 0 0");
        Vector3 hand = world.Pawn.PropInteractions.RightHandPropMuscle.transform.position;
        // After 30 frames of walking the crate sits exactly at the hand's position, and it is no
        // longer offered as an interactable.
        Assert.Equal(hand, crate.transform.position);
        Assert.NotEqual(crate, world.Pawn.PropInteractions.CurrentInteractable);

        world.Do("press Use");
        // Checked right after Use with no frame in between, so the use event is counted at once.
        Assert.Equal(1, used);

        world.Do("press Drop");
        world.Frames(30);
        Assert.Null(world.Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp);
        Assert.Equal(PropState.Idle, crate.CurrentState.state);
        Vector3 offset = crate.transform.position - world.Pawn.transform.position;
        // After the drop the crate is Idle, 0.15 to 0.25 above the pawn's origin, and 0.5 to 1.2
        // away horizontally.
        Assert.InRange(offset.y, 0.15f, 0.25f);
        Assert.InRange(new Vector2(offset.x, offset.z).magnitude, 0.5f, 1.2f);
    }

    [Fact]
    public void Holding_drop_throws_the_crate_where_the_pawn_looks()
    {
        using GameWorld world = GameWorld.StartInHub();
        NetworkPuppetProp crate = LookAtCrate(world);
        world.Do("press Interact");
        // Looks one unit along +z from the camera, so the throw goes along z.
        world.LookAt(world.Pawn.PawnCamera.camTransform.position + Vector3.forward);

        // Drop is held for 60 frames. At frame 40 the crate is still held; by frame 65 it has left
        // the hand.
        world.Do("hold Drop 60");
        world.Frames(40);
        Assert.Equal(PropState.BeingHeld, crate.CurrentState.state);
        world.Frames(25);

        Assert.Equal(PropState.Idle, crate.CurrentState.state);
        // It leaves at 15 to 20 units per second along z and lands more than 6 units out 30 frames
        // later.
        Assert.InRange(crate.Rigidbody.linearVelocity.z, 15f, 20f);
        world.Frames(30);
        Assert.True(crate.transform.position.z > 6f);
    }

    [Fact]
    public void Fire_grabs_the_crate_and_drags_it_along()
    {
        using GameWorld world = GameWorld.StartInHub();
        NetworkPuppetProp crate = LookAtCrate(world);

        // Fire is held for 80 frames.
        world.Do("hold Fire 80");
        world.Frames(5);
        Assert.True(world.Pawn.GrabInteractions.IsGrabbing);
        Assert.Equal(crate.Rigidbody, world.Pawn.GrabInteractions.GrabbedRb);
        // A grabbed crate stays Idle; the grab is tracked by the grab interactions, not by the
        // prop's state.
        Assert.Equal(PropState.Idle, crate.CurrentState.state);
        world.Do("set Move -1 0");
        world.Frames(50);
        world.Do("set Move 0 0");

        // Fifty frames of moving along −x drag the crate past x = 0. At 85 frames the 80-frame
        // hold has ended and the grab is released.
        Assert.True(crate.transform.position.x < 0f);
        world.Frames(30);
        Assert.False(world.Pawn.GrabInteractions.IsGrabbing);
    }
}
