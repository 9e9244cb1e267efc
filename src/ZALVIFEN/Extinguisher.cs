/*
 * Trigger volume that puts out fire: it switches off ignition on the touching collider or its
 * root, and on the server it removes the burning tag.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class Extinguisher : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private bool ignoreHeldProps = false;
        private void OnTriggerEnter(Collider other)
        {
            Transform hitTransform = other.transform;
            // Objects under the DungeonManager root keep the collider's own transform, since that
            // root is the whole dungeon.
            if (other.transform.root != DungeonManager.Instance.transform)
            {
                hitTransform = other.transform.root;
            }
            
            // Held props are left alone when ignoreHeldProps is set.
            if (ignoreHeldProps && hitTransform.TryGetComponent(out NetworkPuppetProp propController) && propController.CurrentState.state == PropState.BeingHeld) return;
            
            if (other.TryGetComponent(out IIgnitable ignitable) || hitTransform.TryGetComponent(out ignitable))
            {
                ignitable.SetIgnited(false);
            }
            if (Mirror.NetworkServer.active && hitTransform.TryGetComponent(out TaggableObject obj) && obj.HasTag(TagReferences.BurningTag))
            {
                obj.RemoveTag(TagReferences.BurningTag);
            }
        }
    }
}
