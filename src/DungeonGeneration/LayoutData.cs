/*
 * Holds a layout's room entries and the door pairs between them, addressed by room index and door
 * index. ComputeAndCacheDoorConnections rebuilds the pairs from door alignment, and
 * GetValidationStatus checks the entries, their overlaps and the stored pairs. CloneForRuntime and
 * RandomizeRooms give a per-run copy whose room prefabs can be swapped. Connections hold indices
 * rather than references, so reordering rooms changes which doors the stored pairs point at.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// A hand-made arrangement of rooms on the voxel grid, with the doors that join them.
    /// </summary>
    [CreateAssetMenu(fileName = "LayoutData", menuName = "DMDungeonGenerator/Create Layout Data", order = 6)]
    public class LayoutData : ScriptableObject
    {
        public string layoutName = "Layout";
        public List<LayoutRoomEntry> rooms = new List<LayoutRoomEntry>();
        public List<LayoutConnection> doorConnections = new List<LayoutConnection>();

        public List<LayoutConnection> GetDoorConnections()
        {
            return doorConnections;
        }

        /// <summary>
        /// Finds every pair of doors of different rooms that face each other on neighbouring voxels.
        /// </summary>
        public void ComputeAndCacheDoorConnections()
        {
            // The list is rebuilt from scratch, so isLocked, needsKey and approachSide set on
            // earlier connections are lost, and every new pair starts with the defaults.
            doorConnections.Clear();

            var doorsByRoom = new List<List<(Vector3 position, Vector3 direction)>>(rooms.Count);
            foreach (LayoutRoomEntry entry in rooms)
            {
                // Null or invalid entries get an empty list, which keeps the indices of
                // doorsByRoom equal to room indices.
                doorsByRoom.Add(entry != null && entry.IsValid() ? entry.GetDoorPositionsAndDirections() : new List<(Vector3, Vector3)>());
            }

            for (int roomA = 0; roomA < rooms.Count; roomA++)
            {
                // Starting roomB at roomA + 1 visits each pair of rooms once and never pairs a
                // room with itself.
                for (int roomB = roomA + 1; roomB < rooms.Count; roomB++)
                {
                    for (int doorA = 0; doorA < doorsByRoom[roomA].Count; doorA++)
                    {
                        for (int doorB = 0; doorB < doorsByRoom[roomB].Count; doorB++)
                        {
                            // Every aligned pair is added, with no check whether the door already
                            // belongs to another pair.
                            if (LayoutUtilities.AreDoorsAligned(doorsByRoom[roomA][doorA], doorsByRoom[roomB][doorB]))
                            {
                                doorConnections.Add(new LayoutConnection(roomA, doorA, roomB, doorB));
                            }
                        }
                    }
                }
            }
        }

        public bool ValidateLayout()
        {
            return GetValidationStatus().Item1;
        }

        public (bool, string) GetValidationStatus()
        {
            // The checks run in this order and return at the first failure, so one message reports
            // one problem.
            if (rooms == null || rooms.Count == 0)
            {
                return (false, "Layout has no rooms");
            }

            for (int i = 0; i < rooms.Count; i++)
            {
                if (rooms[i] == null || !rooms[i].IsValid())
                {
                    return (false, $"Room entry {i} is invalid (missing prefab/RoomData or rotation not a multiple of 90)");
                }
            }

            // Each pair of rooms is compared once; with n rooms that makes n(n-1)/2 OverlapsWith
            // calls, 45 for 10 rooms.
            for (int i = 0; i < rooms.Count; i++)
            {
                for (int j = i + 1; j < rooms.Count; j++)
                {
                    if (rooms[i].OverlapsWith(rooms[j]))
                    {
                        return (false, $"Rooms {i} ({rooms[i].GetDisplayName()}) and {j} ({rooms[j].GetDisplayName()}) overlap");
                    }
                }
            }

            if (doorConnections != null)
            {
                foreach (LayoutConnection connection in doorConnections)
                {
                    // This is reached only when every entry passed the checks above, so
                    // IsDoorIndexValid never meets a null entry in rooms.
                    if (!IsDoorIndexValid(connection.roomAIndex, connection.doorAIndex) || !IsDoorIndexValid(connection.roomBIndex, connection.doorBIndex))
                    {
                        return (false, $"Connection {connection.roomAIndex}:{connection.doorAIndex} -> {connection.roomBIndex}:{connection.doorBIndex} points at a missing door");
                    }
                }
            }

            return (true, "Layout is valid");
        }

        /// <summary>
        /// A copy to change at runtime without touching the asset.
        /// </summary>
        public LayoutData CloneForRuntime()
        {
            LayoutData clone = CreateInstance<LayoutData>();
            clone.name = name;
            clone.layoutName = layoutName;
            clone.rooms = new List<LayoutRoomEntry>(rooms.Count);
            foreach (LayoutRoomEntry entry in rooms)
            {
                // Null entries stay null so that room indices, and the connections that use them,
                // still line up.
                clone.rooms.Add(entry?.Clone());
            }

            clone.doorConnections = new List<LayoutConnection>(doorConnections?.Count ?? 0);
            if (doorConnections != null)
            {
                foreach (LayoutConnection connection in doorConnections)
                {
                    clone.doorConnections.Add(connection.Clone());
                }
            }

            return clone;
        }

        /// <summary>
        /// Swaps rooms for one of their variants (same voxels and doors), so one layout can look different each time.
        /// </summary>
        public void RandomizeRooms(System.Random random)
        {
            if (random == null)
            {
                return;
            }

            foreach (LayoutRoomEntry entry in rooms)
            {
                RoomData roomData = entry?.GetRoomData();
                if (roomData == null || roomData.Variants == null || roomData.Variants.Count == 0)
                {
                    continue;
                }

                // A pick of 0 keeps the current prefab; with two variants, 0, 1 and 2 each come up
                // with a chance of one in three, and 2 selects Variants[1].
                int pick = random.Next(0, roomData.Variants.Count + 1);
                if (pick == 0)
                {
                    continue;
                }

                GameObject variant = roomData.Variants[pick - 1];
                RoomData variantData = variant != null ? variant.GetComponent<RoomData>() : null;
                // A variant is used only if its voxels and doors match, so door indices keep
                // pointing at the same door positions; otherwise the entry keeps its prefab.
                if (variantData != null && HasSameShape(roomData, variantData))
                {
                    entry.roomPrefab = variant;
                }
            }
        }

        private bool IsDoorIndexValid(int roomIndex, int doorIndex)
        {
            // Out-of-range room indices, negative ones included, fail before any room is read.
            if (roomIndex < 0 || roomIndex >= rooms.Count)
            {
                return false;
            }

            RoomData roomData = rooms[roomIndex].GetRoomData();
            return roomData != null && doorIndex >= 0 && doorIndex < roomData.Doors.Count;
        }

        private static bool HasSameShape(RoomData a, RoomData b)
        {
            // Unequal voxel or door counts fail at once, without building the set below.
            if (a.LocalVoxels.Count != b.LocalVoxels.Count || a.Doors.Count != b.Doors.Count)
            {
                return false;
            }

            // With equal counts, the shapes count as the same when every position of b is in a's
            // set; for example, a at (0,0,0),(1,0,0) matches b at (1,0,0),(0,0,0).
            var voxels = new HashSet<Vector3>();
            foreach (Voxel voxel in a.LocalVoxels)
            {
                voxels.Add(voxel.position);
            }
            foreach (Voxel voxel in b.LocalVoxels)
            {
                if (!voxels.Contains(voxel.position))
                {
                    return false;
                }
            }

            // Doors are compared by index, not as sets: the same doors listed in another order
            // count as a different shape.
            for (int i = 0; i < a.Doors.Count; i++)
            {
                if (a.Doors[i].position != b.Doors[i].position || a.Doors[i].direction != b.Doors[i].direction)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
