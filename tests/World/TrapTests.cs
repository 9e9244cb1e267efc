/*
 * Each test starts a world in the hub, finds a hub trap with Placed or spawns one in the yard with
 * At, moves the pawn with "set Move" or a teleport, and steps frames until the trap acts. It then
 * checks health, hit counts or position. Placed uses Single, so the hub must hold exactly one
 * piece of that kind. Tests that walk set Move back to zero after the wait, so the pawn stops
 * before its position is checked.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using static WorldPlay;

// Traps and trigger volumes met where the hub places them (its north-east court and fire corner) or in the yard:
// the pawn walks in, the trap does its work.
[Collection("UnityPlayerLoop")]
public class TrapTests
{
    [Fact]
    public void During_a_round_stepping_on_the_dart_plate_fires_its_darts_which_take_the_pawns_health()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.EnterDungeon(world);
        PawnHurtbox hurtbox = world.Pawn.Hurtbox;
        world.GoBefore(World.DartPlatePosition, 2f);
        world.LookAt(World.DartPlatePosition + new Vector3(0f, 1.5f, 5f));

        world.Do("set Move 0 1");
        // RunUntil stops on the first frame where health has dropped, so the next check sees only
        // that first hit's damage.
        world.RunUntil(() => hurtbox.Health < hurtbox.MaxHealth, 150);
        world.Do("set Move 0 0");

        Assert.Equal(hurtbox.MaxHealth - 25, hurtbox.Health);
        // The pawn starts 2 units before the plate and walks +z. Ending between half a unit before
        // the plate and one unit past it shows it was on the plate when hit.
        Assert.InRange(world.Pawn.transform.position.z, World.DartPlatePosition.z - 0.5f, World.DartPlatePosition.z + 1f);
    }

    [Fact]
    public void The_spikes_rise_on_their_own_and_hit_the_pawn_standing_on_them()
    {
        using GameWorld world = GameWorld.StartInHub();
        var spikes = Placed<SpikeTrap>();
        Collider spikeCollider = spikes.transform.Find("Spikes").GetComponent<Collider>();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        world.GoTo(spikes.transform.position);

        world.RunUntil(() => hits == 1, 200);
        // Waiting until the spikes' collider switches off ends the rise, so a count still at 1
        // means one rise hit only once.
        world.RunUntil(() => !spikeCollider.enabled, 20);
        Assert.Equal(1, hits);
    }

    [Fact]
    public void The_fire_pot_shoved_to_the_bomb_sets_it_off_and_the_blast_hits_and_throws_the_pawn()
    {
        using GameWorld world = GameWorld.StartInHub();
        var bomb = Placed<TimedBomb>();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        Vector3 at = bomb.transform.position;
        // Subtracting at.y puts the pawn at ground height, two units south of the bomb. before is
        // kept so the blast's throw can be measured.
        world.GoTo(at + new Vector3(0f, -at.y, -2f));
        Vector3 before = world.Pawn.transform.position;

        // Moving the pot half a unit east of the bomb should set it off, and the bomb object is
        // gone within 10 frames.
        FirePot.position = at + new Vector3(0.5f, 0f, 0f);
        world.RunUntil(() => bomb == null, 10);
        world.RunUntil(() => hits == 1, 10);
        world.Frames(10);
        Assert.True(Vector3.Distance(world.Pawn.transform.position, before) > 0.5f);
    }

    [Fact]
    public void Walking_into_a_teleport_trigger_sends_the_pawn_to_its_target()
    {
        using GameWorld world = WorldPlay.Start();
        // The pawn starts at Ground facing +z, so walking forward reaches the trigger 2 units
        // ahead; its target is 6 east and 6 north.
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
        // Passing 3 units north of Ground takes the pawn beyond the trigger at z+2. Keeping x
        // under 1 shows it was never sent to x=6.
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
        // Both the pawn and the junk start above the fall zone. A pawn back above y -1 has left
        // the drop.
        world.Pawn.SvTeleport(new Vector3(40f, -20f, 0f), false);

        world.RunUntil(() => world.Pawn.transform.position.y > -1f, 200);
        Assert.Contains(Object.FindObjectsByType<Mirror.NetworkStartPosition>(FindObjectsSortMode.None), p => Vector3.Distance(world.Pawn.transform.position, p.transform.position) < 1f);
        world.RunUntil(() => junk == null, 50);
    }

    [Fact]
    public void The_moving_platform_carries_the_pawn_along_its_waypoints_and_loops_back()
    {
        using GameWorld world = GameWorld.StartInHub();
        var platform = Placed<MovingPlatform>();
        Vector3 start = platform.transform.position;
        // Wait until the platform returns within 0.05 of its start, so the 195-frame sample begins
        // at the start of a loop.
        world.RunUntil(() => platform.transform.position.z - start.z < 0.05f, 250);
        world.GoTo(platform.transform.position);

        float farthest = 0f;
        for (int frame = 0; frame < 195; frame++)
        {
            world.Frames(1);
            farthest = Mathf.Max(farthest, platform.transform.position.z - start.z);
        }
        // A peak of 4.9 to 5 units along z marks the far waypoint, and a pawn within half a unit
        // of it rode along.
        Assert.InRange(farthest, 4.9f, 5f);
        Assert.InRange(world.Pawn.transform.position.z - start.z, 4.5f, 5.5f);
        world.Frames(200);
        Assert.True(platform.transform.position.z - start.z < 0.1f);
    }
}
