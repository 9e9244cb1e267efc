using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Gargoyle;
using ZALVIFEN.Npc.Goblin;

// The level's NPC spawners: a placed random entity spawner, the ritual scroll's goblins and the celestial
// statue's gargoyle.
[Collection("UnityPlayerLoop")]
public class NpcSpawnerTests
{
    [Fact]
    public void The_goblin_spawner_brings_between_its_least_and_most_goblins_and_can_be_triggered_again()
    {
        using GameWorld world = GameWorld.StartInHub();
        var spawner = (GoblinSpawner)Npcs.GoblinSpawner(new Vector3(0f, 0f, 20f), 2, 4);
        world.Frames(1);
        int count = Object.FindObjectsByType<GoblinStateMachine>(FindObjectsSortMode.None).Length;
        Assert.InRange(count, 2, 4);
        Assert.All(Object.FindObjectsByType<GoblinStateMachine>(FindObjectsSortMode.None),
            g => Assert.True(Vector3.Distance(g.transform.position, spawner.transform.position) <= 3f));

        spawner.ForceSpawnGoblin();
        Assert.Equal(count + 1, Object.FindObjectsByType<GoblinStateMachine>(FindObjectsSortMode.None).Length);
        spawner.DespawnAllGoblins();
        world.Frames(1);
        Assert.Empty(Object.FindObjectsByType<GoblinStateMachine>(FindObjectsSortMode.None));
    }

    [Fact]
    public void Before_enough_rounds_the_gargoyle_spawner_shows_a_statue_instead_of_the_gargoyle()
    {
        using GameWorld world = GameWorld.StartInHub();
        Assert.True(GameManager.Instance.TotalRoundsPlayed < 4);
        var statueSpawner = (GargoyleSpawner)Npcs.GargoyleSpawner(new Vector3(-5f, 0f, 20f), statueMode: true);
        world.Frames(1);
        Assert.True(statueSpawner.HasSpawned);
        Assert.Null(Object.FindFirstObjectByType<GargoyleStateMachine>());
        Assert.NotNull(statueSpawner.transform.Find("GargoyleStatue(Clone)"));

        var npcSpawner = (GargoyleSpawner)Npcs.GargoyleSpawner(new Vector3(5f, 0f, 20f), statueMode: false);
        world.Frames(1);
        GargoyleStateMachine gargoyle = Object.FindFirstObjectByType<GargoyleStateMachine>();
        Assert.Equal(npcSpawner.transform.position, gargoyle.transform.position);

        npcSpawner.Trigger();
        world.Frames(1);
        Assert.Single(Object.FindObjectsByType<GargoyleStateMachine>(FindObjectsSortMode.None));
    }

    [Fact]
    public void A_placed_spawner_brings_its_npc_once()
    {
        using GameWorld world = GameWorld.StartInHub();
        var spawner = (RandomEntitySpawner)Npcs.Place("Guard", new Vector3(5f, 0f, 10f));
        world.Frames(1);
        GameObject guard = spawner.Spawned;
        Assert.NotNull(guard);
        Assert.Equal(new Vector3(5f, 0f, 10f), guard.transform.position);
        Assert.True(guard.GetComponent<Mirror.NetworkIdentity>().netId != 0);

        spawner.Start();
        Assert.Same(guard, spawner.Spawned);
    }
}
