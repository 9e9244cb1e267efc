/*
 * A* search node whose identity is its integer grid coordinates. It carries the costs, a parent
 * link for retracing and its heap slot.
 */
using System;
using UnityEngine;

namespace DungeonGeneration {
    public class VoxelNode : IHeapItem<VoxelNode>, IComparable<VoxelNode> {
        public Vector3 worldPosition;
        public int gridX, gridY, gridZ;
        public bool isObstacle;
        public int movementPenalty;

        public int gCost;
        public int hCost;
        public VoxelNode parent;
        public int heapIndex;

        public int FCost => gCost + hCost;

        public VoxelNode( Vector3 worldPos, int x, int y, int z, bool obstacle = false, int penalty = 0 ) {
            worldPosition = worldPos;
            gridX = x;
            gridY = y;
            gridZ = z;
            isObstacle = obstacle;
            movementPenalty = penalty;
        }

        /// <summary>
        /// Negated so the heap puts the cheaper node at the root: FCost 50 against 60 returns 1. On
        /// equal FCost, the lower hCost wins.
        /// </summary>
        public int CompareTo( VoxelNode other ) {
            int compare = FCost.CompareTo( other.FCost );
            if( compare == 0 ) {
                compare = hCost.CompareTo( other.hCost );
            }
            return -compare;
        }

        public int HeapIndex {
            get { return heapIndex; }
            set { heapIndex = value; }
        }

        /// <summary>
        /// Ignores costs, parent and world position, so fresh nodes for a cell match cached and
        /// closed ones.
        /// </summary>
        public override bool Equals( object obj ) {
            if( obj is VoxelNode other ) {
                return gridX == other.gridX && gridY == other.gridY && gridZ == other.gridZ;
            }
            return false;
        }

        public override int GetHashCode() {
            return gridX.GetHashCode() ^ gridY.GetHashCode() ^ gridZ.GetHashCode();
        }
    }
}
