/*
 * Generates dungeons through the host panel helpers in DungeonPlay. It checks the generator's
 * rooms, graph and doors, the networked objects spawned at round start and their removal on return
 * to the lobby, the hand-made layout toggle, and dead-end teleport pairs. Layouts are compared as
 * text, so two dungeons count as equal only if every room has the same type, position and rotation
 * in the same order.
 */
using System.Collections.Generic;
using System.Linq;
using DungeonGeneration;
using Host;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZALVIFEN;

// The dungeon generated from the room templates (placement, the extraction room as a special room,
// dead ends capping the open doors, the doors built between rooms), repeatable per seed; the networked
// objects and random parts the rooms spawn when the round starts; a hand-made layout picked in the panel.
[Collection("UnityPlayerLoop")]
public class DungeonTests
{
    /// <summary>
    /// Joins each room as type@position/rotation in the generator's room order, so the string
    /// changes if any room is moved, turned, retyped or reordered.
    /// </summary>
    private static string Structure() => string.Join(" ", DungeonPlay.Rooms.Select(r => $"{r.roomType}@{r.transform.position}/{r.rotation}"));

    [Fact]
    public void A_generated_dungeon_is_connected_without_overlaps_and_repeats_per_seed()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        // Play stays unclickable until a dungeon has been generated.
        Assert.False(world.Player.CanClick("playButton"));
        DungeonPlay.Generate(world, 5);
        Assert.True(world.Player.CanClick("playButton"));
        string first = Structure();

        var cells = new Dictionary<Vector3Int, RoomData>();
        foreach (RoomData room in DungeonPlay.Rooms)
        {
            foreach (Voxel voxel in room.LocalVoxels)
            {
                // The voxel's local position is rotated by the room's rotation and offset by the
                // room's position. It is then divided by the voxel size and rounded, so a world x
                // of 2.6 voxel sizes lands in cell 3, and two rooms rounding into one cell count
                // as an overlap.
                Vector3 world3 = room.transform.position + voxel.position.GetVoxelWorldPos(room.rotation);
                Vector3Int cell = Vector3Int.RoundToInt(world3 / Rooms.VoxelSize);
                // The message is built for every voxel, so the ContainsKey guard keeps the lookup
                // from throwing while the cell is still free.
                Assert.False(cells.ContainsKey(cell), $"{room.name} overlaps {(cells.ContainsKey(cell) ? cells[cell].name : "")} at {cell}");
                cells[cell] = room;
            }
        }

        List<GraphNode> graph = DungeonManager.Instance.Generator.DungeonGraph;
        // Breadth-first search from the first node, which is checked below to be the entrance.
        var reached = new HashSet<GraphNode> { graph[0] };
        var queue = new Queue<GraphNode>(reached);
        while (queue.Count > 0)
        {
            foreach (GraphConnection connection in queue.Dequeue().connections)
            {
                // A connection joining a node to itself is skipped. Otherwise the end not yet
                // reached is taken; if both ends are already reached, Add returns false and
                // nothing is queued.
                GraphNode next = connection.a == connection.b ? null : reached.Contains(connection.a) ? connection.b : connection.a;
                if (next != null && reached.Add(next))
                {
                    queue.Enqueue(next);
                }
            }
        }
        // Reaching every node from the entrance means the room graph is connected.
        Assert.Equal(graph.Count, reached.Count);
        Assert.Equal("Entrance", graph[0].data.roomType);
        GraphNode extraction = Assert.Single(graph, n => n.data.roomType == Rooms.ExtractionRoomType);
        Assert.True(extraction.depth >= 2);
        Assert.Contains(graph, n => n.data.roomType == "DeadEnd");
        // Every door slot between rooms must have a door object built in it.
        Assert.All(DungeonManager.Instance.Generator.AllDoorsData, door => Assert.NotNull(door.spawnedDoor));

        // Another seed, and the rooms used before weigh less; the same seed from the same history (as a client
        // rebuilds the host's dungeon) gives the same dungeon.
        DungeonPlay.Generate(world, 6);
        Assert.NotEqual(first, Structure());
        // Called straight on the generator, bypassing the panel; five frames pass before the
        // layout is read again.
        DungeonManager.Instance.Generator.StartGenerator(5);
        world.Frames(5);
        Assert.Equal(first, Structure());
    }

    [Fact]
    public void Starting_the_round_spawns_the_rooms_objects_and_random_parts()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.Play(world, 5);

        // The extraction circle, sampled a metre above its base, must lie inside the extraction
        // room.
        RoomData extractionRoom = DungeonPlay.Rooms.Single(r => r.roomType == Rooms.ExtractionRoomType);
        Assert.Same(extractionRoom, DungeonManager.Instance.Generator.GetRoomAtPosition(DungeonPlay.ExtractionCircle.transform.position + Vector3.up));
        // A nonzero netId shows that Mirror has spawned the object on the network.
        Assert.NotEqual(0u, DungeonPlay.ExtractionCircle.netId);
        Assert.Equal(DungeonPlay.Rooms.Count(r => r.roomType == "DeadEnd"), Object.FindObjectsByType<TeleportDeadEndCircle>(FindObjectsSortMode.None).Length);
        Assert.All(Object.FindObjectsByType<GameplayDoor>(FindObjectsSortMode.None), door => Assert.NotEqual(0u, door.netId));

        var containers = Object.FindObjectsByType<RoomRandomPartContainer>(FindObjectsSortMode.None);
        // Only Hall rooms hold a random-part container, and each container has exactly one of its
        // two variants spawned.
        Assert.Equal(DungeonPlay.Rooms.Count(r => r.roomType == "Hall"), containers.Length);
        Assert.All(containers, container =>
        {
            RoomRandomPart part = Assert.Single(container.GetComponentsInChildren<RoomRandomPart>());
            Assert.Contains(part.name, new[] { "Pillar(Clone)", "Rubble(Clone)" });
        });

        DungeonPlay.Extract(world);
        world.RunUntil(() => GameManager.Instance.CurrentGameState == GameManager.GameState.Lobby, 300);
        // Two more frames let Unity finish destroying the round's objects, because Object.Destroy
        // takes effect at the end of a frame.
        world.Frames(2);
        Assert.Empty(Object.FindObjectsByType<RoomRandomPartContainer>(FindObjectsSortMode.None));
        Assert.Empty(Object.FindObjectsByType<TeleportExtractionCircle>(FindObjectsSortMode.None));
    }

    [Fact]
    public void The_host_can_pick_a_hand_made_layout_in_the_dungeon_panel()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        UIManager.Instance.uiGame.uiDungeon.GetComponentsInChildren<Toggle>(true).Single(t => t.name == "useLayoutToggle").isOn = true;
        DungeonPlay.Generate(world, 5);

        Assert.Equal(new[] { "Entrance", "Corridor", Rooms.ExtractionRoomType }, DungeonPlay.Rooms.Select(r => r.roomType));
        // The third room in generator order, the extraction room, sits at a fixed position in this
        // layout.
        Assert.Equal(new Vector3(0f, -20f, 20f), DungeonPlay.Rooms[2].transform.position);
    }

    [Fact]
    public void A_dead_end_circle_teleports_to_its_pair()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.Play(world, 2);

        TeleportDeadEndCircle[] circles = Object.FindObjectsByType<TeleportDeadEndCircle>(FindObjectsSortMode.None);
        // At least two circles are needed so that the first one has a partner.
        Assert.True(circles.Length >= 2);
        DungeonPlay.Face(world, circles[0].transform.position);
        world.Do("press Interact");
        // Moving more than 5 m away from the circle marks the teleport. The nearest circle must
        // then be a different one, within 3 m of where the pawn arrived.
        world.RunUntil(() => Vector3.Distance(world.Pawn.transform.position, circles[0].transform.position) > 5f, 300);
        TeleportDeadEndCircle arrived = circles.OrderBy(c => Vector3.Distance(c.transform.position, world.Pawn.transform.position)).First();
        Assert.NotSame(circles[0], arrived);
        Assert.InRange(Vector3.Distance(arrived.transform.position, world.Pawn.transform.position), 0f, 3f);
    }
}
