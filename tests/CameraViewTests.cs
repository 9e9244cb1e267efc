/*
 * Drives a hub session through GameWorld's input commands and frame stepping, then reads the
 * camera, view mode, footstep events, hand IK and face animator that result. Each test starts and
 * disposes its own world.
 */
using UnityEngine;
using Xunit;
using ZALVIFEN;

// What the player sees and hears of the pawn: the camera following and turning it, first and third person,
// the hands reaching for what they grab, footsteps and the face blinking.
[Collection("UnityPlayerLoop")]
public class CameraViewTests
{
    [Fact]
    public void The_camera_rides_at_the_eyes_and_the_mouse_turns_the_walk()
    {
        using GameWorld world = GameWorld.StartInHub();
        Transform camera = CameraManager.Instance.MainCamera.transform;

        world.Do("set Move 0 1");
        // After forty frames of walking, the camera must sit within 0.3 m of a point 1.6 m above
        // the pawn's origin.
        world.Frames(40);
        Vector3 eye = world.Pawn.transform.position + new Vector3(0f, 1.6f, 0f);
        Assert.True(Vector3.Distance(eye, camera.position) < 0.3f);

        // Look is held to the right for nine frames and then released, while Move stays set the
        // whole time.
        world.Do("set Look 10 0");
        world.Frames(9);
        world.Do("set Look 0 0");
        world.Frames(40);
        Vector3 look = Vector3.ProjectOnPlane(camera.forward, Vector3.up);
        // A flattened, normalised x above 0.5 means the view turned more than 30 degrees towards
        // +x. The velocity and the body must then follow it to within 5 degrees.
        Assert.True(look.normalized.x > 0.5f);
        Assert.InRange(Vector3.Angle(look, world.Pawn.Rigidbody.linearVelocity), 0f, 5f);
        Assert.InRange(Vector3.Angle(look, world.Pawn.transform.forward), 0f, 5f);
    }

    [Fact]
    public void View_switches_to_third_person_behind_the_pawn_and_back()
    {
        using GameWorld world = GameWorld.StartInHub();
        PawnCamera pawnCamera = world.Pawn.PawnCamera;

        world.Do("press View");
        world.Frames(10);
        Assert.Equal(PawnCamera.ViewMode.ThirdPerson, pawnCamera.CurrentViewMode);
        Vector3 camera = CameraManager.Instance.MainCamera.transform.position;
        // Behind is checked as more than a metre on the pawn's -z side.
        Assert.True(camera.z < world.Pawn.transform.position.z - 1f);

        world.Do("press View");
        world.Frames(10);
        Assert.Equal(PawnCamera.ViewMode.FirstPerson, pawnCamera.CurrentViewMode);
        Assert.Equal(0f, CameraManager.Instance.positionComposer.CameraDistance);
    }

    [Fact]
    public void Walking_makes_footsteps_and_standing_makes_none()
    {
        using GameWorld world = GameWorld.StartInHub();
        int steps = 0;
        world.Pawn.Blackboard.OnFootstepEvent += _ => steps++;

        world.Do("set Move 0 1");
        world.Frames(50);
        world.Do("set Move 0 0");
        // Fifty walking frames should give three to six steps.
        Assert.InRange(steps, 3, 6);

        // Sixty frames let the pawn come to rest before the count is cleared, so steps made while
        // stopping are not counted as standing ones.
        world.Frames(60);
        steps = 0;
        world.Frames(50);
        Assert.Equal(0, steps);
    }

    [Fact]
    public void A_grab_reaches_the_hand_for_the_crate_until_let_go()
    {
        using GameWorld world = GameWorld.StartInHub();
        ViewHandIKComponent hands = world.Pawn.ViewStateMachine.HandIKComponent;
        world.GoBefore(GameObject.Find("Crate").transform.position);
        world.LookAt(GameObject.Find("Crate").transform.position);

        // Fire is held for 30 frames: at frame 15 the grab is on, and by frame 35 it has been
        // released.
        world.Do("hold Fire 30");
        world.Frames(15);
        Assert.True(world.Pawn.GrabInteractions.IsGrabbing);
        Assert.Equal(HandState.ExplicitTarget, hands.RightHandState.CurrentState);
        Assert.Equal(1f, world.Pawn.View.FullBodyBipedIK.solver.rightHandEffector.positionWeight);

        world.Frames(20);
        Assert.False(world.Pawn.GrabInteractions.IsGrabbing);
        Assert.Equal(HandState.Idle, hands.RightHandState.CurrentState);
    }

    [Fact]
    public void The_face_blinks_now_and_then()
    {
        using GameWorld world = GameWorld.StartInHub();
        Animator animator = world.Pawn.View.NetworkAnimator.animator;

        // No assertion follows; the check is that Blink turns true within the 2000-frame wait.
        world.RunUntil(() => animator.GetBool("Blink"), 2000);
    }
}
