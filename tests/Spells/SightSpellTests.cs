/*
 * Checks the astral eye by listening to AstralEyeSpell.OnAstralEyeCollectRenderers, the static
 * event that hands over the renderers to be shown. Checks detection by counting the
 * DetectionIndicator particle objects placed at a puzzle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The spells that show what is hidden: the astral eye (monsters, other pawns and rich
// valuables through walls, cast in the dungeon) and detection (the voice puzzles about).
[Collection("UnityPlayerLoop")]
public class SightSpellTests
{
    [Fact]
    public void Astral_eye_shows_the_monsters_allies_and_rich_valuables_about_for_a_while()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        Wands.Take(world);
        DungeonPlay.EnterDungeon(world);
        // A Guard monster, an ally and two valuables worth 80 and 10 are placed ahead; only the
        // richer valuable must be shown.
        Renderer monster = Npcs.Spawn("Guard", Aims.AheadOnFloor(world, 8f)).GetComponentInChildren<SkinnedMeshRenderer>();
        Renderer ally = Aims.Ally(Aims.AheadOnFloor(world, 4f)).GetComponentInChildren<SkinnedMeshRenderer>();
        MeshRenderer rich = Aims.Valuable(Aims.AheadOnFloor(world, 6f), 80);
        MeshRenderer poor = Aims.Valuable(Aims.AheadOnFloor(world, 6f) + Vector3.right * 2f, 10);
        List<Renderer> shown = null;
        // ToList keeps a copy of the list passed at that call.
        Action<List<Renderer>> collect = renderers => shown = renderers.ToList();
        AstralEyeSpell.OnAstralEyeCollectRenderers += collect;
        // The handler is removed in finally, since the event is static and would otherwise outlive
        // this world.
        try
        {
            world.Do("say astral eye");
            world.RunUntil(() => shown != null, 10);
            Assert.Contains(monster, shown);
            Assert.Contains(ally, shown);
            Assert.Contains(rich, shown);
            Assert.DoesNotContain(poor, shown);
            AstralEyeSpell eye = Wands.Spell<AstralEyeSpell>(world);
            Assert.True(eye.IsActive);
            // While the eye is open the pawn counts as hiding, and that ends with the eye.
            Assert.True(world.Pawn.Blackboard.IsHiding);

            world.RunUntil(() => !eye.IsActive, 400);
            Assert.False(world.Pawn.Blackboard.IsHiding);
        }
        finally
        {
            AstralEyeSpell.OnAstralEyeCollectRenderers -= collect;
        }
    }

    [Fact]
    public void Detect_marks_the_voice_puzzles_for_a_while()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Aims.ToArena(world);
        var puzzle = new GameObject("ParagraphPuzzle");
        puzzle.transform.position = Aims.AheadOnFloor(world, 8f);
        // The puzzle object gets a ParagraphVoicePuzzle script, and a new MeshRenderer is passed
        // to Build.Set under meshRenderer.
        Build.Set(Build.Script(puzzle, "ParagraphVoicePuzzle"), "meshRenderer", puzzle.AddComponent<MeshRenderer>());
        world.Do("say detect");
        world.RunUntil(() => Indicators().Length == 1, 10);
        // The single indicator must sit exactly at the puzzle's position.
        Assert.Equal(puzzle.transform.position, Indicators()[0].transform.position);

        // Within 300 frames all indicators must be gone.
        world.RunUntil(() => Indicators().Length == 0, 300);
    }

    /// <summary>
    /// Collects the game objects of all particle systems whose names start with DetectionIndicator.
    /// </summary>
    private static GameObject[] Indicators() => Wands.All<ParticleSystem>().Select(p => p.gameObject).Where(g => g.name.StartsWith("DetectionIndicator")).ToArray();
}
