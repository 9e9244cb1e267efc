using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Guard;
using static NpcTest;

// The castle guard (GuardStateMachine): idle at its post, alerted by a pawn in sight, chases and strikes;
// turns to noises; a prop thrown at its helmet knocks it off; a patrolling guard walks its waypoints.
[Collection("UnityPlayerLoop")]
public class GuardTests
{
    [Fact]
    public void Guard_sees_the_pawn_chases_it_and_strikes_its_hurtbox()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject guard = SpawnFacingPawn(world, "Guard", 4f);
        var machine = guard.GetComponent<GuardStateMachine>();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;

        RunUntilIn<Alert.ChaseState>(world, guard, 100);
        Assert.True(machine.isAlerted);
        Assert.Equal(world.Pawn.netId, machine.currentTargetNetId);
        Assert.True(GameManager.Instance.ChaosAlertMeter > 0f);

        world.RunUntil(() => hits > 0, 300);
        Assert.True(Vector3.Distance(guard.transform.position, world.Pawn.transform.position) < 2.5f);
    }

    [Fact]
    public void A_prop_thrown_at_the_helmet_knocks_it_off_and_the_guard_turns_on_the_thrower()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject guard = Npcs.Spawn("Guard", world.Pawn.transform.position + new Vector3(0f, 0f, 12f), 0f);
        var machine = guard.GetComponent<GuardStateMachine>();
        world.Frames(5);
        Assert.True(In<Idle.IdleState>(guard));

        Vector3 helmet = guard.transform.position + Vector3.up * Npcs.Height;
        ThrownProp(world, helmet + new Vector3(0f, 0f, -2f), new Vector3(0f, 0f, 10f));
        world.RunUntil(() => machine.helmetRemoved, 50);

        Assert.Equal(world.Pawn.transform, guard.GetComponent<NpcBehaviour>().CurrentTarget);
        RunUntilIn<Alert.SpottedState>(world, guard, 50);
    }

    [Fact]
    public void A_noise_makes_the_guard_look_then_settle_back_to_idle()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject guard = Npcs.Spawn("Guard", world.Pawn.transform.position + new Vector3(0f, 0f, 12f), 0f);
        world.Frames(5);

        GameManager.Instance.CreateInterestEvent(guard.transform.position + new Vector3(3f, 0f, 0f), 5f, InterestEventType.Noise, 0, 0.1f);
        RunUntilIn<Caution.NoticedState>(world, guard, 20);
        Assert.True(guard.GetComponent<GuardStateMachine>().isSuspicious);
        RunUntilIn<Caution.SuspiciousState>(world, guard, 200);
        RunUntilIn<Idle.IdleState>(world, guard, 400);
    }

    [Fact]
    public void A_patrolling_guard_walks_its_waypoints_from_its_post()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject guard = Npcs.Spawn("Guard", new Vector3(-8f, 0f, 10f), 0f);
        var machine = guard.GetComponent<GuardStateMachine>();
        machine._patrolSettings.isPatrollingNpc = true;
        machine._patrolSettings.pathSettings.waypoints = new[] { Vector3.zero, new Vector3(0f, 0f, 4f), new Vector3(4f, 0f, 4f) };
        machine._patrolSettings.pathSettings.pointWaitDurationRange = new Utilities.RangeFloat(0.2f, 0.2f);

        RunUntilIn<Patroling.MovePointState>(world, guard, 20);
        world.RunUntil(() => Vector3.Distance(guard.transform.position, new Vector3(-8f, 0f, 14f)) < 1f, 300);
        world.RunUntil(() => Vector3.Distance(guard.transform.position, new Vector3(-4f, 0f, 14f)) < 1f, 300);
        RunUntilIn<Idle.IdleState>(world, guard, 200);
    }
}
