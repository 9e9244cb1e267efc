using System;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.KnightBlind;
using static NpcTest;

// The blind knight (KnightBlindStateMachine) of the dungeon: hunts by ear, charges a noise close by and strikes the
// pawn that made it.
[Collection("UnityPlayerLoop")]
public class KnightBlindTests
{
    [Fact]
    public void A_blind_knight_charges_the_pawns_noise_and_strikes_it()
    {
        using GameWorld world = InDungeon(level: 1, seed: 31);
        GameObject knight = Find<KnightBlindStateMachine>();
        Func<int> hits = Hits(world);
        // Here the knight is stirred by a noise, not by sight.
        InRoom(world, knight, Vector3.forward);

        // The noise is made at the pawn's feet, and the knight must notice it within 10 frames.
        GameManager.Instance.CreateInterestEvent(world.Pawn.transform.position, 6f, InterestEventType.Noise, 0, 0.1f);
        RunUntilIn<Caution.NoticedState>(world, knight, 10);
        RunUntilIn<Alert.ChaseState>(world, knight, 150);
        RunUntilIn<Alert.AttackState>(world, knight, 150);
        world.RunUntil(() => hits() > 0, 100);
    }
}
