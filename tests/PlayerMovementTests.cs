/*
 * Tests the pawn's movement in the hub. Each test starts and disposes its own world with using,
 * drives input through Do commands ("set Move x y", "press", "hold name count") and checks
 * positions, velocities and controller flags. Speed ranges are reused across tests: walking is 4
 * to 5.5, crouching 2.5 to 3.2, and sprinting above 7.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The pawn's moves in the hub: walking, jumping and landing, air jumps, sprint and stamina, crouch,
// riding a platform and being put back after a fall.
[Collection("UnityPlayerLoop")]
public class PlayerMovementTests
{
    [Fact]
    public void Walking_moves_the_pawn_and_a_jump_lands_back_on_the_floor()
    {
        using GameWorld world = GameWorld.StartInHub();
        Pawn pawn = world.Pawn;

        // Fifty frames of forward input carry the pawn 3 to 6 m along z, at walking speed.
        world.Do("set Move 0 1");
        world.Frames(50);
        world.Do("set Move 0 0");
        Assert.InRange(pawn.transform.position.z, 3f, 6f);
        Assert.InRange(pawn.Rigidbody.linearVelocity.z, 4f, 5.5f);

        // Thirty frames let the pawn settle before the jump. The pawn reaches the apex when
        // vertical velocity turns negative, and it must be above 0.8 m there. Sixty frames later
        // it is back near y = 0 and grounded.
        world.Frames(30);
        world.Do("press Jump");
        world.RunUntil(() => pawn.Rigidbody.linearVelocity.y < 0f, 50);
        Assert.True(pawn.transform.position.y > 0.8f);
        world.Frames(60);

        Assert.InRange(pawn.transform.position.y, -0.05f, 0.05f);
        Assert.True(pawn.ControllerStateMachine.GroundingComponent.IsGrounded);
    }

    [Fact]
    public void One_air_jump_is_allowed_until_the_pawn_lands()
    {
        using GameWorld world = GameWorld.StartInHub();
        Rigidbody body = world.Pawn.Rigidbody;
        // A double jump lands faster than the hurtbox's impact threshold: the fall would ragdoll the pawn.
        world.Pawn.Hurtbox.InvulnerableTime = float.MaxValue;

        world.Do("press Jump");
        // The second jump comes while the pawn is still rising slower than 1 and boosts it above 5
        // upward.
        world.RunUntil(() => body.linearVelocity.y < 1f, 50);
        world.Do("press Jump");
        Assert.True(body.linearVelocity.y > 5f);

        world.RunUntil(() => body.linearVelocity.y < 0f, 50);
        // A third jump while falling does nothing, because the one air jump is used up.
        world.Do("press Jump");
        Assert.True(body.linearVelocity.y < 0f);

        world.RunUntil(() => world.Pawn.ControllerStateMachine.GroundingComponent.IsGrounded, 100);
        world.Frames(5);
        // Five frames after landing, a ground jump works again.
        world.Do("press Jump");
        Assert.True(body.linearVelocity.y > 5f);
    }

    [Fact]
    public void Sprinting_drains_stamina_and_stops_when_it_runs_out()
    {
        using GameWorld world = GameWorld.StartInHub();
        PawnBlackboard blackboard = world.Pawn.Blackboard;
        // Stamina starts at 3, so sprinting drains it within the test.
        blackboard.Stamina = 3f;

        world.Do("set Move 0 1");
        world.Do("hold Sprint 200");
        world.Frames(50);
        Assert.True(blackboard.IsSprinting);
        Assert.True(world.Pawn.Rigidbody.linearVelocity.z > 7f);
        Assert.InRange(blackboard.Stamina, 0.5f, 2f);

        // Once stamina hits zero, sprinting stops even though Sprint is still held. The speed
        // drops back to the walking range.
        world.RunUntil(() => blackboard.Stamina <= 0f, 100);
        world.Frames(40);
        Assert.False(blackboard.IsSprinting);
        Assert.InRange(world.Pawn.Rigidbody.linearVelocity.z, 4f, 5.5f);
    }

    [Fact]
    public void Crouching_lowers_the_pawn_and_a_low_ceiling_keeps_it_down()
    {
        using GameWorld world = GameWorld.StartInHub();
        Pawn pawn = world.Pawn;

        // The crouch is held for 100 frames. By the ceiling check at 40 + 30 + 60 = 130 frames the
        // input has ended, so only the ceiling keeps the pawn down.
        world.Do("hold Crouch 100");
        world.Frames(40);
        Assert.True(pawn.Blackboard.IsCrouching);
        // The crouched capsule is 0.85 to 1 m tall, with the feet still at the floor.
        Assert.InRange(pawn.CapsuleCollider.height, 0.85f, 1f);
        Assert.InRange(pawn.transform.position.y, -0.1f, 0.05f);
        world.Do("set Move 0 1");
        world.Frames(30);
        world.Do("set Move 0 0");
        Assert.InRange(pawn.Rigidbody.linearVelocity.z, 2.5f, 3.2f);

        GameObject ceiling = new GameObject("Ceiling");
        ceiling.layer = Host.GameScene.GroundLayer;
        // A 0.4 m box centred at 1.4 has its underside at 1.2 m. That is above the crouched height
        // but below the standing height of 1.7 to 1.8, so standing is blocked. The ground layer
        // makes the pawn's checks see it.
        ceiling.transform.position = new Vector3(pawn.transform.position.x, 1.4f, pawn.transform.position.z);
        ceiling.AddComponent<BoxCollider>().size = new Vector3(3f, 0.4f, 3f);
        world.Frames(60);
        Assert.True(pawn.Blackboard.IsCrouching);

        Object.Destroy(ceiling);
        world.Frames(40);
        Assert.False(pawn.Blackboard.IsCrouching);
        Assert.InRange(pawn.CapsuleCollider.height, 1.7f, 1.8f);
    }

    [Fact]
    public void A_moving_platform_carries_the_pawn()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject platform = new GameObject("Platform");
        platform.layer = Host.GameScene.GroundLayer;
        // The top of the 0.5 m tall box, centred at 0.25, is at 0.5, where the pawn is placed.
        platform.transform.position = new Vector3(8f, 0.25f, -8f);
        platform.AddComponent<BoxCollider>().size = new Vector3(3f, 0.5f, 3f);
        Rigidbody body = platform.AddComponent<Rigidbody>();
        body.isKinematic = true;
        world.GoTo(new Vector3(8f, 0.5f, -8f));
        world.Frames(30);

        // Fifty kinematic steps of 0.04 move the platform 2 m along x, one per frame. A pawn that
        // rides it goes from x = 8 to about 10.
        for (int i = 0; i < 50; i++)
        {
            body.MovePosition(body.position + new Vector3(0.04f, 0f, 0f));
            world.Frames(1);
        }

        Assert.Equal(body, world.Pawn.ControllerStateMachine.MoveJumpState.PlatformComponent.PlatformRigidbody);
        Assert.InRange(world.Pawn.transform.position.x, 9.8f, 10.2f);
        Assert.InRange(world.Pawn.transform.position.y, 0.4f, 0.6f);
    }

    [Fact]
    public void Walking_off_the_hub_puts_the_pawn_back_on_its_last_ground_to_stay()
    {
        using GameWorld world = GameWorld.StartInHub();
        // Starts 2 m inside the hub's far z edge and walks off it.
        world.GoTo(new Vector3(0f, 0f, Host.GameScene.HubSize.z / 2f - 2f));

        world.Do("set Move 0 1");
        world.RunUntil(() => world.Pawn.transform.position.y < -1f, 100);
        world.Do("set Move 0 0");
        // Waits for the log line the fall produces, with 1000 as the limit, then gives 100 frames
        // for the pawn to be put back.
        world.RunUntil(() => world.Player.Log.Any(line => line.Contains("fell below minimum Y position")), 1000);
        world.Frames(100);

        Vector3 position = world.Pawn.transform.position;
        Assert.InRange(position.y, -0.1f, 0.1f);
        // The pawn ends up on the floor within 0.3 to 1 m of the edge, nearer than its 2 m start,
        // which is where it last stood on ground.
        Assert.InRange(position.z, Host.GameScene.HubSize.z / 2f - 1f, Host.GameScene.HubSize.z / 2f - 0.3f);
    }
}
