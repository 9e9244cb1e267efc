using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using static WorldPlay;

// Doors, gates and the parts levers and plates work: the pawn faces them and presses Interact.
[Collection("UnityPlayerLoop")]
public class DoorTests
{
    [Fact]
    public void The_hubs_locked_door_stays_shut_until_unlocked_beside_its_lock_and_then_swings_open_on_its_hinge()
    {
        using GameWorld world = GameWorld.StartInHub();
        var door = HubPiece<LockableDoor>(World.HubDoorPosition);
        Vector3 hinge = door.transform.TransformPoint(new Vector3(-0.5f, 0f, 0f));
        Assert.True(door.IsLocked && door.DoorRigidbody.isKinematic);

        world.GoBefore(World.HubDoorPosition, 1.5f);
        world.Do("set Move 0 1");
        world.Frames(80);
        Assert.True(world.Pawn.transform.position.z < World.HubDoorPosition.z);
        Assert.True(Quaternion.Angle(door.InitialRotation, door.transform.rotation) < 0.01f);

        world.Do("set Move 0 0");
        world.Frames(40);
        world.GoBefore(door.LockTransform.position, 0.5f);
        world.LookAt(world.Pawn.PawnCamera.camTransform.position + Vector3.forward);
        world.Do("press Interact");
        world.Frames(50);
        Assert.True(door.IsLocked);
        world.RunUntil(() => !door.IsLocked, 60);

        world.GoBefore(World.HubDoorPosition, 1.5f);
        world.Do("set Move 0 1");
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
        LockableDoor door = Object.FindObjectsByType<LockableDoor>(FindObjectsSortMode.None)
            .Where(d => d.transform.position.y < 0f).OrderBy(d => Vector3.Distance(d.transform.position, world.Pawn.transform.position)).First();
        Assert.False(door.CanLock(world.Pawn.netIdentity));

        Vector3 lockAt = door.LockTransform.position;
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
        Assert.True(Vector3.Dot(world.Pawn.transform.position - middle, door.transform.forward) < 0f);
        Assert.True(door.IsLocked);
    }

    [Fact]
    public void A_closing_gate_raises_its_blocker_and_sinks_it_again_when_opened()
    {
        using GameWorld world = WorldPlay.Start();
        var gate = (ClosingGate)World.Spawned(World.ClosingGate(At(0f, 0f, 3f), false));
        GameObject blocker = gate.transform.Find("Blocker").gameObject;
        Transform bars = gate.transform.Find("Gate");
        world.Frames(2);
        Assert.False(blocker.activeSelf);
        Assert.Equal(-3f, bars.localPosition.y, 2);

        gate.Close();
        Assert.True(blocker.activeSelf);
        world.Frames(60);
        Assert.Equal(0f, bars.localPosition.y, 2);

        gate.Open();
        world.Frames(60);
        Assert.False(blocker.activeSelf);
        Assert.Equal(-3f, bars.localPosition.y, 2);
    }

    [Fact]
    public void A_lever_switches_its_toggle_on_and_the_toggle_resets_itself()
    {
        using GameWorld world = WorldPlay.Start();
        Component toggle = World.Spawned(World.Toggle(At(3f, 0f, 3f), new Vector3(0f, 2f, 0f), true));
        World.Spawned(World.Lever(At(0f, 1.2f, 0.8f), toggle));
        GameObject onObject = toggle.transform.Find("OnObject").gameObject;
        Transform target = toggle.transform.Find("Target");
        world.Frames(2);
        Assert.False(onObject.activeSelf);

        world.Do("press Interact");
        world.Frames(30);
        Assert.True(onObject.activeSelf);
        Assert.Equal(2f, target.localPosition.y, 2);

        world.Frames(100);
        Assert.False(onObject.activeSelf);
        Assert.Equal(0f, target.localPosition.y, 2);
    }

    [Fact]
    public void A_rotator_turns_to_its_next_step_each_time_and_ignores_triggers_while_turning()
    {
        using GameWorld world = WorldPlay.Start();
        var rotator = (TriggerRotator)World.Spawned(World.Rotator(At(3f, 0f, 3f), Vector3.zero, new Vector3(0f, 90f, 0f), new Vector3(0f, 180f, 0f)));
        Transform target = rotator.transform.Find("Target");
        world.Frames(2);

        rotator.Trigger();
        world.Frames(5);
        rotator.Trigger();
        world.Frames(40);
        Assert.Equal(90f, target.eulerAngles.y, 1);

        rotator.Trigger();
        world.Frames(40);
        Assert.Equal(180f, target.eulerAngles.y, 1);
        rotator.Trigger();
        world.Frames(40);
        Assert.Equal(0f, target.eulerAngles.y % 360f, 1);
    }

    [Fact]
    public void A_lever_turns_a_tap_and_its_water_runs_until_turned_off()
    {
        using GameWorld world = WorldPlay.Start();
        Component tap = World.Spawned(World.WaterStream(At(3f, 1f, 3f)));
        World.Spawned(World.Lever(At(0f, 1.2f, 0.8f), tap));
        ParticleSystem stream = tap.GetComponentInChildren<ParticleSystem>();
        Transform knob = tap.transform.Find("Knob");
        world.Frames(2);

        world.Do("press Interact");
        world.Frames(40);
        Assert.True(stream.isEmitting);
        Assert.Equal(90f, knob.localEulerAngles.z, 1);

        world.Do("press Interact");
        world.Frames(40);
        Assert.False(stream.isEmitting);
        Assert.Equal(0f, knob.localEulerAngles.z, 1);
    }

    [Fact]
    public void A_trapdoor_opens_and_closes_when_triggered_but_not_again_within_its_duration()
    {
        using GameWorld world = WorldPlay.Start();
        var trapdoor = (TriggerAnimatedTransform)World.Spawned(World.AnimatedTransform(At(3f, 0f, 3f), true));
        world.Frames(2);

        trapdoor.Trigger();
        Assert.False(trapdoor.NetworkisClosed);
        trapdoor.Trigger();
        Assert.False(trapdoor.NetworkisClosed);
        world.Frames(60);
        trapdoor.Trigger();
        Assert.True(trapdoor.NetworkisClosed);
    }

    [Fact]
    public void A_physical_button_pressed_from_afar_sinks_sets_off_its_toggle_and_rises_again()
    {
        using GameWorld world = WorldPlay.Start();
        Component toggle = World.Spawned(World.Toggle(At(3f, 0f, 3f), new Vector3(0f, 2f, 0f), false));
        var button = (PressurePlatePhysics)World.Spawned(World.PhysicsButton(At(3f, 0f, 5f), toggle));
        World.Spawned(World.Lever(At(0f, 1.2f, 0.8f), button));
        Transform body = button.transform.Find("Button");
        int pressed = 0;
        button.OnTriggered += () => pressed++;
        world.Frames(20);

        world.Do("press Interact");
        world.Frames(30);
        Assert.Equal(1, pressed);
        Assert.True(toggle.transform.Find("OnObject").gameObject.activeSelf);
        Assert.Equal(-0.08f, body.localPosition.y, 3);

        world.Frames(150);
        Assert.Equal(0.1f, body.localPosition.y, 3);
    }

    [Fact]
    public void A_barrel_dropped_on_a_physical_button_pushes_it_down_and_sets_off_its_toggle()
    {
        using GameWorld world = WorldPlay.Start();
        Component toggle = World.Spawned(World.Toggle(At(3f, 0f, 3f), new Vector3(0f, 2f, 0f), false));
        var button = (PressurePlatePhysics)World.Spawned(World.PhysicsButton(At(3f, 0f, 5f), toggle));
        world.Frames(20);

        World.Barrel(At(3f, 1f, 5f));
        world.RunUntil(() => toggle.transform.Find("OnObject").gameObject.activeSelf, 100);
    }

    [Fact]
    public void A_fake_wall_dissolves_when_the_pawn_walks_into_it_unless_it_stays_solid()
    {
        using GameWorld world = WorldPlay.Start();
        var wall = (FakeWall)World.Spawned(World.FakeWall(At(0f, 0f, 2f)));
        var solid = (FakeWall)World.Spawned(World.FakeWall(At(0f, 0f, 5f), staySolidChance: 1f));
        Renderer renderer = wall.GetComponentInChildren<Renderer>();

        world.Do("set Move 0 1");
        world.RunUntil(() => renderer.materials[0].color.a < 1f, 80);
        world.RunUntil(() => wall == null, 60);
        world.RunUntil(() => world.Pawn.transform.position.z > Ground.z + 6f, 60);
        Assert.True(solid != null && !solid.enabled);
    }
}
