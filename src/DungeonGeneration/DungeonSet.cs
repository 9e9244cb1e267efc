/*
 * Editor-created asset that holds the prefab lists and switches the generator reads, plus
 * per-level room counts. GetRoomTarget turns a level into a clamped list index and returns a
 * corrected copy of that entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// Everything a dungeon is built from: the room pools, door prefabs and how many rooms to place per level.
    /// </summary>
    [CreateAssetMenu(fileName = "DungeonSet", menuName = "DMDungeonGenerator/Create Dungeon Set", order = 1)]
    public class DungeonSet : ScriptableObject
    {
        /// <summary>
        /// One level's room bounds; GetRoomTarget returns them with 1 &lt;= minCount &lt;=
        /// targetCount.
        /// </summary>
        [System.Serializable]
        public struct RoomTarget
        {
            [Tooltip("Fewer rooms than this fails the attempt")]
            [Min(1)] public int minCount;
            [Tooltip("Generation stops adding rooms once this many are placed")]
            [Min(1)] public int targetCount;

            public RoomTarget(int minCount, int targetCount)
            {
                this.minCount = minCount;
                this.targetCount = targetCount;
            }
        }

        [Header("Rooms")]
        public List<GameObject> spawnRooms = new List<GameObject>();
        public List<GameObject> spawnLayoutRooms = new List<GameObject>();
        public List<GameObject> possibleRooms = new List<GameObject>();
        public List<GameObject> possibleLayoutRooms = new List<GameObject>();
        [Tooltip("Rooms whose every door must connect to the dungeon, placed when closing loops")]
        public List<GameObject> possibleLoopRooms = new List<GameObject>();
        [Tooltip("Rooms that cap doors that lead nowhere")]
        public List<GameObject> deadendRooms = new List<GameObject>();
        public bool useDeadendRooms = true;

        [Header("Doors")]
        public List<GameObject> doors = new List<GameObject>();
        [Tooltip("Door prefabs for doors that could not be connected or capped")]
        public List<GameObject> deadendDoors = new List<GameObject>();
        [Tooltip("Offset of spawned doors from the middle of the door face (right, up, forward)")]
        public Vector3 doorPositionOffset = Vector3.zero;

        [Header("Generation")]
        public DoorSelectionStrategy doorSelectionStrategy = DoorSelectionStrategy.Shuffle;
        [Tooltip("Connect the spawn room's doors before any other door")]
        public bool prioritizeSpawnDoorConnections = true;
        [Tooltip("Room counts by dungeon level; levels past the end use the last entry")]
        public List<RoomTarget> roomTargets = new List<RoomTarget> { new RoomTarget(10, 20) };

        [Header("Environment")]
        public List<GameObject> environmentPrefabs = new List<GameObject>();

        public RoomTarget GetRoomTarget(int dungeonLevel)
        {
            // With no entries configured, every level asks for exactly one room.
            if (roomTargets == null || roomTargets.Count == 0)
            {
                return new RoomTarget(1, 1);
            }

            // Negative levels use the first entry and levels past the end use the last; with two
            // entries, level 5 reads index 1.
            int index = Mathf.Clamp(dungeonLevel, 0, roomTargets.Count - 1);
            // RoomTarget is a struct, so the edits below change this copy and leave the list
            // untouched.
            RoomTarget target = roomTargets[index];
            // The Min attribute only limits inspector input, so the values are corrected here as
            // well: {0, 0} comes back as {1, 1}, and {8, 5} as {8, 8}.
            target.minCount = Mathf.Max(1, target.minCount);
            target.targetCount = Mathf.Max(target.minCount, target.targetCount);
            return target;
        }
    }
}
