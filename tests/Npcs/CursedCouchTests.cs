using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.CursedCouch;
using static NpcTest;

// The cursed couch (CursedCouchStateMachine): furniture until a pawn comes into view, then it chases and
// rams; after chasing long enough it backs off.
[Collection("UnityPlayerLoop")]
public class CursedCouchTests
{
    [Fact]
    public void The_couch_springs_to_life_chases_and_rams_the_pawn()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        GameObject couch = SpawnFacingPawn(world, "CursedCouch", 5f);

        RunUntilIn<Alert.SpottedState>(world, couch, 20);
        RunUntilIn<Alert.ChaseState>(world, couch, 50);
        RunUntilIn<Alert.AttackState>(world, couch, 150);
        world.RunUntil(() => hits > 0, 100);
    }

    [Fact]
    public void After_chasing_long_enough_the_couch_backs_off()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject couch = SpawnFacingPawn(world, "CursedCouch", 5f);
        RunUntilIn<Alert.ChaseState>(world, couch, 50);
        float start = Time.time;

        RunUntilIn<Alert.RetreatState>(world, couch, 1000);
        Assert.True(Time.time - start >= 8f - 0.05f);
    }
}
