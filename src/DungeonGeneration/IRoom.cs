/*
 * A room seen only as its doors and its local voxel positions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DungeonGeneration
{
    public interface IRoom
    {
        IEnumerable<IDoor> GetDoors();
        IEnumerable<Vector3> GetLocalVoxels();
    }
}
