/*
 * Builds a tube mesh around a polyline. SetPoints stores the points and thicknesses, SetPositions
 * limits how many are drawn, and each call rebuilds the whole mesh. Rebuild places a ring of
 * radialSegments vertices at each point, facing along the line, then joins neighbouring rings with
 * two triangles per side. The mesh is created in Awake, so points set before Awake draw nothing
 * until the next change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    // Draws a line as a 3D tube mesh through local-space points, each point with its own thickness (liquid streams).
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class LineRenderer3DV2 : MonoBehaviour
    {
        /// <summary>
        /// The number of vertices in each ring; at least 3 so the cross-section encloses an area.
        /// </summary>
        [SerializeField, Min(3)] private int radialSegments = 6;
        [SerializeField] private float thicknessMultiplier = 1f;

        /// <summary>
        /// Taken from this object in Awake if left unassigned.
        /// </summary>
        public MeshRenderer meshRenderer;

        private MeshFilter _meshFilter;
        private Mesh _mesh;
        private Vector3[] _points = new Vector3[0];
        private float[] _thicknesses = new float[0];
        /// <summary>
        /// How many of _points are drawn, never more than _points.Length.
        /// </summary>
        private int _positionCount;

        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<Vector2> _uvs = new List<Vector2>();
        private readonly List<int> _triangles = new List<int>();

        private void Awake()
        {
            if (meshRenderer == null)
            {
                meshRenderer = GetComponent<MeshRenderer>();
            }
            _meshFilter = GetComponent<MeshFilter>();
            // Each instance gets its own mesh. OnDestroy destroys it, because a mesh created at
            // runtime is not freed along with the object.
            _mesh = new Mesh { name = name + "_Line" };
            _meshFilter.sharedMesh = _mesh;
        }

        private void OnDestroy()
        {
            if (_mesh != null)
            {
                Destroy(_mesh);
                _mesh = null;
            }
        }

        // Sets the points (local space) and their thicknesses, drawing all of them.
        public void SetPoints(Vector3[] points, float[] thicknesses)
        {
            _points = points ?? new Vector3[0];
            // Fewer thicknesses than points is allowed; points without an entry use a thickness of
            // 1.
            _thicknesses = thicknesses ?? new float[0];
            _positionCount = _points.Length;
            Rebuild();
        }

        // Draws only the first count points (0 hides the line).
        public void SetPositions(int count)
        {
            _positionCount = Mathf.Clamp(count, 0, _points.Length);
            Rebuild();
        }

        private void Rebuild()
        {
            if (_mesh == null)
            {
                return;
            }

            _mesh.Clear();
            // Fewer than two points make no segment, so the mesh stays cleared and nothing is
            // drawn.
            if (_positionCount < 2)
            {
                return;
            }

            _vertices.Clear();
            _normals.Clear();
            _uvs.Clear();
            _triangles.Clear();

            for (int i = 0; i < _positionCount; i++)
            {
                // The last point reuses the direction of the segment before it, so every ring has
                // a facing.
                Vector3 forward = i < _positionCount - 1 ? _points[i + 1] - _points[i] : _points[i] - _points[i - 1];
                if (forward.sqrMagnitude < 1e-8f)
                {
                    forward = Vector3.forward;
                }
                forward.Normalize();

                // Crosses the direction with up, or with right when the direction is nearly
                // vertical, because crossing near-parallel vectors gives almost zero.
                Vector3 side = Vector3.Cross(forward, Mathf.Abs(forward.y) > 0.99f ? Vector3.right : Vector3.up).normalized;
                Vector3 up = Vector3.Cross(side, forward);
                // Thickness is treated as a diameter: a thickness of 0.4 with a multiplier of 1
                // gives a radius of 0.2.
                float radius = 0.5f * thicknessMultiplier * (i < _thicknesses.Length ? _thicknesses[i] : 1f);

                for (int s = 0; s < radialSegments; s++)
                {
                    float angle = s * Mathf.PI * 2f / radialSegments;
                    Vector3 normal = side * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                    _vertices.Add(_points[i] + normal * radius);
                    _normals.Add(normal);
                    // u runs around the ring; v runs along the line from 0 at the first point to 1
                    // at the last drawn point.
                    _uvs.Add(new Vector2((float)s / radialSegments, (float)i / (_positionCount - 1)));
                }
            }

            for (int i = 0; i < _positionCount - 1; i++)
            {
                // Ring i starts at vertex i times radialSegments, matching the order the vertices
                // were added above.
                int ring = i * radialSegments;
                int next = ring + radialSegments;
                for (int s = 0; s < radialSegments; s++)
                {
                    // Wraps the last side back to the first vertex to close the tube; with 6
                    // segments, side 5 joins vertex 0.
                    int s1 = (s + 1) % radialSegments;
                    _triangles.Add(ring + s);
                    _triangles.Add(next + s);
                    _triangles.Add(ring + s1);
                    _triangles.Add(ring + s1);
                    _triangles.Add(next + s);
                    _triangles.Add(next + s1);
                }
            }

            _mesh.SetVertices(_vertices);
            _mesh.SetNormals(_normals);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetTriangles(_triangles, 0);
            _mesh.RecalculateBounds();
        }
    }
}
