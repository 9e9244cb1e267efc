/*
 * Lets a networked caster pick a physics prop along their aim and turn off its gravity on every
 * client for a fixed time, then restore the recorded setting. The server's activation sends a
 * TargetRpc to the caster's own client, which aims, picks a target, and either asks the server
 * through a Command or, on a host, processes it directly. The server tracks each affected object
 * in a dictionary and runs one timer coroutine per object; ClientRpcs disable and later restore
 * gravity on all clients. When no usable target is found, the client calls CmdSetFullCharges and
 * asks the server to broadcast fizzle effects. If the spell is destroyed, it restores gravity on
 * all tracked objects immediately.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class AntiGravitySpell : Spell
    {
        [Header("Anti-Gravity Settings")]
        [SerializeField] private float maxDistance = 20f;
        /// <summary>
        /// The default of ~0 sets every bit, so every layer can be targeted.
        /// </summary>
        [SerializeField] private LayerMask targetLayer = ~0;
        [SerializeField] private float sphereCastRadius = 0.5f;
        /// <summary>
        /// Hits on these layers shorten the target search so props behind walls are not picked.
        /// </summary>
        [SerializeField] private LayerMask wallLayer = ~0;

        /// <summary>
        /// In seconds; also used as the lifetime of the anti-gravity VFX so the effect and visual
        /// end together.
        /// </summary>
        [SerializeField] private float antiGravDuration = 10f;

        [Header("Visual Effects")]
        [SerializeField] private GameObject antiGravVFX;
        [SerializeField] private EventReference antiGravSfx;

        [SerializeField] private EventReference fizzleSfx;
        [SerializeField] private GameObject fizzleVFX;

        /// <summary>
        /// Server-side record keyed by target, so an object has at most one running timer; entries
        /// are removed when their timer finishes.
        /// </summary>
        private Dictionary<NetworkIdentity, AntiGravObjectData> antiGravObjects = new Dictionary<NetworkIdentity, AntiGravObjectData>();

        public override bool IsInstantCast => true;

        /// <summary>
        /// Stops each pending timer and sends the gravity restore right away, so tracked objects do
        /// not stay weightless after the spell is gone.
        /// </summary>
        protected void OnDestroy()
        {
            foreach (var obj in antiGravObjects)
            {
                if (obj.Value.antiGravCoroutine != null)
                {
                    StopCoroutine(obj.Value.antiGravCoroutine);
                }
                ReleaseAntiGrav(obj.Key, obj.Value);
            }
            antiGravObjects.Clear();
        }

        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            Debug.Log("AntiGravitySpell OnSpellActivate");

            // Only the server starts the cast, and it aims the RPC at the caster's connection so
            // target selection uses that client's local aim.
            if (isServer && NetworkcasterIdentity != null)
            {
                TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
            }
        }

        [TargetRpc]
        private void TargetRpcSpellActivate(NetworkConnection target)
        {
            PerformAntiGravity();
        }

        private void PerformAntiGravity()
        {
            // With no caster the method returns without fizzling or deactivating the spell.
            if (casterPawn == null)
            {
                return;
            }

            Vector3 rayOrigin = casterPawn.LookOrigin;
            Vector3 rayDirection = casterPawn.AimDirection;

            NetworkIdentity targetIdentity = FindValidTarget(rayOrigin, rayDirection);

            if (targetIdentity != null)
            {
                // Client-side pre-check: a target without a Rigidbody, or one whose gravity is
                // already off, fizzles like a miss.
                Rigidbody rb = targetIdentity.GetComponent<Rigidbody>();
                if (rb == null)
                {
                    CmdSetFullCharges();
                    CmdFizzled();
                    OnSpellDeactivate();
                    return;
                }

                if (!rb.useGravity)
                {
                    CmdSetFullCharges();
                    CmdFizzled();
                    OnSpellDeactivate();
                    return;
                }

                // A host runs server code locally, so it skips the Command; a remote client sends
                // the target to the server, which checks it again.
                if (!isServer)
                {
                    CmdApplyAntiGravity(targetIdentity);
                    OnSpellDeactivate();
                }
                else
                {
                    ProcessAntiGravityTarget(targetIdentity);
                    OnSpellDeactivate();
                }
            }
            else
            {
                CmdSetFullCharges();
                CmdFizzled();
                OnSpellDeactivate();
            }
        }

        private NetworkIdentity FindValidTarget(Vector3 rayOrigin, Vector3 rayDirection)
        {
            // Example: maxDistance 20 and a wall hit at 7 limit the sphere cast to 7, so nothing
            // past the wall is found.
            float raycastDistance = maxDistance;
            if (Physics.Raycast(rayOrigin, rayDirection, out RaycastHit wallHit, maxDistance, wallLayer))
            {
                raycastDistance = wallHit.distance;
            }

            RaycastHit[] hits = Physics.SphereCastAll(rayOrigin, sphereCastRadius, rayDirection, raycastDistance, targetLayer, QueryTriggerInteraction.Ignore);

            if (hits.Length == 0)
            {
                return null;
            }

            // SphereCastAll does not return hits by distance; sorting nearest first makes the
            // closest eligible hit win.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.CompareTag("IgnoreCollision"))
                {
                    continue;
                }

                // The collider may sit on a child object, so the search falls back to the nearest
                // NetworkIdentity up the hierarchy.
                var targetIdentity = hit.collider.GetComponent<NetworkIdentity>();
                if (targetIdentity == null)
                {
                    targetIdentity = hit.collider.GetComponentInParent<NetworkIdentity>();
                    if (targetIdentity == null)
                    {
                        continue;
                    }
                }

                // Skips colliders belonging to the caster's own pawn.
                if (casterPawn != null && hit.collider.transform.IsChildOf(casterPawn.transform))
                {
                    continue;
                }

                if (IsEligibleTarget(targetIdentity))
                {
                    return targetIdentity;
                }
            }

            return null;
        }

        /// <summary>
        /// Rejects objects tagged immovable, pawns, NPCs and puppet props being held; of the rest,
        /// accepts only objects with NetworkPhysicsPropDestroy, NetworkPuppetProp or FishMover.
        /// </summary>
        private bool IsEligibleTarget(NetworkIdentity targetIdentity)
        {
            if (targetIdentity.TryGetComponent(out TaggableObject taggableObj))
            {
                if (taggableObj.HasTag(TagReferences.ImmovableTag))
                {
                    return false;
                }
            }

            if (targetIdentity.TryGetComponent(out Pawn _) || targetIdentity.TryGetComponent(out NpcBehaviour _))
            {
                return false;
            }

            NetworkPuppetProp puppetProp = targetIdentity.GetComponent<NetworkPuppetProp>();
            if (puppetProp != null && puppetProp.CurrentState.state == PropState.BeingHeld)
            {
                return false;
            }

            NetworkPhysicsPropDestroy destroyProp = default;
            FishMover fishMover = default;
            return targetIdentity.TryGetComponent(out destroyProp) || puppetProp != null || targetIdentity.TryGetComponent(out fishMover);
        }

        [Command]
        private void CmdApplyAntiGravity(NetworkIdentity targetIdentity)
        {
            // The target comes from a client, so the server repeats the eligibility and
            // self-target checks before acting.
            if (targetIdentity == null || !IsEligibleTarget(targetIdentity))
            {
                return;
            }

            if (casterPawn != null && targetIdentity.transform.IsChildOf(casterPawn.transform))
            {
                return;
            }

            ProcessAntiGravityTarget(targetIdentity);
        }

        /// <summary>
        /// The VFX RPC fires on every call, but an already tracked object keeps its existing timer,
        /// so recasting on it replays effects without extending the duration.
        /// </summary>
        private void ProcessAntiGravityTarget(NetworkIdentity targetIdentity)
        {
            if (targetIdentity == null)
            {
                return;
            }

            Rigidbody rb = targetIdentity.GetComponent<Rigidbody>();
            if (rb == null)
            {
                Debug.LogWarning($"Target {targetIdentity.gameObject.name} has no Rigidbody - cannot apply anti-gravity");
                return;
            }

            Debug.Log($"Applying anti-gravity to prop: {targetIdentity.gameObject.name}");

            RpcSpawnAntiGravVfx(targetIdentity);

            if (!antiGravObjects.ContainsKey(targetIdentity))
            {
                // The gravity setting is captured on the first cast so the release puts back this
                // value rather than forcing it on.
                AntiGravObjectData antiGravData = new AntiGravObjectData
                {
                    rigidbody = rb,
                    originalUseGravity = rb.useGravity
                };

                // The handle is stored so OnDestroy can stop the timer.
                Coroutine antiGravCoroutine = StartCoroutine(AntiGravObjectCoroutine(targetIdentity, antiGravData));
                antiGravData.antiGravCoroutine = antiGravCoroutine;

                antiGravObjects[targetIdentity] = antiGravData;
            }
        }

        [Server]
        private IEnumerator AntiGravObjectCoroutine(NetworkIdentity targetIdentity, AntiGravObjectData antiGravData)
        {
            if (antiGravData.rigidbody == null)
            {
                Debug.LogWarning("Rigidbody is null in AntiGravObjectCoroutine");
                yield break;
            }

            // Gravity is changed through a ClientRpc so every client's copy of the Rigidbody,
            // including the host's, is updated.
            RpcDisableGravity(targetIdentity);
            Debug.Log($"Object {targetIdentity.gameObject.name} gravity disabled - waiting {antiGravDuration} seconds");

            yield return new WaitForSeconds(antiGravDuration);

            // A destroyed target compares equal to null here, so its entry cannot be removed by
            // this key; instead every destroyed key is pruned, and no gravity restore is sent.
            if (targetIdentity == null)
            {
                Debug.LogWarning("Target was destroyed before anti-gravity could be released");
                List<NetworkIdentity> keysToRemove = antiGravObjects.Keys.ToList();
                for (int i = keysToRemove.Count - 1; i >= 0; i--)
                {
                    if (keysToRemove[i] == null)
                    {
                        antiGravObjects.Remove(keysToRemove[i]);
                    }
                }
                yield break;
            }

            // Restore first, then drop the entry so the object can be targeted again.
            ReleaseAntiGrav(targetIdentity, antiGravData);

            antiGravObjects.Remove(targetIdentity);

            Debug.Log($"Anti-gravity released on {targetIdentity.gameObject.name}");
        }

        private void ReleaseAntiGrav(NetworkIdentity targetIdentity, AntiGravObjectData antiGravData)
        {
            // Skips the restore when the Rigidbody has been destroyed.
            if (antiGravData.rigidbody != null)
            {
                RpcEnableGravity(targetIdentity, antiGravData.originalUseGravity);
                Debug.Log($"Restored gravity for {targetIdentity.gameObject.name}");
            }
        }

        [ClientRpc]
        private void RpcSpawnAntiGravVfx(NetworkIdentity targetIdentity)
        {
            if (targetIdentity == null)
            {
                return;
            }

            // Sound plays at the target's position; the VFX is parented to the target so it
            // follows the floating object.
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(antiGravSfx, targetIdentity.transform.position, 1f, true, null, true);
            }

            if (antiGravVFX != null)
            {
                VfxManager.Instance.SpawnVfx(antiGravVFX, targetIdentity.transform.position, Quaternion.identity, targetIdentity.transform, antiGravDuration);
            }
        }

        [ClientRpc]
        private void RpcDisableGravity(NetworkIdentity targetIdentity)
        {
            // Each client looks up its own Rigidbody on the identity, so objects without one are
            // ignored.
            if (targetIdentity != null && targetIdentity.TryGetComponent(out Rigidbody rb))
            {
                rb.useGravity = false;
            }
        }

        [ClientRpc]
        private void RpcEnableGravity(NetworkIdentity targetIdentity, bool originalUseGravity)
        {
            if (targetIdentity != null && targetIdentity.TryGetComponent(out Rigidbody rb))
            {
                rb.useGravity = originalUseGravity;
            }
        }

        [ClientRpc]
        private void RpcFizzled()
        {
            if (casterPawn == null)
            {
                return;
            }

            Vector3 lookOrigin = casterPawn.LookOrigin;
            Vector3 lookDirection = casterPawn.AimDirection;

            // One unit ahead of the eye along the aim: origin (0, 1.6, 0) with aim (0, 0, 5) gives
            // (0, 1.6, 1).
            Vector3 spawnFizzlePosition = lookOrigin + lookDirection.normalized;

            if (fizzleVFX != null)
            {
                VfxManager.Instance.SpawnVfx(fizzleVFX, spawnFizzlePosition, Quaternion.identity, null, 2f);
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(fizzleSfx, spawnFizzlePosition, 1f, true, null, true);
            }
        }

        [Command]
        private void CmdFizzled()
        {
            // Relays the fizzle to all clients so everyone sees and hears the failed cast at the
            // caster.
            RpcFizzled();
        }

        /// <summary>
        /// Per-object record of the Rigidbody, its gravity setting at cast time, and the running
        /// timer.
        /// </summary>
        private class AntiGravObjectData
        {
            public Rigidbody rigidbody;
            public bool originalUseGravity;
            public Coroutine antiGravCoroutine;
        }
    }
}
