using Host;
using Mirror;
using UnityEngine;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Npc;
using ZALVIFEN.Npc.Slime;
using static NpcTest;

// NPCs a player controls (MindControlOnTrigger, IPlayerControllableNpc, NpcPlayerControlled): a mind
// control orb that touches an NPC hands it to its caster, whose move input walks it and whose fire input
// makes it attack; released, it goes back to its own behaviour.
[Collection("UnityPlayerLoop")]
public class MindControlTests
{
    // The caster's side, as the scout spell does it.
    private sealed class Caster : IMindControlHandler
    {
        public Pawn Pawn;
        public NetworkIdentity Controlled;

        public void OnMindControlTriggered(NetworkIdentity target, MindControlOnTrigger trigger)
        {
            Controlled = target;
            ((IPlayerControllableNpc)target.GetComponent<NpcBehaviour>().stateMachine).SetPlayerControlled(Pawn);
        }
    }

    private static MindControlOnTrigger Orb(GameWorld world, Caster caster, Vector3 position)
    {
        var orb = new GameObject("MindControlOrb");
        orb.transform.position = position;
        orb.AddComponent<SphereCollider>().isTrigger = true;
        var trigger = orb.AddComponent<MindControlOnTrigger>();
        trigger.Initialize(world.Pawn.netIdentity, caster, true);
        return trigger;
    }

    [Fact]
    public void A_mind_controlled_slime_walks_by_the_casters_input_attacks_on_fire_and_is_released()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject slime = Npcs.Spawn("Slime", world.Pawn.transform.position + new Vector3(4f, 0f, 10f), 0f);
        var caster = new Caster { Pawn = world.Pawn };
        MindControlOnTrigger orb = Orb(world, caster, slime.transform.position + new Vector3(0f, 1f, -3f));
        world.Frames(15);

        orb.transform.position = slime.transform.position + Vector3.up;
        world.RunUntil(() => caster.Controlled != null, 5);
        var machine = slime.GetComponent<SlimeStateMachine>();
        Assert.True(machine.IsPlayerControlled);
        RunUntilIn<NpcPlayerControlled.MovementState<SlimeStateMachine>>(world, slime, 5);
        Assert.Same(world.Pawn, slime.GetComponent<NpcBehaviour>().ControllingPawn);

        Vector3 start = slime.transform.position;
        world.Do("set Move 0 1");
        world.Frames(25);
        world.Do("set Move 0 0");
        Vector3 moved = slime.transform.position - start;
        Assert.True(moved.z > 0.5f && Mathf.Abs(moved.x) < 0.2f);

        world.Do("press Fire");
        RunUntilIn<NpcPlayerControlled.AttackState<SlimeStateMachine>>(world, slime, 5);
        RunUntilIn<NpcPlayerControlled.MovementState<SlimeStateMachine>>(world, slime, 100);

        machine.SetPlayerControlled(null);
        RunUntilIn<Roaming.IdleState>(world, slime, 5);
        Assert.Null(slime.GetComponent<NpcBehaviour>().ControllingPawn);
    }

    [Fact]
    public void Only_npcs_whose_machine_accepts_a_player_can_be_taken_over()
    {
        using GameWorld world = GameWorld.StartInHub();
        GameObject gargoyle = Npcs.Spawn("Gargoyle", new Vector3(0f, 0f, 14f), 0f);
        GameObject guard = Npcs.Spawn("Guard", new Vector3(4f, 0f, 14f), 0f);
        world.Frames(1);

        Assert.False(MindControlOnTrigger.CanControlNpc(gargoyle.GetComponent<NpcBehaviour>()));
        Assert.True(MindControlOnTrigger.CanControlNpc(guard.GetComponent<NpcBehaviour>()));
        var caster = new Caster { Pawn = world.Pawn };
        MindControlOnTrigger orb = Orb(world, caster, gargoyle.transform.position + new Vector3(0f, 1f, -3f));
        world.Frames(15);
        orb.transform.position = gargoyle.transform.position + Vector3.up;
        world.Frames(5);
        Assert.Null(caster.Controlled);
        orb.transform.position = guard.transform.position + Vector3.up;
        world.RunUntil(() => caster.Controlled == guard.GetComponent<NetworkIdentity>(), 5);
    }

    [Fact]
    public void Every_controllable_npc_moves_and_attacks_for_its_controller()
    {
        using GameWorld world = GameWorld.StartInHub();
        string[] kinds = { "Guard", "Goblin", "Slime", "BombMan", "Goatman", "CursedCouch" };
        for (int i = 0; i < kinds.Length; i++)
        {
            GameObject npc = Npcs.Spawn(kinds[i], new Vector3(-10f + 4f * i, 0f, 14f), 0f);
            world.Frames(1);
            var controllable = (IPlayerControllableNpc)Machine(npc);
            controllable.SetPlayerControlled(world.Pawn);
            world.RunUntil(() => Machine(npc).CurrentState.GetType().Name.StartsWith("Movement"), 5);
            Assert.True(controllable.IsPlayerControlled, kinds[i]);

            world.Do("press Fire");
            world.RunUntil(() => Machine(npc).CurrentState.GetType().Name.StartsWith("Attack"), 5);
            world.RunUntil(() => Machine(npc).CurrentState.GetType().Name.StartsWith("Movement"), 300);
            controllable.SetPlayerControlled(null);
            world.Frames(2);
            Assert.False(controllable.IsPlayerControlled, kinds[i]);
            Object.Destroy(npc);
        }
    }
}
