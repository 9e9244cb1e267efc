/*
 * Credits the owner's netId as the recent interactor of any ValuableObject it bumps. It ignores
 * trigger colliders, objects tagged IgnoreCollision and layers outside the entity-props mask.
 */
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    public class Scout : MonoBehaviour
    {
        public NetworkIdentity owner { get; set; }

        private void OnCollisionEnter(Collision collision)
        {
            if (collision.collider.isTrigger)
                return;

            if (collision.gameObject.CompareTag("IgnoreCollision"))
                return;

            if (!Utility.MaskContainsLayer(TagLayerManager.DefaultEntityPropsMask, collision.gameObject.layer))
                return;

            // If no owner is assigned, nothing is credited.
            if (collision.collider.TryGetComponent(out ValuableObject valuableObject) && owner != null)
                valuableObject.SetAndPropagateRecentInteractor(owner.netId);
        }
    }
}
