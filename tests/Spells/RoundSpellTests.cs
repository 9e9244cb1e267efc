/*
 * Enters the dungeon through InDungeonWithWand before each spell, then checks the guide's path
 * line on the held wand and the prompt words of the revive chant.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The spells that need a round under way: guidance (the way out of the dungeon) and
// revive (pawns only die in a round).
[Collection("UnityPlayerLoop")]
public class RoundSpellTests
{
    /// <summary>
    /// The wand is taken in the hub before the dungeon is entered; the world is returned undisposed
    /// for the caller's using block.
    /// </summary>
    private static GameWorld InDungeonWithWand()
    {
        GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        DungeonPlay.EnterDungeon(world);
        return world;
    }

    [Fact]
    public void Guide_draws_the_way_to_the_extraction_room_for_a_while()
    {
        using GameWorld world = InDungeonWithWand();
        LineRenderer line = Wands.Held(world).GetComponent<LineRenderer>();
        world.Do("say guide");
        world.RunUntil(() => line.enabled, 10);
        Assert.True(line.positionCount > 1);
        Vector3 end = line.GetPosition(line.positionCount - 1);
        // The path's last point must lie within 15 units of the extraction circle.
        Assert.True(Vector3.Distance(end, DungeonPlay.ExtractionCircle.transform.position) < 15f);

        world.Frames(400);
        Assert.True(line.enabled);
        // The line is still on after 400 frames and must go off within 150 more.
        world.RunUntil(() => !line.enabled, 150);
    }

    [Fact]
    public void Revive_chant_said_along_brings_a_dead_ally_back()
    {
        using GameWorld world = InDungeonWithWand();
        Pawn ally = Aims.Ally(Aims.AheadOnFloor(world, 3f));
        world.Frames(10);
        ally.Hurtbox.SvDoKill();
        world.Frames(10);
        Aims.LookAt(world, ally.transform.position);
        world.Do("say revive");
        var said = new HashSet<TMP_Text>();
        // Four prompt words are read from the screen and spoken back in turn; adding each to said
        // keeps Prompt from returning it again.
        for (int word = 0; word < 4; word++)
        {
            world.RunUntil(() => Prompt(said) != null, 150);
            TMP_Text prompt = Prompt(said);
            said.Add(prompt);
            world.Do("say " + prompt.text);
        }
        world.RunUntil(() => !ally.IsDead, 400);
    }

    /// <summary>
    /// Returns the first text whose name starts with RevivePrompt and that is not yet in said, or
    /// null if none is showing.
    /// </summary>
    private static TMP_Text Prompt(HashSet<TMP_Text> said) => Wands.All<TMP_Text>().FirstOrDefault(t => t.name.StartsWith("RevivePrompt") && !said.Contains(t));
}
