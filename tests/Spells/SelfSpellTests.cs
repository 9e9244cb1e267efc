/*
 * Casts the spells a caster aims at itself and checks the state each leaves on its pawn. That
 * state is a status, a shrunk scale, fire hitboxes, a blink's distance and landing, an updraft's
 * climb, or the wand's light.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The spells the caster casts on itself: speed, protection and shrink (looking down),
// burn, blink, updraft, light.
[Collection("UnityPlayerLoop")]
public class SelfSpellTests
{
    /// <summary>
    /// Looks up the status asset by name and asks the pawn's status list whether it holds it.
    /// </summary>
    private static bool Has(GameWorld world, string status) => world.Pawn.PawnStatus.HasStatus((StatusSO)Statuses.Get(status));

    [Fact]
    public void Speed_sets_the_caster_on_fire_with_speed()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        world.Do("say speed");
        world.RunUntil(() => Has(world, "StatusFierySpeedSO"), 10);
    }

    [Fact]
    public void Shield_cast_at_the_feet_protects_the_caster()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        // Looking down aims at the caster's own feet, so the spell acts on the caster.
        Aims.LookDown(world);
        world.Do("say shield");
        world.RunUntil(() => Has(world, "StatusProtectionSO"), 10);
    }

    [Fact]
    public void Shrink_cast_at_the_feet_shrinks_the_caster()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Aims.LookDown(world);
        world.Do("say shrink");
        world.RunUntil(() => world.Pawn.IsShrunk, 10);
        world.Frames(20);
        // Twenty more frames let the scale fall below 0.9 on y.
        Assert.True(world.Pawn.transform.localScale.y < 0.9f);
    }

    [Fact]
    public void Burn_sets_fire_around_the_caster_for_a_while()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        // A half-size crate 1 unit to the side and 1 up, so the fire's push shows as positive x
        // velocity.
        Rigidbody crate = Wands.Crate(world.Pawn.transform.position + new Vector3(1f, 1f, 0f), 0.5f);
        world.Do("say burn");
        // At least one hitbox must belong to the caster's own network identity.
        world.RunUntil(() => Wands.All<HitboxHit>().Any(h => h.owner == world.Pawn.netIdentity), 10);
        world.RunUntil(() => crate.linearVelocity.x > 0f, 10);

        world.Frames(300);
        // After 300 frames the fire has to be out, with no hitbox left.
        Assert.Empty(Wands.All<HitboxHit>());
    }

    [Fact]
    public void Blink_takes_the_caster_ten_metres_ahead_onto_its_feet()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        Vector3 start = world.Pawn.transform.position;
        world.Do("say blink");
        world.RunUntil(() => world.Pawn.transform.position.z - start.z > 5f, 20);
        // With precision 0 both sides are rounded to whole numbers, so the caster must land about
        // 10 ahead.
        Assert.Equal(start.z + 10f, world.Pawn.transform.position.z, 0);
        // For each of the next 50 frames the controller must stay in ControllerStateMoveJump.
        for (int frame = 0; frame < 50; frame++)
        {
            world.Frames(1);
            Assert.IsType<ControllerStateMoveJump>(world.State());
        }
    }

    [Fact]
    public void Up_dog_lifts_the_caster_no_faster_than_its_cap_and_holds_it_aloft()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        float last = world.Pawn.transform.position.y;
        world.Do("say up dog");
        for (int frame = 0; frame < 100; frame++)
        {
            // Each frame's climb must stay under 15 units per second times the fixed step, plus
            // 0.01 slack; at a fixed step of 0.02 that bound is 0.31.
            Assert.True(world.Pawn.transform.position.y - last < 15f * Time.fixedDeltaTime + 0.01f);
            last = world.Pawn.transform.position.y;
            world.Frames(1);
        }
        // After 100 frames the caster must be higher than 3.
        Assert.True(world.Pawn.transform.position.y > 3f);
    }

    [Fact]
    public void Light_lights_the_wand_and_puts_it_out_when_spoken_again()
    {
        using GameWorld world = GameWorld.StartInHub();
        Light light = Wands.Take(world).GetComponentInChildren<Light>();
        world.Do("say light");
        // Intensity must pass 1.4 while enabled; speaking again must then dim it below 0.05.
        world.RunUntil(() => light.enabled && light.intensity > 1.4f, 100);

        world.Frames(60);
        world.Do("say light");
        world.RunUntil(() => light.intensity < 0.05f, 200);
    }
}
