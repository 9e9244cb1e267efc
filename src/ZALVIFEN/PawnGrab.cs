/*
 * Holds a grab on a networked object by its net id, rigidbody index and point offset; None is net
 * id 0, index 0, with zero offset.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public struct GrabbedObject
    {
        public readonly uint netId;
        public readonly byte rigidbodyIndex;
        public readonly Vector3 pointOffset;

        public GrabbedObject(uint netId, byte rigidbodyIndex, Vector3 pointOffset)
        {
            this.netId = netId;
            this.rigidbodyIndex = rigidbodyIndex;
            this.pointOffset = pointOffset;
        }

        public static GrabbedObject None => new GrabbedObject(0, 0, Vector3.zero);
    }
}
