/*
 * Records occupied voxel cells, keyed by position snapped to the voxel scale and mapped to an
 * owning RoomData or null, and keeps a box padded by two voxels around them. Occupied cells are
 * the walkable space for VoxelAStar, since IsVoxelWalkable and GetVoxelState both reduce to key
 * presence. FindPath runs the voxel search inside the current box. FindGraphBasedPath first orders
 * rooms by breadth-first search over the dungeon graph, then joins voxel paths between successive
 * door positions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DungeonGeneration {
    public class VoxelGridManager : IVoxelManager {
        // --- MEMBERS ---
        private Dictionary<Vector3, RoomData> voxelGrid = new Dictionary<Vector3, RoomData>();
        /// <summary>
        /// Grown by each AddVoxel and rebuilt in full by InitializeDungeonBounds.
        /// </summary>
        private Bounds dungeonBounds;
        public float VoxelScale => DungeonGeneratorUtils.VoxelScale;

        /// <summary>
        /// Same snapping as VoxelAStar, so keys here match the positions the search queries.
        /// </summary>
        private Vector3 GetGridPosition( Vector3 worldPos ) {
            return new Vector3(
                Mathf.Round( worldPos.x / VoxelScale ) * VoxelScale,
                Mathf.Round( worldPos.y / VoxelScale ) * VoxelScale,
                Mathf.Round( worldPos.z / VoxelScale ) * VoxelScale
            );
        }

        public void Clear() {
            voxelGrid.Clear();
        }

        /// <summary>
        /// Each voxel is rotated about the room's own origin before the offset is added. Invalid
        /// room data is logged and nothing is added.
        /// </summary>
        public void AddRoomVoxels( RoomData roomData, Vector3 worldOffset, float rotation ) {
            if( !DungeonGeneratorUtils.ValidateRoomData( roomData ) ) {
                Debug.LogError( $"VoxelGridManager:: Cannot add voxels for invalid room data: {(roomData?.name ?? "null")}" );
                return;
            }

            for( int i = 0; i < roomData.LocalVoxels.Count; i++ ) {
                Vector3 localVoxelPos = roomData.LocalVoxels[i].position;
                Vector3 rotatedLocalPos = DungeonGeneratorUtils.GetVoxelWorldPos( localVoxelPos, rotation );
                Vector3 worldPos = rotatedLocalPos + worldOffset;

                AddVoxel( worldPos, roomData );
            }
        }

        /// <summary>
        /// These voxels get no owning RoomData, so GetRoomAtPosition returns null for them although
        /// they are walkable.
        /// </summary>
        public void AddRoomVoxels( IRoom room, Vector3 position, float rotation ) {
            IEnumerable<Vector3> localVoxels = room.GetLocalVoxels();
            foreach( Vector3 localVoxel in localVoxels ) {
                Vector3 rotatedLocalPos = DungeonGeneratorUtils.GetVoxelWorldPos( localVoxel, rotation );
                Vector3 worldPos = rotatedLocalPos + position;

                AddVoxel( worldPos, null );
            }
        }

        /// <summary>
        /// Replaces any earlier owner; the warning appears only when both the old and the new owner
        /// are non-null. The box grows even when the cell already existed.
        /// </summary>
        public void AddVoxel( Vector3 worldPos, RoomData roomData ) {
            Vector3 gridPos = GetGridPosition( worldPos );

            if( voxelGrid.ContainsKey( gridPos ) ) {
                if( roomData != null && voxelGrid[gridPos] != null ) {
                    Debug.LogWarning( $"VoxelGridManager:: Voxel at {gridPos} already occupied by {voxelGrid[gridPos].name}. Overwriting with {roomData.name}." );
                }
                voxelGrid[gridPos] = roomData;
            }
            else {
                voxelGrid.Add( gridPos, roomData );
            }

            UpdateBoundsIncremental( gridPos );
        }

        public bool IsVoxelOccupied( Vector3 worldPos ) {
            Vector3 gridPos = GetGridPosition( worldPos );
            return voxelGrid.ContainsKey( gridPos );
        }

        public void DrawVoxelGizmos( Color color ) {
            Gizmos.color = color;
            foreach( KeyValuePair<Vector3, RoomData> voxel in voxelGrid ) {
                Gizmos.DrawWireCube( voxel.Key, Vector3.one * VoxelScale );
            }
        }

        public bool IsVoxelWalkable( Vector3 gridPos ) {
            return IsVoxelOccupied( gridPos );
        }

        /// <summary>
        /// An occupied cell reports Air and every empty cell reports Obstacle, so the search treats
        /// space outside rooms as blocked.
        /// </summary>
        public VoxelState GetVoxelState( Vector3 gridPos ) {
            return IsVoxelOccupied( gridPos ) ? VoxelState.Air : VoxelState.Obstacle;
        }

        public UnityEngine.Bounds GetDungeonBounds() {
            return dungeonBounds;
        }

        /// <summary>
        /// With scale 1 and cells at (0,0,0) and (4,0,2), min becomes (-2,-2,-2) and max (6,2,4),
        /// giving center (2,0,1) and size (8,4,6). An empty grid yields a zero-size box.
        /// </summary>
        public void InitializeDungeonBounds() {
            if( voxelGrid.Count == 0 ) {
                dungeonBounds = new Bounds();
                return;
            }

            Vector3 minPos = Vector3.positiveInfinity;
            Vector3 maxPos = Vector3.negativeInfinity;

            foreach( KeyValuePair<Vector3, RoomData> voxel in voxelGrid ) {
                minPos = Vector3.Min( minPos, voxel.Key );
                maxPos = Vector3.Max( maxPos, voxel.Key );
            }

            Vector3 buffer = Vector3.one * VoxelScale * 2f;
            minPos -= buffer;
            maxPos += buffer;

            dungeonBounds = new Bounds( ( minPos + maxPos ) * 0.5f, maxPos - minPos );
        }

        /// <summary>
        /// AddVoxel inserts before calling this, so a count of 1 means the first voxel, including
        /// the first after Clear. In that case the box restarts around it instead of merging with
        /// old bounds.
        /// </summary>
        private void UpdateBoundsIncremental( Vector3 newVoxelPos ) {
            if( voxelGrid.Count == 1 ) {
                Vector3 buffer = Vector3.one * VoxelScale * 2f;
                Vector3 min = newVoxelPos - buffer;
                Vector3 max = newVoxelPos + buffer;
                dungeonBounds = new Bounds( ( min + max ) * 0.5f, max - min );
                return;
            }

            Vector3 currentMin = dungeonBounds.min;
            Vector3 currentMax = dungeonBounds.max;

            Vector3 incrementalBuffer = Vector3.one * VoxelScale * 2f;
            Vector3 newMin = Vector3.Min( currentMin, newVoxelPos - incrementalBuffer );
            Vector3 newMax = Vector3.Max( currentMax, newVoxelPos + incrementalBuffer );

            dungeonBounds = new Bounds( ( newMin + newMax ) * 0.5f, newMax - newMin );
        }

        /// <summary>
        /// A zero-size box, as before any voxel is added, triggers a full rebuild. Failure returns
        /// an empty list, never null.
        /// </summary>
        public List<Vector3> FindPath( Vector3 start, Vector3 end, float maxDistance, PathfindingBias bias ) {
            if( dungeonBounds.size == Vector3.zero ) {
                InitializeDungeonBounds();
            }

            Vector3 boundsMin = dungeonBounds.min;
            Vector3 boundsMax = dungeonBounds.max;

            if( VoxelAStar.FindPath( this, start, end, boundsMin, boundsMax, out List<Vector3> path, out bool success, bias ) && success ) {
                return path;
            }

            return new List<Vector3>();
        }

        /// <summary>
        /// Each case it cannot handle falls back to a single voxel search between start and end.
        /// </summary>
        public List<Vector3> FindGraphBasedPath( Vector3 start, Vector3 end, DungeonGraphManager graphManager, PathfindingBias bias = PathfindingBias.None ) {
            RoomData startRoom = GetRoomAtPosition( start );
            RoomData endRoom = GetRoomAtPosition( end );

            if( startRoom == null || endRoom == null ) {
                Debug.LogWarning( "VoxelGridManager:: FindGraphBasedPath - Start or end position not in any room, falling back to voxel pathfinding" );
                return FindPath( start, end, 0f, bias );
            }

            if( startRoom == endRoom ) {
                return FindPath( start, end, 0f, bias );
            }

            GraphNode startNode = startRoom.node;
            GraphNode endNode = endRoom.node;

            if( startNode == null || endNode == null ) {
                Debug.LogWarning( "VoxelGridManager:: FindGraphBasedPath - Start or end room has no graph node, falling back to voxel pathfinding" );
                return FindPath( start, end, 0f, bias );
            }

            List<GraphNode> graphPath = FindGraphPath( startNode, endNode );
            if( graphPath == null || graphPath.Count < 2 ) {
                Debug.LogWarning( "VoxelGridManager:: FindGraphBasedPath - No graph path found, falling back to voxel pathfinding" );
                return FindPath( start, end, 0f, bias );
            }

            // Waypoints run start, then doors in room order, then end. A door lookup that returns
            // Vector3.zero counts as not found and is skipped.
            List<Vector3> doorPoints = new List<Vector3>();
            doorPoints.Add( start );

            for( int i = 0; i < graphPath.Count - 1; i++ ) {
                GraphNode currentRoom = graphPath[i];
                GraphNode nextRoom = graphPath[i + 1];

                Vector3 exitDoorPosition = FindDoorPositionFromNextRoom( currentRoom, nextRoom );
                if( exitDoorPosition != Vector3.zero ) {
                    doorPoints.Add( exitDoorPosition );
                }
            }

            doorPoints.Add( end );

            List<Vector3> finalPath = new List<Vector3>();
            // A segment's first point equals the previous segment's last one, because VoxelAStar
            // restores the requested endpoints, so that point is removed once before appending. A
            // segment with no path adds nothing.
            for( int i = 0; i < doorPoints.Count - 1; i++ ) {
                List<Vector3> segmentPath = FindPath( doorPoints[i], doorPoints[i + 1], 0f, bias );
                if( segmentPath.Count > 0 ) {
                    if( finalPath.Count > 0 ) {
                        finalPath.RemoveAt( finalPath.Count - 1 );
                    }
                    finalPath.AddRange( segmentPath );
                }
            }

            return finalPath;
        }

        /// <summary>
        /// Air adds the cell with no room only if it is absent, keeping any existing owner, and
        /// Obstacle removes the cell. Other states do nothing, and the bounds are left unchanged.
        /// </summary>
        public void SetVoxelState( Vector3 pos, VoxelState state ) {
            Vector3 gridPos = GetGridPosition( pos );
            if( state == VoxelState.Air ) {
                if( !voxelGrid.ContainsKey( gridPos ) ) {
                    voxelGrid.Add( gridPos, null );
                }
            }
            else if( state == VoxelState.Obstacle ) {
                voxelGrid.Remove( gridPos );
            }
        }

        /// <summary>
        /// Returns null both for empty cells and for occupied cells without an owner.
        /// </summary>
        public RoomData GetRoomAtPosition( Vector3 worldPos ) {
            Vector3 gridPos = GetGridPosition( worldPos );
            return voxelGrid.TryGetValue( gridPos, out RoomData room ) ? room : null;
        }

        // --- PRIVATE METHODS ---
        private List<GraphNode> FindGraphPath( GraphNode start, GraphNode end ) {
            // Breadth-first search over open connections, so the route has the fewest rooms. It
            // returns nodes from start to end inclusive, or null when end is unreachable.
            if( start == null || end == null ) return null;

            // The search flags live on the nodes, so every node reachable from start is reset
            // first.
            HashSet<GraphNode> allNodes = new HashSet<GraphNode>();
            CollectAllNodes( start, allNodes );

            foreach( GraphNode node in allNodes ) {
                node.pathfindingWeight = -1f;
                node.pathfindingProcessed = false;
            }

            Queue<GraphNode> queue = new Queue<GraphNode>();
            Dictionary<GraphNode, GraphNode> cameFrom = new Dictionary<GraphNode, GraphNode>();

            queue.Enqueue( start );
            // pathfindingWeight counts hops from start, and pathfindingProcessed makes sure each
            // node is enqueued once.
            start.pathfindingWeight = 0f;
            start.pathfindingProcessed = true;

            while( queue.Count > 0 ) {
                GraphNode current = queue.Dequeue();

                if( current == end ) {
                    List<GraphNode> path = new List<GraphNode>();
                    GraphNode step = end;

                    // start has no cameFrom entry, which ends the walk back.
                    while( step != null ) {
                        path.Add( step );
                        step = cameFrom.TryGetValue( step, out GraphNode prev ) ? prev : null;
                    }

                    path.Reverse();
                    return path;
                }

                foreach( GraphConnection connection in current.connections ) {
                    if( !connection.open ) continue;

                    // Connections are undirected: the neighbor is whichever end is not the current
                    // node.
                    GraphNode neighbor = connection.a == current ? connection.b : connection.a;

                    if( neighbor != null && !neighbor.pathfindingProcessed ) {
                        neighbor.pathfindingProcessed = true;
                        neighbor.pathfindingWeight = current.pathfindingWeight + 1f;
                        cameFrom[neighbor] = current;
                        queue.Enqueue( neighbor );
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Recursion depth grows with the longest chain of rooms.
        /// </summary>
        private void CollectAllNodes( GraphNode start, HashSet<GraphNode> visited ) {
            if( start == null || visited.Contains( start ) ) return;

            visited.Add( start );

            foreach( GraphConnection connection in start.connections ) {
                if( connection.open ) {
                    GraphNode neighbor = connection.a == start ? connection.b : connection.a;
                    if( neighbor != null ) {
                        CollectAllNodes( neighbor, visited );
                    }
                }
            }
        }

        /// <summary>
        /// Looks for nextRoom's open connection back to currentRoom and converts its door to world
        /// space with zero offset and rotation. Returns Vector3.zero when there is none.
        /// </summary>
        private Vector3 FindDoorPositionFromNextRoom( GraphNode currentRoom, GraphNode nextRoom ) {
            foreach( GraphConnection connection in nextRoom.connections ) {
                if( !connection.open ) continue;

                GraphNode connectedNode = connection.a == nextRoom ? connection.b : connection.a;
                if( connectedNode == currentRoom && connection.doorRef != null ) {
                    return DungeonGeneratorUtils.GetDoorWorldPosition( connection.doorRef, Vector3.zero, 0f );
                }
            }

            return Vector3.zero;
        }

        // --- OTHER METHODS ---
        public bool HasOverlap( List<Vector3> voxels ) {
            // Returns true on the first occupied position; an empty list gives false.
            foreach( Vector3 voxel in voxels ) {
                if( IsVoxelOccupied( voxel ) ) {
                    return true;
                }
            }
            return false;
        }
    }
}
