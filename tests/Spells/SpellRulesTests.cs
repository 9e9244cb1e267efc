/*
 * Drives push casts through typed say lines and counts the ProjectilePush objects in the scene. It
 * reads CurrentCharges and CanCast from the held wand's PushSpell to tell which casts were
 * refused. Each test takes the wand first, because Wands.Spell reads the spell off the held wand
 * and a refusal must not come from an empty hand.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The rules every spell rests on (Spell, VoiceSpell): charges and their regeneration, the cooldown between
// casts, who may cast, and the aim a spell is cast along. Push has 3 charges, one back every 3 s, and a
// cooldown of 0.5 s.
[Collection("UnityPlayerLoop")]
public class SpellRulesTests
{
    /// <summary>
    /// Counts live ProjectilePush objects in the scene, so each check reads it a couple of frames
    /// after a cast.
    /// </summary>
    private static int Pushes => Wands.All<ProjectilePush>().Length;

    [Fact]
    public void The_cooldown_refuses_a_second_cast_until_it_ends()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        world.Do("say push");
        world.Do("say push");
        world.Frames(2);
        Assert.Equal(1, Pushes);
        // Two charges left after two spoken casts shows that the second cast was refused without
        // spending a charge: 3 − 1 = 2.
        Assert.Equal(2, Wands.Spell<PushSpell>(world).CurrentCharges);

        // These 25 frames let the cooldown lapse, so the next cast is accepted and a second
        // projectile exists.
        world.Frames(25);
        world.Do("say push");
        world.Frames(2);
        Assert.Equal(2, Pushes);
    }

    [Fact]
    public void Spent_charges_refuse_the_spell_until_one_regenerates()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        PushSpell push = Wands.Spell<PushSpell>(world);
        // With 30 frames between casts each one clears the cooldown, so all three spend a charge:
        // 3 → 0.
        for (int i = 0; i < 3; i++)
        {
            world.Do("say push");
            world.Frames(30);
        }
        Assert.Equal(0, push.CurrentCharges);
        Assert.False(push.CanCast());

        world.Do("say push");
        world.Frames(2);
        // A cast refused for lack of charges turns the spell voice text to the spell's
        // UnavailableColor and spends nothing.
        Assert.Equal(push.UnavailableColor, UIManager.Instance.uiGame.uiSpellVoiceText.color);
        Assert.Equal(0, push.CurrentCharges);

        // The test allows up to 200 frames for one charge to come back; the cast after it spends
        // that charge again, back to 0.
        world.RunUntil(() => push.CurrentCharges == 1, 200);
        world.Do("say push");
        world.Frames(2);
        Assert.Equal(0, push.CurrentCharges);
    }

    [Fact]
    public void A_silenced_pawn_or_a_stowed_wand_casts_nothing()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        // SilencedLocks is a counter, so it is raised and lowered by one rather than set, and it
        // is restored before the stowed-wand part.
        world.Pawn.SilencedLocks++;
        world.Do("say push");
        world.Frames(3);
        Assert.Equal(0, Pushes);
        world.Pawn.SilencedLocks--;

        // Cycling the inventory slot puts the wand away, so Held returns null and the spoken push
        // has nothing to cast from.
        world.Pawn.Inventory.CmdCycleSlot(true);
        world.Frames(3);
        Assert.Null(Wands.Held(world));
        world.Do("say push");
        world.Frames(3);
        Assert.Equal(0, Pushes);
    }

    [Fact]
    public void A_spell_flies_where_the_pawn_looks()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Rigidbody ahead = Wands.Crate(new Vector3(0.4f, 1.3f, 4f));
        // Turning the look by 30 and then back to 0 leaves the aim more than 30 degrees off
        // straight ahead. The crate placed 4 units along that aim is the one that must move, while
        // the crate near the forward line stays still.
        world.Do("set Look 30 0");
        world.Frames(5);
        world.Do("set Look 0 0");
        Vector3 aim = world.Pawn.Blackboard.AimDirection;
        Assert.True(Vector3.Angle(aim, Vector3.forward) > 30f);
        Rigidbody aimed = Wands.Crate(world.Pawn.LookOrigin + aim * 4f);

        world.Do("say push");
        world.RunUntil(() => aimed.linearVelocity.sqrMagnitude > 0.01f, 50);
        Assert.True(Vector3.Angle(aimed.linearVelocity, aim) < 60f);
        Assert.Equal(Vector3.zero, ahead.linearVelocity);
    }
}
