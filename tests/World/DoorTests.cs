/*
 * Checks the hub and dungeon doors, the lever with its bars, wheel and tap, the gate plate and the
 * fake wall. Each test places the pawn with GoBefore or GoTo, presses Interact or walks with Move
 * 0 1, and then watches the pieces' state over frames. Every test boots a fresh hub world and
 * finds its pieces by type or position before moving the pawn.
 */
using System.Linq;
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
    public void The_hubs_locked_door_stays_shut_until_unlocked_beside_its_lock_and_then_swings_open_on_its_hinge()
    {
        using GameWorld world = GameWorld.StartInHub();
        var door = HubPiece<LockableDoor>(World.HubDoorPosition);
        // The hinge is the door-local point half a unit to the left; the end of the test checks
        // that it stays within 0.01 of where it was as the door swings.
        Vector3 hinge = door.transform.TransformPoint(new Vector3(-0.5f, 0f, 0f));
        Assert.True(door.IsLocked && door.DoorRigidbody.isKinematic);

        // GoBefore stands the pawn on the floor 1.5 south of the door. Walking forward for 80
        // frames while the door is locked must leave the pawn on the south side and the door
        // unrotated.
        world.GoBefore(World.HubDoorPosition, 1.5f);
        world.Do("set Move 0 1");
        world.Frames(80);
        Assert.True(world.Pawn.transform.position.z < World.HubDoorPosition.z);
        Assert.True(Quaternion.Angle(door.InitialRotation, door.transform.rotation) < 0.01f);

        world.Do("set Move 0 0");
        world.Frames(40);
        // Unlocking needs the pawn half a unit before the lock and looking along +z. The door is
        // still locked 50 frames after the press and must open within 60 more.
        world.GoBefore(door.LockTransform.position, 0.5f);
        world.LookAt(world.Pawn.PawnCamera.camTransform.position + Vector3.forward);
        world.Do("press Interact");
        world.Frames(50);
        Assert.True(door.IsLocked);
        world.RunUntil(() => !door.IsLocked, 60);

        world.GoBefore(World.HubDoorPosition, 1.5f);
        world.Do("set Move 0 1");
        // Once the door is open, the pawn walks more than 1 past the door's z. The door has turned
        // over 45 degrees about an upright axis, with its up within 1 degree of world up.
        world.RunUntil(() => world.Pawn.transform.position.z > World.HubDoorPosition.z + 1f, 150);
        Assert.True(Quaternion.Angle(door.InitialRotation, door.transform.rotation) > 45f);
        Assert.True(Vector3.Angle(Vector3.up, door.transform.up) < 1f);
        Assert.True(Vector3.Distance(hinge, door.transform.TransformPoint(new Vector3(-0.5f, 0f, 0f))) < 0.01f);
    }

    [Fact]
    public void A_dungeon_door_is_locked_only_from_beside_its_lock_and_then_holds_the_pawn_back()
    {
        using GameWorld world = GameWorld.StartInHub();
        DungeonPlay.EnterDungeon(world);
        // Takes the nearest door below y = 0 to where the dungeon puts the pawn.
        LockableDoor door = Object.FindObjectsByType<LockableDoor>(FindObjectsSortMode.None)
            .Where(d => d.transform.position.y < 0f).OrderBy(d => Vector3.Distance(d.transform.position, world.Pawn.transform.position)).First();
        // Until the pawn stands beside the lock, CanLock refuses it.
        Assert.False(door.CanLock(world.Pawn.netIdentity));

        Vector3 lockAt = door.LockTransform.position;
        // Stands half a unit behind the lock along the door's facing, at the door's height rather
        // than the lock's.
        world.GoTo(new Vector3(lockAt.x, door.transform.position.y, lockAt.z) - door.transform.forward * 0.5f);
        world.LookAt(lockAt);
        world.Do("press Interact");
        world.RunUntil(() => door.IsLocked, 150);
        Assert.True(door.DoorRigidbody.isKinematic);
        Assert.True(Quaternion.Angle(door.InitialRotation, door.transform.rotation) < 0.01f);

        Vector3 middle = door.transform.position;
        world.GoTo(middle - door.transform.forward * 1.5f);
        world.LookAt(middle + Vector3.up);
        world.Do("set Move 0 1");
        world.Frames(100);
        // A negative dot product with the door's forward means that, after 100 frames of walking
        // into the locked door, the pawn is still on the side it started from.
        Assert.True(Vector3.Dot(world.Pawn.transform.position - middle, door.transform.forward) < 0f);
        Assert.True(door.IsLocked);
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
        // One press raises the bars' Target to 2, turns the wheel to 90 degrees, starts the stream
        // and turns the knob to 90.
        Assert.Equal(2f, bars.transform.Find("Target").localPosition.y, 2);
        Assert.Equal(90f, wheel.eulerAngles.y, 1);
        Assert.True(stream.isEmitting);
        Assert.Equal(90f, tap.transform.Find("Knob").localEulerAngles.z, 1);

        world.Do("press Interact");
        world.Frames(40);
        // A second press turns the wheel a further 90 to 180 and stops the stream, but it does not
        // lower the bars; they return to 0 on their own within 100 more frames.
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
        // Walking from 2 south of the plate onto it must clear the gate's closed flag within 150
        // frames.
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
        // The wall's z plus 1 is the line the pawn must cross, after the wall's alpha has dropped
        // below 1 and the wall has been destroyed.
        float beyond = wall.transform.position.z + 1f;
        world.GoBefore(wall.transform.position, 2f);

        world.Do("set Move 0 1");
        world.RunUntil(() => renderer.materials[0].color.a < 1f, 80);
        world.RunUntil(() => wall == null, 60);
        world.RunUntil(() => world.Pawn.transform.position.z > beyond, 60);
        world.Do("set Move 0 0");
    }
}
