/*
 * Settings, Random and Root are fixed at construction. The room and door lists, the graph and the
 * voxel grid fill up during the attempt, and Reset empties them together.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// What one generation attempt has spawned: room objects, doors, the room graph and the voxel grid.
    /// </summary>
    public class DungeonState
    {
        public DungeonSet Settings { get; }
        public System.Random Random { get; }
        public Transform Root { get; }
        public List<GameObject> AllRooms { get; } = new List<GameObject>();
        public List<Door> AllDoorsData { get; } = new List<Door>();
        public DungeonGraphManager GraphManager { get; } = new DungeonGraphManager();
        public VoxelGridManager VoxelManager { get; } = new VoxelGridManager();

        public DungeonState(DungeonSet settings, System.Random random, Transform root)
        {
            Settings = settings;
            Random = random;
            Root = root;
        }

        public void AddRoom(GameObject room)
        {
            // Null rooms are ignored, but the same room can be added twice, unlike doors in
            // AddDoor.
            if (room != null)
            {
                AllRooms.Add(room);
            }
        }

        public void AddDoor(Door door)
        {
            if (door != null && !AllDoorsData.Contains(door))
            {
                AllDoorsData.Add(door);
            }
        }

        public void Reset()
        {
            // Reset only empties the collections: the GameObjects in AllRooms are not destroyed,
            // and Random keeps its place in its sequence.
            AllRooms.Clear();
            AllDoorsData.Clear();
            GraphManager.Clear();
            VoxelManager.Clear();
        }
    }
}
