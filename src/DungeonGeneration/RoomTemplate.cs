/*
 * Read-only generator view of a room prefab: its voxel positions, its doors as indexed
 * DoorTemplates, its bounds and its placement flags, all taken from a RoomData. A plain prefab
 * uses its own RoomData. A layout prefab reuses an existing RoomData only when it has voxels and a
 * cached door mapping, and otherwise builds one through GetRoomData. GetVoxelWorldOffsets caches
 * one offset array per quarter-turn, filled lazily on first request. It prefers RoomData's
 * precomputed deltas for non-layout rooms when their length still matches, and otherwise rotates
 * LocalVoxels itself.
 */
using System.Collections.Generic;
using UnityEngine;
using ZALVIFEN;

namespace DungeonGeneration
{
    /// <summary>
    /// The generator's read-only copy of a room prefab's shape: voxels and doors in local voxel coordinates.
    /// </summary>
    public class RoomTemplate
    {
        private readonly RoomData roomData;
        /// <summary>
        /// Slots stay null until first requested; OverlapDetector reads them for every voxel check.
        /// </summary>
        private readonly Vector3[][] worldOffsets = new Vector3[4][];

        public int TemplateID { get; }
        public string RoomType { get; }
        public RoomTier RoomTier { get; }
        public Bounds LocalBounds { get; }
        public List<Vector3> LocalVoxels { get; }
        public List<DoorTemplate> Doors { get; }
        public GameObject OriginalPrefab { get; }
        public LayoutRoomData LayoutRoom { get; }
        public bool DebugPlacements { get; }
        public bool EnforcePrimaryDoor { get; }
        /// <summary>
        /// Derived only from the prefab name, so two prefabs with the same name share a hash.
        /// </summary>
        public int PrefabNameHash { get; }

        /// <summary>
        /// Layout, loop, dead-end, spawn and rule rooms: kept out of room usage history.
        /// </summary>
        public bool IsStructural { get; internal set; }

        public RoomTemplate(RoomData roomData) : this(roomData, roomData.gameObject, null, roomData.roomTier)
        {
        }

        public RoomTemplate(LayoutRoomData layoutRoomData) : this(GetLayoutRoomData(layoutRoomData), layoutRoomData.gameObject, layoutRoomData, layoutRoomData.roomTier)
        {
        }

        private RoomTemplate(RoomData roomData, GameObject prefab, LayoutRoomData layoutRoom, RoomTier roomTier)
        {
            this.roomData = roomData;
            OriginalPrefab = prefab;
            LayoutRoom = layoutRoom;
            TemplateID = roomData.roomTemplateID;
            RoomType = roomData.roomType ?? "";
            RoomTier = roomTier;
            DebugPlacements = roomData.DebugPlacements;
            EnforcePrimaryDoor = roomData.EnforcePrimaryDoor;
            PrefabNameHash = DeterministicHash.GetStringHash(prefab.name ?? "");
            // Internal setter lets other code in the assembly mark more templates as structural
            // after construction.
            IsStructural = layoutRoom != null || roomData.RoomRules != null;

            // Vector3 values are copied into a new list, so later edits to the RoomData's voxels
            // don't change this template.
            LocalVoxels = new List<Vector3>(roomData.LocalVoxels.Count);
            foreach (Voxel voxel in roomData.LocalVoxels)
            {
                LocalVoxels.Add(voxel.position);
            }

            Doors = new List<DoorTemplate>(roomData.Doors.Count);
            for (int i = 0; i < roomData.Doors.Count; i++)
            {
                Door door = roomData.Doors[i];
                // Index i matches the door's position in RoomData.Doors.
                Doors.Add(new DoorTemplate(i, door.position, door.direction, door.doorType));
            }

            // Also overwrites the bounds field on the RoomData.
            roomData.RecalculateBounds();
            LocalBounds = roomData.bounds;
        }

        /// <summary>
        /// World offsets of the voxels from the room position, for a rotation of 0, 90, 180 or 270 degrees.
        /// </summary>
        public Vector3[] GetVoxelWorldOffsets(float rotation)
        {
            int index = DungeonGeneratorUtils.RotationIndex(rotation);
            if (worldOffsets[index] == null)
            {
                // Layout rooms always rotate their own voxels; the length check guards against
                // deltas computed before the voxel list changed.
                Vector3[] precomputed = LayoutRoom == null ? roomData.GetVoxelDeltas(rotation) : null;
                if (precomputed != null && precomputed.Length == LocalVoxels.Count)
                {
                    worldOffsets[index] = precomputed;
                }
                else
                {
                    var offsets = new Vector3[LocalVoxels.Count];
                    for (int i = 0; i < LocalVoxels.Count; i++)
                    {
                        // Uses the snapped index times 90 rather than the raw rotation, so every
                        // rotation that maps to the same index gets the same array.
                        offsets[i] = LocalVoxels[i].GetVoxelWorldPos(index * 90f);
                    }
                    worldOffsets[index] = offsets;
                }
            }

            return worldOffsets[index];
        }

        private static RoomData GetLayoutRoomData(LayoutRoomData layoutRoomData)
        {
            RoomData existing = layoutRoomData.GetComponent<RoomData>();
            // A RoomData with no voxels, or no cached door mapping, is treated as unusable.
            if (existing != null && existing.LocalVoxels.Count > 0 && layoutRoomData.GetCachedDoorMapping() != null)
            {
                return existing;
            }

            return layoutRoomData.GetRoomData();
        }

        public override string ToString()
        {
            return $"RoomTemplate {RoomType} ({(OriginalPrefab != null ? OriginalPrefab.name : "no prefab")}, id {TemplateID})";
        }
    }
}
