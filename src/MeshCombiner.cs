/*
 * Finds every MeshFilter below this object that has an enabled MeshRenderer and a mesh. It moves
 * each mesh's vertices and normals into this object's local space and appends them to shared
 * lists, offsetting triangle indices by the vertex count so far. With CreateMultiMaterialMesh set,
 * submeshes are grouped by distinct material. Otherwise every submesh joins the first slot, which
 * keeps the first material found. The result replaces this object's own mesh and materials, and
 * the source renderers are then disabled or destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Merges the meshes of this object's children into one mesh on this object, one submesh a material.
public class MeshCombiner : MonoBehaviour
{
    [SerializeField] private bool createMultiMaterialMesh;
    [SerializeField] private bool destroyCombinedChildrenMeshComponents;

    public bool CreateMultiMaterialMesh
    {
        get => createMultiMaterialMesh;
        set => createMultiMaterialMesh = value;
    }

    public bool DestroyCombinedChildrenMeshComponents
    {
        get => destroyCombinedChildrenMeshComponents;
        set => destroyCombinedChildrenMeshComponents = value;
    }

    public void CombineMeshes(bool showCreatedMeshInfo)
    {
        List<Vector3> vertices = new List<Vector3>();
        List<Vector3> normals = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<Material> materials = new List<Material>();
        List<List<int>> subMeshes = new List<List<int>>();
        List<MeshFilter> combined = new List<MeshFilter>();

        Matrix4x4 worldToLocal = transform.worldToLocalMatrix;

        foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>())
        {
            // This object receives the result, so skipping it keeps an earlier combined mesh from
            // being folded in again.
            if (filter.gameObject == gameObject)
            {
                continue;
            }

            Mesh mesh = filter.sharedMesh;
            MeshRenderer meshRenderer = filter.GetComponent<MeshRenderer>();
            if (mesh == null || meshRenderer == null || !meshRenderer.enabled)
            {
                continue;
            }

            // Maps child local space to world space, then into this object's local space.
            Matrix4x4 toCombined = worldToLocal * filter.transform.localToWorldMatrix;
            // A negative determinant means the transform mirrors the mesh, which would turn its
            // triangles inside out.
            bool flipWinding = toCombined.determinant < 0f;
            // Indices from this mesh are shifted by the vertices already collected; if 100 came
            // before, its vertex 0 becomes 100.
            int vertexOffset = vertices.Count;

            Vector3[] meshVertices = mesh.vertices;
            Vector3[] meshNormals = mesh.normals;
            Vector2[] meshUvs = mesh.uv;
            for (int i = 0; i < meshVertices.Length; i++)
            {
                vertices.Add(toCombined.MultiplyPoint3x4(meshVertices[i]));
                // MultiplyVector applies scale, so normals are renormalised. Meshes without
                // normals or UVs get zero values, keeping all three lists the same length.
                normals.Add(i < meshNormals.Length ? toCombined.MultiplyVector(meshNormals[i]).normalized : Vector3.zero);
                uvs.Add(i < meshUvs.Length ? meshUvs[i] : Vector2.zero);
            }

            Material[] meshMaterials = meshRenderer.sharedMaterials;
            for (int subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
            {
                // Submeshes beyond the material count reuse the last material, so with 3 submeshes
                // and 2 materials, submesh 2 uses materials[1]. With no materials at all, the
                // submesh gets null.
                Material material = meshMaterials.Length > 0 ? meshMaterials[Mathf.Min(subMesh, meshMaterials.Length - 1)] : null;
                // In single-material mode, only the first submesh opens slot 0, and every later
                // submesh joins it whatever its material.
                int slot = createMultiMaterialMesh ? materials.IndexOf(material) : (materials.Count > 0 ? 0 : -1);
                if (slot == -1)
                {
                    materials.Add(material);
                    subMeshes.Add(new List<int>());
                    slot = materials.Count - 1;
                }

                int[] triangles = mesh.GetTriangles(subMesh);
                for (int t = 0; t < triangles.Length; t++)
                {
                    // For a mirrored mesh, the second and third corners swap: position t%3==1
                    // reads t+1 and t%3==2 reads t-1, so triangle (a,b,c) becomes (a,c,b).
                    int source = flipWinding && t % 3 != 0 ? t + (t % 3 == 1 ? 1 : -1) : t;
                    subMeshes[slot].Add(vertexOffset + triangles[source]);
                }
            }

            combined.Add(filter);
        }

        // With nothing combined, the object and its children stay unchanged.
        if (combined.Count == 0)
        {
            return;
        }

        Mesh combinedMesh = new Mesh();
        combinedMesh.name = name + "_Combined";
        // More than 65535 vertices cannot be addressed by 16-bit indices, so the mesh switches to
        // 32-bit.
        combinedMesh.indexFormat = vertices.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
        combinedMesh.vertices = vertices.ToArray();
        combinedMesh.normals = normals.ToArray();
        combinedMesh.uv = uvs.ToArray();
        combinedMesh.subMeshCount = subMeshes.Count;
        for (int i = 0; i < subMeshes.Count; i++)
        {
            combinedMesh.SetTriangles(subMeshes[i], i);
        }

        combinedMesh.RecalculateBounds();

        MeshFilter ownFilter = GetComponent<MeshFilter>();
        if (ownFilter == null)
        {
            ownFilter = gameObject.AddComponent<MeshFilter>();
        }

        MeshRenderer ownRenderer = GetComponent<MeshRenderer>();
        if (ownRenderer == null)
        {
            ownRenderer = gameObject.AddComponent<MeshRenderer>();
        }

        ownFilter.sharedMesh = combinedMesh;
        ownRenderer.sharedMaterials = materials.ToArray();

        foreach (MeshFilter filter in combined)
        {
            MeshRenderer childRenderer = filter.GetComponent<MeshRenderer>();
            if (destroyCombinedChildrenMeshComponents)
            {
                // Unity's Destroy is deferred to the end of the frame, so the components still
                // exist during this loop.
                Destroy(childRenderer);
                Destroy(filter);
            }
            else
            {
                // Hiding the child renderers stops the geometry from drawing twice while keeping
                // the components.
                childRenderer.enabled = false;
            }
        }

        if (showCreatedMeshInfo)
        {
            Debug.Log($"[MeshCombiner] {name}: combined {combined.Count} meshes into {vertices.Count} vertices and {subMeshes.Count} submeshes");
        }
    }
}
