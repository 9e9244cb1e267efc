using UnityEngine;
using System.Collections.Generic;
using System;

namespace DungeonGeneration
{
    /// <summary>
    /// Presents a whole LayoutData as one room. It builds a synthetic RoomData on this GameObject
    /// from the layout's rooms and exposes only doors not used by internal connections. It can swap
    /// to an alternative layout once until reset.
    /// </summary>
    public class LayoutRoomData : MonoBehaviour
    {
        [Header("Layout Configuration")]
        [Tooltip("The layout data to use as a room template")]
        public LayoutData layoutData;
        
        [Header("Door Settings")]
        public DoorType defaultDoorType;

        [Tooltip("Special room type identifier (only used if isSpecialRoom is true)")]
        public string specialRoomType = "";
        
        [Tooltip("Whether this layout room should be treated as a special room type")]
        public bool isSpecialRoom = false;
        
        [Header("Room Tier")]
        public RoomTier roomTier;
        
        [Header("Layout Swapping")]
        [Tooltip("Alternative layouts that can be swapped to. Must have same external interface (voxel footprint and external doors)")]
        public List<LayoutData> swappableLayouts = new List<LayoutData>();
        
        [Tooltip("Chance to swap to an alternative layout (0.0 = never swap, 1.0 = always swap)")]
        [Range(0f, 1f)]
        public float swapChance = 0f;

        [Header("Generation Rules")]
        [Tooltip("Optional rules for this layout room's placement during dungeon generation. If null, the room has no special placement restrictions.")]
        public RoomRules roomRules;

        /// <summary>
        /// These three fields are runtime state and are not saved with the component, so they start
        /// as null, false and null.
        /// </summary>
        [System.NonSerialized]
        private List<(int, int)> _cachedDoorMapping;
        
        [System.NonSerialized]
        private bool _hasPerformedSwap = false;
        
        [System.NonSerialized]
        private LayoutData _currentLayout = null;
        
        /// <summary>
        /// Get RoomData - compatible with DungeonGenerator
        /// </summary>
        public RoomData GetRoomData()
        {
            // Every call rebuilds the RoomData component on this GameObject and replaces the
            // cached mapping. A RoomData returned earlier is that same component and changes with
            // it.
            var (roomData, doorMapping) = CreateSyntheticRoomDataWithMapping();
            _cachedDoorMapping = doorMapping;
            return roomData;
        }
        
        /// <summary>
        /// Get the active layout data, performing swap on first access if needed.
        /// Requires Random parameter for swap decision.
        /// </summary>
        public LayoutData GetActiveLayoutData(System.Random random = null)
        {
            // Perform swap on first access if we have swappable layouts and random
            if (!_hasPerformedSwap && swapChance > 0f && swappableLayouts.Count > 0 && random != null)
            {
                // A call without a Random neither swaps nor marks the swap as done, so a later
                // call with one can still swap.
                PerformSwap(random);
            }
            
            // _currentLayout stays null until a decision is made, for example when swapChance is 0
            // or there are no alternatives. In that case the assigned layoutData is returned.
            return _currentLayout ?? layoutData;
        }
        
        /// <summary>
        /// Perform the swap decision using the provided Random instance.
        /// Called automatically on first GetActiveLayoutData() call with random seeding.
        /// </summary>
        public void PerformSwap(System.Random random)
        {
            // The decision is made once. Later calls return without drawing from random until
            // ResetSwapState runs.
            if (_hasPerformedSwap || swappableLayouts.Count == 0)
                return;
                
            _hasPerformedSwap = true;
            
            // The roll is always drawn but the index only on a swap, so how many values are taken
            // from random depends on the outcome. With swapChance 0.25, a roll of 0.1 swaps and
            // 0.3 does not.
            double roll = random.NextDouble();
            if (roll < swapChance)
            {
                // Next's upper bound is exclusive, so any index from 0 to Count - 1 can be picked.
                int swapIndex = random.Next(0, swappableLayouts.Count);
                var swappedLayout = swappableLayouts[swapIndex];
                
                if (swappedLayout != null)
                {
                    _currentLayout = swappedLayout;
                    DungeonDebug.Log($"LayoutRoomData '{name}': Swapped from '{layoutData.layoutName}' to '{swappedLayout.layoutName}' [roll: {roll:F4}, swapIndex: {swapIndex}]");
                }
                else
                {
                    // A null entry counts as not swapping, and the decision is still final.
                    _currentLayout = layoutData; // Fallback to original
                    DungeonDebug.LogWarning($"LayoutRoomData '{name}': Attempted to swap to null layout at index {swapIndex}, keeping original");
                }
            }
            else
            {
                _currentLayout = layoutData; // Keep original
                DungeonDebug.Log($"LayoutRoomData '{name}': Layout was not swapped [roll: {roll:F4}]");
            }
        }
        
        /// <summary>
        /// Reset swap state. Useful for testing or reusing the component.
        /// </summary>
        public void ResetSwapState()
        {
            // Lets the next GetActiveLayoutData or PerformSwap roll again. It does not rebuild the
            // RoomData.
            _hasPerformedSwap = false;
            _currentLayout = null;
        }
        
        /// <summary>
        /// Get cached door mapping for coordinate transformation. Used by DungeonGenerator.
        /// </summary>
        public List<(int, int)> GetCachedDoorMapping()
        {
            // Null until GetRoomData has run. Entry i holds the layout room index and door index
            // behind Doors[i] of the synthetic RoomData.
            return _cachedDoorMapping;
        }
        
        /// <summary>
        /// Update this LayoutData based on the child RoomData components
        /// </summary>
        /// <returns>The updated LayoutData instance</returns>
        public LayoutData UpdateLayoutFromChildren(LayoutData layoutData)
        {
            // The layoutData parameter is filled here, not the field of the same name.
            List<ChildRoomInfo> childInfos = GatherChildRoomInformation();
            
            if (childInfos.Count == 0)
            {
                DungeonDebug.LogWarning("LayoutRoomData.CreateLayoutFromChildren: No valid child rooms found for '" + name + "'");
                // With no child rooms, null is returned and the given layout is left unchanged.
                return null;
            }
            
            // Existing rooms and connections are replaced, not merged. Entries go in child order,
            // and that order is the room index that connections use.
            layoutData.rooms.Clear();
            layoutData.doorConnections.Clear();
            
            // Convert child room info to layout entries
            foreach (ChildRoomInfo childInfo in childInfos)
            {
                LayoutRoomEntry layoutDataRoom = new LayoutRoomEntry
                {
                    roomPrefab = childInfo.prefab,
                    voxelPosition = childInfo.voxelPosition,
                    rotation = childInfo.rotation
                };
                
                layoutData.rooms.Add(layoutDataRoom);
            }
            
            // Compute and cache door connections at save time
            layoutData.ComputeAndCacheDoorConnections();
            
            // Validate the generated layout
            if (!layoutData.ValidateLayout())
            {
                // A failed validation only warns, and the layout is still returned with its new
                // contents.
                string validationError = layoutData.GetValidationStatus().Item2;
                DungeonDebug.LogWarning("LayoutRoomData.CreateLayoutFromChildren: Generated layout for '" + name + "' failed validation: " + validationError);
            }
            
            return layoutData;
        }
        
        /// <summary>
        /// Gather child room information for layout creation
        /// </summary>
        private List<ChildRoomInfo> GatherChildRoomInformation()
        {
            List<ChildRoomInfo> childInfos = new List<ChildRoomInfo>();
            
            // Iterate through direct children only
            for (int i = 0; i < transform.childCount; i++)
            {
                // Only direct children are read, so rooms nested deeper are left out.
                Transform child = transform.GetChild(i);
                RoomData roomData = child.GetComponent<RoomData>();
                
                // Skip if no RoomData component or if it's this component's own RoomData
                if (roomData == null || roomData.transform == this.transform)
                    continue;
                
                // Get prefab reference
                GameObject prefab = GetPrefabReference(child);
                if (prefab == null)
                {
                    prefab = child.gameObject; // Fallback to the child itself
                }
                
                // Calculate voxel position (world to voxel conversion)
                Vector3 voxelPosition = LayoutUtilities.WorldToVoxelGrid(child.localPosition);
                
                // Calculate rotation (normalize Y rotation to nearest 90-degree increment)
                Quaternion rotation = child.localRotation;
                // Local position and rotation keep the layout independent of where this object
                // sits in the scene. eulerAngles.y lies in [0, 360), so 359.6 rounds to 360 before
                // normalizing.
                int rotationY = LayoutUtilities.NormalizeRotation(Mathf.RoundToInt(rotation.eulerAngles.y));
                
                // Create child info
                ChildRoomInfo childInfo = new ChildRoomInfo
                {
                    transform = child,
                    roomData = roomData,
                    prefab = prefab,
                    voxelPosition = voxelPosition,
                    rotation = rotationY
                };
                
                childInfos.Add(childInfo);
            }
            
            return childInfos;
        }
        
        
        /// <summary>
        /// Get the prefab reference for a child transform
        /// </summary>
        private GameObject GetPrefabReference(Transform child)
        {
            return child.gameObject;
        }
        
        /// <summary>
        /// Structure to hold information about child rooms
        /// </summary>
        private struct ChildRoomInfo
        {
            public Transform transform;
            public RoomData roomData;
            public GameObject prefab;
            public Vector3 voxelPosition;
            public int rotation;
        }
        
        /// <summary>
        /// Create synthetic RoomData by combining the layout data into one room entity.
        /// Returns both the room data and the door mapping for caching.
        /// </summary>
        private (RoomData roomData, List<(int, int)> doorMapping) CreateSyntheticRoomDataWithMapping()
        {
            // This reads _currentLayout directly and never triggers a swap. PerformSwap or
            // GetActiveLayoutData must run first for a swapped layout to be used.
            var activeLayout = _currentLayout ?? layoutData;
            
            // Get or create the RoomData component on this GameObject
            RoomData roomData = GetComponent<RoomData>();
            if (roomData == null)
            {
                // The component is added only once. Later calls clear and refill the same one.
                roomData = gameObject.AddComponent<RoomData>();
            }
            else
            {
                // Clear existing data
                roomData.LocalVoxels.Clear();
                roomData.Doors.Clear();
            }
            
            // Set room template type and tier
            roomData.roomType = isSpecialRoom ? specialRoomType : "Layout";
            roomData.roomTemplateID = -1; // Layout is not from RoomTemplateData
            roomData.roomTier = roomTier;
            
            // Calculate the bounds of the layout to offset voxels from origin
            Bounds layoutBounds = CalculateLayoutBounds(activeLayout);
            
            // Get uncontained door positions and mapping in world space relative to the layout bounds origin
            var (unconnectedDoorData, doorMapping) = GetUnconnectedDoorsWithMapping(layoutBounds, activeLayout);
            
            // First, collect all voxels from all child rooms
            // Track unique grid positions for overlapping voxels
            List<Voxel> voxels = new List<Voxel>();
            // Positions are compared exactly, which relies on snapping giving identical values for
            // the same cell. A cell shared by two rooms is kept once.
            HashSet<Vector3> voxelGridPositions = new HashSet<Vector3>();
            
            for (int i = 0; i < activeLayout.rooms.Count; i++)
            {
                LayoutRoomEntry entry = activeLayout.rooms[i];
                
                if (!entry.IsValid())
                    continue;
                
                // Get the child room data
                RoomData childRoomData = entry.GetRoomData();
                if (childRoomData == null)
                    continue;
                
                Vector3 position = entry.GetDungeonGeneratorWorldPosition();
                int rotation = entry.rotation;
                // Voxels are scaled to world units, rotated about Y, then offset by the room
                // position. A 90° turn maps local (0,0,1) to (1,0,0).
                Matrix4x4 rotationMatrix = Matrix4x4.Rotate(Quaternion.Euler(0, rotation, 0));
                
                foreach (Voxel childVoxel in childRoomData.LocalVoxels)
                {
                    // Transform local voxel to world space
                    Vector3 localVoxel = rotationMatrix.MultiplyPoint(childVoxel.position * DungeonGenerator.voxelScale);
                    // Subtracting the bounds minimum makes the lowest cell 0 on each axis. With
                    // min (-1,0,2), a snapped cell at (0,0,2) is stored as (1,0,0).
                    Vector3 worldVoxel = position + localVoxel;
                    
                    // Snap to grid and make relative to layout bounds origin
                    Vector3 snappedVoxel = LayoutUtilities.WorldToVoxelGrid(worldVoxel) - layoutBounds.min;
                    
                    // Check for overlapping voxels
                    if (voxelGridPositions.Contains(snappedVoxel))
                    {
                        continue;
                    }
                    
                    voxelGridPositions.Add(snappedVoxel);
                    voxels.Add(new Voxel(snappedVoxel));
                }
            }
            
            // Update room data
            roomData.LocalVoxels = voxels;
            
            // Create Door objects from uncontained door info and assign to room
            List<Door> doors = new List<Door>();
            // Doors keep the order of unconnectedDoorData, so Doors[i] matches doorMapping[i].
            for (int i = 0; i < unconnectedDoorData.Count; i++)
            {
                var (position, direction, doorType) = unconnectedDoorData[i];

                Door door = new Door(position, direction, roomData, doorType);
                doors.Add(door);
            }
            roomData.Doors = doors;

            // Recalculate bounds
            roomData.RecalculateBounds();

            // Only the first room entry's prefab decides whether the primary door is enforced.
            if (activeLayout.rooms[0].roomPrefab.GetComponent<RoomData>().EnforcePrimaryDoor)
            {
                roomData.SetEnforcePrimaryDoor(true);
            }
            
            return (roomData, doorMapping);
        }
        
        /// <summary>
        /// Calculate the voxel bounds of the layout by examining all child room voxels and doors
        /// </summary>
        /// <param name="layout">Optional layout to calculate bounds for. If null, uses active layout.</param>
        private Bounds CalculateLayoutBounds(LayoutData layout = null)
        {
            // Bounds are in snapped grid cells and include every room's doors, so after
            // subtracting min no voxel or door offset is negative. With no valid room, the default
            // Bounds at the origin comes back and min is zero.
            var activeLayout = layout ?? _currentLayout ?? layoutData;
            Bounds bounds = new Bounds();
            bool hasValues = false;
            
            for (int i = 0; i < activeLayout.rooms.Count; i++)
            {
                LayoutRoomEntry entry = activeLayout.rooms[i];
                
                if (!entry.IsValid())
                    continue;
                
                RoomData roomData = entry.GetRoomData();
                if (roomData == null)
                    continue;
                
                // Calculate position and rotation transformation
                Vector3 position = entry.GetDungeonGeneratorWorldPosition();
                int rotation = entry.rotation;
                Matrix4x4 rotationMatrix = Matrix4x4.Rotate(Quaternion.Euler(0, rotation, 0));
                
                // Check all voxels in this room
                foreach (Voxel voxel in roomData.LocalVoxels)
                {
                    // Transform local voxel to world space
                    Vector3 localVoxel = rotationMatrix.MultiplyPoint(voxel.position * DungeonGenerator.voxelScale);
                    Vector3 worldVoxel = position + localVoxel;
                    
                    // Snap to grid
                    Vector3 snappedVoxel = LayoutUtilities.WorldToVoxelGrid(worldVoxel);
                    
                    // The first point seeds the box. Encapsulating into the default Bounds would
                    // always pull the origin in.
                    if (!hasValues)
                    {
                        bounds = new Bounds(snappedVoxel, Vector3.zero);
                        hasValues = true;
                    }
                    else
                    {
                        bounds.Encapsulate(snappedVoxel);
                    }
                }
                
                // Also include door positions in bounds calculation
                foreach (Door door in roomData.Doors)
                {
                    // Transform door position to world space
                    Vector3 localDoorPos = rotationMatrix.MultiplyPoint(door.position * DungeonGenerator.voxelScale);
                    Vector3 worldDoorPos = position + localDoorPos;
                    
                    // Snap to grid
                    Vector3 snappedDoorPos = LayoutUtilities.WorldToVoxelGrid(worldDoorPos);
                    
                    if (!hasValues)
                    {
                        bounds = new Bounds(snappedDoorPos, Vector3.zero);
                        hasValues = true;
                    }
                    else
                    {
                        bounds.Encapsulate(snappedDoorPos);
                    }
                }
            }
            
            return bounds;
        }
        
        /// <summary>
        /// Get door positions and directions that are not used by the contained rooms.
        /// </summary>
        /// <param name="layout">Optional layout to get doors for. If null, uses active layout.</param>
        /// <returns>A tuple containing doorData and a door mapping list that indicates which child-room and door indices each uncontained door corresponds to.</returns>
        public (List<(Vector3, Vector3, DoorType)>, List<(int, int)>) GetUnconnectedDoorsWithMapping(Bounds layoutVoxelBounds, LayoutData layout = null, string context = "unknown")
        {
            // Door positions are made relative to layoutVoxelBounds.min. Those bounds must come
            // from the same layout for the offsets to match the synthetic voxels.
            var activeLayout = layout ?? _currentLayout ?? layoutData;
            List<(Vector3, Vector3, DoorType)> doorData = new List<(Vector3, Vector3, DoorType)>();
            List<(int, int)> doorMapping = new List<(int, int)>();
            List<LayoutConnection> doorPairings = activeLayout.GetDoorConnections();
            
            // Build a hash set of internal (non-exposed) doors from LayoutConnection pairings
            // Internal doors are those that are precisely specified in the doorPairings list
            HashSet<(int, int)> internalDoors = new HashSet<(int, int)>();
            // Each endpoint is checked on its own. An endpoint whose room or door index is out of
            // range is ignored, while the other can still be marked internal.
            foreach (LayoutConnection connection in doorPairings)
            {
                // Check if this connection endpoint refers to a valid door
                bool isAExposed = connection.roomAIndex >= 0 && connection.roomAIndex < activeLayout.rooms.Count && 
                                 activeLayout.rooms[connection.roomAIndex].GetRoomData() != null &&
                                 connection.doorAIndex >= 0 && 
                                 connection.doorAIndex < activeLayout.rooms[connection.roomAIndex].GetRoomData().Doors.Count;
                
                bool isBExposed = connection.roomBIndex >= 0 && connection.roomBIndex < activeLayout.rooms.Count && 
                                 activeLayout.rooms[connection.roomBIndex].GetRoomData() != null &&
                                 connection.doorBIndex >= 0 && 
                                 connection.doorBIndex < activeLayout.rooms[connection.roomBIndex].GetRoomData().Doors.Count;
                
                // Add internal connections to the hash set
                if (isAExposed)
                {
                    internalDoors.Add((connection.roomAIndex, connection.doorAIndex));
                }
                if (isBExposed)
                {
                    internalDoors.Add((connection.roomBIndex, connection.doorBIndex));
                }
            }
            
            // Build a flat list of uncontained doors with their world position and direction
            for (int roomIdx = 0; roomIdx < activeLayout.rooms.Count; roomIdx++)
            {
                // roomIdx is the position in rooms, counting entries without RoomData, so mapping
                // indices match connection indices.
                LayoutRoomEntry entry = activeLayout.rooms[roomIdx];
                RoomData roomData = entry.GetRoomData();
                if (roomData == null)
                    continue;
                
                Vector3 position = entry.GetDungeonGeneratorWorldPosition();
                int rotation = entry.rotation;
                Matrix4x4 rotationMatrix = Matrix4x4.Rotate(Quaternion.Euler(0, rotation, 0));
                for (int doorIdx = 0; doorIdx < roomData.Doors.Count; doorIdx++)
                {
                    Door door = roomData.Doors[doorIdx];

                    if (door.doorType == null && defaultDoorType != null)
                    {
                        // This writes into the prefab's own Door, because GetRoomData returns the
                        // prefab's component. It runs before the internal check, so internal doors
                        // get the default as well.
                        door.doorType = defaultDoorType;
                    }

                    // Skip doors that are part of precisely specified internal connections
                    if (internalDoors.Contains((roomIdx, doorIdx)))
                    {
                        continue;
                    }
                    
                    // door.position is relative to the room's local origin
                    Vector3 transformedPosition = LayoutUtilities.WorldToVoxelGrid(position + rotationMatrix.MultiplyPoint(door.position  * DungeonGenerator.voxelScale)) - layoutVoxelBounds.min;
                    // Direction is only rotated, and MultiplyVector ignores translation.
                    Vector3 transformedDirection = rotationMatrix.MultiplyVector(door.direction);
                    doorData.Add((transformedPosition, transformedDirection, door.DoorType));
                    // doorMapping stays index-aligned with doorData.
                    doorMapping.Add((roomIdx, doorIdx)); // Track this door's source indices
                }
            }
            
            return (doorData, doorMapping);
        }
        

        /// <summary>
        /// Check if this layout room is valid for use
        /// </summary>
        public bool IsValid()
        {
            // Only the assigned layoutData is checked here. Swappable layouts are not validated.
            if (layoutData == null)
            {
                DungeonDebug.LogError($"LayoutRoomData '{name}': No layout data assigned");
                return false;
            }
            
            if (!layoutData.ValidateLayout())
            {
                DungeonDebug.LogError($"LayoutRoomData '{name}': Layout data is invalid");
                return false;
            }
            
            if (layoutData.rooms.Count == 0)
            {
                DungeonDebug.LogError($"LayoutRoomData '{name}': Layout has no rooms");
                return false;
            }
            
            return true;
        }
        
        public void DrawDebugVisualization()
        {

        }
        
        /// <summary>
        /// Calculate world-space bounds of the entire layout
        /// </summary>
        private Bounds CalculateLayoutWorldBounds()
        {
            if (layoutData == null || layoutData.rooms.Count == 0)
                return new Bounds();
            
            // Start with first room bounds
            var firstRoom = layoutData.rooms[0];
            var firstRoomData = firstRoom.GetRoomData();
            if (firstRoomData == null)
                return new Bounds();
            
            Vector3 firstWorldPos = firstRoom.GetWorldPosition();
            Quaternion firstRoomRotation = firstRoom.GetRotation();
            Bounds firstBounds = firstRoomData.bounds;
            
            Bounds combinedBounds = new Bounds(
                firstWorldPos + firstRoomRotation * firstBounds.center,
                firstBounds.size
            );
            
            // Encapsulate all other rooms
            for (int i = 1; i < layoutData.rooms.Count; i++)
            {
                var roomEntry = layoutData.rooms[i];
                var roomData = roomEntry.GetRoomData();
                
                if (roomData == null)
                    continue;
                
                Vector3 worldPos = roomEntry.GetWorldPosition();
                Quaternion roomRotation = roomEntry.GetRotation();
                Bounds roomBounds = roomData.bounds;
                
                var transformedBounds = new Bounds(
                    worldPos + roomRotation * roomBounds.center,
                    roomBounds.size
                );
                
                combinedBounds.Encapsulate(transformedBounds);
            }
            
            return combinedBounds;
        }
    }
}
