using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// Traps and trigger volumes met in the hub as in a dungeon room: the pawn walks in, the trap does its work.
[Collection("UnityPlayerLoop")]
public class TrapTests
{
    [Fact]
    public void Stepping_on_a_pressure_plate_fires_its_darts_at_the_pawn()
    {
        using GameWorld world = GameWorld.StartInHub();
        Component darts = World.Spawned(World.DartTrap(new Vector3(0f, 1f, 6f), Quaternion.LookRotation(Vector3.back)));
        var plate = (PressurePlate)World.Spawned(World.PressurePlate(new Vector3(0f, 0f, 2f), darts));
        int pressed = 0, hits = 0;
        plate.OnTriggered += () => pressed++;
        world.Pawn.Hurtbox.HitEvent += () => hits++;

        world.Do("set Move 0 1");
        world.RunUntil(() => pressed > 0, 100);
        world.Do("set Move 0 0");
        world.RunUntil(() => hits > 0, 50);

        Assert.Equal(1, pressed);
        Assert.InRange(world.Pawn.transform.position.z, 1f, 3.5f);
    }

    [Fact]
    public void A_pressure_plate_does_not_fire_again_until_it_has_come_back_up()
    {
        using GameWorld world = GameWorld.StartInHub();
        var plate = (PressurePlate)World.Spawned(World.PressurePlate(new Vector3(0f, 0f, 1.5f)));
        int pressed = 0;
        plate.OnTriggered += () => pressed++;

        world.Do("set Move 0 1");
        world.RunUntil(() => pressed == 1, 100);
        world.Do("set Move 0 0");
        World.Crate(new Vector3(0.3f, 0.5f, 1.5f));
        world.Frames(50);
        Assert.Equal(1, pressed);

        world.Frames(120);
        World.Crate(new Vector3(-0.3f, 0.5f, 1.5f));
        world.RunUntil(() => pressed == 2, 50);
    }

    [Fact]
    public void Spikes_rise_on_their_own_and_hit_the_pawn_standing_on_them()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        var spikes = (SpikeTrap)World.Spawned(World.SpikeTrap(world.Pawn.transform.position));
        Collider spikeCollider = spikes.transform.Find("Spikes").GetComponent<Collider>();

        world.Frames(90);
        Assert.Equal(0, hits);
        world.RunUntil(() => hits == 1, 60);
        world.Frames(10);
        Assert.False(spikeCollider.enabled);
    }

    [Fact]
    public void A_lit_bomb_explodes_when_its_fuse_runs_out()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        var bomb = (TimedBomb)World.Spawned(World.TimedBomb(new Vector3(0f, 0.3f, 1.5f), true, 2f));

        world.Frames(90);
        Assert.True(bomb != null && hits == 0);
        world.RunUntil(() => bomb == null, 20);
        world.RunUntil(() => hits == 1, 5);
    }

    [Fact]
    public void A_bomb_put_out_before_its_time_does_not_explode()
    {
        using GameWorld world = GameWorld.StartInHub();
        var bomb = (TimedBomb)World.Spawned(World.TimedBomb(new Vector3(0f, 0.3f, 3f), true, 1f));
        world.Frames(10);

        Assert.True(bomb.SetIgnited(false));
        Assert.False(bomb.SetIgnited(false));
        world.Frames(100);
        Assert.True(bomb != null);
    }

    [Fact]
    public void A_push_zone_throws_the_pawn_and_loose_props_away_from_its_centre()
    {
        using GameWorld world = GameWorld.StartInHub();
        Rigidbody crate = World.Crate(new Vector3(1f, 0.25f, 1f));
        world.Frames(5);
        Vector3 pawnStart = world.Pawn.transform.position;

        var zone = World.Spawned(World.PushZone(new Vector3(0.5f, 0.5f, 0.5f)));
        world.Frames(2);

        Assert.True(crate.linearVelocity.x > 0f && crate.linearVelocity.z > 0f);
        world.Frames(20);
        Assert.True(zone == null);
        Assert.True(world.Pawn.transform.position.y > pawnStart.y + 0.1f || world.Pawn.transform.position.z < pawnStart.z - 0.1f);
    }

    [Fact]
    public void Walking_into_a_teleport_trigger_sends_the_pawn_to_its_target()
    {
        using GameWorld world = GameWorld.StartInHub();
        var teleport = (TeleportOnTrigger)World.Spawned(World.TeleportOnTrigger(new Vector3(0f, 0f, 2f), new Vector3(8f, 0f, 8f)));
        int teleported = 0;
        teleport.SvOnTeleportedEvent += _ => teleported++;

        world.Do("set Move 0 1");
        world.RunUntil(() => teleported == 1, 100);
        world.Do("set Move 0 0");
        world.Frames(5);

        Assert.True(Vector3.Distance(world.Pawn.transform.position, new Vector3(8f, 0f, 8f)) < 1f);
    }

    [Fact]
    public void An_inactive_teleport_trigger_lets_the_pawn_walk_through()
    {
        using GameWorld world = GameWorld.StartInHub();
        var teleport = (TeleportOnTrigger)World.Spawned(World.TeleportOnTrigger(new Vector3(0f, 0f, 2f), new Vector3(8f, 0f, 8f)));
        teleport.IsActive = false;

        world.Do("set Move 0 1");
        world.RunUntil(() => world.Pawn.transform.position.z > 3f, 100);
        Assert.True(world.Pawn.transform.position.x < 1f);
    }

    [Fact]
    public void Falling_into_a_fall_zone_sends_the_pawn_back_to_a_spawn_point_and_removes_loose_objects()
    {
        using GameWorld world = GameWorld.StartInHub();
        World.FallZone(new Vector3(0f, -30f, 0f), new Vector3(200f, 2f, 200f));
        var junk = new GameObject("Junk");
        junk.AddComponent<BoxCollider>();
        junk.AddComponent<Rigidbody>();
        junk.transform.position = new Vector3(20f, -25f, 20f);
        world.Pawn.SvTeleport(new Vector3(20f, -20f, 0f), false);

        world.RunUntil(() => world.Pawn.transform.position.y > -1f, 200);
        Assert.True(Vector3.Distance(world.Pawn.transform.position, GameScene.HubSpawn) < 1f);
        world.RunUntil(() => junk == null, 50);
    }

    [Fact]
    public void A_moving_platform_travels_its_waypoints_and_loops_back()
    {
        using GameWorld world = GameWorld.StartInHub();
        Vector3 start = new Vector3(10f, 0f, 0f);
        var platform = World.Spawned(World.MovingPlatform(start, 4f, Vector3.zero, new Vector3(0f, 0f, 6f)));

        float farthest = 0f;
        for (int frame = 0; frame < 200; frame++)
        {
            world.Frames(1);
            farthest = Mathf.Max(farthest, platform.transform.position.z);
        }
        Assert.InRange(farthest, 5.9f, 6f);
        world.Frames(200);
        Assert.True(platform.transform.position.z < 0.1f);
    }
}
