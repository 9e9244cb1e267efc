/*
 * Turns a collider into a server-side kill volume for whatever falls into it. Awake makes the
 * collider a trigger on the fall-zone layer. OnTriggerEnter works out which networked object the
 * entering body belongs to, then acts by component. NPCs and physics props run their own fall-zone
 * destroy, pawns are teleported back into play, and other networked objects are destroyed over the
 * network. Non-networked roots with a Rigidbody are destroyed locally.
 */
namespace ZALVIFEN
{
    using Mirror;
    using UnityEngine;
    [RequireComponent(typeof(Collider))]
    public class FallZone : MonoBehaviour
    {
        private Collider zoneCollider;
        private void Awake()
        {
            // The lookup runs only when no collider is cached yet. If none is found, the trigger
            // and layer setup below is skipped.
            if (zoneCollider == null && !TryGetComponent(out zoneCollider))
            {
                Debug.LogError("[FallZone] Collider component is missing!");
                return;
            }
            if (!zoneCollider.isTrigger)
            {
                zoneCollider.isTrigger = true;
            }
            zoneCollider.gameObject.layer = TagLayerManager.FallZoneLayer;
        }
        private void OnTriggerEnter(Collider other)
        {
            if (!NetworkServer.active)
            {
                return;
            }
            // Only non-trigger colliders count as bodies falling in.
            if (other.isTrigger)
            {
                return;
            }
            Transform rootTransform = other.transform.root;
            // If the root has no NetworkIdentity but carries a PuppetMaster ragdoll, the identity
            // is taken from the root of its animated target instead. This happens only when the
            // entering rigidbody is the first muscle, so the other limbs are ignored. If neither
            // lookup succeeds, networkIdentity stays null and the Rigidbody branch below is tried.
            if (!rootTransform.TryGetComponent(out NetworkIdentity networkIdentity) && rootTransform.TryGetComponent(out RootMotion.Dynamics.PuppetMaster puppetMaster) && puppetMaster.muscles[0].rigidbody == other.attachedRigidbody)
            {
                networkIdentity = puppetMaster.targetRoot.root.GetComponent<NetworkIdentity>();
            }
            if (networkIdentity != null)
            {
                if (!NetworkServer.active)
                {
                    return;
                }
                if (networkIdentity.TryGetComponent(out NpcBehaviour npcBehaviour))
                {
                    npcBehaviour.SvFallZoneDestroy();
                    return;
                }
                if (networkIdentity.TryGetComponent(out NetworkPhysicsPropDestroy networkPhysicsPropDestroy))
                {
                    networkPhysicsPropDestroy.SvFallZoneDestroy();
                    return;
                }
                if (networkIdentity.TryGetComponent(out Pawn player))
                {
                    // During a round the pawn goes back to its last grounded spot. That spot is
                    // snapped to a NavMesh point within 4 units when one is found, then raised 0.5
                    // units. If it lies below the minimum pawn height, a random spawn is used
                    // instead. Health is set to 0 in both cases.
                    if (GameManager.Instance.RoundActive)
                    {
                        Vector3 lastGroundedPosition = player.ControllerStateMachine.LastGroundedPosition;
                        if (Utilities.Utility.TryFindPointNavMesh(position: lastGroundedPosition, foundPoint: out Vector3 foundPoint, radius: 4))
                        {
                            lastGroundedPosition = foundPoint;
                        }
                        lastGroundedPosition += (Vector3.up * 0.5f);
                        if (lastGroundedPosition.y < GameManager.Instance.minimumPawnYPosition)
                        {
                            GameManager.Instance.TeleportPlayerToRandomSpawnPoint(player);
                        }
                        else
                        {
                            player.SvTeleport(lastGroundedPosition, true, false);
                        }
                        player.Hurtbox.SvSetHealth(0);
                        return;
                    }
                    else if (AstralPlaneManager.Instance.AstralPlaneActive)
                    {
                        AstralPlaneManager.Instance.SvTeleportPlayerToRandomSpawn(player);
                        return;
                    }
                    else
                    {
                        GameManager.Instance.TeleportPlayerToRandomSpawnPoint(player);
                        return;
                    }
                }
                // A fish carrying a polymorphed NPC that is still alive has that NPC destroyed
                // first, then the fish itself is destroyed on the next line.
                if (networkIdentity.TryGetComponent(out FishMover fishMover) && fishMover.polymorphedNpc != null && !fishMover.polymorphedNpc.IsKilled)
                {
                    fishMover.polymorphedNpc.SvFallZoneDestroy();
                }
                NetworkServer.Destroy(networkIdentity.gameObject);
            }
            else if (rootTransform.TryGetComponent(out Rigidbody rb))
            {
                // Loose physics objects without a network identity are destroyed only on the
                // server's side.
                Destroy(rootTransform.gameObject);
            }
        }
    }
}
