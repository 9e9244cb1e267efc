using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Angel;
using static NpcTest;

// The angel (AngelStateMachine): waits out of the world, appears beside a pawn, watches, smites and fades.
[Collection("UnityPlayerLoop")]
public class AngelTests
{
    [Fact]
    public void Angel_appears_beside_the_pawn_watches_smites_and_fades_away()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        GameObject angel = Npcs.Spawn("Angel", world.Pawn.transform.position + new Vector3(0f, 0f, 20f));
        var machine = angel.GetComponent<AngelStateMachine>();
        world.Frames(1);
        Assert.True(machine.isWaiting);
        Assert.True(angel.transform.position.z > 100f);

        RunUntilIn<Hidden.AppearState>(world, angel, 500);
        float distance = Vector3.Distance(angel.transform.position, world.Pawn.transform.position);
        Assert.InRange(distance, 2f - 0.01f, 3f + 0.01f);
        Assert.True(angel.transform.Find("Model").gameObject.activeSelf);

        RunUntilIn<Visible.WatchState>(world, angel, 60);
        Assert.True(machine.isAlerted);
        Assert.Equal(0, hits);
        world.RunUntil(() => hits > 0, 200);
        RunUntilIn<Hidden.InactiveState>(world, angel, 200);
        Assert.False(machine.isAlerted);
        Assert.True(angel.transform.position.z > 100f);
    }

    [Fact]
    public void A_higher_alert_level_brings_the_angel_sooner()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject angel = Npcs.Spawn("Angel", world.Pawn.transform.position + new Vector3(0f, 0f, 20f));
        float spawned = Time.time;
        world.Frames(1);
        GameManager.Instance.ModifyChaosAlertMeter(2.2f);
        Assert.Equal(GameManager.AlertLevel.Alerted, GameManager.Instance.CurrentAlertLevel);

        // An 8 s wait runs twice as fast at the alerted level.
        RunUntilIn<Hidden.AppearStartState>(world, angel, 500);
        Assert.InRange(Time.time - spawned, 4f - 0.1f, 4f + 0.1f);
    }
}
