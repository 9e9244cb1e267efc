/*
 * Shrinks whatever the caster aims at: an NPC, a player pawn or a physics prop. Activation on the
 * server sends a target RPC to the caster's client. That client picks a target with a sphere cast
 * cut short at the first wall and sends it back by command, and the server checks the range again
 * before applying the effect. Pawns get a timed status, NPCs get shrunk flags that a coroutine
 * clears, and props get a gameplay tag that a coroutine removes. Two static dictionaries track
 * shrunk NPCs and props, and failed casts play fizzle effects on clients.
 */
using Mirror;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;

namespace ZALVIFEN
{
    public class ShrinkSpell : Spell
    {
        [Header("Shrink Settings")]
        [SerializeField] private float maxDistance = 20f;
        /// <summary>
        /// A mask of -1 sets every bit, so by default the sphere cast considers colliders on all
        /// layers.
        /// </summary>
        [SerializeField] private LayerMask targetLayer = -1;
        [SerializeField] private float sphereCastRadius = 0.5f;
        /// <summary>
        /// Also -1 by default, so unless set in the inspector any collider counts as a wall and
        /// shortens the sphere cast.
        /// </summary>
        [SerializeField] private LayerMask wallLayer = -1;
        [SerializeField] private float playerDuration = 20f;
        [SerializeField] private float npcDuration = 7f;
        /// <summary>
        /// Seconds a prop stays tagged as shrunk; pawns use playerDuration through their status,
        /// and NPCs use npcDuration through their coroutine.
        /// </summary>
        [SerializeField] private float propDuration = 20f;
        
        [Header("Entity Type Settings")]
        [SerializeField] private GameplayTag objectShrunkTag;
        /// <summary>
        /// Applied to pawns for playerDuration; a pawn that already has it counts as already
        /// shrunk.
        /// </summary>
        [SerializeField] private StatusSO pawnShrinkStatusSO;
        
        [Header("Visual Effects")]
        [SerializeField] private GameObject shrinkVFX;
        [SerializeField] private EventReference shrinkSfx;
        [SerializeField] private EventReference deshrinkSfx;
        [SerializeField] private EventReference fizzleSfx;
        [SerializeField] private GameObject fizzleVFX;
        
        /// <summary>
        /// Static, so the dictionary is shared by every ShrinkSpell instance; it is filled only in
        /// ProcessShrinkTarget, which runs on the server, and an entry lives until its coroutine
        /// releases the prop.
        /// </summary>
        private static Dictionary<NetworkIdentity, ShrinkedObjectData> shrinkedObjects = new Dictionary<NetworkIdentity, ShrinkedObjectData>();
        /// <summary>
        /// The NPC counterpart of shrinkedObjects, used in the same way.
        /// </summary>
        private static Dictionary<NetworkIdentity, ShrinkedNpcData> shrinkedNpcs = new Dictionary<NetworkIdentity, ShrinkedNpcData>();
        
        private class ShrinkedObjectData
        {
            public Rigidbody rigidbody;
            public RigidbodyConstraints originalConstraints;
            /// <summary>
            /// Kept so OnDestroy can stop the timer and release the target early.
            /// </summary>
            public Coroutine shrinkCoroutine;
        }
        
        private class ShrinkedNpcData
        {
            public NpcBehaviour npc;
            public Coroutine shrinkCoroutine;
        }
        
        public override bool IsInstantCast => true;
        
        /// <summary>
        /// Releases every tracked target at once, including targets recorded by other instances,
        /// since the dictionaries are static. The Clear calls come after each loop because changing
        /// a dictionary while enumerating it throws.
        /// </summary>
        protected void OnDestroy()
        {
            foreach (var kvp in shrinkedObjects)
            {
                if (kvp.Value.shrinkCoroutine != null)
                    StopCoroutine(kvp.Value.shrinkCoroutine);
                ReleaseShrink(kvp.Key, kvp.Value);
            }
            shrinkedObjects.Clear();
            foreach (var kvp in shrinkedNpcs)
            {
                if (kvp.Value.shrinkCoroutine != null)
                    StopCoroutine(kvp.Value.shrinkCoroutine);
                ReleaseNpcShrink(kvp.Key, kvp.Value);
            }
            shrinkedNpcs.Clear();
        }
        
        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            // Targeting runs on the caster's own client, using that client's look origin and aim
            // direction.
            if (isServer && NetworkcasterIdentity != null)
                TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
        }
        
        [TargetRpc]
        private void TargetRpcSpellActivate(NetworkConnection target)
        {
            PerformShrink();
        }
        
        private void PerformShrink()
        {
            if (casterPawn == null) return;
            
            Vector3 rayOrigin = casterPawn.LookOrigin;
            Vector3 rayDirection = casterPawn.AimDirection;
            
            NetworkIdentity targetIdentity = FindValidShrinkTarget(rayOrigin, rayDirection, casterPawn.netIdentity);
            
            // Fallback for self-casting: with no target and a steep downward aim, the caster
            // shrinks itself. For a unit-length aim, y below -0.75 means more than about 49
            // degrees below horizontal.
            if (targetIdentity == null && rayDirection.y < -0.75f)
                targetIdentity = casterPawn.netIdentity;
            
            if (targetIdentity != null)
            {
                // A remote client can only request the shrink; the server checks the target again
                // in CmdShrinkTarget.
                if (!isServer)
                {
                    CmdShrinkTarget(targetIdentity);
                    OnSpellDeactivate();
                }
                else
                {
                    ProcessShrinkTarget(targetIdentity);
                    OnSpellDeactivate();
                }
            }
            else
            {
                // Nothing valid was hit, so the charges are restored, the fizzle plays and the
                // spell ends.
                if (isServer)
                    SetFullCharges();
                else
                    CmdSetFullCharges();
                OnCastFailed();
                OnSpellDeactivate();
            }
        }
        
        /// <summary>
        /// Returns the nearest networked object along the aim that passes every filter, or null if
        /// none does.
        /// </summary>
        private NetworkIdentity FindValidShrinkTarget(Vector3 rayOrigin, Vector3 rayDirection, NetworkIdentity casterIdentity)
        {
            // First, check if there's a wall in the way
            float maxRayDistance = maxDistance;
            if (Physics.Raycast(rayOrigin, rayDirection, out RaycastHit wallHit, maxDistance, wallLayer))
            {
                maxRayDistance = wallHit.distance;
            }
            
            // The wall hit limits the cast length: with maxDistance 20 and a wall 8 units away,
            // only targets within 8 units are found. Trigger colliders are skipped.
            RaycastHit[] hitObjects = Physics.SphereCastAll(rayOrigin, sphereCastRadius, rayDirection, maxRayDistance, targetLayer, QueryTriggerInteraction.Ignore);
            
            if (hitObjects.Length == 0) return null;
            
            // SphereCastAll returns hits in no set order, so they are sorted nearest first and the
            // loop returns the closest valid one.
            System.Array.Sort(hitObjects, (a, b) => a.distance.CompareTo(b.distance));
            
            foreach (RaycastHit hit in hitObjects)
            {
                if (hit.collider.CompareTag("IgnoreCollision"))
                    continue;
                
                NetworkIdentity networkIdentity = hit.collider.GetComponent<NetworkIdentity>();
                if (networkIdentity == null)
                {
                    // A hit collider is often a child of the networked object, so the search also
                    // checks its parents.
                    networkIdentity = hit.collider.GetComponentInParent<NetworkIdentity>();
                    if (networkIdentity == null) continue;
                }
                
                if (networkIdentity == casterIdentity) continue;
                // Dont allow casting line of sight through the caster
                if (casterPawn != null && hit.collider.transform.IsChildOf(casterPawn.transform))
                    continue;
                
                if (networkIdentity.TryGetComponent<TaggableObject>(out var taggable) && taggable.HasTag(TagReferences.ImmovableTag))
                    continue;
                
                // A prop that someone is holding cannot be shrunk.
                if (networkIdentity.TryGetComponent<NetworkPuppetProp>(out var networkPuppetProp) && networkPuppetProp.CurrentState.state == PropState.BeingHeld)
                    continue;
                
                // Only NPCs, pawns, destroyable physics props and ShrinkableObjects are valid
                // targets.
                if (!(networkIdentity.TryGetComponent<NpcBehaviour>(out _) || 
                      networkIdentity.TryGetComponent<Pawn>(out _) || 
                      networkIdentity.TryGetComponent<NetworkPhysicsPropDestroy>(out _) ||
                      networkIdentity.TryGetComponent<ShrinkableObject>(out _)))
                    continue;
                
                return networkIdentity;
            }
            
            return null;
        }
        
        [Command]
        private void CmdShrinkTarget(NetworkIdentity targetIdentity)
        {
            // Runs on the server with a target picked by the client, so the target must pass the
            // reachability check before any effect is applied.
            if (targetIdentity != null && IsShrinkTargetReachable(targetIdentity))
                ProcessShrinkTarget(targetIdentity);
        }
        
        /// <summary>
        /// Repeats the client's filters but has no wall check. Range is tested against collider
        /// bounds: with maxDistance 20 and radius 0.5, any collider whose bounds come within 20.5
        /// units of the look origin passes.
        /// </summary>
        private bool IsShrinkTargetReachable(NetworkIdentity targetIdentity)
        {
            if (casterPawn == null) return false;
            // This matches the client's downward-aim fallback, so a self-cast is always accepted.
            if (targetIdentity == casterPawn.netIdentity) return true;
            
            if (targetIdentity.TryGetComponent<TaggableObject>(out var taggable) && taggable.HasTag(TagReferences.ImmovableTag))
                return false;
            
            if (targetIdentity.TryGetComponent<NetworkPuppetProp>(out var networkPuppetProp) && networkPuppetProp.CurrentState.state == PropState.BeingHeld)
                return false;
            
            if (!(targetIdentity.TryGetComponent<NpcBehaviour>(out _) || 
                  targetIdentity.TryGetComponent<Pawn>(out _) || 
                  targetIdentity.TryGetComponent<NetworkPhysicsPropDestroy>(out _) ||
                  targetIdentity.TryGetComponent<ShrinkableObject>(out _)))
                return false;
            
            Vector3 origin = casterPawn.LookOrigin;
            foreach (Collider col in targetIdentity.GetComponentsInChildren<Collider>())
            {
                // Collider bounds are world-space axis-aligned boxes, so this test is looser than
                // the sphere cast.
                if (Vector3.Distance(origin, col.bounds.ClosestPoint(origin)) <= maxDistance + sphereCastRadius)
                    return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Branch order matters: NPCs that allow shrinking come first, then pawns, then props. An
        /// NPC with allowShrink false goes down the prop path and still needs a Rigidbody.
        /// </summary>
        private void ProcessShrinkTarget(NetworkIdentity targetIdentity)
        {
            if (targetIdentity == null) return;
            
            if (targetIdentity.TryGetComponent<NpcBehaviour>(out var npc) && npc.allowShrink)
            {
                ProcessNpcShrink(targetIdentity, npc);
                return;
            }
            
            if (targetIdentity.TryGetComponent<Pawn>(out var pawn))
            {
                ProcessPawnShrink(targetIdentity, pawn);
                return;
            }
            
            // A prop that is already shrunk refunds the cast instead of restarting its timer.
            if (shrinkedObjects.ContainsKey(targetIdentity))
            {
                SetFullCharges();
                OnCastFailed();
                return;
            }
            
            Rigidbody rb = targetIdentity.GetComponent<Rigidbody>();
            // An object with no Rigidbody fizzles, and its charges are not restored.
            if (rb == null)
            {
                OnCastFailed();
                return;
            }
            
            Debug.Log($"Shrinking prop: {targetIdentity.gameObject.name}");
            RpcSpawnShrinkVfx(targetIdentity.transform.position, propDuration);
            
            ShrinkedObjectData shrinkData = new ShrinkedObjectData
            {
                rigidbody = rb,
                originalConstraints = rb.constraints
            };
            
            Coroutine shrinkCoroutine = StartCoroutine(ShrinkObjectCoroutine(targetIdentity, shrinkData));
            shrinkData.shrinkCoroutine = shrinkCoroutine;
            // The record is stored so later casts and OnDestroy can find this prop.
            shrinkedObjects[targetIdentity] = shrinkData;
        }
        
        [Server]
        private IEnumerator ShrinkObjectCoroutine(NetworkIdentity targetIdentity, ShrinkedObjectData shrinkData)
        {
            if (shrinkData.rigidbody == null)
            {
                Debug.LogWarning("Rigidbody is null in ShrinkObjectCoroutine");
                OnCastFailed();
                yield break;
            }
            
            if (!targetIdentity.TryGetComponent<TaggableObject>(out var taggableObject))
            {
                Debug.Log($"Target {targetIdentity.gameObject.name} has no TaggableObject component");
                OnCastFailed();
                yield break;
            }
            
            // Normally propDuration, but an NPC with allowShrink false that reaches this path
            // waits npcDuration, 7 seconds by default.
            float shrinkDuration = propDuration;
            
            if (targetIdentity.TryGetComponent<Pawn>(out _))
            {
                shrinkDuration = playerDuration;
            }
            else if (targetIdentity.TryGetComponent<NpcBehaviour>(out _))
            {
                shrinkDuration = npcDuration;
            }
            
            taggableObject.AddTag(objectShrunkTag);
            Debug.Log($"Object {targetIdentity.gameObject.name} shrunk - waiting {shrinkDuration} seconds");
            
            yield return new WaitForSeconds(shrinkDuration);
            
            ReleaseShrink(targetIdentity, shrinkData);
            // Removed only after the release, so a cast during the wait still sees the prop as
            // shrunk.
            shrinkedObjects.Remove(targetIdentity);
        }
        
        /// <summary>
        /// The release only removes the shrunk tag; the stored rigidbody serves only as a null
        /// check.
        /// </summary>
        private void ReleaseShrink(NetworkIdentity targetIdentity, ShrinkedObjectData shrinkData)
        {
            if (shrinkData.rigidbody != null)
            {
                if (!targetIdentity.TryGetComponent<TaggableObject>(out var taggableObject))
                {
                    Debug.Log($"Target {targetIdentity.gameObject.name} has no TaggableObject component");
                    OnCastFailed();
                    return;
                }
                
                taggableObject.RemoveTag(objectShrunkTag);
                Debug.Log($"Restored size for {targetIdentity.gameObject.name}");
            }
        }
        
        /// <summary>
        /// Pawns are not put in a dictionary; the status system enforces playerDuration, and the
        /// status itself marks the pawn as already shrunk.
        /// </summary>
        private void ProcessPawnShrink(NetworkIdentity pawnIdentity, Pawn pawn)
        {
            if (pawnIdentity == null || pawn == null) return;
            
            // A pawn that is already shrunk refunds the charges and fizzles.
            if (pawn.PawnStatus != null && pawn.PawnStatus.HasStatus(pawnShrinkStatusSO))
            {
                Debug.Log($"Pawn {pawnIdentity.gameObject.name} is already shrinked");
                SetFullCharges();
                OnCastFailed();
                return;
            }
            
            Debug.Log($"Shrinking pawn: {pawnIdentity.gameObject.name}");
            RpcSpawnShrinkVfx(pawnIdentity.transform.position, playerDuration);
            
            if (pawn.PawnStatus != null)
            {
                pawn.PawnStatus.AddStatus(pawnShrinkStatusSO, playerDuration, 0f);
            }
        }
        
        /// <summary>
        /// Same pattern as props, but the timer drives the NPC's own shrunk flags instead of a tag.
        /// </summary>
        private void ProcessNpcShrink(NetworkIdentity npcIdentity, NpcBehaviour npc)
        {
            if (npcIdentity == null || npc == null) return;
            
            // An NPC that is already shrunk refunds the charges and fizzles; its timer is not
            // restarted.
            if (shrinkedNpcs.ContainsKey(npcIdentity))
            {
                Debug.Log($"NPC {npcIdentity.gameObject.name} is already shrinked");
                SetFullCharges();
                OnCastFailed();
                return;
            }
            
            Debug.Log($"Shrinking NPC: {npcIdentity.gameObject.name}");
            RpcSpawnShrinkVfx(npcIdentity.transform.position, npcDuration);
            
            ShrinkedNpcData shrinkData = new ShrinkedNpcData
            {
                npc = npc
            };
            
            Coroutine shrinkCoroutine = StartCoroutine(ShrinkNpcCoroutine(npcIdentity, shrinkData));
            shrinkData.shrinkCoroutine = shrinkCoroutine;
            shrinkedNpcs[npcIdentity] = shrinkData;
        }
        
        [Server]
        private IEnumerator ShrinkNpcCoroutine(NetworkIdentity npcIdentity, ShrinkedNpcData shrinkData)
        {
            if (shrinkData.npc == null)
            {
                Debug.LogWarning("NPC or NpcToggler is null in ShrinkNpcCoroutine");
                yield break;
            }
            
            shrinkData.npc.IsShrunk = true;
            // An absolute end time on the network clock: if NetworkTime.time is 100 and
            // npcDuration is 7, ShrunkEndTime is 107.
            shrinkData.npc.ShrunkEndTime = (float)NetworkTime.time + npcDuration;
            // Shrinking an NPC makes it aggro on the caster.
            shrinkData.npc.OnAggro(NetworkcasterIdentity);
            GameManager.Instance.RpcSpawnVfx(VfxManager.Instance.GetVfxId(shrinkVFX), npcIdentity.transform.position);
            
            Debug.Log($"NPC {npcIdentity.gameObject.name} shrunk - waiting {npcDuration} seconds");
            yield return new WaitForSeconds(npcDuration);
            
            ReleaseNpcShrink(npcIdentity, shrinkData);
            shrinkedNpcs.Remove(npcIdentity);
        }
        
        /// <summary>
        /// Zeroing ShrunkEndTime along with IsShrunk clears both shrink markers on the NPC.
        /// </summary>
        private void ReleaseNpcShrink(NetworkIdentity npcIdentity, ShrinkedNpcData shrinkData)
        {
            if (shrinkData.npc == null) return;

            shrinkData.npc.ShrunkEndTime = 0f;
            shrinkData.npc.IsShrunk = false;
            GameManager.Instance.RpcSpawnVfx(VfxManager.Instance.GetVfxId(shrinkVFX), npcIdentity.transform.position);
            RpcPlayDeshrinkSfx(npcIdentity.transform.position);
        }
        
        [ClientRpc]
        private void RpcSpawnShrinkVfx(Vector3 position, float duration)
        {
            // Sound plays only on clients where an AudioManager is registered; the VFX is spawned
            // everywhere and lasts for the given duration.
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(shrinkSfx, position);
            }
            VfxManager.Instance.SpawnVfx(shrinkVFX, position, Quaternion.identity, null, duration);
        }
        
        [ClientRpc]
        private void RpcPlayDeshrinkSfx(Vector3 position)
        {
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(deshrinkSfx, position);
            }
        }
        
        /// <summary>
        /// Server code can broadcast the fizzle directly, while client code has to route it through
        /// a command.
        /// </summary>
        private void OnCastFailed()
        {
            if (isServer)
                RpcFizzled();
            else
                CmdFizzled();
        }
        
        [Command]
        private void CmdFizzled()
        {
            RpcFizzled();
        }
        
        /// <summary>
        /// includeOwner is set so the caster sees and hears their own fizzle.
        /// </summary>
        [ClientRpc(includeOwner = true)]
        private void RpcFizzled()
        {
            if (casterPawn == null) return;
            
            Vector3 casterPos = casterPawn.LookOrigin;
            Vector3 aimDirection = casterPawn.AimDirection;
            // The effect spawns one unit along the aim from the look origin, using each client's
            // copy of the caster's pose.
            Vector3 spawnPosition = casterPos + aimDirection.normalized;
            
            if (fizzleVFX != null)
            {
                VfxManager.Instance.SpawnVfx(fizzleVFX, spawnPosition, Quaternion.identity, null, 2f);
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(fizzleSfx, spawnPosition);
            }
        }
    }
}
