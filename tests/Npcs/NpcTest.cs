using System.Linq;
using Host;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZALVIFEN;

// NPCs as the dungeon brings them (and next to the local pawn in the hub, spawned as the game's spawners do).
public static class NpcTest
{
    // A round on the dungeon the host's panel generates from a seed, at the level of a quota's round (0 to 2; an NPC
    // kind comes from the round its tier permits): the seeds the tests take are ones whose dungeon holds their NPC.
    public static GameWorld InDungeon(int level, int seed)
    {
        GameWorld world = DungeonPlay.StartInHub();
        UIDungeon panel = UIManager.Instance.uiGame.uiDungeon;
        // Both controls are found by name, inactive ones included. Single fails if a name is
        // missing or appears twice.
        panel.GetComponentsInChildren<Toggle>(true).Single(t => t.name == "levelOverrideToggle").isOn = true;
        panel.GetComponentsInChildren<TMP_InputField>(true).Single(f => f.name == "levelInputField").text = level.ToString();
        // The panel is set before the round starts, so the level applies to the dungeon built from
        // the seed.
        DungeonPlay.Play(world, seed);
        return world;
    }

    /// <summary>
    /// If no such component is in the scene, this throws on the null and fails the test at its
    /// first use.
    /// </summary>
    public static GameObject Find<T>() where T : Component => Object.FindFirstObjectByType<T>().gameObject;

    /// <summary>
    /// The lookup is 1 m above the pivot, the height every room lookup in these tests uses.
    /// </summary>
    public static string RoomOf(Component thing) => DungeonManager.Instance.Generator.GetRoomAtPosition(thing.transform.position + Vector3.up).roomType;

    public static GameObject[] All<T>() where T : Component => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Select(c => c.gameObject).ToArray();

    // Stands the pawn on a point of the NPC's room (a room voxel, as Rooms.Floor takes it; the dungeon's NPCs stand in
    // their room's first voxel), looking at the NPC; then, if asked, walks up to it until it is within reach.
    public static void InRoom(GameWorld world, GameObject npc, Vector3 voxel, float reach = 0f)
    {
        Transform room = DungeonManager.Instance.Generator.GetRoomAtPosition(npc.transform.position + Vector3.up).transform;
        world.GoTo(room.TransformPoint(Rooms.Floor(voxel)));
        // The pawn aims 1.5 m above the NPC's pivot rather than at its feet.
        world.LookAt(npc.transform.position + Vector3.up * 1.5f);
        // With reach 0 the pawn stays where it was put.
        if (reach > 0f)
        {
            world.Do("set Move 0 1");
            // The pawn walks straight ahead toward the NPC for up to 200 frames. Input is then
            // cleared so it stops inside reach.
            world.RunUntil(() => Vector3.Distance(world.Pawn.transform.position, npc.transform.position) <= reach, 200);
            world.Do("set Move 0 0");
        }
    }

    // Counts the blows the pawn takes.
    public static System.Func<int> Hits(GameWorld world)
    {
        // Each call keeps its own count, starting at zero when it subscribes. The handler stays on
        // the event for the rest of the world's life.
        int hits = 0;
        world.Pawn.Hurtbox.HitEvent += () => hits++;
        return () => hits;
    }

    // Spawns the kind `distance` in front of the pawn, facing it.
    public static GameObject SpawnFacingPawn(GameWorld world, string kind, float distance)
    {
        Vector3 pawn = world.Pawn.transform.position;
        // The NPC is placed along world +z from the pawn, whatever way the pawn faces, and turned
        // 180.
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
        // The crate is put on the Prop layer so it is treated as a prop.
        prop.layer = LayerMask.NameToLayer("Prop");
        prop.transform.position = position;
        prop.AddComponent<SphereCollider>().radius = 0.25f;
        Rigidbody body = prop.AddComponent<Rigidbody>();
        // Gravity is off, so it flies at the given velocity in a straight line.
        body.useGravity = false;
        body.mass = mass;
        body.linearVelocity = velocity;
        // The pawn is recorded as the last to touch it.
        prop.AddComponent<ValuableObject>().SetRecentInteractor(world.Pawn.netId);
        return body;
    }
}
