/*
 * Finds a path between two world positions over the voxel grid with A*. Both ends are clamped into
 * the bounds and snapped to voxel centers, and each must be an occupied voxel of the
 * VoxelGridManager. The search takes the cheapest VoxelNode from a VoxelHeap and expands up to 26
 * neighbors, which are built lazily through a per-call cache keyed by snapped position. Moves are
 * scored with an integer metric that a PathfindingBias can reshape. When the end cell is popped,
 * parent links are followed back to the start, and the requested endpoints replace the snapped
 * ones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DungeonGeneration {
    public static class VoxelAStar {
        /// <summary>
        /// Returns true, with success set, only when the end cell is popped; on any failure path
        /// stays an empty list. It fails when a snapped endpoint is unoccupied, when the open set
        /// empties, or after 10000 expansions.
        /// </summary>
        public static bool FindPath( VoxelGridManager voxelManager, Vector3 startPos, Vector3 endPos, Vector3 boundsMin, Vector3 boundsMax, out List<Vector3> path, out bool success, PathfindingBias bias = PathfindingBias.None ) {
            path = new List<Vector3>();
            success = false;

            float voxelScale = DungeonGeneratorUtils.VoxelScale;
            // Clamping lets an endpoint outside the box search from the nearest in-bounds point;
            // the unclipped originals still go to RetracePath.
            Vector3 clippedStart = ClipToBounds( startPos, boundsMin, boundsMax );
            Vector3 clippedEnd = ClipToBounds( endPos, boundsMin, boundsMax );

            Vector3 startGridPos = GetGridPosition( clippedStart, voxelScale );
            Vector3 endGridPos = GetGridPosition( clippedEnd, voxelScale );

            // IsVoxelWalkable is true only for occupied voxels, so both endpoints must lie inside
            // room volume.
            if( !voxelManager.IsVoxelWalkable( startGridPos ) || !voxelManager.IsVoxelWalkable( endGridPos ) ) {
                return false;
            }

            VoxelNode startNode = CreateNode( clippedStart, voxelManager );
            VoxelNode endNode = CreateNode( clippedEnd, voxelManager );

            if( startNode == null || endNode == null ) {
                return false;
            }

            startNode.gCost = 0;
            startNode.hCost = GetDistanceWithBias( startNode, endNode, bias );
            startNode.parent = null;

            // Holds at most 1000 open nodes at once; closedSet matches nodes by grid coordinates
            // through VoxelNode.Equals.
            VoxelHeap<VoxelNode> openSet = new VoxelHeap<VoxelNode>( 1000 );
            HashSet<VoxelNode> closedSet = new HashSet<VoxelNode>();
            Dictionary<Vector3, VoxelNode> nodeCache = new Dictionary<Vector3, VoxelNode>();

            openSet.Add( startNode );
            nodeCache[startGridPos] = startNode;
            // Caching endNode means a neighbor lookup of that cell returns this same instance. Its
            // parent link is therefore set when the cell is reached, and RetracePath can start
            // from endNode.
            nodeCache[endGridPos] = endNode;

            int maxIterations = 10000;
            int iterations = 0;

            while( openSet.Count > 0 && iterations < maxIterations ) {
                iterations++;

                VoxelNode currentNode = openSet.RemoveFirst();
                closedSet.Add( currentNode );

                // If start and end snap to the same cell, the start node matches here on the first
                // pop.
                if( currentNode.Equals( endNode ) ) {
                    path = RetracePath( startNode, endNode, startPos, endPos );
                    success = true;
                    return true;
                }

                foreach( VoxelNode neighbor in GetNeighbors( currentNode, voxelManager, nodeCache, boundsMin, boundsMax, voxelScale ) ) {
                    if( neighbor == null || neighbor.isObstacle || closedSet.Contains( neighbor ) ) {
                        continue;
                    }

                    // Step cost is the biased cell distance plus the neighbor's penalty, which
                    // CreateNode leaves at 0.
                    int newMovementCostToNeighbor = currentNode.gCost + GetDistanceWithBias( currentNode, neighbor, bias ) + neighbor.movementPenalty;
                    // A first-seen node still has gCost 0, so the Contains test is what admits it;
                    // a known node is updated only when the new route is cheaper.
                    if( newMovementCostToNeighbor < neighbor.gCost || !openSet.Contains( neighbor ) ) {
                        neighbor.gCost = newMovementCostToNeighbor;
                        neighbor.hCost = GetDistanceWithBias( neighbor, endNode, bias );
                        neighbor.parent = currentNode;

                        if( !openSet.Contains( neighbor ) ) {
                            openSet.Add( neighbor );
                        }
                        else {
                            openSet.UpdateItem( neighbor );
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Marks a cell that is not occupied as an obstacle. Grid indices are the snapped
        /// coordinate divided by the scale: with scale 2, x 3.1 snaps to 4, giving gridX 2.
        /// </summary>
        private static VoxelNode CreateNode( Vector3 worldPos, VoxelGridManager voxelManager ) {
            float voxelScale = DungeonGeneratorUtils.VoxelScale;
            Vector3 gridPos = GetGridPosition( worldPos, voxelScale );
            bool isObstacle = voxelManager.GetVoxelState( gridPos ) == VoxelState.Obstacle;

            int gridX = Mathf.RoundToInt( gridPos.x / voxelScale );
            int gridY = Mathf.RoundToInt( gridPos.y / voxelScale );
            int gridZ = Mathf.RoundToInt( gridPos.z / voxelScale );

            return new VoxelNode( gridPos, gridX, gridY, gridZ, isObstacle );
        }

        /// <summary>
        /// Every lookup of one cell during a search shares the same node, with its costs and
        /// parent.
        /// </summary>
        private static VoxelNode GetOrCreateNode( Vector3 worldPos, VoxelGridManager voxelManager, Dictionary<Vector3, VoxelNode> nodeCache ) {
            float voxelScale = DungeonGeneratorUtils.VoxelScale;
            Vector3 gridPos = GetGridPosition( worldPos, voxelScale );
            if( nodeCache.TryGetValue( gridPos, out VoxelNode cachedNode ) ) {
                return cachedNode;
            }

            VoxelNode newNode = CreateNode( worldPos, voxelManager );
            if( newNode != null ) {
                nodeCache[gridPos] = newNode;
            }

            return newNode;
        }

        /// <summary>
        /// Rounds each axis to the nearest multiple of voxelScale; with scale 0.5, 1.3 becomes 1.5.
        /// </summary>
        private static Vector3 GetGridPosition( Vector3 worldPos, float voxelScale ) {
            return new Vector3(
                Mathf.Round( worldPos.x / voxelScale ) * voxelScale,
                Mathf.Round( worldPos.y / voxelScale ) * voxelScale,
                Mathf.Round( worldPos.z / voxelScale ) * voxelScale
            );
        }

        private static bool IsWithinBounds( Vector3 worldPos, Vector3 boundsMin, Vector3 boundsMax ) {
            return worldPos.x >= boundsMin.x && worldPos.x <= boundsMax.x &&
                   worldPos.y >= boundsMin.y && worldPos.y <= boundsMax.y &&
                   worldPos.z >= boundsMin.z && worldPos.z <= boundsMax.z;
        }

        private static Vector3 ClipToBounds( Vector3 worldPos, Vector3 boundsMin, Vector3 boundsMax ) {
            return new Vector3(
                Mathf.Clamp( worldPos.x, boundsMin.x, boundsMax.x ),
                Mathf.Clamp( worldPos.y, boundsMin.y, boundsMax.y ),
                Mathf.Clamp( worldPos.z, boundsMin.z, boundsMax.z )
            );
        }

        /// <summary>
        /// The same metric serves as step cost and heuristic. Bias scales single axes and rounds to
        /// an int: for differences (3, 4, 2), PreferVertical turns dY into 3, AvoidVertical turns
        /// it into 6, and PreferHorizontal turns 3 and 2 into 2 and 2.
        /// </summary>
        private static int GetDistanceWithBias( VoxelNode nodeA, VoxelNode nodeB, PathfindingBias bias = PathfindingBias.None ) {
            int dstX = Mathf.Abs( nodeA.gridX - nodeB.gridX );
            int dstY = Mathf.Abs( nodeA.gridY - nodeB.gridY );
            int dstZ = Mathf.Abs( nodeA.gridZ - nodeB.gridZ );

            switch( bias ) {
                case PathfindingBias.PreferVertical:
                    dstY = Mathf.RoundToInt( dstY * 0.7f );
                    break;
                case PathfindingBias.PreferHorizontal:
                    dstX = Mathf.RoundToInt( dstX * 0.8f );
                    dstZ = Mathf.RoundToInt( dstZ * 0.8f );
                    break;
                case PathfindingBias.AvoidVertical:
                    dstY = Mathf.RoundToInt( dstY * 1.5f );
                    break;
                // Weights the differences 10, 12 and 14 from smallest to largest and returns at
                // once: (3, 4, 2) gives 2*10 + 3*12 + 4*14 = 112.
                case PathfindingBias.PreferDiagonal:
                    int min = Mathf.Min( dstX, dstY, dstZ );
                    int max = Mathf.Max( dstX, dstY, dstZ );
                    int mid = dstX + dstY + dstZ - min - max;

                    return min * 10 + mid * 12 + max * 14;
            }

            // After an ascending sort, the two smaller differences cost 14 each and the largest
            // 10, so an unbiased (3, 4, 2) gives 2*14 + 3*14 + 4*10 = 110.
            List<int> dimensions = new List<int>() { dstX, dstY, dstZ };
            dimensions.Sort();

            return dimensions[0] * 14 + dimensions[1] * 14 + dimensions[2] * 10;
        }

        /// <summary>
        /// Walks parent links from end to start and then reverses the list. Interior points are
        /// grid positions; the first and last are replaced by the caller's unclipped positions.
        /// </summary>
        private static List<Vector3> RetracePath( VoxelNode startNode, VoxelNode endNode, Vector3 originalStartPos, Vector3 originalEndPos ) {
            List<Vector3> path = new List<Vector3>();
            VoxelNode currentNode = endNode;
            if( startNode == null || endNode == null ) {
                Debug.LogError( "VoxelAStar:: RetracePath called with null start or end node" );
                return path;
            }

            int maxSteps = 1000;
            int steps = 0;

            while( currentNode != null && !currentNode.Equals( startNode ) ) {
                path.Add( currentNode.worldPosition );
                currentNode = currentNode.parent;
                steps++;

                if( steps > maxSteps ) {
                    Debug.LogWarning( $"VoxelAStar:: RetracePath exceeded maximum path length ({steps} steps), breaking to prevent infinite loop" );
                    break;
                }
            }

            // If the walk stopped early, after 1000 links or a null parent, the start point is
            // left out and only a warning is logged.
            if( currentNode != null && currentNode.Equals( startNode ) ) {
                path.Add( startNode.worldPosition );
            }
            else {
                Debug.LogWarning( $"VoxelAStar:: RetracePath failed to reach start node. Steps: {steps}, CurrentNode: {(currentNode != null ? currentNode.worldPosition.ToString() : "null")}" );
            }

            path.Reverse();

            // With a single point, as when start and end share a cell, both writes hit index 0 and
            // the result is just originalEndPos.
            if( path.Count > 0 ) {
                path[0] = originalStartPos;
                path[path.Count - 1] = originalEndPos;
            }

            return path;
        }

        /// <summary>
        /// Steps one voxelScale along each axis from the node's snapped position. Cells outside the
        /// bounds and obstacles are dropped.
        /// </summary>
        private static List<VoxelNode> GetNeighbors( VoxelNode currentNode, VoxelGridManager voxelManager, Dictionary<Vector3, VoxelNode> nodeCache, Vector3 boundsMin, Vector3 boundsMax, float voxelScale ) {
            List<VoxelNode> neighbors = new List<VoxelNode>( 26 );

            for( int x = -1; x <= 1; x++ ) {
                for( int y = -1; y <= 1; y++ ) {
                    for( int z = -1; z <= 1; z++ ) {
                        if( x == 0 && y == 0 && z == 0 ) continue;

                        Vector3 neighborWorldPos = currentNode.worldPosition + new Vector3( x, y, z ) * voxelScale;

                        if( !IsWithinBounds( neighborWorldPos, boundsMin, boundsMax ) ) {
                            continue;
                        }

                        VoxelNode neighbor = GetOrCreateNode( neighborWorldPos, voxelManager, nodeCache );
                        if( neighbor != null && !neighbor.isObstacle ) {
                            neighbors.Add( neighbor );
                        }
                    }
                }
            }

            return neighbors;
        }

        /// <summary>
        /// Keeps the endpoints and each interior point where the unit directions before and after
        /// differ by more than 0.1. For (0,0,0), (1,0,0), (2,0,0) the middle point is dropped.
        /// Lists of two or fewer points are returned as the same instance.
        /// </summary>
        private static List<Vector3> SimplifyPath( List<Vector3> path ) {
            if( path.Count <= 2 ) return path;

            List<Vector3> simplified = new List<Vector3>();
            simplified.Add( path[0] );

            for( int i = 1; i < path.Count - 1; i++ ) {
                Vector3 prev = ( path[i] - path[i - 1] ).normalized;
                Vector3 next = ( path[i + 1] - path[i] ).normalized;

                if( Vector3.Distance( prev, next ) > 0.1f ) {
                    simplified.Add( path[i] );
                }
            }

            simplified.Add( path[path.Count - 1] );
            return simplified;
        }
    }
}
