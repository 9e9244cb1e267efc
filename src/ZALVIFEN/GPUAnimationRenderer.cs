/*
 * Render is called with the caller's entity array and copies the entities within draw distance,
 * packed to the front, into reusable arrays. It then issues one instanced draw per group of up to
 * BatchSize instances. Each group gets its own MaterialPropertyBlock carrying the per-instance
 * animation vectors. The backing arrays only grow and are rewritten from index 0 on every call.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Draws many copies of a vertex-animated mesh in instanced batches (the boids): per instance a transform and the
    // time, clip and weight of its baked animation. Instances beyond the draw distance are skipped.
    public class GPUAnimationRenderer : MonoBehaviour
    {
        /// <summary>
        /// Per-instance input. The three Vector4 values reach the shader unchanged as _AnimTime,
        /// _AnimIndex and _AnimWeight.
        /// </summary>
        public struct EntityData
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
            public Vector4 AnimTime;
            public Vector4 AnimIndex;
            public Vector4 AnimWeight;
        }

        /// <summary>
        /// 1023 is the instance limit of one Graphics.DrawMeshInstanced call.
        /// </summary>
        private const int BatchSize = 1023;
        private static readonly int AnimTimeId = Shader.PropertyToID("_AnimTime");
        private static readonly int AnimIndexId = Shader.PropertyToID("_AnimIndex");
        private static readonly int AnimWeightId = Shader.PropertyToID("_AnimWeight");

        [SerializeField] private Mesh mesh;
        [SerializeField] private Material material;
        [SerializeField] private float maxDrawDistance = 150f;

        private Matrix4x4[] _matrices = new Matrix4x4[0];
        private Vector4[] _animTimes = new Vector4[0];
        private Vector4[] _animIndices = new Vector4[0];
        private Vector4[] _animWeights = new Vector4[0];
        private MaterialPropertyBlock[] _batchBlocks = new MaterialPropertyBlock[0];

        private int _visibleCount;

        public void Render(EntityData[] entities, int count, Camera camera)
        {
            _visibleCount = 0;
            if (entities == null || mesh == null || material == null)
            {
                return;
            }

            // The count is clamped so it can never read past the array.
            count = Mathf.Min(count, entities.Length);
            EnsureCapacity(count);

            // Without a camera, the distance test below is skipped and every entity is drawn.
            Vector3 cameraPosition = camera != null ? camera.transform.position : Vector3.zero;
            float maxSqr = maxDrawDistance * maxDrawDistance;

            for (int i = 0; i < count; i++)
            {
                EntityData entity = entities[i];
                // Compares squared distances, so no square root is taken per entity.
                if (camera != null && (entity.Position - cameraPosition).sqrMagnitude > maxSqr)
                {
                    continue;
                }

                // Visible entities are packed contiguously, so each batch is a plain range.
                int v = _visibleCount++;
                _matrices[v] = Matrix4x4.TRS(entity.Position, entity.Rotation, entity.Scale);
                _animTimes[v] = entity.AnimTime;
                _animIndices[v] = entity.AnimIndex;
                _animWeights[v] = entity.AnimWeight;
            }

            // This is ceiling division: 2500 visible gives 3 batches of 1023, 1023 and 454.
            int batchCount = (_visibleCount + BatchSize - 1) / BatchSize;
            for (int b = 0; b < batchCount; b++)
            {
                int start = b * BatchSize;
                int length = Mathf.Min(BatchSize, _visibleCount - start);
                // Blocks are created on first use and kept across frames. Clear drops the previous
                // frame's arrays.
                MaterialPropertyBlock block = _batchBlocks[b] ??= new MaterialPropertyBlock();
                block.Clear();
                block.SetVectorArray(AnimTimeId, Slice(_animTimes, start, length));
                block.SetVectorArray(AnimIndexId, Slice(_animIndices, start, length));
                block.SetVectorArray(AnimWeightId, Slice(_animWeights, start, length));
                // A new array sized to the batch is used because the draw reads matrices from
                // index 0.
                Matrix4x4[] batchMatrices = new Matrix4x4[length];
                System.Array.Copy(_matrices, start, batchMatrices, 0, length);
                Graphics.DrawMeshInstanced(mesh, 0, material, batchMatrices, length, block);
            }
        }

        /// <summary>
        /// The arrays are replaced, not copied, because Render refills them from index 0. The block
        /// array is sized for the most batches count can need.
        /// </summary>
        private void EnsureCapacity(int count)
        {
            if (_matrices.Length >= count)
            {
                return;
            }

            _matrices = new Matrix4x4[count];
            _animTimes = new Vector4[count];
            _animIndices = new Vector4[count];
            _animWeights = new Vector4[count];
            _batchBlocks = new MaterialPropertyBlock[(count + BatchSize - 1) / BatchSize];
        }

        /// <summary>
        /// Copies one batch's range so the shader array starts at that batch's first instance.
        /// </summary>
        private static Vector4[] Slice(Vector4[] source, int start, int length)
        {
            Vector4[] slice = new Vector4[length];
            System.Array.Copy(source, start, slice, 0, length);
            return slice;
        }
    }
}
