using Mirror;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Fairy;
using ZALVIFEN.Npc.HealFairy;

// The summoned fairies once out of the wand: the fairy (FairyStateMachine) follows or stays as a light, comes
// back to a caster far away and goes out when its time is up; the pixie (HealFairyStateMachine) heals the
// nearest hurt player.
[Collection("UnityPlayerLoop")]
public class FairyTests
{
    [Fact]
    public void A_fairy_left_as_a_light_catches_up_with_its_caster_far_off_and_goes_out_when_its_time_is_up()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        world.Do("say fairy");
        // The lifetime is counted from here, even though the fairy comes out of the wand some
        // frames later.
        float summoned = Time.time;
        world.RunUntil(() => Wands.All<FairyStateMachine>().Length == 1, 10);
        FairyStateMachine fairy = Wands.All<FairyStateMachine>()[0];
        world.RunUntil(() => fairy.CurrentState is FairyFollow.FollowState, 100);
        // After 100 frames of following it is still within 3 m of its caster.
        world.Frames(100);
        Assert.True(Vector3.Distance(fairy.transform.position, world.Pawn.transform.position) < 3f);
        // Casting again while a fairy is out turns it into a stationary light. It does not summon
        // a second fairy.
        world.Do("say fairy");
        world.Frames(2);
        Assert.IsType<FairyFollow.StationaryLightState>(fairy.CurrentState);
        Assert.Single(Wands.All<FairyStateMachine>());

        // Going far from the light makes the fairy come back to follow the caster.
        world.GoTo(new Vector3(-10f, 0f, -12f));
        world.RunUntil(() => fairy.CurrentState is FairyFollow.FollowState, 10);
        Assert.True(Vector3.Distance(fairy.transform.position, world.Pawn.transform.position) < 3f);

        // Its 20 s of life (some of it spent coming out of the wand) run out.
        world.RunUntil(() => Time.time - summoned >= fairy.lifetime - 2f, 1000);
        // It is still alive 2 s before its lifetime ends, and must be gone within the next 150
        // frames.
        Assert.True(fairy != null);
        world.RunUntil(() => fairy == null, 150);
    }

    [Fact]
    public void The_pixie_flies_to_a_hurt_player_by_its_caster_and_heals_it_no_further_than_full()
    {
        using GameWorld world = GameWorld.StartInHub();
        Wands.Take(world);
        // A second player is placed at an offset of (4, 0, 2) from the caster, for the pixie to
        // find.
        GameObject other = Object.Instantiate(NetworkManager.singleton.playerPrefab, world.Pawn.transform.position + new Vector3(4f, 0f, 2f), Quaternion.identity);
        NetworkServer.Spawn(other);
        PawnHurtbox hurt = other.GetComponent<Pawn>().Hurtbox;
        // This player is hurt down to 95, so there is something to heal.
        hurt.SvSetHealth(95);

        world.Do("say pixie");
        world.RunUntil(() => Wands.All<HealFairyStateMachine>().Length == 1, 10);
        HealFairyStateMachine pixie = Wands.All<HealFairyStateMachine>()[0];
        // The pixie must pick the hurt player and not its unhurt caster.
        world.RunUntil(() => pixie.CurrentTargetPawn == other.GetComponent<Pawn>(), 150);
        world.RunUntil(() => hurt.Health == hurt.MaxHealth, 300);
        // It is held for 100 more frames at full, to show healing never goes past the maximum.
        world.Frames(100);
        Assert.Equal(hurt.MaxHealth, hurt.Health);
        // The caster, never hurt, stays at full.
        Assert.Equal(world.Pawn.Hurtbox.MaxHealth, world.Pawn.Hurtbox.Health);
    }
}
