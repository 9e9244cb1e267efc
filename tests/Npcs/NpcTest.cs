using System;
using Host;
using UnityEngine;
using ZALVIFEN;

// NPCs next to the local pawn in the hub, spawned as the game's spawners do.
public static class NpcTest
{
    // Spawns the kind `distance` in front of the pawn, facing it.
    public static GameObject SpawnFacingPawn(GameWorld world, string kind, float distance)
    {
        Vector3 pawn = world.Pawn.transform.position;
        return Npcs.Spawn(kind, pawn + new Vector3(0f, 0f, distance), 180f);
    }

    public static NetworkStateMachine<IState> Machine(GameObject npc) => npc.GetComponent<NpcBehaviour>().stateMachine;

    public static bool In<TState>(GameObject npc) where TState : class, IState => Machine(npc).CurrentState is TState;

    public static void RunUntilIn<TState>(GameWorld world, GameObject npc, int maxFrames) where TState : class, IState
    {
        world.RunUntil(() => In<TState>(npc), maxFrames);
    }

    // A loose prop (a crate) that the pawn last touched, flying at the given velocity.
    public static Rigidbody ThrownProp(GameWorld world, Vector3 position, Vector3 velocity, float mass = 1f)
    {
        var prop = new GameObject("Crate");
        prop.layer = LayerMask.NameToLayer("Prop");
        prop.transform.position = position;
        prop.AddComponent<SphereCollider>().radius = 0.25f;
        Rigidbody body = prop.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.mass = mass;
        body.linearVelocity = velocity;
        prop.AddComponent<ValuableObject>().SetRecentInteractor(world.Pawn.netId);
        return body;
    }
}
