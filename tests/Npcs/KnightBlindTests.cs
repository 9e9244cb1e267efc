using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.KnightBlind;
using static NpcTest;

// The blind knight (KnightBlindStateMachine): senses pawns only within reach and hunts by ear; charges a
// noise close by and strikes there; a strike that is still cooling down is skipped.
[Collection("UnityPlayerLoop")]
public class KnightBlindTests
{
    [Fact]
    public void Blind_knight_charges_a_noise_and_strikes_the_pawn_that_made_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        GameObject knight = Npcs.Spawn("KnightBlind", world.Pawn.transform.position + new Vector3(0f, 0f, 5f), 0f);
        world.Frames(2);

        GameManager.Instance.CreateInterestEvent(world.Pawn.transform.position, 6f, InterestEventType.Noise, 0, 0.1f);
        RunUntilIn<Caution.NoticedState>(world, knight, 10);
        RunUntilIn<Alert.ChaseState>(world, knight, 150);
        RunUntilIn<Alert.AttackState>(world, knight, 150);
        world.RunUntil(() => hits > 0, 100);
    }

    [Fact]
    public void It_does_not_see_a_silent_pawn_ahead_but_senses_one_within_reach()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject knight = SpawnFacingPawn(world, "KnightBlind", 4f);
        world.Frames(100);
        Assert.True(In<Roaming.IdleState>(knight));
        Assert.Null(knight.GetComponent<NpcBehaviour>().CurrentTarget);

        world.Pawn.transform.position = knight.transform.position + new Vector3(0f, 0f, -1f);
        RunUntilIn<Alert.AlertedState>(world, knight, 20);
    }

    [Fact]
    public void A_charge_that_lands_while_the_strike_cools_down_ends_without_a_strike()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject knight = Npcs.Spawn("KnightBlind", world.Pawn.transform.position + new Vector3(0f, 0f, 14f), 0f);
        world.Frames(2);
        GameManager.Instance.CreateInterestEvent(knight.transform.position + new Vector3(2f, 0f, 0f), 4f, InterestEventType.Noise, 0, 0.1f);
        RunUntilIn<Alert.AttackState>(world, knight, 200);
        RunUntilIn<Alert.SearchEndState>(world, knight, 100);

        GameManager.Instance.CreateInterestEvent(knight.transform.position + new Vector3(1f, 0f, 0f), 4f, InterestEventType.Noise, 0, 0.1f);
        RunUntilIn<Alert.AttackState>(world, knight, 100);
        world.Frames(2);
        Assert.True(In<Alert.SearchState>(knight) || In<Alert.SearchEndState>(knight));
    }
}
