using System;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Goatman;
using static NpcTest;

// The goatman (GoatmanStateMachine) of the dungeon: hears the pawn, listens, charges the next noise and rams the pawn
// there, then gets up slowly.
[Collection("UnityPlayerLoop")]
public class GoatmanTests
{
    [Fact]
    public void A_goatman_hears_the_pawn_listens_charges_and_rams_it()
    {
        using GameWorld world = InDungeon(level: 1, seed: 36);
        GameObject goatman = Find<GoatmanStateMachine>();
        Func<int> hits = Hits(world);
        InRoom(world, goatman, Vector3.forward);

        // A first noise at the pawn only alerts the goatman.
        GameManager.Instance.CreateInterestEvent(world.Pawn.transform.position, 8f, InterestEventType.Noise, 0, 0.1f);
        RunUntilIn<Alert.AlertedState>(world, goatman, 10);
        // It listens for 60 frames. Then a second noise there starts the charge.
        world.Frames(60);
        GameManager.Instance.CreateInterestEvent(world.Pawn.transform.position, 8f, InterestEventType.Noise, 0, 0.1f);
        RunUntilIn<Charge.ChargingState>(world, goatman, 10);
        world.RunUntil(() => hits() > 0, 250);
        // After ramming, it must go into recovery.
        RunUntilIn<Charge.RecoveryState>(world, goatman, 100);
    }
}
