using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using static WorldPlay;

// Doors, gates and the parts levers and plates work: the pawn faces them and presses Interact, or walks on.
[Collection("UnityPlayerLoop")]
public class DoorTests
{
    [Fact]
    public void A_locked_door_unlocks_after_its_unlock_time_and_locks_again()
    {
        using GameWorld world = WorldPlay.Start();
        var door = (LockableDoor)World.LockableDoor(At(0f, 0f, 0.8f), true);
        world.Frames(2);
        Assert.True(door.IsLocked && door.DoorRigidbody.isKinematic);

        world.Do("press Interact");
        world.Frames(50);
        Assert.True(door.IsLocked);
        world.RunUntil(() => !door.IsLocked, 60);
        Assert.False(door.DoorRigidbody.isKinematic);

        world.Do("press Interact");
        world.RunUntil(() => door.IsLocked, 150);
        Assert.True(door.DoorRigidbody.isKinematic);
    }

    [Fact]
    public void A_door_that_needs_a_key_refuses_to_unlock_and_an_open_door_is_only_locked_from_beside_its_lock()
    {
        using GameWorld world = WorldPlay.Start();
        var locked = (LockableDoor)World.LockableDoor(At(0f, 0f, 0.8f), true);
        var open = (LockableDoor)World.LockableDoor(At(3f, 0f, 0.8f), false);
        locked.AbleToUnlock = false;
        world.Frames(2);

        Assert.False(locked.CanUnlock(world.Pawn.netIdentity));
        world.Do("press Interact");
        world.Frames(150);
        Assert.True(locked.IsLocked);

        Assert.False(open.CanLock(world.Pawn.netIdentity));
        Assert.False(open.TryLock(world.Pawn.netIdentity));
    }

    [Fact]
    public void An_unlocked_door_swings_open_on_its_hinge_when_the_pawn_walks_into_it_and_a_locked_one_stays_shut()
    {
        using GameWorld world = WorldPlay.Start();
        var open = (LockableDoor)World.LockableDoor(At(0f, 0f, 1.5f), false);
        var locked = (LockableDoor)World.LockableDoor(At(0f, 0f, 6f), true);
        Vector3 hinge = At(-0.5f, 0f, 1.5f);
        world.Frames(2);

        world.Do("set Move 0 1");
        world.RunUntil(() => world.Pawn.transform.position.z > At(0f, 0f, 4f).z, 150);
        Assert.True(Quaternion.Angle(open.InitialRotation, open.transform.rotation) > 45f);
        Assert.True(Vector3.Angle(Vector3.up, open.transform.up) < 1f);
        Assert.True(Vector3.Distance(hinge, open.transform.TransformPoint(new Vector3(-0.5f, 0f, 0f))) < 0.01f);

        world.Frames(100);
        Assert.True(world.Pawn.transform.position.z < At(0f, 0f, 6f).z);
        Assert.True(Quaternion.Angle(locked.InitialRotation, locked.transform.rotation) < 0.01f);
        Assert.True(Vector3.Distance(At(0f, 0f, 6f), locked.transform.position) < 0.001f);
    }

    [Fact]
    public void The_lever_switches_its_bars_on_turns_its_wheel_and_runs_its_tap_and_the_bars_reset_themselves()
    {
        using GameWorld world = GameWorld.StartInHub();
        var bars = Placed<TriggerActionableToggle>();
        Transform wheel = Placed<TriggerRotator>().transform.Find("Target");
        var tap = Placed<TriggerWaterStream>();
        ParticleSystem stream = tap.GetComponentInChildren<ParticleSystem>();
        GameObject onObject = bars.transform.Find("OnObject").gameObject;
        world.GoBefore(World.LeverPosition, 0.9f);
        Assert.False(onObject.activeSelf);
        Assert.False(stream.isEmitting);

        world.Do("press Interact");
        world.Frames(40);
        Assert.True(onObject.activeSelf);
        Assert.Equal(2f, bars.transform.Find("Target").localPosition.y, 2);
        Assert.Equal(90f, wheel.eulerAngles.y, 1);
        Assert.True(stream.isEmitting);
        Assert.Equal(90f, tap.transform.Find("Knob").localEulerAngles.z, 1);

        world.Do("press Interact");
        world.Frames(40);
        Assert.Equal(180f, wheel.eulerAngles.y, 1);
        Assert.False(stream.isEmitting);
        world.Frames(100);
        Assert.False(onObject.activeSelf);
        Assert.Equal(0f, bars.transform.Find("Target").localPosition.y, 2);
    }

    [Fact]
    public void Stepping_on_the_gate_plate_opens_its_gate()
    {
        using GameWorld world = GameWorld.StartInHub();
        var gate = Placed<TriggerAnimatedTransform>();
        Assert.True(gate.NetworkisClosed);
        world.GoBefore(World.GatePlatePosition, 2f);

        world.Do("set Move 0 1");
        world.RunUntil(() => !gate.NetworkisClosed, 150);
        world.Do("set Move 0 0");
    }

    [Fact]
    public void The_fake_wall_dissolves_when_the_pawn_walks_into_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        var wall = Placed<FakeWall>();
        Renderer renderer = wall.GetComponentInChildren<Renderer>();
        float beyond = wall.transform.position.z + 1f;
        world.GoBefore(wall.transform.position, 2f);

        world.Do("set Move 0 1");
        world.RunUntil(() => renderer.materials[0].color.a < 1f, 80);
        world.RunUntil(() => wall == null, 60);
        world.RunUntil(() => world.Pawn.transform.position.z > beyond, 60);
        world.Do("set Move 0 0");
    }
}
