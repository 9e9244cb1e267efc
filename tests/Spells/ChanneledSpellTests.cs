/*
 * Speaks each channeled spell once to start it and, for levitate and stream, once more to stop it.
 * Between the two words it checks the spell's IsCasting flag or the emitting state of the
 * ChanneledStream objects.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The spells held while channeled: spoken once they start, spoken again they stop.
[Collection("UnityPlayerLoop")]
public class ChanneledSpellTests
{
    [Fact]
    public void Levitate_holds_up_what_is_before_the_wand_until_spoken_again()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Rigidbody crate = Wands.Crate(new Vector3(0.4f, 1.3f, 1.8f), 0.5f);
        // Gravity is turned on so that only the spell can keep the crate at or above its spawn
        // height of 1.3.
        crate.useGravity = true;
        world.Do("say levitate");
        world.RunUntil(() => Wands.HasTag(crate, "Moved"), 10);
        world.Frames(50);
        Assert.True(crate.position.y > 1f);
        Assert.True(Wands.Spell<LevitationSpell>(world).IsCasting);

        world.Do("say levitate");
        world.Frames(50);
        Assert.False(Wands.Spell<LevitationSpell>(world).IsCasting);
        // Once the spell stops, gravity alone must bring the crate below 0.5 within 50 frames.
        Assert.True(crate.position.y < 0.5f);
    }

    [Fact]
    public void Stream_pours_on_the_crate_it_is_aimed_at()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        // Turning the look for five frames and then zeroing it leaves the aim at a settled new
        // direction, which is read only after that.
        world.Do("set Look 50 0");
        world.Frames(5);
        world.Do("set Look 0 0");
        Vector3 aim = world.Pawn.Blackboard.AimDirection;
        Rigidbody crate = Wands.Crate(world.Pawn.LookOrigin + aim * 2.5f);
        world.Do("say stream");
        world.RunUntil(() => Wands.HasTag(crate, "Defaced"), 100);
        world.Frames(20);
        // A positive dot product means the crate moves along the aim, away from the caster.
        Assert.True(Vector3.Dot(crate.linearVelocity, aim) > 0f);

        world.Do("say stream");
        world.Frames(5);
        Assert.False(Wands.All<ChanneledStream>().Single().IsEmitting);
    }

    [Fact]
    public void Fountain_pours_three_streams_as_the_stream_spell()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        world.Do("say fountain");
        world.Frames(5);
        // Fountain counts as a cast of PissSpell and has three streams emitting at once.
        Assert.Equal(3, Wands.All<ChanneledStream>().Count(s => s.IsEmitting));
        Assert.True(Wands.Spell<PissSpell>(world).IsCasting);
    }
}
