/*
 * WorldBounds transforms all eight corners of the local box into world space and grows an
 * axis-aligned box around them, which accounts for the transform's rotation and scale. The result
 * is recomputed on every read.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // A box placed in the scene, given in this transform's local space.
    public class SerializedBounds : MonoBehaviour
    {
        [SerializeField] private Vector3 center = Vector3.zero;
        [SerializeField] private Vector3 size = Vector3.one;

        public Bounds WorldBounds
        {
            get
            {
                Vector3 extents = size * 0.5f;
                // Starts as a zero-size box at the transformed centre; the corners then enlarge
                // it.
                Bounds world = new Bounds(transform.TransformPoint(center), Vector3.zero);
                // Bits 0, 1 and 2 of the corner index choose minus or plus on x, y and z: corner 5
                // (binary 101) is (+x, -y, +z).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = center + new Vector3(
                        (corner & 1) == 0 ? -extents.x : extents.x,
                        (corner & 2) == 0 ? -extents.y : extents.y,
                        (corner & 4) == 0 ? -extents.z : extents.z);
                    world.Encapsulate(transform.TransformPoint(local));
                }

                return world;
            }
        }
    }
}
