/*
 * MonoBehaviour exposing a generator reference, a graph-pathfinding flag and a path list; it
 * defines no methods.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DungeonGeneration {
    public class VoxelPathfindingExample : MonoBehaviour {
        public DungeonGenerator dungeonGenerator;
        public bool useGraphPathfinding = true;
        public List<Vector3> currentPath = new List<Vector3>();
    }
}
