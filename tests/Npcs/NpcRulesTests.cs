/*
 * Checks the shared NPC rules through the dungeon's guard in seed-2 rounds. State changes are
 * recorded through the machine's OnStateChange event, while the alert meter and speeds are read
 * straight from GameManager and NpcBehaviour. Blows go through a spawned hitbox and kills through
 * SvKill. Tests that call into the guard directly first let one or two frames pass.
 */
using System.Collections.Generic;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Guard;
using static NpcTest;

// The rules every NPC rests on (NpcBehaviour, NpcTargeting, the shared state components), seen through the
// dungeon's guard: attack cooldown, losing a hidden target, the alert meter and alert-level speeds, blows and kills.
[Collection("UnityPlayerLoop")]
public class NpcRulesTests
{
    [Fact]
    public void An_attack_waits_out_its_cooldown_before_the_next_strike()
    {
        using GameWorld world = InDungeon(level: 0, seed: 2);
        GameObject guard = Find<GuardStateMachine>();
        InRoom(world, guard, Vector3.forward, reach: 3f);
        var attackStarts = new List<float>();
        // Time.time is taken at each entry into AttackState, so the gap between the first two
        // entries spans the first attack plus its cooldown.
        Machine(guard).OnStateChange += (from, to) =>
        {
            if (to is Alert.AttackState)
            {
                attackStarts.Add(Time.time);
            }
        };

        world.RunUntil(() => attackStarts.Count >= 2, 800);
        // 2 s cooldown from the end of the first attack (1 s long).
        Assert.True(attackStarts[1] - attackStarts[0] >= 3f - 0.05f);
    }

    [Fact]
    public void A_pawn_that_hides_is_lost_and_searched_for()
    {
        using GameWorld world = InDungeon(level: 0, seed: 2);
        GameObject guard = Find<GuardStateMachine>();
        InRoom(world, guard, Vector3.forward);
        RunUntilIn<Alert.ChaseState>(world, guard, 100);

        // Hiding is a counter of locks rather than a flag. Raising it must turn the chase into
        // SearchState within 10 frames and clear the guard's target.
        world.Pawn.Blackboard.IsHidingLocks++;
        RunUntilIn<Alert.SearchState>(world, guard, 10);
        Assert.Null(guard.GetComponent<NpcBehaviour>().CurrentTarget);
        // Once the search ends, either a cautious retreat or a return to idle is accepted.
        world.RunUntil(() => In<Caution.RetreatState>(guard) || In<Idle.IdleState>(guard), 1000);
    }

    [Fact]
    public void Only_a_stronger_alert_raises_the_alert_meter_again()
    {
        using GameWorld world = InDungeon(level: 0, seed: 2);
        var npc = Object.FindFirstObjectByType<GuardStateMachine>().GetComponent<NpcBehaviour>();
        world.Frames(1);

        // Traced: 0.2 takes the meter to 0.2. Then 0.1 is weaker than the strongest alert so far
        // and adds nothing. Then 0.3 is stronger and adds its full amount, giving 0.5.
        npc.OnActivityAlerted(0.2f);
        npc.OnActivityAlerted(0.1f);
        Assert.Equal(0.2f, GameManager.Instance.ChaosAlertMeter, 3);
        npc.OnActivityAlerted(0.3f);
        Assert.Equal(0.5f, GameManager.Instance.ChaosAlertMeter, 3);
    }

    [Fact]
    public void A_higher_alert_level_makes_npcs_walk_faster()
    {
        using GameWorld world = InDungeon(level: 0, seed: 2);
        var npc = Object.FindFirstObjectByType<GuardStateMachine>().GetComponent<NpcBehaviour>();
        world.Frames(2);
        float walk = npc.Speed;

        // Adding 1.2 to the meter puts the game at Suspicious, and the guard's Speed must then
        // exceed the walk speed read before.
        GameManager.Instance.ModifyChaosAlertMeter(1.2f);
        Assert.Equal(GameManager.AlertLevel.Suspicious, GameManager.Instance.CurrentAlertLevel);
        Assert.True(npc.Speed > walk);
    }

    [Fact]
    public void A_speed_change_keeps_the_alert_level_bonus()
    {
        using GameWorld world = InDungeon(level: 0, seed: 2);
        var npc = Object.FindFirstObjectByType<GuardStateMachine>().GetComponent<NpcBehaviour>();
        world.Frames(2);
        GameManager.Instance.ModifyChaosAlertMeter(1.2f);
        float alerted = npc.Speed;

        // Raising and then lowering the speed by 1 must land back on the alerted speed within
        // three decimals, so the alert bonus survives a base speed change.
        npc.ModifySpeed(1f);
        npc.ModifySpeed(-1f);
        Assert.Equal(alerted, npc.Speed, 3);
    }

    [Fact]
    public void A_blow_pushes_the_npc_away_and_a_knock_down_blow_stuns_it()
    {
        using GameWorld world = InDungeon(level: 0, seed: 2);
        GameObject guard = Find<GuardStateMachine>();
        world.Frames(2);
        Vector3 start = guard.transform.position;

        // The hitbox is placed one unit to the guard's -x and one unit up, and owned by the pawn.
        // With push force 50 and forceRagdoll set, it must stun the guard, move it more than 0.3
        // along +x, and leave it chasing afterwards.
        GameObject blow = Object.Instantiate(Npcs.Hitbox("Blow", 1f, 0f), start + new Vector3(-1f, 1f, 0f), Quaternion.identity);
        var hitbox = blow.GetComponent<HitboxHit>();
        hitbox.pushForce = 50f;
        hitbox.forceRagdoll = true;
        hitbox.owner = world.Pawn.netIdentity;
        Mirror.NetworkServer.Spawn(blow);

        RunUntilIn<NpcStateStunned>(world, guard, 5);
        world.Frames(10);
        Assert.True(guard.transform.position.x > start.x + 0.3f);
        RunUntilIn<Alert.ChaseState>(world, guard, 200);
    }

    [Fact]
    public void A_killed_npc_adds_its_score_and_is_removed()
    {
        using GameWorld world = InDungeon(level: 0, seed: 2);
        var npc = Object.FindFirstObjectByType<GuardStateMachine>().GetComponent<NpcBehaviour>();
        world.Frames(1);
        int score = GameManager.Instance.RoundScore;
        NpcBehaviour killed = null;
        System.Action<NpcBehaviour, Mirror.NetworkIdentity> onKilled = (n, source) => killed = n;
        NpcBehaviour.OnKilled += onKilled;

        // OnKilled fires within SvKill, so the handler can be removed right away. The score rises
        // by NpcKillScore, and a frame later Unity's overloaded == reports the destroyed guard as
        // null.
        npc.SvKill();
        NpcBehaviour.OnKilled -= onKilled;
        Assert.Same(npc, killed);
        Assert.Equal(score + npc.NpcKillScore, GameManager.Instance.RoundScore);
        world.Frames(1);
        Assert.True(npc == null);
    }
}
