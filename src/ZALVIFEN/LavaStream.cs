using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    // A channeled stream of lava: besides the stream's usual interactions it sets alight whatever ignitable thing it hits.
    public class LavaStream : ChanneledStream
    {
        [Server]
        protected override void ServerProcessStreamInteractables(Transform rootTransform, Collider hitCollider, RaycastHit hit)
        {
            base.ServerProcessStreamInteractables(rootTransform, hitCollider, hit);

            // The hit collider's own IIgnitable wins; the root transform is asked only when the
            // collider has none.
            if (hitCollider.TryGetComponent(out IIgnitable ignitable) || rootTransform.TryGetComponent(out ignitable))
            {
                ignitable.SetIgnited(true);
            }
        }
    }
}
