using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// Voxel grid math shared by the generator, the builder and the pathfinding.
    /// Local voxel coordinates are whole numbers; world positions are voxel coordinates times VoxelScale.
    /// Rotations are around the Y axis, as Unity's Quaternion.AngleAxis(rotation, Vector3.up).
    /// </summary>
    public static class DungeonGeneratorUtils
    {
        /// <summary>
        /// World units per voxel edge. Example: local voxel (1, 0, 2) is 4, 0, 8 from the room
        /// origin before rotation.
        /// </summary>
        public const float VoxelScale = 4f;

        /// <summary>
        /// Key IDs wrap around this table, so key 8 gets the same colour as key 0.
        /// </summary>
        private static readonly Color[] KeyColors =
        {
            new Color(0.90f, 0.20f, 0.20f),
            new Color(0.20f, 0.45f, 0.95f),
            new Color(0.25f, 0.80f, 0.30f),
            new Color(0.95f, 0.85f, 0.20f),
            new Color(0.70f, 0.30f, 0.90f),
            new Color(0.95f, 0.55f, 0.15f),
            new Color(0.20f, 0.85f, 0.85f),
            new Color(0.95f, 0.40f, 0.70f)
        };

        /// <summary>
        /// 0, 1, 2 or 3 for a rotation of 0, 90, 180 or 270 degrees (any multiple of 90, negative too).
        /// </summary>
        public static int RotationIndex(float rotation)
        {
            // Rounding before the modulo lets 89.9 count as one quarter. C# % keeps the sign of
            // the dividend, so negative turns give -1..-3 and are shifted up. Example: -450 gives
            // -5 % 4 = -1, then 3 (270 degrees).
            int quarter = Mathf.RoundToInt(rotation / 90f) % 4;
            return quarter < 0 ? quarter + 4 : quarter;
        }

        /// <summary>
        /// Rotates a vector around the Y axis, exactly for multiples of 90 degrees.
        /// </summary>
        public static Vector3 RotateY(Vector3 v, float rotation)
        {
            float quarters = rotation / 90f;
            // Quarter turns use swaps and sign flips instead of sin and cos. Otherwise cos(90)
            // would leave a tiny non-zero part, and rotated voxel positions would no longer be
            // whole numbers that compare and hash equal.
            if (Mathf.Approximately(quarters, Mathf.Round(quarters)))
            {
                switch (RotationIndex(rotation))
                {
                    // Same sense as Quaternion.AngleAxis(90, up): +X turns into -Z and +Z into +X.
                    case 1: return new Vector3(v.z, v.y, -v.x);
                    case 2: return new Vector3(-v.x, v.y, -v.z);
                    case 3: return new Vector3(-v.z, v.y, v.x);
                    default: return v;
                }
            }

            // General case for other angles. At 90 degrees, cos = 0 and sin = 1, which gives the
            // same (z, y, -x) as case 1.
            float rad = rotation * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            return new Vector3(v.x * cos + v.z * sin, v.y, v.z * cos - v.x * sin);
        }

        /// <summary>
        /// World offset of a local voxel position in a room with the given rotation.
        /// </summary>
        public static Vector3 GetVoxelWorldPos(this Vector3 localVoxel, float rotation)
        {
            // Gives an offset from the room origin in world units, not a grid position. Example:
            // (1, 0, 0) at 90 degrees is (0, 0, -4).
            return RotateY(localVoxel * VoxelScale, rotation);
        }

        /// <summary>
        /// World direction of a local direction in a room with the given rotation.
        /// </summary>
        public static Vector3 GetVoxelWorldDir(this Vector3 localDirection, float rotation)
        {
            // No scaling, so a unit direction stays unit length.
            return RotateY(localDirection, rotation);
        }

        /// <summary>
        /// The room rotation that makes the door face against the target direction (the direction of the door it connects to).
        /// </summary>
        public static float GetRoomRotation(Vector3 targetDirection, Door doorToRotate)
        {
            Vector3 localDirection = doorToRotate.direction;
            // Turning about Y cannot change a straight up or down door, so any rotation fits and 0
            // is returned.
            if (Mathf.Approximately(Mathf.Abs(localDirection.y), 1f) && localDirection.x == 0f && localDirection.z == 0f)
            {
                return 0f;
            }

            for (int r = 0; r < 4; r++)
            {
                float rotation = r * 90f;
                // Below -0.99 means the two directions are opposite. Example: target +X and door
                // local +Z: 90 degrees gives +X (dot 1), and 270 gives -X (dot -1), so 270 is
                // returned.
                if (Vector3.Dot(targetDirection.normalized, localDirection.GetVoxelWorldDir(rotation).normalized) < -0.99f)
                {
                    return rotation;
                }
            }

            // When no quarter turn fits, such as a diagonal target, the result is the same 0 as a
            // match at 0 degrees.
            return 0f;
        }

        public static bool ValidateRoomData(RoomData roomData)
        {
            // An empty door list passes; a room with no voxels does not.
            return roomData != null && roomData.LocalVoxels != null && roomData.LocalVoxels.Count > 0 && roomData.Doors != null;
        }

        public static Color GetKeyColor(int keyID)
        {
            // Negative IDs wrap too: -1 % 8 is -1, which becomes index 7.
            int index = keyID % KeyColors.Length;
            if (index < 0)
            {
                index += KeyColors.Length;
            }
            return KeyColors[index];
        }

        /// <summary>
        /// World position of the voxel a door of a spawned room sits in. The offset and rotation are added to the room's own.
        /// </summary>
        public static Vector3 GetDoorWorldPosition(Door door, Vector3 offset, float rotation)
        {
            // A door with no parent room is taken as a room at the origin with rotation 0.
            Vector3 roomPosition = door.parent != null ? door.parent.transform.position : Vector3.zero;
            float roomRotation = (door.parent != null ? door.parent.rotation : 0f) + rotation;
            // The extra offset is added in world space and is not rotated.
            return roomPosition + offset + door.position.GetVoxelWorldPos(roomRotation);
        }

        /// <summary>
        /// Where a door prefab goes for a door of a spawned room: the middle of the door's face plus the set's offset
        /// (right, up, forward of the door) and the door's own spawn offset; and the way the door faces.
        /// </summary>
        public static (Vector3 position, Vector3 forward) GetDoorWorldInfoWithOffset(Door door, RoomData room, Vector3 offset)
        {
            return GetDoorWorldInfoWithOffsetFromSource(door, room, door, room, offset);
        }

        /// <summary>
        /// As GetDoorWorldInfoWithOffset, with the door's spawn offset taken from another door (the other side of the connection).
        /// </summary>
        public static (Vector3 position, Vector3 forward) GetDoorWorldInfoWithOffsetFromSource(Door positionDoor, RoomData positionRoom, Door offsetSourceDoor, RoomData offsetSourceRoom, Vector3 offset)
        {
            float roomRotation = positionRoom != null ? positionRoom.rotation : 0f;
            Vector3 roomPosition = positionRoom != null ? positionRoom.transform.position : Vector3.zero;

            Vector3 forward = positionDoor.direction.GetVoxelWorldDir(roomRotation).normalized;
            Vector3 doorVoxel = roomPosition + positionDoor.position.GetVoxelWorldPos(roomRotation);
            // Moves half a voxel (2 units) from the door voxel's centre along the door's facing,
            // onto the face shared with the next voxel.
            Vector3 faceCenter = doorVoxel + forward * (0.5f * VoxelScale);

            Vector3 up = Vector3.up;
            // With forward +Z, right is +X. For a door facing straight up or down the cross
            // product is zero, so right and up collapse and only offset.z applies.
            Vector3 right = Vector3.Cross(up, forward).normalized;
            // Re-derives up at right angles to forward; for a level door it stays world up.
            up = Vector3.Cross(forward, right).normalized;
            Vector3 rotatedOffset = right * offset.x + up * offset.y + forward * offset.z;

            Vector3 spawnOffset = Vector3.zero;
            if (offsetSourceDoor != null)
            {
                // The spawn offset is authored in the source room's frame, so it turns with that
                // room's rotation. Without a source room, the position room's rotation is used.
                float sourceRotation = offsetSourceRoom != null ? offsetSourceRoom.rotation : roomRotation;
                // Rotated but not scaled, so spawnLocalOffset is in world units.
                spawnOffset = offsetSourceDoor.spawnLocalOffset.GetVoxelWorldDir(sourceRotation);
            }

            return (faceCenter + rotatedOffset + spawnOffset, forward);
        }

        /// <summary>
        /// Groups the mesh renderers under each geometry transform by their materials, so each group can be combined into one mesh.
        /// </summary>
        public static List<MaterialGroup> CreateMaterialGroups(List<Transform> geometryTransforms)
        {
            var groups = new List<MaterialGroup>();
            // The key includes the geometry root, so equal materials under different roots stay in
            // separate groups.
            var groupLookup = new Dictionary<(Transform, string), MaterialGroup>();
            // A renderer reachable from nested geometry roots goes only to the first root in the
            // list.
            var claimed = new HashSet<Transform>();

            foreach (Transform geometry in geometryTransforms)
            {
                if (geometry == null)
                {
                    continue;
                }

                foreach (MeshRenderer meshRenderer in geometry.GetComponentsInChildren<MeshRenderer>())
                {
                    Transform meshTransform = meshRenderer.transform;
                    // The root's own renderer is skipped, and so is any renderer without a
                    // MeshFilter, which has no mesh to combine.
                    if (meshTransform == geometry || !claimed.Add(meshTransform) || meshRenderer.GetComponent<MeshFilter>() == null)
                    {
                        continue;
                    }

                    Material[] materials = meshRenderer.sharedMaterials ?? new Material[0];
                    // Grouped by material names, so different materials with the same name share a
                    // group. Empty slots read "none". Example: "Stone_none". No materials at all
                    // gives an empty signature.
                    string signature = string.Join("_", materials.Select(m => m != null ? m.name : "none"));
                    if (!groupLookup.TryGetValue((geometry, signature), out MaterialGroup group))
                    {
                        group = new MaterialGroup(signature, geometry);
                        groupLookup[(geometry, signature)] = group;
                        groups.Add(group);
                    }
                    group.MeshTransforms.Add(meshTransform);
                }
            }

            return groups;
        }
    }
}
