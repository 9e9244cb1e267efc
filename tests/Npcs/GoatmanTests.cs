using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Goatman;
using static NpcTest;

// The goatman (GoatmanStateMachine): hears a noise, listens, charges the next noise and rams the pawn
// there, then gets up slowly; a far noise behind a wall does not reach it.
[Collection("UnityPlayerLoop")]
public class GoatmanTests
{
    private static void Noise(Vector3 at, float radius = 8f) => GameManager.Instance.CreateInterestEvent(at, radius, InterestEventType.Noise, 0, 0.1f);

    [Fact]
    public void Goatman_hears_the_pawn_listens_charges_and_rams_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        GameObject goatman = SpawnFacingPawn(world, "Goatman", 6f);
        world.Frames(2);

        Noise(world.Pawn.transform.position);
        RunUntilIn<Alert.AlertedState>(world, goatman, 10);
        world.Frames(60);
        Assert.True(In<Alert.AlertedState>(goatman));
        Noise(world.Pawn.transform.position);
        RunUntilIn<Charge.ChargingState>(world, goatman, 10);
        RunUntilIn<Charge.AttackState>(world, goatman, 150);
        world.RunUntil(() => hits > 0, 100);
        RunUntilIn<Charge.RecoveryState>(world, goatman, 100);
    }

    [Fact]
    public void A_far_noise_behind_a_wall_does_not_set_it_charging()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject goatman = Npcs.Spawn("Goatman", new Vector3(0f, 0f, 10f), 180f);
        world.Frames(2);
        Noise(goatman.transform.position + new Vector3(0f, 0f, -3f));
        RunUntilIn<Alert.AlertedState>(world, goatman, 10);
        world.Frames(60);

        var wall = new GameObject("Wall");
        wall.transform.position = new Vector3(0f, 1f, 5f);
        wall.AddComponent<BoxCollider>().size = new Vector3(6f, 3f, 0.3f);
        Noise(new Vector3(0f, 0f, 1f), 10f);
        world.Frames(60);
        Assert.True(In<Alert.AlertedState>(goatman));

        Object.Destroy(wall);
        world.Frames(1);
        Noise(new Vector3(0f, 0f, 1f), 10f);
        RunUntilIn<Charge.ChargingState>(world, goatman, 60);
    }
}
