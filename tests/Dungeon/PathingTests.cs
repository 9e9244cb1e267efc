/*
 * Plays the seed-5 dungeon and checks two path queries: the guidance path from the pawn to the
 * extraction room, and the voxel-grid path from the pawn to the extraction circle. Before any
 * dungeon exists, the guidance query must fail.
 */
using System.Collections.Generic;
using System.Linq;
using DungeonGeneration;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// Paths through the generated dungeon: the guidance path from the player's room to the extraction
// room (door to door, as the guidance spell asks for it) and the A* path over the dungeon's voxel grid.
[Collection("UnityPlayerLoop")]
public class PathingTests
{
    [Fact]
    public void Paths_lead_from_the_entrance_to_the_extraction_room_and_nowhere_outside_the_dungeon()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        // One guidance entry aims at the extraction room type, with a filter that accepts any
        // room.
        var guidance = new[] { new DungeonGameplay.RoomGuidance(Host.Rooms.ExtractionRoomType, room => true) };
        Assert.False(DungeonGameplay.Instance.TryGetGuidancePath(world.Pawn.transform, guidance, out _));
        DungeonPlay.Play(world, 5);
        DungeonGenerator generator = DungeonManager.Instance.Generator;
        RoomData target = DungeonPlay.Rooms.Single(r => r.roomType == Host.Rooms.ExtractionRoomType);
        // Guidance points are lifted 1.5 m, so expected positions get the same offset.
        Vector3 up = Vector3.up * 1.5f;

        Assert.True(DungeonGameplay.Instance.TryGetGuidancePath(world.Pawn.transform, guidance, out Vector3[] path));
        Assert.Equal(world.Pawn.transform.position + up, path[0]);
        Assert.Equal(target.transform.position + up, path[^1]);
        var doors = generator.AllDoorsData.Where(d => d.spawnedDoor != null).Select(d => d.spawnedDoor.transform.position + up).ToList();
        // Between the two ends, each point must be a spawned door, so the path runs door to door.
        Assert.All(path.Skip(1).SkipLast(1), point => Assert.Contains(point, doors));

        Vector3 start = world.Pawn.transform.position + Vector3.up;
        Vector3 end = DungeonPlay.ExtractionCircle.transform.position + Vector3.up;
        VoxelGridManager grid = generator.GetVoxelManager();
        List<Vector3> steps = grid.FindGraphBasedPath(start, end, generator.DungeonState.GraphManager);
        Assert.Equal(start, steps[0]);
        Assert.Equal(end, steps[^1]);
        for (int i = 1; i < steps.Count; i++)
        {
            Assert.True(grid.IsVoxelOccupied(steps[i]));
            // Neighbouring steps may be at most 1.5 voxel sizes apart. That admits a diagonal in a
            // plane (about 1.41) but not one through a cube's corner (about 1.73).
            Assert.InRange(Vector3.Distance(steps[i - 1], steps[i]), 0f, Host.Rooms.VoxelSize * 1.5f);
            RoomData from = generator.GetRoomAtPosition(steps[i - 1]);
            RoomData to = generator.GetRoomAtPosition(steps[i]);
            // A step may stay in its room or cross only into a room joined to it in the graph.
            Assert.True(from == to || from.node.connections.Any(c => c.a == to.node || c.b == to.node), $"{from.name} to {to.name}");
        }

        // A target the grid cannot reach must give an empty list; the origin serves as that target
        // here.
        Assert.Empty(grid.FindPath(start, Vector3.zero, 0f, PathfindingBias.None));
    }
}
