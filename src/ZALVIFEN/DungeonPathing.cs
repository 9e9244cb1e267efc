/*
 * Answers reachability and route questions over a dungeon's room graph, and turns room routes into
 * world-space point lists for guidance. Room-level queries check the generator, its DungeonGraph
 * and each room's node, then ask the generator's HasPath and read each node's pathfindingWeight.
 * GetPathToTarget rebuilds a room sequence by walking from the end node toward neighbours of lower
 * weight. GetDetailedGuidancePath chains that sequence through connecting doors, asks Unity's
 * NavMesh for the points between each pair of doors, and falls back to straight two-point lines.
 * Every point list is raised by a fixed vertical offset and resampled by interpolation when it
 * exceeds its point budget.
 */
using UnityEngine;
using System.Collections.Generic;
using DungeonGeneration;
using System;
using System.Linq;

namespace ZALVIFEN
{
    /// <summary>
    /// Holds no state; every method reads the generator's graph, connections and node weights as
    /// they are at the moment of the call.
    /// </summary>
    public static class DungeonPathing
    {
        /// <summary>
        /// Checks if a path exists between two given rooms. Handles the case where roomA and roomB are the same.
        /// </summary>
        public static bool CanPathBetweenRooms(
            DungeonGenerator dungeonGenerator,
            RoomData roomA,
            RoomData roomB
        )
        {
            // Checks run in order: generator, graph, rooms, nodes. The first failure logs and
            // returns false, so a false result alone does not tell bad input apart from a missing
            // path.
            if (dungeonGenerator == null)
            {
                Debug.LogError(
                    "[DungeonPathing] DungeonGenerator cannot be null for CanPathBetweenRooms."
                );
                return false;
            }
            // An empty graph is treated like a missing one, but it is logged as a warning rather
            // than an error.
            if (dungeonGenerator.DungeonGraph == null || !dungeonGenerator.DungeonGraph.Any())
            {
                Debug.LogWarning(
                    "[DungeonPathing] Dungeon graph is not available or empty."
                );
                return false;
            }
            if (roomA == null || roomB == null)
            {
                Debug.LogError("[DungeonPathing] One or both rooms are null.");
                return false;
            }
            if (roomA.node == null)
            {
                Debug.LogError(
                    $"[DungeonPathing] Node for roomA ({roomA.name}) is null. Ensure it's part of the generated dungeon graph."
                );
                return false;
            }
            if (roomB.node == null)
            {
                Debug.LogError(
                    $"[DungeonPathing] Node for roomB ({roomB.name}) is null. Ensure it's part of the generated dungeon graph."
                );
                return false;
            }

            // This is a reference comparison. The same RoomData counts as reachable from itself
            // only if its node is in the graph, and HasPath is not consulted.
            if (roomA == roomB)
            {
                return dungeonGenerator.DungeonGraph.Contains(roomA.node);
            }

            // For two different rooms, the answer is whatever the generator's HasPath reports for
            // their nodes.
            return dungeonGenerator.HasPath(roomA.node, roomB.node);
        }

        /// <summary>
        /// Gets a random reachable room from a starting point using a provided Random instance.
        /// </summary>
        public static RoomData GetRandomReachableRoom(
            DungeonGenerator dungeonGenerator,
            System.Random randomInstance,
            RoomData startRoom
        )
        {
            // Any missing argument, including the random source, returns null rather than
            // throwing, so callers must treat null as "no room".
            if (
                dungeonGenerator == null
                || startRoom == null
                || startRoom.node == null
                || randomInstance == null
            )
            {
                Debug.LogError(
                    "[DungeonPathing] Invalid arguments or uninitialized state for GetRandomReachableRoom."
                );
                return null;
            }
            if (
                dungeonGenerator.DungeonGraph == null
                || !dungeonGenerator.DungeonGraph.Any()
            )
            {
                Debug.LogWarning(
                    "[DungeonPathing] Dungeon graph is not available or empty for GetRandomReachableRoom."
                );
                return null;
            }

            List<RoomData> reachableRooms = new List<RoomData>();
            // Each graph node gets its own HasPath query, so the cost is one path query per node.
            foreach (GraphNode node in dungeonGenerator.DungeonGraph)
            {
                // Null nodes, nodes without RoomData and the start node itself are skipped, so the
                // start room is never returned.
                if (
                    node != null
                    && node.data != null
                    && node != startRoom.node
                    && dungeonGenerator.HasPath(startRoom.node, node)
                )
                {
                    reachableRooms.Add(node.data);
                }
            }

            if (reachableRooms.Any())
            {
                // Next(count) yields 0 to count-1, giving each candidate an equal chance; with
                // three candidates, a draw of 2 picks the third.
                return reachableRooms[randomInstance.Next(reachableRooms.Count)];
            }
            // Null is also returned when nothing other than the start passes the test, as in a
            // one-node graph.
            return null;
        }

        /// <summary>
        /// Gets all reachable rooms from a starting point.
        /// </summary>
        public static List<RoomData> GetAllReachableRooms(
            DungeonGenerator dungeonGenerator,
            RoomData startRoom
        )
        {
            // The list is created first so that every early exit returns an empty list instead of
            // null.
            List<RoomData> reachable = new List<RoomData>();
            if (
                dungeonGenerator == null
                || startRoom == null
                || startRoom.node == null
            )
            {
                Debug.LogError(
                    "[DungeonPathing] Invalid arguments or uninitialized state for GetAllReachableRooms."
                );
                return reachable;
            }
            if (
                dungeonGenerator.DungeonGraph == null
                || !dungeonGenerator.DungeonGraph.Any()
            )
            {
                Debug.LogWarning(
                    "[DungeonPathing] Dungeon graph is not available or empty for GetAllReachableRooms."
                );
                return reachable;
            }

            foreach (GraphNode node in dungeonGenerator.DungeonGraph)
            {
                if (node != null && node.data != null)
                {
                    // The start node is added without a HasPath query, so a start room with
                    // RoomData that is in the graph always appears in its own result.
                    if (node == startRoom.node || dungeonGenerator.HasPath(startRoom.node, node))
                    {
                        reachable.Add(node.data);
                    }
                }
            }
            return reachable;
        }

        /// <summary>
        /// Gets a random reachable room that is at least a minimum 'distance' away using the
        /// pathfinding weight, satisfying a custom condition checked by the roomValidator.
        /// </summary>
        /// <param name="dungeonGenerator">The dungeon generator.</param>
        /// <param name="randomInstance">The random number instance to use for selection.</param>
        /// <param name="startRoom">The starting RoomData.</param>
        /// <param name="minDistance">The minimum pathfindingWeight (distance) the target room must have from the start room. Values below 1 are treated as 1.</param>
        /// <param name="roomValidator">Optional function to check if a candidate room is valid based on custom game conditions. If null, no extra validation is applied.</param>
        /// <returns>A valid reachable RoomData if criteria are met, otherwise null.</returns>
        public static RoomData GetRandomRoomAtDistance(
            DungeonGenerator dungeonGenerator,
            System.Random randomInstance,
            RoomData startRoom,
            int minDistance,
            Func<RoomData, bool>
                roomValidator = null
        )
        {
            if (
                dungeonGenerator == null
                || startRoom == null
                || startRoom.node == null
                || randomInstance == null
            )
            {
                Debug.LogError(
                    "[DungeonPathing] Invalid arguments or uninitialized state for GetRandomRoomAtDistance."
                );
                return null;
            }
            // With fewer than two nodes there is no room other than the start to choose.
            if (
                dungeonGenerator.DungeonGraph == null
                || dungeonGenerator.DungeonGraph.Count < 2
            )
            {
                Debug.LogWarning(
                    "[DungeonPathing] Dungeon graph is too small for GetRandomRoomAtDistance."
                );
                return null;
            }
            // Zero and negative minimums become 1, so a requested 0 still excludes candidates
            // whose weight is below 1.
            if (minDistance <= 0)
            {
                minDistance = 1;
            }

            List<RoomData> suitableRooms = new List<RoomData>();

            // The boolean result is discarded. This call therefore matters only through any effect
            // HasPath has on the generator or its nodes before pathfindingWeight is read in the
            // loop below.
            dungeonGenerator.HasPath(
                startRoom.node,
                dungeonGenerator.DungeonGraph.First(n =>
                    n != startRoom.node && n.data != null
                )
            );

            foreach (GraphNode node in dungeonGenerator.DungeonGraph)
            {
                if (node != null && node.data != null && node != startRoom.node)
                {
                    // pathfindingWeight is compared as a distance. For example, with minDistance
                    // 3, reachable nodes weighted 2, 3 and 7 leave the last two as candidates.
                    if (
                        dungeonGenerator.HasPath(startRoom.node, node)
                        && node.pathfindingWeight >= minDistance
                    )
                    {
                        // The validator runs only on rooms already past the reachability and
                        // distance tests, so it is never called for unreachable or nearer rooms.
                        if (roomValidator == null || roomValidator(node.data))
                        {
                            suitableRooms.Add(node.data);
                        }
                    }
                }
            }

            if (suitableRooms.Any())
            {
                // Each suitable room has an equal chance, drawn from the caller's Random so
                // results repeat with the same seed.
                return suitableRooms[randomInstance.Next(suitableRooms.Count)];
            }
            else
            {
                RoomData fallbackRoom = null;
                // The maximum starts at -1 so that the first reachable room with a weight of 0 or
                // more beats it.
                float maxFoundDist = -1f;

                foreach (
                    var node in dungeonGenerator.DungeonGraph.Where(n =>
                        n != null && n.data != null && n != startRoom.node
                    )
                )
                {
                    if (dungeonGenerator.HasPath(startRoom.node, node))
                    {
                        // Strict greater-than keeps the first room found among equal weights, in
                        // graph order. The validator is consulted only when a room would raise the
                        // maximum, so it may not see every room. For example, with minDistance 5
                        // and valid reachable weights 2 then 4, the weight-4 room is returned and
                        // logged as Distance: 4.
                        if (node.pathfindingWeight > maxFoundDist)
                        {
                            if (roomValidator == null || roomValidator(node.data))
                            {
                                maxFoundDist = node.pathfindingWeight;
                                fallbackRoom = node.data;
                            }
                        }
                    }
                }

                if (fallbackRoom != null)
                {
                    Debug.LogWarning(
                        $"[DungeonPathing] Could not find a room at least {minDistance} away satisfying criteria. Returning furthest valid room instead (Distance: {maxFoundDist})."
                    );
                    return fallbackRoom;
                }

                // This is reached when no reachable room both passes the validator and has a
                // weight above -1.
                Debug.LogWarning(
                    "[DungeonPathing] GetRandomRoomAtDistance: No suitable room found meeting all criteria."
                );
                return null;
            }
        }

        /// <summary>
        /// Gets the shortest path as a list of RoomData from startRoom to endRoom.
        /// Returns an empty list if no path is found or inputs are invalid.
        /// </summary>
        public static List<RoomData> GetPathToTarget(
            DungeonGenerator dungeonGenerator,
            RoomData startRoom,
            RoomData endRoom
        )
        {
            // Every failure path returns an empty list, never null, so callers can test Count
            // alone.
            List<RoomData> path = new List<RoomData>();
            if (
                dungeonGenerator == null
                || startRoom == null
                || endRoom == null
                || startRoom.node == null
                || endRoom.node == null
            )
            {
                Debug.LogError(
                    "[DungeonPathing] Invalid arguments for GetPathToTarget."
                );
                return path;
            }
            // The same RoomData gives a one-room path without touching the graph.
            if (startRoom == endRoom)
            {
                path.Add(startRoom);
                return path;
            }
            // A negative weight on the end node also counts as no path, since the walk below
            // ignores nodes with negative weight.
            if (!dungeonGenerator.HasPath(startRoom.node, endRoom.node) || endRoom.node.pathfindingWeight < 0)
            {
                Debug.LogWarning(
                    $"[DungeonPathing] No path found between {startRoom.name} and {endRoom.name}."
                );
                return path;
            }

            // The walk goes backwards from end to start, appending each room, and at every node
            // steps to the open neighbour with the lowest non-negative pathfindingWeight. For
            // example, neighbours weighted 4 and 2 lead to the 2.
            GraphNode current = endRoom.node;
            while (current != null && current != startRoom.node)
            {
                // A node without RoomData aborts the whole result instead of producing a path with
                // a gap.
                if (current.data != null)
                    path.Add(current.data);
                else
                {
                    Debug.LogError("[DungeonPathing] Node in path has no RoomData.");
                    return new List<RoomData>();
                }

                GraphNode nextStep = null;
                float lowestWeight = float.MaxValue;
                foreach (GraphConnection conn in current.connections)
                {
                    if (conn.open)
                    {
                        // A connection stores both ends, so the neighbour is whichever end is not
                        // the current node.
                        GraphNode neighbor =
                            conn.a == current ? conn.b : conn.a;
                        // Strict less-than keeps the earliest connection when two neighbours share
                        // the lowest weight.
                        if (
                            neighbor != null
                            && neighbor.pathfindingWeight >= 0
                            && neighbor.pathfindingWeight < lowestWeight
                        )
                        {
                            lowestWeight = neighbor.pathfindingWeight;
                            nextStep = neighbor;
                        }
                    }
                }

                // If no open neighbour has a non-negative weight, the route cannot be continued
                // and an empty list is returned.
                if (nextStep == null && current != startRoom.node)
                {
                    Debug.LogError(
                        $"[DungeonPathing] Path reconstruction failed. Could not find next step from {current?.data?.name}. Start: {startRoom.name}, End: {endRoom.name}, Current Path Weight: {current?.pathfindingWeight}"
                    );
                    return new List<RoomData>();
                }
                current = nextStep;
            }

            // The start room is appended last, so that after the reverse it becomes the first
            // entry.
            if (current == startRoom.node && startRoom.node.data != null)
            {
                path.Add(startRoom.node.data);
            }
            else if (current != startRoom.node)
            {
                Debug.LogError(
                    "[DungeonPathing] Path reconstruction did not end at start room."
                );
                return new List<RoomData>();
            }

            // Reversing makes the list run from start to end; a walk collected as End, B, Start
            // becomes Start, B, End.
            path.Reverse();
            return path;
        }

        /// <summary>
        /// Gets a detailed path between the EXACT world positions of the spawned doors.
        /// </summary>
        public static List<Vector3> GetDetailedPathBetweenDoors(
            DungeonGenerator dungeonGenerator,
            Door startDoor,
            Door endDoor,
            int maxPathPoints = 50,
            float verticalOffset = 0.5f
        )
        {
            // Takes the world positions of the doors' spawned objects and hands them, with the
            // same budget and offset, to the NavMesh path builder.
            Vector3 startPosition = startDoor.spawnedDoor.transform.position;
            Vector3 endPosition = endDoor.spawnedDoor.transform.position;
            return GetDetailedPathBetweenPositions(
                startPosition,
                endPosition,
                maxPathPoints,
                verticalOffset
            );
        }

        /// <summary>
        /// Gets a detailed guidance path from a starting world position through multiple rooms to a target.
        /// </summary>
        public static List<Vector3> GetDetailedGuidancePath(
            DungeonGenerator dungeonGenerator,
            Vector3 startPosition,
            RoomData startRoom,
            RoomData targetRoom,
            int maxPathPoints = 100,
            float verticalOffset = 0.5f
        )
        {
            // The room-level route drives the sequence of door segments; an empty route means
            // there is nothing to guide along.
            List<RoomData> roomPath = GetPathToTarget(
                dungeonGenerator,
                startRoom,
                targetRoom
            );

            if (roomPath == null || roomPath.Count == 0)
            {
                Debug.LogWarning(
                    "[DungeonPathing] No room path found for detailed guidance."
                );
                return new List<Vector3>();
            }

            List<Vector3> detailedPath = new List<Vector3>();

            // The caller's actual position opens the list, raised like every other point.
            detailedPath.Add(startPosition + GetOffset(startPosition, verticalOffset));

            // Each consecutive room pair adds a door-to-door segment, or only the current room's
            // centre when no open door pair connects them; four rooms give three pairs.
            for (int i = 0; i < roomPath.Count - 1; i++)
            {
                RoomData currentRoom = roomPath[i];
                RoomData nextRoom = roomPath[i + 1];

                if (
                    FindConnectingDoors(
                        currentRoom,
                        nextRoom,
                        out Door currentDoor,
                        out Door nextDoor
                    )
                )
                {
                    // Each segment gets maxPathPoints divided by the room count, with a minimum of
                    // 2. With 100 points and 4 rooms that is 25 per segment; with 60 rooms the
                    // share of 1 is raised to 2.
                    List<Vector3> roomConnectionPath = GetDetailedPathBetweenDoors(
                        dungeonGenerator,
                        currentDoor,
                        nextDoor,
                        Mathf.Max(2, maxPathPoints / roomPath.Count),
                        verticalOffset
                    );
                    detailedPath.AddRange(roomConnectionPath);
                }
                else
                {
                    detailedPath.Add(
                        currentRoom.transform.position
                            + GetOffset(currentRoom.transform.position, verticalOffset)
                    );
                }
            }

            // The target room's transform position always closes the list, after the last door
            // segment.
            detailedPath.Add(
                targetRoom.transform.position
                    + GetOffset(targetRoom.transform.position, verticalOffset)
            );

            // The segments, plus the start and end points, can exceed the budget, so the combined
            // list is resampled once more.
            if (detailedPath.Count <= maxPathPoints)
            {
                return detailedPath;
            }
            else
            {
                return SimplifyPath(detailedPath, maxPathPoints);
            }
        }

        /// <summary>
        /// Looks for an open, door-bearing connection that joins the two rooms in either direction.
        /// It searches roomA's connections first and then roomB's with the same predicate; true is
        /// returned only when both lookups yield a door.
        /// </summary>
        private static bool FindConnectingDoors(
            RoomData roomA,
            RoomData roomB,
            out Door doorA,
            out Door doorB
        )
        {
            doorA = null;
            doorB = null;

            // The null-conditional checks make a missing room or node return false with both doors
            // left null.
            if (roomA?.node == null || roomB?.node == null)
                return false;

            GraphConnection connectionAB = roomA.node.connections.FirstOrDefault(c =>
                c.open
                && c.doorRef != null
                && (
                    (c.a == roomA.node && c.b == roomB.node)
                    || (c.b == roomA.node && c.a == roomB.node)
                )
            );

            if (connectionAB == null)
                return false;

            doorA = connectionAB.doorRef;
            doorB = roomB
                .node.connections.FirstOrDefault(c =>
                    c.open
                    && c.doorRef != null
                    && (
                        (c.a == roomA.node && c.b == roomB.node)
                        || (c.b == roomA.node && c.a == roomB.node)
                    )
                )
                ?.doorRef;

            // doorA is already known to be non-null here, so the result depends only on the second
            // lookup.
            return doorB != null;
        }

        /// <summary>
        /// Resamples a polyline to exactly targetPointCount samples at evenly spaced fractional
        /// indices, interpolating between neighbouring points, so the first and last points are
        /// kept.
        /// </summary>
        private static List<Vector3> SimplifyPath(
            List<Vector3> path,
            int targetPointCount
        )
        {
            if (path.Count <= targetPointCount)
                return new List<Vector3>(path);

            // For example, reducing 11 points to 5 gives a step of 2.5, sampling indices 0, 2.5,
            // 5, 7.5 and 10.
            float step = (float)(path.Count - 1) / (targetPointCount - 1);

            return Enumerable
                .Range(0, targetPointCount)
                .Select(i =>
                {
                    float exactIndex = i * step;
                    int floorIndex = Mathf.FloorToInt(exactIndex);
                    // The clamp keeps the final sample, whose exact index equals the last index,
                    // from reading past the end; floor and ceiling then match and that point is
                    // returned as is.
                    int ceilIndex = Mathf.Min(floorIndex + 1, path.Count - 1);
                    float lerpFactor = exactIndex - floorIndex;

                    if (ceilIndex != floorIndex)
                    {
                        // A fractional index such as 2.5 yields the midpoint of path[2] and
                        // path[3].
                        return Vector3.Lerp(
                            path[floorIndex],
                            path[ceilIndex],
                            lerpFactor
                        );
                    }
                    return path[floorIndex];
                })
                .ToList();
        }

        /// <summary>
        /// Asks the NavMesh for a route over all areas. It uses a straight two-point fallback when
        /// calculation fails, the path is not complete, or fewer than two corners come back.
        /// </summary>
        private static List<Vector3> GetDetailedPathBetweenPositions(
            Vector3 startPosition,
            Vector3 endPosition,
            int maxPathPoints,
            float verticalOffset
        )
        {
            List<Vector3> path = new List<Vector3>();

            var navMeshPath = new UnityEngine.AI.NavMeshPath();
            if (
                !UnityEngine.AI.NavMesh.CalculatePath(
                    startPosition,
                    endPosition,
                    UnityEngine.AI.NavMesh.AllAreas,
                    navMeshPath
                )
            )
            {
                Debug.LogWarning(
                    "[DungeonPathing] Could not calculate NavMesh path."
                );
                return CreateFallbackPath(
                    startPosition,
                    endPosition,
                    verticalOffset
                );
            }

            // Partial or invalid paths are rejected even when CalculatePath returned true.
            if (
                navMeshPath.status
                != UnityEngine.AI.NavMeshPathStatus.PathComplete
            )
            {
                Debug.LogWarning(
                    $"[DungeonPathing] NavMesh path incomplete. Status: {navMeshPath.status}"
                );
                return CreateFallbackPath(
                    startPosition,
                    endPosition,
                    verticalOffset
                );
            }

            Vector3[] corners = navMeshPath.corners;

            if (corners.Length < 2)
            {
                return CreateFallbackPath(
                    startPosition,
                    endPosition,
                    verticalOffset
                );
            }

            // The list is the start, every corner, then the end, each raised; three corners give
            // five points before any resampling.
            path.Add(startPosition + GetOffset(startPosition, verticalOffset));

            path.AddRange(
                corners.Select(corner => corner + GetOffset(corner, verticalOffset))
            );

            path.Add(endPosition + GetOffset(endPosition, verticalOffset));

            if (path.Count <= maxPathPoints)
            {
                return path;
            }
            else
            {
                return SimplifyPath(path, maxPathPoints);
            }
        }

        /// <summary>
        /// A straight two-point line from start to end, raised by the same offset as the NavMesh
        /// points.
        /// </summary>
        private static List<Vector3> CreateFallbackPath(
            Vector3 startPosition,
            Vector3 endPosition,
            float verticalOffset
        )
        {
            return new List<Vector3>
            {
                startPosition + GetOffset(startPosition, verticalOffset),
                endPosition + GetOffset(endPosition, verticalOffset),
            };
        }

        /// <summary>
        /// Returns straight up scaled by offsetDistance. The position does not affect the result,
        /// so every point here is lifted by the same amount.
        /// </summary>
        private static Vector3 GetOffset(Vector3 position, float offsetDistance)
        {
            return Vector3.up * offsetDistance;
        }
    }
}
