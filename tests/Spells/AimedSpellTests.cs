/*
 * Casts each aimed spell by speaking it after Wands.Take puts a wand in hand and Aims.ToArena
 * moves the pawn onto a bare floor, then checks what the spell did to a prop, an ally or the floor
 * ahead. Props come from Aims.Breakable or Wands.Crate and allies from Aims.Ally; the aim is
 * either the pawn's starting facing or a point set with Aims.LookAt. Each test builds its own
 * GameWorld in a using block, so the world is disposed even when an assertion fails. RunUntil
 * bounds each wait by a frame count.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The spells cast at what the pawn looks at: a prop (lock, fishify, anti-gravity, trade,
// graffiti), an ally (disguise, heal, revive), or the floor ahead (mine).
[Collection("UnityPlayerLoop")]
public class AimedSpellTests
{
    [Fact]
    public void Lock_holds_a_prop_still_for_a_while()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Aims.ToArena(world);
        Rigidbody crate = Aims.Breakable(Aims.Ahead(world, 3f));
        world.Do("say lock");
        // The crate must freeze fully within 10 frames and then be released within 600, so the
        // lock both takes hold and wears off.
        world.RunUntil(() => crate.constraints == RigidbodyConstraints.FreezeAll, 10);
        world.RunUntil(() => crate.constraints == RigidbodyConstraints.None, 600);
    }

    [Fact]
    public void Fish_turns_a_prop_into_fish()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Aims.ToArena(world);
        Rigidbody crate = Aims.Breakable(Aims.Ahead(world, 3f));
        Vector3 at = crate.position;
        world.Do("say fish");
        // A destroyed Unity object compares equal to null, so this waits for the crate itself to
        // be removed.
        world.RunUntil(() => crate == null, 20);
        FishMover fish = Assert.Single(Wands.All<FishMover>());
        // The single fish must appear within 2 units of where the crate stood before the spell.
        Assert.True(Vector3.Distance(fish.transform.position, at) < 2f);
    }

    [Fact]
    public void Trade_then_deal_swaps_two_props()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Aims.ToArena(world);
        // The two props sit 2 units to either side of a point 4 ahead, so each needs its own look
        // before its word.
        Rigidbody left = Aims.Breakable(Aims.Ahead(world, 4f) + Vector3.left * 2f);
        Rigidbody right = Aims.Breakable(Aims.Ahead(world, 4f) + Vector3.right * 2f);
        Vector3 leftAt = left.position, rightAt = right.position;
        Aims.LookAt(world, left.position);
        world.Do("say trade");
        world.Frames(5);
        Aims.LookAt(world, right.position);
        world.Do("say deal");
        // Each prop must end within 0.1 of the other's starting spot, compared against positions
        // saved before the swap.
        world.RunUntil(() => Vector3.Distance(left.position, rightAt) < 0.1f && Vector3.Distance(right.position, leftAt) < 0.1f, 10);
    }

    [Fact]
    public void Graffiti_is_sprayed_on_the_prop_looked_at()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Aims.ToArena(world);
        Rigidbody crate = Wands.Crate(Aims.Ahead(world, 3f));
        world.Do("say graffiti");
        world.RunUntil(() => Wands.All<GraffitiObject>().Length == 1, 10);
        GraffitiObject graffiti = Wands.All<GraffitiObject>()[0];
        Assert.Equal(crate.transform, graffiti.transform.parent);
        Assert.True(graffiti.parentedToProp);
    }

    [Fact]
    public void Disguise_hides_an_ally_in_a_barrel_for_a_while()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Aims.ToArena(world);
        Pawn ally = Aims.Ally(Aims.AheadOnFloor(world, 3f));
        world.Frames(10);
        Aims.LookAt(world, ally.transform.position + Vector3.up);
        world.Do("say disguise");
        world.RunUntil(() => ally.IsPolymorphed, 10);
        MimicProp mimic = Assert.Single(Wands.All<MimicProp>());
        // The disguise's current prop is what the ally now follows.
        Assert.Equal(mimic.CurrentProp.transform, ally.PolymorphFollower);

        world.RunUntil(() => !ally.IsPolymorphed, 600);
        // Two more frames let the mimic be removed before the check that none is left.
        world.Frames(2);
        Assert.Empty(Wands.All<MimicProp>());
    }

    [Fact]
    public void Heal_flies_the_caster_to_a_hurt_ally_and_heals_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Aims.ToArena(world);
        Pawn ally = Aims.Ally(Aims.AheadOnFloor(world, 5f));
        world.Frames(10);
        // Dropping the ally to 40 health gives the heal something to raise.
        ally.Hurtbox.SvSetHealth(40);
        Aims.LookAt(world, ally.transform.position + Vector3.up);
        world.Do("say heal");
        world.RunUntil(() => ally.Hurtbox.Health > 40, 200);
        // The caster must end within 2.5 units of the ally, showing it flew there.
        Assert.True(Vector3.Distance(world.Pawn.transform.position, ally.transform.position) < 2.5f);
    }

    [Fact]
    public void Mine_laid_ahead_blows_up_the_pawn_walking_into_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Aims.ToArena(world);
        world.Do("say mine");
        world.RunUntil(() => Wands.All<MineTrigger>().Length == 1, 10);
        MineTrigger mine = Wands.All<MineTrigger>()[0];
        // With precision 0, Assert.Equal rounds both sides to whole numbers, so the mine must lie
        // about 2 ahead along z; with precision 1 it must sit at floor height.
        Assert.Equal(2f, mine.transform.position.z - world.Pawn.transform.position.z, 0);
        Assert.Equal(0f, mine.transform.position.y, 1);

        world.Frames(30);
        // Walking forward carries the pawn into the mine; movement is zeroed again once the mine
        // is gone.
        world.Do("set Move 0 1");
        world.RunUntil(() => mine == null, 100);
        world.Do("set Move 0 0");
        Assert.Contains(Wands.All<HitboxHit>(), h => h.name.StartsWith("MineExplosion"));
    }
}
