using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using static WorldPlay;

// Traps and trigger volumes met in the hub as in a dungeon room: the pawn walks in, the trap does its work.
[Collection("UnityPlayerLoop")]
public class TrapTests
{
    [Fact]
    public void Stepping_on_a_pressure_plate_fires_its_darts_at_the_pawn()
    {
        using GameWorld world = WorldPlay.Start();
        Component darts = World.Spawned(World.DartTrap(At(0f, 1f, 6f), Quaternion.LookRotation(Vector3.back)));
        var plate = (PressurePlate)World.Spawned(World.PressurePlate(At(0f, 0f, 2f), darts));
        int pressed = 0, hits = 0;
        plate.OnTriggered += () => pressed++;
        world.Pawn.Hurtbox.HitEvent += () => hits++;

        world.Do("set Move 0 1");
        world.RunUntil(() => pressed > 0, 100);
        world.Do("set Move 0 0");
        world.RunUntil(() => hits > 0, 50);

        Assert.Equal(1, pressed);
        Assert.InRange(world.Pawn.transform.position.z - Ground.z, 1f, 3.5f);
    }

    [Fact]
    public void A_pressure_plate_does_not_fire_again_until_it_has_come_back_up()
    {
        using GameWorld world = WorldPlay.Start();
        var plate = (PressurePlate)World.Spawned(World.PressurePlate(At(0f, 0f, 1.5f)));
        int pressed = 0;
        plate.OnTriggered += () => pressed++;

        world.Do("set Move 0 1");
        world.RunUntil(() => pressed == 1, 100);
        world.Do("set Move 0 0");
        World.Barrel(At(0.3f, 0.5f, 1.5f));
        world.Frames(50);
        Assert.Equal(1, pressed);

        world.Frames(120);
        World.Barrel(At(-0.3f, 0.5f, 1.5f));
        world.RunUntil(() => pressed == 2, 50);
    }

    [Fact]
    public void Spikes_rise_on_their_own_and_hit_the_pawn_standing_on_them()
    {
        using GameWorld world = WorldPlay.Start();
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
        using GameWorld world = WorldPlay.Start();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        var bomb = (TimedBomb)World.Spawned(World.TimedBomb(At(0f, 0.3f, 1.5f), true, 2f));

        world.Frames(90);
        Assert.True(bomb != null && hits == 0);
        world.RunUntil(() => bomb == null, 20);
        world.RunUntil(() => hits == 1, 5);
    }

    [Fact]
    public void A_bomb_put_out_before_its_time_does_not_explode()
    {
        using GameWorld world = WorldPlay.Start();
        var bomb = (TimedBomb)World.Spawned(World.TimedBomb(At(0f, 0.3f, 3f), true, 1f));
        world.Frames(10);

        Assert.True(bomb.SetIgnited(false));
        Assert.False(bomb.SetIgnited(false));
        world.Frames(100);
        Assert.True(bomb != null);
    }

    [Fact]
    public void A_push_zone_throws_the_pawn_and_loose_props_away_from_its_centre()
    {
        using GameWorld world = WorldPlay.Start();
        Rigidbody barrel = World.Barrel(At(1f, 0.25f, 1f));
        world.Frames(5);
        Vector3 pawnStart = world.Pawn.transform.position;

        var zone = World.Spawned(World.PushZone(At(0.5f, 0.5f, 0.5f)));
        world.Frames(2);

        Assert.True(barrel.linearVelocity.x > 0f && barrel.linearVelocity.z > 0f);
        world.Frames(20);
        Assert.True(zone == null);
        Assert.True(world.Pawn.transform.position.y > pawnStart.y + 0.1f || world.Pawn.transform.position.z < pawnStart.z - 0.1f);

        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        World.Spawned(World.PushZone(world.Pawn.transform.position, "PushZoneHitbox"));
        world.Frames(20);
        Assert.Equal(1, hits);
    }

    [Fact]
    public void Walking_into_a_teleport_trigger_sends_the_pawn_to_its_target()
    {
        using GameWorld world = WorldPlay.Start();
        var teleport = (TeleportOnTrigger)World.Spawned(World.TeleportOnTrigger(At(0f, 0f, 2f), At(6f, 0f, 6f)));
        int teleported = 0;
        teleport.SvOnTeleportedEvent += _ => teleported++;

        world.Do("set Move 0 1");
        world.RunUntil(() => teleported == 1, 100);
        world.Do("set Move 0 0");
        world.Frames(5);

        Assert.True(Vector3.Distance(world.Pawn.transform.position, At(6f, 0f, 6f)) < 1f);
    }

    [Fact]
    public void An_inactive_teleport_trigger_lets_the_pawn_walk_through()
    {
        using GameWorld world = WorldPlay.Start();
        var teleport = (TeleportOnTrigger)World.Spawned(World.TeleportOnTrigger(At(0f, 0f, 2f), At(6f, 0f, 6f)));
        teleport.IsActive = false;

        world.Do("set Move 0 1");
        world.RunUntil(() => world.Pawn.transform.position.z > Ground.z + 3f, 100);
        Assert.True(world.Pawn.transform.position.x < Ground.x + 1f);
    }

    [Fact]
    public void Falling_into_a_fall_zone_sends_the_pawn_back_to_a_spawn_point_and_removes_loose_objects()
    {
        using GameWorld world = GameWorld.StartInHub();
        World.FallZone(new Vector3(40f, -30f, 0f), new Vector3(20f, 2f, 60f));
        var junk = new GameObject("Junk");
        junk.AddComponent<BoxCollider>();
        junk.AddComponent<Rigidbody>();
        junk.transform.position = new Vector3(40f, -28f, 20f);
        world.Pawn.SvTeleport(new Vector3(40f, -20f, 0f), false);

        world.RunUntil(() => world.Pawn.transform.position.y > -1f, 200);
        Assert.Contains(Object.FindObjectsByType<Mirror.NetworkStartPosition>(FindObjectsSortMode.None), p => Vector3.Distance(world.Pawn.transform.position, p.transform.position) < 1f);
        world.RunUntil(() => junk == null, 50);
    }

    [Fact]
    public void A_moving_platform_carries_the_pawn_along_its_waypoints_and_loops_back()
    {
        using GameWorld world = WorldPlay.Start();
        Vector3 start = At(3f, 1f, 0f);
        var platform = World.Spawned(World.MovingPlatform(start, 4f, Vector3.zero, new Vector3(0f, 0f, 6f)));
        world.GoTo(start);

        float farthest = 0f;
        for (int frame = 0; frame < 195; frame++)
        {
            world.Frames(1);
            farthest = Mathf.Max(farthest, platform.transform.position.z - start.z);
        }
        Assert.InRange(farthest, 5.9f, 6f);
        Assert.InRange(world.Pawn.transform.position.z - start.z, 5.5f, 6.5f);
        world.Frames(200);
        Assert.True(platform.transform.position.z - start.z < 0.1f);
    }

    [Fact]
    public void In_the_dungeon_a_dart_and_a_bomb_take_the_pawns_health()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.EnterDungeon(world);
        PawnHurtbox hurtbox = world.Pawn.Hurtbox;
        Vector3 at = world.Pawn.transform.position;
        var darts = (DartTrap)World.Spawned(World.DartTrap(at + new Vector3(0f, 1f, 3f), Quaternion.LookRotation(Vector3.back)));
        world.Frames(2);

        darts.Trigger();
        world.RunUntil(() => hurtbox.Health < hurtbox.MaxHealth, 30);
        Assert.Equal(hurtbox.MaxHealth - 25, hurtbox.Health);

        world.Frames(100);
        int health = hurtbox.Health;
        World.Spawned(World.TimedBomb(world.Pawn.transform.position + new Vector3(1f, 0.3f, 0f), true, 1f));
        world.RunUntil(() => hurtbox.Health < health, 80);
        Assert.Equal(health - 40, hurtbox.Health);
    }
}
