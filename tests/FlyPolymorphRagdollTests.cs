/*
 * The tests put the pawn into each alternate body, either through its controller state machine or
 * by a pressed input. They then check that the controller state, the view state machine and the
 * Rigidbody and collider flags change together, and change back on leaving. The last test builds a
 * GenericRagdoll from bare GameObjects without a GameWorld and toggles it directly.
 */
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The pawn's other bodies: flying free of gravity, hidden away while polymorphed, and limp as a ragdoll.
[Collection("UnityPlayerLoop")]
public class FlyPolymorphRagdollTests
{
    [Fact]
    public void Flying_goes_where_the_camera_looks_and_ends_back_on_foot()
    {
        using GameWorld world = GameWorld.StartInHub();
        Pawn pawn = world.Pawn;
        // EnqueueTransition only queues the change, so two frames are run before the view state is
        // checked.
        pawn.ControllerStateMachine.EnqueueTransition<ControllerStateFlying>();
        world.Frames(2);
        Assert.IsType<ViewStateFlying>(pawn.View.StateMachine.CurrentState);
        Assert.False(pawn.Rigidbody.useGravity);

        // The target is 1 up and 1 ahead of the camera, a 45-degree climb, so forward input must
        // raise both y and z.
        world.LookAt(pawn.PawnCamera.camTransform.position + new Vector3(0f, 1f, 1f));
        world.Do("set Move 0 1");
        world.Frames(40);
        world.Do("set Move 0 0");
        Assert.True(pawn.transform.position.y > 2f);
        Assert.True(pawn.transform.position.z > 2f);
        // Back down first: a fall from up there would land hard enough to ragdoll the pawn.
        world.Do("set Move 0 -1");
        // RunUntil gives up after 150 frames.
        world.RunUntil(() => pawn.transform.position.y < 0.5f, 150);
        world.Do("set Move 0 0");

        // The default state is shown by the assert below to be ControllerStateMoveJump; a y within
        // 0.05 of the floor at 0 shows gravity has brought the pawn down again.
        pawn.ControllerStateMachine.TransitionDefaultState();
        world.Frames(60);
        Assert.IsType<ControllerStateMoveJump>(world.State());
        Assert.True(pawn.Rigidbody.useGravity);
        Assert.InRange(pawn.transform.position.y, -0.05f, 0.05f);
    }

    [Fact]
    public void A_polymorphed_pawn_has_no_body_until_it_turns_back()
    {
        using GameWorld world = GameWorld.StartInHub();
        Pawn pawn = world.Pawn;

        // Only the flag is set, with no transition call, yet within two frames the controller and
        // view states must both be polymorphed.
        pawn.IsPolymorphed = true;
        world.Frames(2);
        Assert.IsType<ControllerStatePolymorphed>(world.State());
        Assert.IsType<ViewStatePolymorphed>(pawn.View.StateMachine.CurrentState);
        Assert.True(pawn.Rigidbody.isKinematic);
        Assert.True(pawn.CapsuleCollider.isTrigger);
        // With a kinematic body and a trigger capsule, twenty frames after a jump press leave y at
        // exactly 0.
        world.Do("press Jump");
        world.Frames(20);
        Assert.Equal(0f, pawn.transform.position.y);

        pawn.IsPolymorphed = false;
        world.Frames(2);
        Assert.IsType<ControllerStateMoveJump>(world.State());
        Assert.False(pawn.Rigidbody.isKinematic);
        Assert.False(pawn.CapsuleCollider.isTrigger);
    }

    [Fact]
    public void Ragdoll_falls_limp_and_gets_up_on_jump_only_after_a_while()
    {
        using GameWorld world = GameWorld.StartInHub();
        Pawn pawn = world.Pawn;
        // Thirty frames of running give the body forward motion before it goes limp.
        world.Do("set Move 0 1");
        world.Frames(30);

        world.Do("press Ragdoll");
        // These are checked with no frame advanced, so the Ragdoll press must switch the mode and
        // the view at once.
        Assert.True(pawn.Blackboard.IsRagdollMode);
        Assert.IsType<ViewStateRagdoll>(pawn.View.StateMachine.CurrentState);
        // A mapping weight of 1 is PuppetMaster's full mapping of the puppet's physics onto the
        // character.
        Assert.Equal(1f, pawn.View.PuppetMaster.mappingWeight);
        world.Do("set Move 0 0");
        world.Frames(10);
        // A jump only 10 frames into the ragdoll must not get the pawn up; it stays in
        // ControllerStateRagdoll.
        world.Do("press Jump");
        world.Frames(5);
        Assert.IsType<ControllerStateRagdoll>(world.State());

        world.Frames(80);
        // After 80 more frames the puppet root has nearly stopped, below 0.1 speed, and only then
        // does a jump stand the pawn up.
        Assert.True(pawn.View.PuppetRootRigidbody.linearVelocity.magnitude < 0.1f);
        world.Do("press Jump");
        world.RunUntil(() => world.State() is ControllerStateMoveJump, 100);
        Assert.False(pawn.Blackboard.IsRagdollMode);
        // A z between 1 and 6 shows the pawn stands where the ragdoll came to rest after the run,
        // not back at its starting point.
        Assert.InRange(pawn.transform.position.z, 1f, 6f);
        // It stands where it lay, on the floor under it.
        world.Frames(10);
        Assert.InRange(pawn.transform.position.y, -0.1f, 0.1f);
        Assert.True(pawn.Blackboard.IsGrounded);
        Assert.IsType<ControllerStateMoveJump>(world.State());
    }

    [Fact]
    public void A_generic_ragdoll_hands_its_bones_to_physics_and_back()
    {
        // The minimum hierarchy is a root with a Mesh child, listed in deactiveObjects, and a Bone
        // child carrying a Rigidbody and collider; disableComponents is set to an empty array.
        var body = new GameObject("Body");
        var shown = new GameObject("Mesh");
        shown.transform.SetParent(body.transform);
        var bone = new GameObject("Bone");
        bone.transform.SetParent(body.transform);
        Rigidbody boneBody = bone.AddComponent<Rigidbody>();
        SphereCollider boneCollider = bone.AddComponent<SphereCollider>();
        GenericRagdoll ragdoll = body.AddComponent<GenericRagdoll>();
        ragdoll.deactiveObjects = new[] { shown };
        ragdoll.disableComponents = new Behaviour[0];
        ragdoll.GatherRagdollBones();
        // The root has no Rigidbody, so the gathered bones are just the one on Bone.
        Assert.Equal(new[] { boneBody }, ragdoll.ragdollBones);

        // Disabling makes the bone kinematic, turns its collider off and shows the mesh; enabling
        // reverses all three.
        ragdoll.DisableRagdoll();
        Assert.True(boneBody.isKinematic);
        Assert.False(boneCollider.enabled);
        Assert.True(shown.activeSelf);

        ragdoll.EnableRagdoll();
        Assert.False(boneBody.isKinematic);
        Assert.True(boneCollider.enabled);
        Assert.False(shown.activeSelf);
        // No GameWorld owns these objects, so the test destroys them itself.
        Object.DestroyImmediate(body);
    }
}
