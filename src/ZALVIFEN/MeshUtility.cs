/*
 * Helpers that build small procedural meshes: cube faces appended into caller-owned vertex and
 * index lists, and a standalone flat arrow mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    public static class MeshUtility
    {
        /// <summary>
        /// The six axis directions give six faces: 24 vertices and 36 indices for each call.
        /// </summary>
        private static readonly Vector3[] FaceNormals =
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
        };

        // Appends an axis-aligned cube of edge `size` centred on `offset`: four vertices and two outward-facing triangles a face.
        public static void AddCubeFaces(List<Vector3> vertices, List<int> triangles, Vector3 offset, float size)
        {
            float half = size * 0.5f;
            foreach (Vector3 normal in FaceNormals)
            {
                // The tangent must not be parallel to the normal, or the cross product would be
                // zero. Up and down faces therefore use right, and all other faces use up.
                Vector3 tangent = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
                // Example: normal right and tangent up give bitangent (0,0,1).
                Vector3 bitangent = Vector3.Cross(normal, tangent);
                Vector3 faceCenter = offset + normal * half;

                // Indices are offset from the current vertex count, so appending to non-empty
                // lists keeps earlier geometry valid.
                int start = vertices.Count;
                vertices.Add(faceCenter + (-tangent - bitangent) * half);
                vertices.Add(faceCenter + (-tangent + bitangent) * half);
                vertices.Add(faceCenter + (tangent + bitangent) * half);
                vertices.Add(faceCenter + (tangent - bitangent) * half);

                // Unity treats clockwise triangles as front-facing.
                if (Vector3.Dot(Vector3.Cross(bitangent, tangent), normal) > 0f)
                {
                    triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                    triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
                }
                else
                {
                    // For the right face, Cross(forward, up) is (-1,0,0), which opposes the
                    // normal, so this reversed winding is used.
                    triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 1);
                    triangles.Add(start); triangles.Add(start + 3); triangles.Add(start + 2);
                }
            }
        }

        // A flat arrow on the XZ plane pointing along +Z, `size` long, seen from above.
        public static Mesh CreateArrowMesh(float size)
        {
            // All lengths scale with size. For size 2: the tip is at z=1, the head base at z=0,
            // the tail at z=-1, the head half-width is 0.7 and the stem half-width is 0.24.
            float headLength = size * 0.5f;
            float headHalfWidth = size * 0.35f;
            float stemHalfWidth = size * 0.12f;
            float tip = size * 0.5f;
            float tail = -size * 0.5f;
            float headBase = tip - headLength;

            Vector3[] vertices =
            {
                new Vector3(0f, 0f, tip),
                new Vector3(headHalfWidth, 0f, headBase),
                new Vector3(-headHalfWidth, 0f, headBase),
                new Vector3(stemHalfWidth, 0f, headBase),
                new Vector3(-stemHalfWidth, 0f, headBase),
                new Vector3(stemHalfWidth, 0f, tail),
                new Vector3(-stemHalfWidth, 0f, tail),
            };

            // One triangle forms the head and two form the stem rectangle. Each is wound clockwise
            // when viewed from +Y.
            int[] triangles =
            {
                0, 1, 2,
                4, 3, 5,
                4, 5, 6,
            };

            Mesh mesh = new Mesh();
            mesh.name = "Arrow";
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            // The normals follow the winding, so they point up along +Y.
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
