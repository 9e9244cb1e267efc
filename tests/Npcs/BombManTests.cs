using System.Collections.Generic;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.BombMan;
using static NpcTest;

// The bomb man (BombManStateMachine): follows a pawn it spots and lobs lit bombs (TimedBomb) at it, runs
// off after each throw and waits out its throw cooldown; walks over to a noise and searches.
[Collection("UnityPlayerLoop")]
public class BombManTests
{
    [Fact]
    public void Bomb_man_lobs_a_lit_bomb_that_bursts_on_the_pawn_then_runs_off()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        GameObject bombMan = SpawnFacingPawn(world, "BombMan", 5f);

        RunUntilIn<Alert.AttackState>(world, bombMan, 100);
        TimedBomb Thrown() => System.Array.Find(Object.FindObjectsByType<TimedBomb>(FindObjectsSortMode.None), b => b.name == "Bomb(Clone)");
        world.RunUntil(() => Thrown() != null, 50);
        TimedBomb bomb = Thrown();
        Assert.True(bomb.NetworkisLit);
        RunUntilIn<Alert.RunAwayState>(world, bombMan, 100);
        world.RunUntil(() => hits > 0, 300);
        world.Frames(1);
        Assert.True(bomb == null);
    }

    [Fact]
    public void The_next_throw_waits_out_the_throw_cooldown()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject bombMan = SpawnFacingPawn(world, "BombMan", 5f);
        var throws = new List<(float start, float end)>();
        Machine(bombMan).OnStateChange += (from, to) =>
        {
            if (to is Alert.AttackState)
            {
                throws.Add((Time.time, 0f));
            }
            else if (from is Alert.AttackState)
            {
                throws[^1] = (throws[^1].start, Time.time);
            }
        };

        world.RunUntil(() => throws.Count >= 2, 800);
        Assert.True(throws[1].start - throws[0].end >= 3f - 0.05f);
    }

    [Fact]
    public void A_noise_sends_the_bomb_man_to_search_where_it_came_from()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject bombMan = Npcs.Spawn("BombMan", world.Pawn.transform.position + new Vector3(0f, 0f, 12f), 0f);
        world.Frames(2);
        Vector3 noise = bombMan.transform.position + new Vector3(3f, 0f, 2f);

        GameManager.Instance.CreateInterestEvent(noise, 5f, InterestEventType.Noise, 0, 0.1f);
        RunUntilIn<Caution.NoticedState>(world, bombMan, 20);
        Assert.True(bombMan.GetComponent<BombManStateMachine>().isSuspicious);
        RunUntilIn<Caution.SearchState>(world, bombMan, 100);
        world.RunUntil(() => Vector3.Distance(bombMan.transform.position, noise) < 1f, 200);
    }
}
