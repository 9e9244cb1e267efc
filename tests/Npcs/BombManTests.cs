using System;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.BombMan;
using static NpcTest;

// The bomb man (BombManStateMachine) of the dungeon: follows a pawn it spots, lobs a lit bomb (TimedBomb) at it and
// runs off.
[Collection("UnityPlayerLoop")]
public class BombManTests
{
    [Fact]
    public void A_bomb_man_lobs_a_lit_bomb_that_bursts_on_the_pawn_then_runs_off()
    {
        using GameWorld world = InDungeon(level: 1, seed: 37);
        GameObject bombMan = Find<BombManStateMachine>();
        Func<int> hits = Hits(world);

        InRoom(world, bombMan, Vector3.forward);
        RunUntilIn<Alert.AttackState>(world, bombMan, 100);
        // The thrown bomb is told apart from any other TimedBomb by its instance name,
        // "Bomb(Clone)".
        TimedBomb Thrown() => System.Array.Find(UnityEngine.Object.FindObjectsByType<TimedBomb>(FindObjectsSortMode.None), b => b.name == "Bomb(Clone)");
        world.RunUntil(() => Thrown() != null, 50);
        TimedBomb bomb = Thrown();
        // The bomb is already lit the first time it is seen.
        Assert.True(bomb.NetworkisLit);
        RunUntilIn<Alert.RunAwayState>(world, bombMan, 100);
        world.RunUntil(() => hits() > 0, 300);
    }
}
