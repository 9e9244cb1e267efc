using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace ZALVIFEN
{
    /// <summary>
    /// Core script for combining geometry meshes in the level.
    /// </summary>
    public class LevelGeometryCombiner : MonoBehaviour
    {
        [SerializeField] private bool combineOnStart = true;

        private void Start()
        {
            // Combining happens once in Start when enabled; otherwise it only runs when
            // CombineGeometryTransforms is called.
            if (this.combineOnStart)
            {
                this.CombineGeometryTransforms();
            }
        }

        /// <summary>
        /// Public method to trigger geometry combining.
        /// </summary>
        public void CombineGeometryTransforms()
        {
            // Find all child transforms whose name starts with "geometry"
            var geometryTransforms = gameObject.transform.GetComponentsInChildren<Transform>()
                .Where(t => t.name.ToLower().StartsWith("geometry"))
                .ToList();

            // The match is a case-insensitive prefix on the name, and the list also holds this
            // object's own transform when its name matches.
            this.CombineGeometryTransforms(geometryTransforms);
        }

        /// <summary>
        /// Combines geometry transforms into a single mesh.
        /// </summary>
        /// <param name="geometryTransforms">Transforms to combine</param>
        private void CombineGeometryTransforms(List<Transform> geometryTransforms)
        {
            // Group by material signature
            var materialGroups = DungeonGeneration.DungeonGeneratorUtils.CreateMaterialGroups(geometryTransforms);

            // Process each material group
            foreach (DungeonGeneration.MaterialGroup group in materialGroups)
            {
                // Empty groups are skipped so no empty combined object is created.
                if (group.MeshTransforms.Count == 0)
                {
                    continue;
                }

                // Create combined mesh for this group
                GameObject combinedGeometryObject = new GameObject("CombinedMesh_" + group.MaterialSignature);
                // Passing false puts the new object at the group parent's local origin instead of
                // keeping a world pose.
                combinedGeometryObject.transform.SetParent(group.ParentTransform, false);

                // Passing true keeps each mesh's world placement when it moves under the combined
                // object. Null entries are skipped.
                foreach (Transform t in group.MeshTransforms)
                {
                    if (t != null)
                        t.SetParent(combinedGeometryObject.transform, true);
                }

                // The meshes are moved under the new object before the combiner is added to it.
                MeshCombiner combiner = combinedGeometryObject.AddComponent<MeshCombiner>();
                combiner.CreateMultiMaterialMesh = true;
                combiner.DestroyCombinedChildrenMeshComponents = true;
                combiner.CombineMeshes(false);
            }
        }
    }
}
