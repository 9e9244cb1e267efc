using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Slime;
using static NpcTest;

// The slime (SlimeStateMachine): creeps onto a pawn it sees and its goo (AreaSlowZone) holds and drags
// the pawn; a water stream swells it (SlimeGrower) until it bursts; a lava stream (SlimeLavaSpawner) sets
// it burning and splits it.
[Collection("UnityPlayerLoop")]
public class SlimeTests
{
    [Fact]
    public void Slime_creeps_onto_the_pawn_and_its_goo_holds_and_drags_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject slime = SpawnFacingPawn(world, "Slime", 5f);
        RunUntilIn<Alert.SpottedState>(world, slime, 20);
        RunUntilIn<Alert.ChaseState>(world, slime, 100);

        world.RunUntil(() => world.Pawn.Rigidbody.linearDamping >= 5f, 200);
        Assert.True(world.Pawn.ControllerStateMachine.JumpComponent.airMovementLocks > 0);
        float z = world.Pawn.transform.position.z;
        world.Frames(30);
        Assert.True(world.Pawn.transform.position.z < z - 1f);
    }

    [Fact]
    public void A_water_stream_swells_the_slime_until_it_bursts_and_hits_the_pawn()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        GameObject slime = Npcs.Spawn("Slime", world.Pawn.transform.position + new Vector3(0f, 0f, 2.5f), 0f);
        var grower = slime.GetComponent<SlimeGrower>();
        world.Frames(2);
        Assert.True(In<Roaming.IdleState>(slime));

        for (int i = 0; i < 300 && slime != null; i++)
        {
            grower.OnStreamHit(world.Pawn.netIdentity, default, null);
            if (i == 20)
            {
                Assert.True(slime.transform.localScale.x > 2f);
            }
            world.Frames(1);
        }
        Assert.True(slime == null);
        world.RunUntil(() => hits > 0, 10);
    }

    [Fact]
    public void A_lava_stream_makes_the_slime_burn_slow_down_and_split()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject slime = Npcs.Spawn("Slime", new Vector3(0f, 0f, 14f), 0f);
        var lava = slime.GetComponent<SlimeLavaSpawner>();
        var stream = new GameObject("LavaStream");
        stream.AddComponent<LavaStream>();
        var view = new GameObject("View").AddComponent<ChanneledStreamView>();
        view.transform.SetParent(stream.transform);
        world.Frames(1);
        float walk = slime.GetComponent<NpcBehaviour>().BaseWalkSpeed;

        Random.InitState(7);
        for (int i = 0; i < 400 && Object.FindObjectsByType<SlimeStateMachine>(FindObjectsSortMode.None).Length == 1; i++)
        {
            lava.OnStreamHit(world.Pawn.netIdentity, default, view);
            world.Frames(1);
        }
        Assert.True(slime.GetComponentInChildren<AreaSlowZone>().ApplyBurnOnContact);
        Assert.True(slime.GetComponent<NpcBehaviour>().BaseWalkSpeed < walk);
        Assert.Equal(3, Object.FindObjectsByType<SlimeStateMachine>(FindObjectsSortMode.None).Length);
    }
}
