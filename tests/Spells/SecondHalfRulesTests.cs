/*
 * Casts spells on the test arena through InArena and checks the rules around them. These cover a
 * refused cast keeping its charge, a toggle spoken again, a blink cut short by a wall, and
 * repeated words lengthening an updraft. They also cover a spell cast at the feet, on a prop or on
 * an ally, and the charge that trade and swap share.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The rules the second half's spells rest on beyond the charges, cooldowns and aim of SpellRulesTests: what a
// targeted spell refuses, the branches taken on the caster, on an ally or on a prop, toggles spoken again,
// the spoken extras of updraft and trade, and the linked charges of swap and trade.
[Collection("UnityPlayerLoop")]
public class SecondHalfRulesTests
{
    /// <summary>
    /// Every test here starts with the wand in hand on the arena floor.
    /// </summary>
    private static GameWorld InArena()
    {
        GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Aims.ToArena(world);
        return world;
    }

    [Fact]
    public void Anti_gravity_refuses_a_prop_that_already_floats_and_keeps_its_charge()
    {
        using GameWorld world = InArena();
        AntiGravitySpell spell = Wands.Spell<AntiGravitySpell>(world);
        Rigidbody crate = Aims.Breakable(Aims.Ahead(world, 3f));
        world.Do("say anti gravity");
        world.Frames(10);
        // The first cast is refused and both charges remain; only after gravity is turned on below
        // does a cast take a charge.
        Assert.Equal(2, spell.CurrentCharges);

        world.Frames(50);
        crate.useGravity = true;
        world.Do("say anti gravity");
        world.RunUntil(() => !crate.useGravity, 10);
        Assert.Equal(1, spell.CurrentCharges);
        // Gravity must come back within 600 frames as the effect wears off.
        world.RunUntil(() => crate.useGravity, 600);
    }

    [Fact]
    public void Burn_spoken_again_puts_the_fire_out_early()
    {
        using GameWorld world = InArena();
        world.Do("say burn");
        world.RunUntil(() => Wands.All<HitboxHit>().Length > 0, 10);
        world.Frames(30);
        world.Do("say burn");
        world.Frames(20);
        // Checked on each of 100 frames, so the fire may not flicker back even once.
        for (int frame = 0; frame < 100; frame++)
        {
            world.Frames(1);
            Assert.Empty(Wands.All<HitboxHit>());
        }
    }

    [Fact]
    public void Blink_stops_short_of_a_wall()
    {
        using GameWorld world = InArena();
        var wall = new GameObject("Wall");
        wall.layer = LayerMask.NameToLayer("Obstacles");
        // The wall's near face lies 4.9 ahead (5 minus half its 0.2 thickness), so a blink that
        // stops short must end between 4 and 4.9.
        wall.transform.position = Aims.AheadOnFloor(world, 5f) + Vector3.up;
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.2f);
        float start = world.Pawn.transform.position.z;
        world.Do("say blink");
        world.RunUntil(() => world.Pawn.transform.position.z - start > 2f, 20);
        Assert.InRange(world.Pawn.transform.position.z - start, 4f, 4.9f);
    }

    [Fact]
    public void Each_dog_barked_in_an_updraft_lifts_it_longer_four_times_at_most()
    {
        using GameWorld world = InArena();
        UpdraftSpell updraft = Wands.Spell<UpdraftSpell>(world);
        world.Do("say up dog");
        world.RunUntil(() => updraft.HasActiveUpdraft(), 10);
        // Five barks, 50 frames apart; only four of them are meant to lengthen the lift.
        for (int bark = 0; bark < 5; bark++)
        {
            world.Frames(50);
            world.Do("say dog");
        }
        // The updraft must still hold 180 frames after the fifth bark and be gone by 220.
        world.Frames(4 * 50 - 20);
        Assert.True(updraft.HasActiveUpdraft());
        world.Frames(40);
        Assert.False(updraft.HasActiveUpdraft());
    }

    [Fact]
    public void Fish_cast_at_the_feet_turns_the_caster_into_a_fish_that_hops_for_a_while()
    {
        using GameWorld world = InArena();
        // Looking down puts the aim at the caster's own feet, which turns the fish spell on the
        // caster.
        Aims.LookDown(world);
        world.Do("say fish");
        world.RunUntil(() => world.Pawn.IsPolymorphed, 10);
        PlayerFishMove fish = world.Pawn.PolymorphFollower.GetComponent<PlayerFishMove>();
        Assert.NotNull(fish);
        world.Frames(10);
        float floor = fish.transform.position.y;
        world.Do("press Jump");
        world.Frames(10);
        // A jump must raise the fish more than 0.5 above the height it settled at.
        Assert.True(fish.transform.position.y > floor + 0.5f);

        world.RunUntil(() => !world.Pawn.IsPolymorphed, 600);
        world.Frames(2);
        // Comparing with null treats a destroyed Unity object as gone.
        Assert.True(fish == null);
    }

    [Fact]
    public void A_mine_laid_on_a_prop_sticks_to_it()
    {
        using GameWorld world = InArena();
        Rigidbody crate = Wands.Crate(Aims.AheadOnFloor(world, 2f) + Vector3.up * 0.5f);
        world.Do("say mine");
        world.RunUntil(() => Wands.All<MineTrigger>().Length == 1, 10);
        MineTrigger mine = Wands.All<MineTrigger>()[0];
        Assert.Equal(crate.transform, mine.transform.parent);

        // Moving the crate 3 units along x must carry the mine with it, checked to one decimal
        // place after two frames.
        crate.position += Vector3.right * 3f;
        world.Frames(2);
        Assert.Equal(crate.position.x, mine.transform.position.x, 1);
    }

    [Fact]
    public void A_trade_spends_the_swap_charge_and_no_other_is_offered_until_it_is_back()
    {
        using GameWorld world = InArena();
        SwapSpell swap = Wands.Spell<SwapSpell>(world);
        TradeSpell trade = Wands.Spell<TradeSpell>(world);
        Rigidbody left = Aims.Breakable(Aims.Ahead(world, 4f) + Vector3.left * 2f);
        Rigidbody right = Aims.Breakable(Aims.Ahead(world, 4f) + Vector3.right * 2f);
        Aims.LookAt(world, left.position);
        world.Do("say trade");
        world.Frames(5);
        Aims.LookAt(world, right.position);
        world.Do("say deal");
        world.Frames(5);
        // The deal spends the swap spell's charge, and trade cannot be cast while that charge is
        // out.
        Assert.Equal(0, swap.CurrentCharges);
        Assert.False(trade.CanCast());

        world.RunUntil(() => swap.CurrentCharges == 1, 300);
        Assert.True(trade.CanCast());
    }

    [Fact]
    public void The_astral_eye_closes_when_spoken_again_but_not_at_once()
    {
        using GameWorld world = InArena();
        AstralEyeSpell eye = Wands.Spell<AstralEyeSpell>(world);
        world.Do("say astral eye");
        world.RunUntil(() => eye.IsActive, 10);
        world.Frames(25);
        world.Do("say astral eye");
        world.Frames(10);
        // Spoken again only 25 frames after opening, the eye is still open 10 frames later.
        Assert.True(eye.IsActive);

        world.Frames(60);
        // 95 frames after opening, speaking again closes the eye within 10 frames.
        world.Do("say astral eye");
        world.RunUntil(() => !eye.IsActive, 10);
    }

    [Fact]
    public void Lock_cast_at_an_ally_holds_the_ally_and_not_the_caster()
    {
        using GameWorld world = InArena();
        Pawn ally = Aims.Ally(Aims.AheadOnFloor(world, 3f));
        world.Frames(10);
        Aims.LookAt(world, ally.transform.position + Vector3.up);
        world.Do("say lock");
        world.RunUntil(() => ally.PawnStatus.HasStatus((StatusSO)Statuses.Get("StatusLockedSO")), 10);
        // Only the FreezePosition bits are compared: the ally's must all be set and the caster's
        // all clear.
        Assert.Equal(RigidbodyConstraints.FreezePosition, ally.Rigidbody.constraints & RigidbodyConstraints.FreezePosition);
        Assert.Equal(RigidbodyConstraints.None, world.Pawn.Rigidbody.constraints & RigidbodyConstraints.FreezePosition);
    }
}
