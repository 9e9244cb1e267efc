/*
 * Tests drinking and eating hub items through the player's own inputs, then check the pawn's
 * stats, light, statuses and held prop. Each test gets a fresh hub world from the field
 * initializer and disposes it through IDisposable, so no state carries over between tests. Drink
 * chains ItemSteps.Take (walk to the stand, Interact, check the right hand holds the item's clone)
 * with a Use press and 55 frames.
 */
using System;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// Potions and food as the player takes them: walk up to the item's stand in the hub, Interact to take the
// item into the hand, Use to drink or eat it; the effect comes after the casting time.
[Collection("UnityPlayerLoop")]
public class PotionTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test starts from its own
    /// hub.
    /// </summary>
    private readonly GameWorld _world = GameWorld.StartInHub();

    private ZALVIFEN.Pawn Pawn => _world.Pawn;

    public void Dispose() => _world.Dispose();

    /// <summary>
    /// Returns the held prop so a test can inspect it after use. The HP test shows health unchanged
    /// 20 frames after Use and changed by 55, so the 55 frames here cover the casting time.
    /// </summary>
    private NetworkPuppetProp Drink(string item)
    {
        NetworkPuppetProp held = _world.Take(item);
        _world.Do("press Use");
        _world.Frames(55);
        return held;
    }

    [Fact]
    public void Cooldown_potions_shorten_spell_cooldowns_down_to_the_cap()
    {
        // One potion gives a multiplier of 0.8.
        Drink("PotionCooldown");
        Assert.Equal(0.8f, Pawn.EffectiveCDRMultiplier, 3);

        for (int i = 0; i < 3; i++)
        {
            // Drop empties the hand before the next Take, whose check reads the right-hand prop.
            _world.Press("Drop");
            Drink("PotionCooldown");
        }
        // After four potions the multiplier sits at the cap of 0.3.
        Assert.Equal(0.3f, Pawn.EffectiveCDRMultiplier, 3);
    }

    [Fact]
    public void Double_jump_potion_adds_one_air_jump_at_most()
    {
        Drink("PotionDoubleJump");
        Assert.Equal(1, Pawn.EffectiveAdditiveExtraAirJumps);
        Assert.Equal(1, Pawn.ControllerStateMachine.MoveJumpState.JumpComponent.AdditiveMaxInAirJumpCount);

        _world.Press("Drop");
        // A second potion leaves the extra air jump count at 1.
        Drink("PotionDoubleJump");
        Assert.Equal(1, Pawn.ControllerStateMachine.MoveJumpState.JumpComponent.AdditiveMaxInAirJumpCount);
    }

    [Fact]
    public void Hp_potion_heals_once_and_leaves_an_empty_bottle()
    {
        // Health starts at 40 so the heal has room below the maximum.
        Pawn.Hurtbox.SvSetHealth(40);
        var potion = (NetworkPuppetPropPotion)_world.Take("PotionHp");
        _world.Do("press Use");
        _world.Frames(20);
        // At 20 frames the cast has not finished, so health is still 40.
        Assert.Equal(40, Pawn.Hurtbox.Health);

        _world.Frames(35);
        // At 55 frames in all, health has gone from 40 to 70 (+30) and the bottle is marked empty.
        Assert.Equal(70, Pawn.Hurtbox.Health);
        Assert.True(potion.IsEmpty);

        // Using the empty bottle again heals nothing.
        _world.Do("press Use");
        _world.Frames(55);
        Assert.Equal(70, Pawn.Hurtbox.Health);
    }

    [Fact]
    public void Dropping_a_potion_while_drinking_spills_nothing()
    {
        Pawn.Hurtbox.SvSetHealth(40);
        var potion = (NetworkPuppetPropPotion)_world.Take("PotionHp");
        _world.Do("press Use");
        _world.Frames(10);
        // The drop comes 10 frames in, before the effect would land, so the cast is cut off: the
        // hand is empty, health stays at 40 and the potion is still full.
        _world.Do("press Drop");
        _world.Frames(55);

        Assert.Null(Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp);
        Assert.Equal(40, Pawn.Hurtbox.Health);
        Assert.False(potion.IsEmpty);
    }

    [Fact]
    public void Light_potion_brightens_the_pawns_light()
    {
        Light light = Pawn.GetComponent<PawnLight>().GetComponentInChildren<Light>(true);
        // The range must not already be 6, or the final assert would pass without the potion doing
        // anything.
        Assert.NotEqual(6f, light.range);
        Drink("PotionLight");

        Assert.Equal(1.5f, light.intensity);
        Assert.Equal(6f, light.range);
    }

    [Fact]
    public void Max_hp_potion_raises_and_fills_health()
    {
        Drink("PotionMaxHp");

        Assert.Equal(125, Pawn.Hurtbox.MaxHealth);
        Assert.Equal(125, Pawn.Hurtbox.Health);
    }

    [Fact]
    public void Random_status_potion_gives_one_of_its_statuses()
    {
        Drink("PotionRandomStatus");

        // The null-conditional makes a missing status fail the Contains assert instead of
        // throwing.
        Status status = Pawn.PawnStatus.GetLastStatus<Status>();
        Assert.Contains(status?.statusSO.GetType().Name, new[] { "StatusDrunkSO", "StatusShrunkSO", "StatusLevitateSO", "StatusStrengthSO", "StatusFierySpeedSO" });
    }

    [Fact]
    public void Stamina_potion_raises_stamina_and_its_regeneration()
    {
        // The stats are read before drinking so the asserts are relative: max stamina +25 and
        // filled to it, regeneration +5.
        float max = Pawn.Blackboard.MaxStamina;
        float regen = Pawn.Blackboard.StaminaRegenRate;
        Drink("PotionStamina");

        Assert.Equal(max + 25f, Pawn.Blackboard.MaxStamina);
        Assert.Equal(Pawn.Blackboard.MaxStamina, Pawn.Blackboard.Stamina);
        Assert.Equal(regen + 5f, Pawn.Blackboard.StaminaRegenRate);
    }

    [Fact]
    public void Status_potion_gives_its_status_for_its_own_time()
    {
        Drink("PotionInvisibility");

        Status status = Pawn.PawnStatus.GetLastStatus<StatusInvisibiliy>();
        Assert.True(Pawn.Blackboard.IsHiding);
        Assert.Equal(10f, status.Duration);
    }

    [Fact]
    public void Food_is_eaten_up()
    {
        Pawn.Hurtbox.SvSetHealth(40);
        NetworkPuppetProp bread = Drink("Bread");

        Assert.Equal(50, Pawn.Hurtbox.Health);
        // Uses == instead of Assert.Null because Unity's overloaded equality reports a destroyed
        // object as null while the C# reference is still set; the bread is used up, and health
        // goes from 40 to 50.
        Assert.True(bread == null);
        Assert.Null(Pawn.PropInteractions.NetworkCurrentRightHandNetworkProp);
    }
}
