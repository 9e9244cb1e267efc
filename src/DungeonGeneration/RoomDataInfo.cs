/*
 * LayoutRoomEntry describes one room in a layout: a prefab, a position in voxel-grid units and a Y
 * rotation in degrees. Its methods read the RoomData on the prefab and turn these values into
 * positions, rotations, bounds and door placements. There are two position conversions.
 * GetWorldPosition goes through LayoutUtilities.VoxelGridToWorld and feeds bounds and overlap
 * checks. GetDungeonGeneratorWorldPosition scales by DungeonGenerator.voxelScale and feeds door
 * placement.
 */
using UnityEngine;

namespace DungeonGeneration
{
    [System.Serializable]
    public class LayoutRoomEntry
    {
        public GameObject roomPrefab;
        public Vector3 voxelPosition;
        /// <summary>
        /// IsValid rejects any value that LayoutUtilities.NormalizeRotation would change.
        /// </summary>
        public int rotation; // in degrees, should be 0, 90, 180, or 270
        
        public Vector3 GetWorldPosition()
        {
            return LayoutUtilities.VoxelGridToWorld(voxelPosition);
        }

        public Vector3 GetDungeonGeneratorWorldPosition()
        {
            // The voxel position is scaled directly by DungeonGenerator.voxelScale, with no
            // further conversion; for example, (2, 0, -1) with a scale of s gives (2s, 0, -s).
            return voxelPosition * (DungeonGenerator.voxelScale);
        }
        
        public Quaternion GetRotation()
        {
            return Quaternion.Euler(0, rotation, 0);
        }
        
        /// <summary>
        /// Returns null when the prefab is missing or has no RoomData component. Every other method
        /// here treats null as an empty or skipped room.
        /// </summary>
        public RoomData GetRoomData()
        {
            if (roomPrefab == null)
                return null;

            RoomData layoutRoomData = roomPrefab.GetComponent<RoomData>();
            
            if (layoutRoomData == null)
                return null;
            
            return layoutRoomData;
        }
        
        /// <summary>
        /// Get the world-space bounds of this room entry
        /// </summary>
        public Bounds GetWorldBounds()
        {
            var roomData = GetRoomData();
            if (roomData == null)
                return new Bounds();
            
            // roomData.bounds is in the room's local space. All eight corners are transformed
            // because a rotation changes which corners are extreme. For example, local x 0..4 and
            // z 0..2 rotated by 90° about Y become x 0..2 and z -4..0, before the position offset
            // is added.
            Bounds localBounds = roomData.bounds;
            Vector3 position = GetWorldPosition();
            Quaternion rot = GetRotation();
            
            // Transform all corners of the bounding box
            Matrix4x4 transform = Matrix4x4.TRS(position, rot, Vector3.one);
            
            Vector3 min = localBounds.min;
            Vector3 max = localBounds.max;
            
            Vector3[] corners = new Vector3[]
            {
                new Vector3(min.x, min.y, min.z),
                new Vector3(max.x, min.y, min.z),
                new Vector3(min.x, min.y, max.z),
                new Vector3(max.x, min.y, max.z),
                new Vector3(min.x, max.y, min.z),
                new Vector3(max.x, max.y, min.z),
                new Vector3(min.x, max.y, max.z),
                max
            };
            
            Vector3[] transformedCorners = new Vector3[corners.Length];
            for (int i = 0; i < corners.Length; i++)
            {
                transformedCorners[i] = transform.MultiplyPoint(corners[i]);
            }
            
            // The box is seeded from the first transformed corner rather than a default Bounds, so
            // the origin is not pulled into the result.
            Bounds worldBounds = new Bounds(transformedCorners[0], Vector3.zero);
            for (int i = 1; i < transformedCorners.Length; i++)
            {
                worldBounds.Encapsulate(transformedCorners[i]);
            }
            
            return worldBounds;
        }
        
        /// <summary>
        /// Get door positions and directions in world space
        /// </summary>
        public System.Collections.Generic.List<(Vector3 position, Vector3 direction)> GetDoorPositionsAndDirections()
        {
            var roomData = GetRoomData();
            if (roomData == null)
                return new System.Collections.Generic.List<(Vector3, Vector3)>();
            
            var result = new System.Collections.Generic.List<(Vector3, Vector3)>();
            // Door offsets are scaled by voxelScale and then rotated, on top of the
            // generator-space base position. This matches the transform LayoutRoomData applies to
            // door positions.
            Vector3 worldDoorPos = GetDungeonGeneratorWorldPosition();
            Matrix4x4 rotationMatrix = Matrix4x4.Rotate(GetRotation());
            
            foreach (var door in roomData.Doors)
            {
                // Transform door positions to world space
                Vector3 rotatedDoorPos = rotationMatrix.MultiplyPoint(door.position * (DungeonGenerator.voxelScale));
                Vector3 worldPos = worldDoorPos + rotatedDoorPos;
                // MultiplyVector applies only the rotation, so the direction stays a direction and
                // is not offset by position.
                Vector3 worldDirection = rotationMatrix.MultiplyVector(door.direction);
                
                result.Add((worldPos, worldDirection));
            }
            
            return result;
        }
        
        /// <summary>
        /// Check if this room entry overlaps with another
        /// </summary>
        public bool OverlapsWith(LayoutRoomEntry other)
        {
            var roomData = GetRoomData();
            var otherRoomData = other.GetRoomData();
            
            // A missing RoomData on either side is reported as no overlap, not as an error.
            if (roomData == null || otherRoomData == null)
                return false;
            
            return LayoutUtilities.DoRoomsOverlap(
                roomData,
                GetWorldPosition(),
                GetRotation(),
                otherRoomData,
                other.GetWorldPosition(),
                other.GetRotation()
            );
        }
        
        /// <summary>
        /// Get a display name for this room entry
        /// </summary>
        public string GetDisplayName()
        {
            // Falls back to a fixed label when there is no prefab, so ToString still works on
            // incomplete entries.
            if (roomPrefab != null)
            {
                return roomPrefab.name;
            }
            
            return "Unknown Room";
        }
        
        /// <summary>
        /// Validate this room entry
        /// </summary>
        public bool IsValid()
        {
            if (roomPrefab == null)
                return false;
            if (GetRoomData() == null) // Either failed to get RoomData or it's null
                return false;
            
            // Check rotation validity (should be multiple of 90 degrees)
            if (LayoutUtilities.NormalizeRotation(rotation) != rotation)
                return false;
            
            return true;
        }
        
        /// <summary>
        /// Create a copy of this room entry
        /// </summary>
        public LayoutRoomEntry Clone()
        {
            // The prefab reference is shared with the source entry, while the Vector3 and int
            // fields are copied by value.
            return new LayoutRoomEntry
            {
                roomPrefab = this.roomPrefab,
                voxelPosition = this.voxelPosition,
                rotation = this.rotation
            };
        }
        
        public override string ToString()
        {
            return $"{GetDisplayName()} at {voxelPosition} (rotation: {rotation}°)";
        }
    }
}
