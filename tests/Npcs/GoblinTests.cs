using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc.Goblin;
using static NpcTest;

// Goblins (GoblinStateMachine, GoblinBehaviour): stalk a pawn from a distance and flee when looked at; a
// band of three surrounds the pawn and rushes in with knives; a heavy blow stuns them.
[Collection("UnityPlayerLoop")]
public class GoblinTests
{
    [Fact]
    public void Goblins_of_the_ritual_spawner_surround_the_pawn_then_stab_its_hurtbox()
    {
        using GameWorld world = GameWorld.StartInHub();
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;

        Npcs.GoblinSpawner(world.Pawn.transform.position + new Vector3(0f, 0f, -3f), 3, 3);
        world.Frames(1);
        GameObject[] goblins = Object.FindObjectsByType<GoblinStateMachine>(FindObjectsSortMode.None).Select(g => g.gameObject).ToArray();
        Assert.Equal(3, goblins.Length);

        world.RunUntil(() => goblins.All(In<GoblinBehaviour.SurroundState>), 100);
        world.RunUntil(() => goblins.Any(In<GoblinBehaviour.RobbingState>), 400);
        world.RunUntil(() => hits > 0, 400);
        Assert.Contains(goblins, g => g.GetComponent<GoblinStateMachine>().hasKnife);
    }

    [Fact]
    public void A_lone_goblin_stalks_the_pawn_and_flees_once_it_is_looked_at()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject goblin = SpawnFacingPawn(world, "Goblin", 5f);
        var machine = goblin.GetComponent<GoblinStateMachine>();

        RunUntilIn<GoblinBehaviour.StalkingState>(world, goblin, 100);
        Assert.Equal(world.Pawn.transform, goblin.GetComponent<NpcBehaviour>().CurrentTarget);

        RunUntilIn<GoblinBehaviour.FleeingState>(world, goblin, 200);
        Assert.True(machine.lastStalkingCooldownEndTime > Time.time);
        world.RunUntil(() => Vector3.Distance(goblin.transform.position, world.Pawn.transform.position) > 10f, 300);
    }

    [Fact]
    public void A_heavy_prop_stuns_a_roaming_goblin_which_then_roams_on()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject goblin = Npcs.Spawn("Goblin", world.Pawn.transform.position + new Vector3(0f, 0f, 14f), 0f);
        world.Frames(2);
        Assert.True(In<GoblinBehaviour.RoamingState>(goblin));

        ThrownProp(world, goblin.transform.position + new Vector3(-1.5f, 1f, 0f), new Vector3(15f, 0f, 0f), mass: 10f);
        RunUntilIn<NpcStateStunned>(world, goblin, 20);
        RunUntilIn<GoblinBehaviour.RoamingState>(world, goblin, 200);
    }
}
