/*
 * Summons a decoy, a companion and a healing pixie by voice and follows each one over frames. The
 * tests check where the summoned AI pawn walks, what a kick on the decoy pushes, and whether the
 * companion keeps up with a moving caster and leaves when its words are said again. The pixie test
 * checks whether the fairy restores the caster's health.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Fairy;
using ZALVIFEN.Npc.HealFairy;

// The spells that summon a helper: an AI pawn in the caster's likeness, or a fairy. The AI pawn is
// summoned with the camera facing south, where moves turned by the player's camera would go the wrong way.
[Collection("UnityPlayerLoop")]
public class SummonSpellTests
{
    /// <summary>
    /// Returns the pawn of the single PawnAIFollower in the scene, or null before one is summoned;
    /// SingleOrDefault throws if there are two.
    /// </summary>
    private static Pawn Summoned() => Wands.All<PawnAIFollower>().Select(f => f.Pawn).SingleOrDefault();

    [Fact]
    public void Decoy_walks_off_where_the_caster_looks_and_vanishes()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        // With the look set toward Vector3.back, the decoy's walk is checked as a drop in z of
        // more than 1 over 200 frames, and it must then be destroyed within 300.
        Aims.Look(world, Vector3.back);
        world.Do("say decoy");
        world.RunUntil(() => Summoned() != null, 10);
        Pawn decoy = Summoned();
        Assert.True(decoy.IsAI);
        Vector3 start = decoy.transform.position;
        world.Frames(200);
        Assert.True(start.z - decoy.transform.position.z > 1f);
        world.RunUntil(() => decoy == null, 300);
    }

    [Fact]
    public void A_kicked_decoy_bursts_and_pushes_the_crate_and_the_pawn_beside_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Rigidbody crate = GameObject.Find("Crate").GetComponent<Rigidbody>();
        // Stands 1 to the left of the hub's crate and 1.2 short of it; subtracting
        // crate.position.y puts the pawn at y = 0.
        world.GoTo(crate.position + new Vector3(-1f, -crate.position.y, -1.2f));
        world.Do("say decoy");
        world.RunUntil(() => Summoned() != null, 10);
        Pawn decoy = Summoned();
        world.LookAt(decoy.transform.position + Vector3.up * 0.5f);
        world.Do("press Kick");
        world.RunUntil(() => decoy == null, 50);
        world.RunUntil(() => crate.linearVelocity.x > 0.05f, 10);
        // Besides pushing the crate along +x, the burst throws the caster back along −z and
        // upward.
        Assert.True(world.Pawn.Rigidbody.linearVelocity.z < -1f && world.Pawn.Rigidbody.linearVelocity.y > 1f);
        Assert.Contains(Wands.All<Transform>(), t => t.name.StartsWith("DecoyExplosionVfx"));
    }

    [Fact]
    public void Companion_follows_the_caster_while_held_and_leaves_when_released()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Aims.Look(world, Vector3.back);
        world.Do("say companion");
        world.RunUntil(() => Summoned() != null, 10);
        Pawn companion = Summoned();
        // Moving forward for 100 frames with the camera facing back carries the caster past z =
        // −5. The companion must end within 3 units of the caster after 50 still frames.
        world.Do("set Move 0 1");
        world.Frames(100);
        world.Do("set Move 0 0");
        world.Frames(50);
        Assert.True(world.Pawn.transform.position.z < -5f);
        Assert.True(Vector3.Distance(companion.transform.position, world.Pawn.transform.position) < 3f);

        // Saying the words again while the companion is out releases it, and it is destroyed
        // within 200 frames.
        world.Do("say companion");
        world.RunUntil(() => companion == null, 200);
    }

    [Fact]
    public void Pixie_heals_the_hurt_caster()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        // Health set to 40 must come back to exactly 50 within 300 frames of the fairy appearing.
        world.Pawn.Hurtbox.SvSetHealth(40);
        world.Do("say pixie");
        world.RunUntil(() => Wands.All<HealFairyStateMachine>().Length == 1, 10);
        world.RunUntil(() => world.Pawn.Hurtbox.Health == 50, 300);
    }
}
