/*
 * Turns a validated blueprint into scene objects and matching graph data, using a shared
 * DungeonState, a shared System.Random and a fixed call order. BuildDungeonFromBlueprint first
 * instantiates every room and its graph node, keyed by blueprint room ID. Only then does it
 * process connections, because each connection looks up both of its rooms by ID, spawns a door
 * prefab and links a GraphConnection into both nodes. After that it registers each room's doors,
 * spawns dead-end door prefabs and places one environment prefab. Iteration is ordered by room ID,
 * so for a given seed the random draws for door and environment prefabs happen in a repeatable
 * sequence.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DungeonGeneration
{
public class DungeonBuilder
{
    /// <summary>
    /// Parent for every room, door and environment object spawned here.
    /// </summary>
    private Transform parentTransform;
    private DungeonSet generatorSettings;
    /// <summary>
    /// Shared generator; every prefab choice and the environment rotation draw from it, so the
    /// number and order of calls affect all later picks.
    /// </summary>
    private System.Random random;
    private DungeonState dungeonState;
    private float voxelScale;
    /// <summary>
    /// Optional in the constructor, but InstantiateRoom reads its combineRoomMeshes flag for every
    /// room.
    /// </summary>
    private DungeonGenerator generator;

    public DungeonBuilder(Transform parent, DungeonSet settings, System.Random rand, DungeonState state, DungeonGenerator dungeonGenerator = null)
    {
        parentTransform = parent;
        generatorSettings = settings;
        random = rand;
        dungeonState = state;
        generator = dungeonGenerator;
        // Read once at construction; later changes to DungeonGeneratorUtils.VoxelScale do not
        // affect this builder.
        voxelScale = DungeonGeneratorUtils.VoxelScale;
    }

    /// <summary>
    /// Builds a dungeon from a validated blueprint.
    /// </summary>
    public void BuildDungeonFromBlueprint(DungeonBlueprint blueprint)
    {
        // An invalid blueprint is rejected before any room or graph node exists, so the state is
        // left untouched.
        if (!blueprint.isValid)
        {
            DungeonDebug.LogError($"Cannot build dungeon from invalid blueprint: {blueprint.validationMessage}");
            return;
        }

        // Room IDs map to their RoomData and GraphNode so connections can resolve both ends, and
        // the reverse map lets door registration follow the same ID order.
        var roomIdToRoomData = new Dictionary<int, RoomData>();
        var roomIdToGraphNode = new Dictionary<int, GraphNode>();
        var roomDataToOriginalId = new Dictionary<RoomData, int>();

        // Create rooms
        foreach (var placedRoom in blueprint.roomsById.Values.OrderBy(r => r.RoomId))
        {
            var roomData = InstantiateRoom(placedRoom);
            roomIdToRoomData[placedRoom.RoomId] = roomData;

            // A room with no blueprint node gets depth 0.
            var nodeDepth = blueprint.GetNodeByRoomId(placedRoom.RoomId)?.Depth ?? 0;
            var graphNode = CreateGraphNode(roomData, nodeDepth);
            roomIdToGraphNode[placedRoom.RoomId] = graphNode;
            roomDataToOriginalId[roomData] = placedRoom.RoomId;

            dungeonState.GraphManager.AddNode(graphNode);
        }

        // Create connections
        foreach (var placedConnection in blueprint.GetNavigableConnections())
        {
            // Connections whose rooms were not created are skipped inside ProcessPlacedConnection
            // without an error.
            ProcessPlacedConnection(placedConnection, roomIdToRoomData, roomIdToGraphNode);
        }

        // Add doors to dungeon state
        foreach (var room in roomIdToRoomData.Values.OrderBy(rd => roomDataToOriginalId[rd]))
        {
            foreach (var door in room.Doors)
            {
                dungeonState.AddDoor(door);
            }
        }

        SpawnDeadEndDoors(blueprint, roomIdToRoomData);
        SpawnEnvironmentPrefab();
    }

    /// <summary>
    /// Instantiates a room from a placed room.
    /// </summary>
    public RoomData InstantiateRoom(PlacedRoom placedRoom)
    {
        // The prefab is rotated by placedRoom.Rotation degrees about the world Y axis and parented
        // under parentTransform.
        var roomObject = Application.isPlaying
            ? Object.Instantiate(placedRoom.RoomTemplate.OriginalPrefab, placedRoom.Position,
                                Quaternion.AngleAxis(placedRoom.Rotation, Vector3.up), parentTransform)
            : null;

        var roomData = roomObject.GetComponent<RoomData>();
        roomData.rotation = placedRoom.Rotation;
        roomData.roomTemplateID = placedRoom.RoomTemplate.TemplateID;
        // Derived data and bounds are refreshed after rotation and template ID are set, so they
        // reflect the placed instance.
        roomData.UpdateInstantiatedData();
        roomData.RecalculateBounds();

        dungeonState.AddRoom(roomObject);
        // Voxels are registered with the blueprint position and rotation rather than read back
        // from the transform.
        dungeonState.VoxelManager.AddRoomVoxels(roomData, placedRoom.Position, placedRoom.Rotation);

        if (placedRoom.IsLoopRoom)
        {
            // Loop rooms are tinted black when they have a GameplayRoom component.
            roomObject.GetComponent<GameplayRoom>()?.ColorRoom(Color.black);
        }

        if (generator.combineRoomMeshes)
        {
            // Matches any transform under the room, the root included, whose name starts with
            // "geometry" in any letter case.
            var geometryTransforms = roomObject.transform.GetComponentsInChildren<Transform>()
                                              .Where(t => t.name.ToLower().StartsWith("geometry"))
                                              .ToList();
            CombineGeometryTransforms(geometryTransforms, roomData);
        }

        roomData.RegisterWithCulling();
        return roomData;
    }

    /// <summary>
    /// Combines geometry transforms into a single mesh.
    /// </summary>
    private void CombineGeometryTransforms(List<Transform> geometryTransforms, RoomData roomData)
    {
        // Each group carries the transforms to merge, the transform to attach the merged object to
        // and a material signature used in its name.
        var materialGroups = DungeonGeneratorUtils.CreateMaterialGroups(geometryTransforms);
        foreach (var group in materialGroups)
        {
            if (group.MeshTransforms.Count == 0) continue;

            var tempParent = new GameObject($"CombinedMesh_{group.MaterialSignature}");
            // Passing false keeps the new object's identity local transform, so it sits exactly on
            // the group parent.
            tempParent.transform.SetParent(group.ParentTransform, false);

            foreach (var meshTransform in group.MeshTransforms)
            {
                if (meshTransform != null)
                    meshTransform.SetParent(tempParent.transform, true);
            }

            var combiner = tempParent.AddComponent<MeshCombiner>();
            combiner.CreateMultiMaterialMesh = true;
            combiner.DestroyCombinedChildrenMeshComponents = true;
            combiner.CombineMeshes(false);
        }
    }

    /// <summary>
    /// Processes a placed connection from the blueprint.
    /// </summary>
    private void ProcessPlacedConnection(PlacedConnection placedConnection,
        Dictionary<int, RoomData> roomIdToRoomData,
        Dictionary<int, GraphNode> roomIdToGraphNode)
    {
        // If either room ID lacks a room or a node, the connection produces neither a door nor a
        // graph edge.
        var roomIdA = placedConnection.NodeA.PlacedRoom.RoomId;
        var roomIdB = placedConnection.NodeB.PlacedRoom.RoomId;

        if (!roomIdToRoomData.TryGetValue(roomIdA, out var roomA) ||
            !roomIdToRoomData.TryGetValue(roomIdB, out var roomB) ||
            !roomIdToGraphNode.TryGetValue(roomIdA, out var nodeA) ||
            !roomIdToGraphNode.TryGetValue(roomIdB, out var nodeB))
        {
            return;
        }

        var spawnedDoor = CreateDoorConnection(placedConnection, roomA, roomB);
        CreateGraphConnection(nodeA, nodeB, placedConnection, spawnedDoor);
    }

    /// <summary>
    /// Creates a door between two rooms.
    /// </summary>
    public GameObject CreateDoorConnection(PlacedConnection placedConnection, RoomData roomA, RoomData roomB)
    {
        if (roomA == null || roomB == null || roomA.Doors == null || roomB.Doors == null)
            return null;

        if (!placedConnection.ShouldSpawnDoor())
            return null;

        // The prefab is drawn before the door indices are checked, so every connection that passes
        // ShouldSpawnDoor consumes one random number.
        var doorPrefab = generatorSettings.doors[random.Next(0, generatorSettings.doors.Count)];
        Door doorA = null;
        // Out-of-range door indices leave that side null instead of throwing.
        if (placedConnection.DoorAIndex >= 0 && placedConnection.DoorAIndex < roomA.Doors.Count)
        {
            doorA = roomA.Doors[placedConnection.DoorAIndex];
        }
        Door doorB = null;
        if (placedConnection.DoorBIndex >= 0 && placedConnection.DoorBIndex < roomB.Doors.Count)
        {
            doorB = roomB.Doors[placedConnection.DoorBIndex];
        }


        // If doorA is marked exterior and doorB is not, use doorB for positioning
        Door usePositionDoor = doorA;
        RoomData useRoom = roomA;
        // Room B's door is used for position when room A has no door, or when A's door type is
        // exterior and B's is not. Otherwise room A's door is used.
        if (doorB != null && (usePositionDoor == null || (doorB.doorType != null && !doorB.doorType.isExterior &&
            usePositionDoor.doorType != null && usePositionDoor.doorType.isExterior)))
        {
            usePositionDoor = doorB;
            useRoom = roomB;
        }

        float doorAOffset = doorA != null ? doorA.spawnLocalOffset.magnitude : 0f;
        float doorBOffset = doorB != null ? doorB.spawnLocalOffset.magnitude : 0f;
        Door offsetSourceDoor = usePositionDoor;
        RoomData offsetSourceRoom = useRoom;
        // The door with the larger spawnLocalOffset magnitude supplies the offset, and ties go to
        // A. For example, magnitudes 0 and 0.3 pick door B.
        if (doorBOffset > doorAOffset)
        {
            offsetSourceDoor = doorB;
            offsetSourceRoom = roomB;
        }
        else
        {
            offsetSourceDoor = doorA;
            offsetSourceRoom = roomA;
        }


        // Compute door position and direction
        Vector3 normalizedDoorPosition;
        Vector3 forwardVector;
        (normalizedDoorPosition, forwardVector) = offsetSourceDoor != usePositionDoor
            ? DungeonGeneratorUtils.GetDoorWorldInfoWithOffsetFromSource(usePositionDoor, useRoom, offsetSourceDoor, offsetSourceRoom, generatorSettings.doorPositionOffset)
            : DungeonGeneratorUtils.GetDoorWorldInfoWithOffset(usePositionDoor, useRoom, generatorSettings.doorPositionOffset);

        // Compute base position: use reference object if set, else normalized + offsets
        Vector3 worldPosition;
        Vector3 doorLocalOffset = new Vector3(0, 0.5f, 0);
        Quaternion doorRotation = Quaternion.LookRotation(forwardVector);

        // A reference transform overrides the computed position, and doorA's is preferred over
        // doorB's. Rotation still comes from the computed forward vector.
        if (doorA?.referenceTransform != null || doorB?.referenceTransform != null)
        {
            if (doorA?.referenceTransform != null)
            {
                worldPosition = doorA.referenceTransform.position;
            }
            else
            {
                worldPosition = doorB.referenceTransform.position;
            }

        }
        else
        {
            // Lowers the door by half a voxel. With voxelScale 2 it spawns 1 unit below the
            // normalized position.
            worldPosition = normalizedDoorPosition - doorLocalOffset * voxelScale;

        }


        // Instantiate door prefab
        GameObject spawnedDoorObject = Object.Instantiate(
            doorPrefab, worldPosition, doorRotation, parentTransform);

        // Spawn doors with a GameplayDoor are flagged through SetSpawnDoor(true).
        GameplayDoor gameplayDoor = spawnedDoorObject?.GetComponent<GameplayDoor>();
        if (gameplayDoor != null)
        {
            // Configure door
            gameplayDoor.SetSpawnDoor(true);
        }

        return spawnedDoorObject;
    }

    /// <summary>
    /// Creates a graph connection between two graph nodes and links doors and door objects.
    /// </summary>
    public GraphConnection CreateGraphConnection(GraphNode nodeA, GraphNode nodeB, PlacedConnection placedConnection, GameObject spawnedDoor)
    {
        // A locked placed connection becomes a closed graph connection.
        var connection = new GraphConnection
        {
            a = nodeA,
            b = nodeB,
            open = !placedConnection.IsLocked,
            needsKey = placedConnection.NeedsKey,
            approachSide = placedConnection.ApproachSide
        };

        // Find and connect doors
        Door doorA = null;
        DoorTemplate targetDoorTemplateA = placedConnection.DoorA();
        DoorTemplate targetDoorTemplateB = placedConnection.DoorB();
        RoomData roomDataA = nodeA.data;
        RoomData roomDataB = nodeB.data;

        // The door is looked up by the template's index first. The pose-based search below runs
        // only if the index is out of range.
        if (targetDoorTemplateA.DoorIndex >= 0 && targetDoorTemplateA.DoorIndex < roomDataA.Doors.Count)
        {
            doorA = roomDataA.Doors[targetDoorTemplateA.DoorIndex];
        }

        if (doorA == null)
        {
            doorA = FindBestMatchingDoor(roomDataA, targetDoorTemplateA);
        }

        // Only room A's door is stored on the connection, while both doors get the spawned object.
        connection.doorRef = doorA;

        Door doorB = null;
        if (targetDoorTemplateB.DoorIndex >= 0 && targetDoorTemplateB.DoorIndex < roomDataB.Doors.Count)
        {
            doorB = roomDataB.Doors[targetDoorTemplateB.DoorIndex];
        }

        if (doorB == null)
        {
            doorB = FindBestMatchingDoor(roomDataB, targetDoorTemplateB);
        }

        // Both room doors point to the same spawned object, and its GeneratorDoor, if present,
        // points back to this connection.
        if (spawnedDoor != null){
            if (doorA != null)
            {
                doorA.spawnedDoor = spawnedDoor;
            }
            if (doorB != null)
            {
                doorB.spawnedDoor = spawnedDoor;
            }

            GeneratorDoor connectionComponent = spawnedDoor.GetComponent<GeneratorDoor>();
            if (connectionComponent != null)
            {
                connectionComponent.data = connection;
            }
        }

        // Update node connection lists
        nodeA.connections.Add(connection);
        nodeB.connections.Add(connection);
       
        return connection;
    }

    /// <summary>
    /// Creates a graph node for a room and assigns it to roomData. 
    /// </summary>
    public GraphNode CreateGraphNode(RoomData roomData, int depth)
    {
        // Node and room reference each other, so later code can go from either one to the other.
        var graphNode = new GraphNode
        {
            data = roomData
        };
        roomData.node = graphNode;
        graphNode.depth = depth;
        return graphNode;
    }


    /// <summary>
    /// Picks the free door closest in pose to the template. Its score is ten times the direction
    /// distance plus the position distance, and the direction distance allows either facing. An
    /// exact direction match 1.5 units away scores 1.5, while a perpendicular unit direction adds
    /// about 14.1. Doors that already have a spawnedDoor are skipped, ties keep the earlier door,
    /// and the result is null when no door is free.
    /// </summary>
    private Door FindBestMatchingDoor(RoomData roomData, DoorTemplate targetDoorTemplate)
    {
        if (roomData?.Doors == null || targetDoorTemplate == null)
            return null;

        Vector3 targetLocalPos = targetDoorTemplate.LocalPosition;
        Vector3 targetForward = targetDoorTemplate.LocalDirection;

        float minDistance = float.MaxValue;
        Door bestMatch = null;

        foreach (var door in roomData.Doors)
        {
            if (door.spawnedDoor != null) continue;

            float positionDistance = Vector3.Distance(door.LocalPosition, targetLocalPos);

            float forwardAlignment = Mathf.Min(
                Vector3.Distance(door.LocalDirection, targetForward),
                Vector3.Distance(door.LocalDirection, -targetForward)
            );

            float combinedScore = (forwardAlignment * 10f) + positionDistance;

            if (combinedScore < minDistance)
            {
                minDistance = combinedScore;
                bestMatch = door;
            }
        }

        return bestMatch;
    }


    /// <summary>
    /// Spawns doors for deadend rooms using blueprint data.
    /// </summary>
    private void SpawnDeadEndDoors(DungeonBlueprint blueprint, Dictionary<int, RoomData> roomIdToRoomData)
    {
        // Nothing is spawned unless the blueprint lists dead ends and at least one dead-end prefab
        // is configured.
        if (blueprint.deadEndDoors.Count <= 0 || generatorSettings.deadendDoors == null || generatorSettings.deadendDoors.Count == 0)
            return;

        // Spawn each dead-end door from blueprint data
        foreach (var openDoorTemplate in blueprint.deadEndDoors)
        {
            GameObject doorPrefab = generatorSettings.deadendDoors[random.Next(0, generatorSettings.deadendDoors.Count)];
            // A null prefab skips this door, but the random draw has already been used.
            if (doorPrefab == null) continue;

            Vector3 doorWorldPos = openDoorTemplate.GetWorldPosition();
            Vector3 doorDirection = openDoorTemplate.WorldDirection;
            Vector3 forwardVector = doorDirection;
            Vector3 upVector = Vector3.up;
            // Builds a right and up basis around the door direction so the configured offset is
            // applied in the door's own frame.
            Vector3 rightVector = Vector3.Cross(upVector, forwardVector).normalized;
            upVector = Vector3.Cross(forwardVector, rightVector).normalized;

            // For example, doorPositionOffset (0, 0, 0.2) moves the door 0.2 units along its
            // facing.
            Vector3 rotatedOffset = rightVector * generatorSettings.doorPositionOffset.x + upVector * generatorSettings.doorPositionOffset.y + forwardVector * generatorSettings.doorPositionOffset.z;
            Vector3 doorLocalOffset = new Vector3(0, 0.5f, 0);
            // The door is pushed half a voxel outward along its direction, then lowered half a
            // voxel at instantiation.
            Vector3 worldPosition = doorWorldPos + doorDirection * 0.5f * voxelScale + rotatedOffset;

            // Create door connection
            var spawnedDoorObject = Object.Instantiate(doorPrefab,
                worldPosition - doorLocalOffset * voxelScale,
                Quaternion.LookRotation(doorDirection), parentTransform);

            if (spawnedDoorObject != null)
            {
                // Find the corresponding RoomData instance from roomIdToRoomData
                RoomData roomData = null;
                // The owning room is the first by ascending ID whose transform position exactly
                // equals the parent room's placed position.
                foreach (int roomId in roomIdToRoomData.Keys.OrderBy(id => id))
                {
                    var rd = roomIdToRoomData[roomId];
                    if (rd.transform.position == openDoorTemplate.PlacedParentRoom.Position)
                    {
                        roomData = rd;
                        break;
                    }
                }
                if (roomData != null)
                {
                    // Use LocalPosition and LocalDirection for the door
                    Vector3 localPos = openDoorTemplate.LocalPosition;
                    Vector3 localDir = openDoorTemplate.LocalDirection;
                    Door newDoor = new Door(localPos, localDir, roomData, null);
                    newDoor.spawnedDoor = spawnedDoorObject;
                    // The door is registered only when a room matched. Otherwise the spawned
                    // object stays in the scene with no Door record.
                    dungeonState.AddDoor(newDoor);
                }
            }
        }
    }

    /// <summary>
    /// Spawns environment prefabs for the dungeon
    /// </summary>
    private void SpawnEnvironmentPrefab()
    {
        if (generatorSettings?.environmentPrefabs == null || generatorSettings.environmentPrefabs.Count == 0)
        {
            return;
        }

        // Filter out null prefabs
        var validPrefabs = generatorSettings.environmentPrefabs.Where(prefab => prefab != null).ToList();

        if (validPrefabs.Count == 0)
        {
            DungeonDebug.LogWarning("DungeonBuilder: No valid environment prefabs found");
            return;
        }

        // Select a random prefab
        GameObject randomPrefab = validPrefabs[random.Next(0, validPrefabs.Count)];

        // Spawn at the origin
        Vector3 spawnPosition = Vector3.zero;

        // Generate random Y rotation for horizontal planes
        float randomYRotation = random.Next(0, 360);
        Quaternion spawnRotation = Quaternion.Euler(0, randomYRotation, 0);

        // Spawn the prefab
        GameObject.Instantiate(randomPrefab, spawnPosition, spawnRotation, parentTransform);
    }
}
}
