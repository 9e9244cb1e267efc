/*
 * Tests each status effect on the local pawn in the hub: it applies, it has its effect, then it
 * runs out and the effect is undone. Give adds the status directly through PawnStatus.AddStatus,
 * using the settings asset from Statuses.Get. Drink takes the status's potion from its stand and
 * uses it, then runs until the status shows up. RunOut waits until the status is gone. Walk
 * measures forward speed so movement statuses can be compared with the pawn's normal walk.
 */
using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// Each status effect given to the local pawn in the hub as spells, potions and hitboxes give it (PawnStatus
// with the status's settings asset from the pawn's library), or got from its potion at the hub's stands: its
// effect on the pawn, then its end when its time runs out.
[Collection("UnityPlayerLoop")]
public class StatusEffectTests : IDisposable
{
    private readonly GameWorld _world = GameWorld.StartInHub();

    private ZALVIFEN.Pawn Pawn => _world.Pawn;

    public void Dispose() => _world.Dispose();

    /// <summary>
    /// The default duration is 1 second. The HasStatus assert makes a failed add fail here, not in
    /// a later check of the effect.
    /// </summary>
    private StatusSO Give(string settings, float duration = 1f)
    {
        var status = (StatusSO)Statuses.Get(settings);
        Pawn.PawnStatus.AddStatus(status, duration);
        _world.Frames(2);
        Assert.True(Pawn.PawnStatus.HasStatus(status));
        return status;
    }

    // The potion of a status taken from its stand and drunk: the status comes after the casting time.
    private StatusSO Drink(string potion, string settings)
    {
        var status = (StatusSO)Statuses.Get(settings);
        _world.Take(potion);
        _world.Do("press Use");
        // Runs until the status appears, with 80 as the limit, instead of a fixed frame count.
        _world.RunUntil(() => Pawn.PawnStatus.HasStatus(status), 80);
        return status;
    }

    /// <summary>
    /// The limit of 300 is the bound for every status a test lets run out.
    /// </summary>
    private void RunOut(StatusSO status) => _world.RunUntil(() => !Pawn.PawnStatus.HasStatus(status), 300);

    // The speed the pawn walks forward at, once up to speed; then it stops.
    private float Walk()
    {
        _world.Do("set Move 0 1");
        // Forty frames of forward input bring the pawn up to speed. Velocity is read while input
        // is still held; positive z is forward. The forty frames with no input let the pawn stop,
        // so the next Walk starts from rest.
        _world.Frames(40);
        float speed = Pawn.Rigidbody.linearVelocity.z;
        _world.Do("set Move 0 0");
        _world.Frames(40);
        return speed;
    }

    [Fact]
    public void A_potion_of_bounce_gives_an_extra_air_jump()
    {
        ControllerJumpComponent jump = Pawn.ControllerStateMachine.MoveJumpState.JumpComponent;
        // The bounce potion grants StatusDoubleJumpSO; the extra air jump goes from 1 back to 0
        // when it runs out.
        StatusSO status = Drink("PotionBounce", "StatusDoubleJumpSO");
        Assert.Equal(1, jump.AdditiveMaxInAirJumpCount);

        RunOut(status);
        Assert.Equal(0, jump.AdditiveMaxInAirJumpCount);
    }

    [Fact]
    public void Drunk_turns_walking_around()
    {
        StatusSO status = Give("StatusDrunkSO", 2f);
        // A speed below -0.5 means forward input moves the pawn backward while drunk.
        Assert.True(Walk() < -0.5f);

        RunOut(status);
        Assert.True(Walk() > 0.5f);
    }

    [Fact]
    public void A_potion_of_volatility_blasts_the_pawn_when_it_runs_out()
    {
        StatusSO status = Drink("PotionVolatility", "StatusExplodeSO");
        // No hit exists before the status ends, so the blast found afterwards must come from its
        // expiry.
        Assert.Empty(UnityEngine.Object.FindObjectsByType<HitboxHit>(FindObjectsSortMode.None));

        RunOut(status);
        _world.Frames(2);
        // Exactly one blast exists; it is owned by the pawn's own network identity and throws the
        // pawn into ragdoll.
        HitboxHit blast = Assert.Single(UnityEngine.Object.FindObjectsByType<HitboxHit>(FindObjectsSortMode.None));
        Assert.Equal(Pawn.netIdentity, blast.owner);
        Assert.True(Pawn.Blackboard.IsRagdollMode);
    }

    [Fact]
    public void Fishify_shows_in_the_status_bar()
    {
        StatusSO status = Give("FishifySO");
        // Counts the status bar elements whose instance refers to this status asset. The count
        // goes from one to zero a frame after the status ends.
        Func<int> shown = () => UnityEngine.Object.FindObjectsByType<UIStatusElement>(FindObjectsSortMode.None).Count(e => e.StatusInstance?.statusSO == status);
        Assert.Equal(1, shown());

        RunOut(status);
        _world.Frames(1);
        Assert.Equal(0, shown());
    }

    [Fact]
    public void Fiery_speed_makes_the_pawn_walk_faster()
    {
        StatusSO status = Give("StatusFierySpeedSO", 1.5f);
        float fast = Walk();

        RunOut(status);
        // The speed under the status must beat the normal walk by more than 0.5.
        Assert.True(fast > Walk() + 0.5f);
    }

    [Fact]
    public void A_potion_of_flight_lets_the_pawn_fly_up_where_it_looks()
    {
        StatusSO status = Drink("PotionFlight", "StatusFlyingSO");
        // Two frames let the controller switch into the flying state.
        _world.Frames(2);
        Assert.IsType<ControllerStateFlying>(Pawn.ControllerStateMachine.CurrentState);
        // Looks up and back toward -z from the camera, so forward input climbs; after 50 frames
        // the pawn is above 2 m.
        _world.LookAt(Pawn.PawnCamera.camTransform.position + new Vector3(0f, 1f, -1f));
        _world.Do("set Move 0 1");
        _world.Frames(50);
        _world.Do("set Move 0 0");
        Assert.True(Pawn.transform.position.y > 2f);

        RunOut(status);
        _world.Frames(2);
        // Afterwards the controller is back in its move-jump state.
        Assert.IsType<ControllerStateMoveJump>(Pawn.ControllerStateMachine.CurrentState);
    }

    [Fact]
    public void Invisibility_hides_the_pawn_from_npcs()
    {
        // The asset name is used exactly as it is spelled in the library.
        StatusSO status = Give("StatusInvisibiliySO");
        Assert.True(Pawn.Blackboard.IsHiding);

        RunOut(status);
        Assert.False(Pawn.Blackboard.IsHiding);
    }

    [Fact]
    public void Levitate_lifts_the_pawn_until_it_runs_out()
    {
        // After 50 frames the pawn is above 0.5 m; once the status ends it falls back to the floor
        // (below 0.1 m), with 150 as the limit.
        StatusSO status = Give("StatusLevitateSO", 1.5f);
        _world.Frames(50);
        Assert.True(Pawn.transform.position.y > 0.5f);

        RunOut(status);
        _world.RunUntil(() => Pawn.transform.position.y < 0.1f, 150);
    }

    [Fact]
    public void Locked_holds_the_pawn_in_place()
    {
        StatusSO status = Give("StatusLockedSO", 2f);
        // Locked holds the speed within ±0.01 of zero.
        Assert.InRange(Walk(), -0.01f, 0.01f);

        RunOut(status);
        Assert.True(Walk() > 0.5f);
    }

    [Fact]
    public void A_potion_of_polymorph_turns_the_pawn_into_a_creature()
    {
        StatusSO status = Drink("PotionPolymorph", "StatusPolymorphSO");
        Assert.True(Pawn.IsPolymorphed);
        // Polymorph spawns a PolymorphFollower and switches the controller; both are gone two
        // frames after the status ends.
        Assert.NotNull(UnityEngine.Object.FindFirstObjectByType<PolymorphFollower>());
        Assert.IsType<ControllerStatePolymorphed>(Pawn.ControllerStateMachine.CurrentState);

        RunOut(status);
        _world.Frames(2);
        Assert.False(Pawn.IsPolymorphed);
        Assert.Null(UnityEngine.Object.FindFirstObjectByType<PolymorphFollower>());
        Assert.IsNotType<ControllerStatePolymorphed>(Pawn.ControllerStateMachine.CurrentState);
    }

    [Fact]
    public void A_polymorph_that_wears_off_leaves_the_pawn_no_longer_hiding()
    {
        StatusSO status = Drink("PotionPolymorph", "StatusPolymorphSO");
        Assert.True(Pawn.Blackboard.IsHiding);

        RunOut(status);
        _world.Frames(2);
        // Checks the lock count, not only the flag, so that a polymorph leaves no hiding lock
        // behind.
        Assert.Equal(0, Pawn.Blackboard.IsHidingLocks);
    }

    [Fact]
    public void A_potion_of_nerdiness_pitches_and_wobbles_the_pawns_voice()
    {
        Drink("PotionNerdiness", "StatusNerdySO");
        _world.Frames(2);
        // Reads private PawnVoice fields by reflection. If a field is renamed, GetField returns
        // null and the read throws. The unboxing cast needs the field to be a float exactly.
        float Effect(string field) => (float)typeof(PawnVoice).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Pawn.Voice);
        Assert.Equal(1.5f, Effect("_pitchEffect"));
        Assert.Equal(0.5f, Effect("_wobbleEffect"));
    }

    [Fact]
    public void Protection_guards_the_pawn()
    {
        StatusSO status = Give("StatusProtectionSO");
        Assert.True(Pawn.Hurtbox.IsProtected);

        RunOut(status);
        Assert.False(Pawn.Hurtbox.IsProtected);
    }

    [Fact]
    public void Shrunk_halves_the_pawn()
    {
        StatusSO status = Give("StatusShrunkSO");
        // Shrunk halves the vertical scale to 0.5, and it is back to 1 a frame after the status
        // ends.
        Assert.Equal(0.5f, Pawn.transform.localScale.y, 3);

        RunOut(status);
        _world.Frames(1);
        Assert.Equal(1f, Pawn.transform.localScale.y, 3);
    }

    [Fact]
    public void A_potion_of_silence_stops_voice_spells_slows_the_pawn_and_shows_its_overlay()
    {
        // The baseline speed and the overlay are taken before drinking. The check needs a slowdown
        // of more than 0.25 and an overlay alpha of 1, and the lock count is exactly one.
        float normal = Walk();
        CanvasGroup overlay = UIManager.Instance.uiGame.uiOverlayEffects.transform.Find("silencedOverlayFader").GetComponent<CanvasGroup>();
        StatusSO status = Drink("PotionSilence", "StatusSilencedSO");
        _world.GoTo(GameScene.HubSpawn);
        Assert.Equal(1, Pawn.SilencedLocks);
        Assert.True(Walk() < normal - 0.25f);
        Assert.Equal(1f, overlay.alpha);

        RunOut(status);
        _world.Frames(2);
        Assert.Equal(0, Pawn.SilencedLocks);
        Assert.Equal(0f, overlay.alpha);
    }

    [Fact]
    public void Strength_lets_the_pawn_lift_a_heavy_crate_with_its_grab()
    {
        // Builds a heavy crate and spawns it over the network at (6, 0.25, 4). Its mass is set to
        // 60 after spawning.
        GameObject prefab = Props.Prefab("HeavyCrate", new Vector3(0.5f, 0.5f, 0.5f));
        GameObject crate = GameManager.SpawnNetworkPrefab(prefab.GetComponent<Mirror.NetworkIdentity>(), new Vector3(6f, 0.25f, 4f), Quaternion.identity);
        crate.GetComponent<Rigidbody>().mass = 60f;
        StatusSO status = Give("StatusStrengthSO", 2f);
        _world.GoBefore(crate.transform.position);
        _world.LookAt(crate.transform.position);
        // Fire is held to grab the crate; looking forward at camera height then lifts it above 1.2
        // m while strength lasts.
        _world.Do("hold Fire 250");
        _world.Frames(2);
        _world.LookAt(Pawn.PawnCamera.camTransform.position + Vector3.forward);
        _world.Frames(50);
        Assert.True(crate.transform.position.y > 1.2f);

        RunOut(status);
        _world.Frames(80);
        // The grab is still held after strength runs out, but the crate sinks below 0.6 m. The
        // position is in the failure message.
        Assert.True(Pawn.GrabInteractions.IsGrabbing);
        Assert.True(crate.transform.position.y < 0.6f, crate.transform.position + "");
    }

    [Fact]
    public void A_status_given_again_runs_anew_and_does_not_stack()
    {
        // The same status is added again 40 frames into a 1-second status and is still present 30
        // frames later. Only one status bar element exists, so the second add did not create a
        // second instance. After it ends, the scale is back to 1 with no halving left over.
        StatusSO status = Give("StatusShrunkSO");
        _world.Frames(40);
        Pawn.PawnStatus.AddStatus(status, 1f);
        _world.Frames(30);

        Assert.True(Pawn.PawnStatus.HasStatus(status));
        Assert.Single(UnityEngine.Object.FindObjectsByType<UIStatusElement>(FindObjectsSortMode.None));
        RunOut(status);
        Assert.Equal(1f, Pawn.transform.localScale.y, 3);
    }
}
