using System.Collections.Generic;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// Mesh transforms under one parent that share the same materials.
    /// </summary>
    public class MaterialGroup
    {
        /// <summary>
        /// Only a string: two transforms belong in one group when their materials give the same
        /// signature.
        /// </summary>
        public string MaterialSignature { get; }
        public Transform ParentTransform { get; }
        /// <summary>
        /// Starts empty; the constructor adds no transforms.
        /// </summary>
        public List<Transform> MeshTransforms { get; } = new List<Transform>();

        public MaterialGroup(string materialSignature, Transform parentTransform)
        {
            MaterialSignature = materialSignature;
            ParentTransform = parentTransform;
        }
    }
}
