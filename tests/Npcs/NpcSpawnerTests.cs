/*
 * Checks where the level's spawners place things in two seeded rounds. With seed 13, the ritual
 * room holds the goblin spawner, three to six goblins, and the gargoyle spawner with its statue
 * but no live gargoyle. With seed 3, the crypt's random spawner puts a mimic or a cursed couch in
 * the crypt. RoomOf looks up each room one unit above the position.
 */
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Gargoyle;
using ZALVIFEN.Npc.Goblin;
using ZALVIFEN.Npc.Mimic;
using ZALVIFEN.Npc.CursedCouch;
using static NpcTest;

// The level's NPC spawners: the dungeon's ritual room with the ritual scroll's goblins and the celestial statue's
// gargoyle, and the crypt's random entity.
[Collection("UnityPlayerLoop")]
public class NpcSpawnerTests
{
    [Fact]
    public void The_ritual_room_sends_out_a_band_of_goblins_and_shows_the_gargoyles_statue_before_enough_rounds()
    {
        using GameWorld world = InDungeon(level: 0, seed: 13);
        Assert.Equal("RitualRoom", RoomOf(Object.FindFirstObjectByType<GoblinSpawner>()));
        GoblinStateMachine[] goblins = Object.FindObjectsByType<GoblinStateMachine>(FindObjectsSortMode.None);
        Assert.InRange(goblins.Length, 3, 6);
        Assert.All(goblins, g => Assert.Equal("RitualRoom", RoomOf(g)));

        var statue = Object.FindFirstObjectByType<GargoyleSpawner>();
        Assert.Equal("RitualRoom", RoomOf(statue));
        Assert.True(statue.HasSpawned);
        // The statue is looked up as a direct child of the spawner, under the "(Clone)" name Unity
        // gives instantiated objects.
        Assert.NotNull(statue.transform.Find("GargoyleStatue(Clone)"));
        Assert.Null(Object.FindFirstObjectByType<GargoyleStateMachine>());
    }

    [Fact]
    public void The_crypts_niche_brings_a_mimic_or_a_cursed_couch()
    {
        using GameWorld world = InDungeon(level: 0, seed: 3);
        var niche = Object.FindFirstObjectByType<RandomEntitySpawner>();
        Assert.Equal("Crypt", RoomOf(niche));
        // Either kind is accepted, since the spawner picks one of the two.
        Assert.True(niche.Spawned.GetComponent<MimicStateMachine>() != null || niche.Spawned.GetComponent<CursedCouchStateMachine>() != null);
        Assert.Equal("Crypt", RoomOf(niche.Spawned.transform));
    }
}
