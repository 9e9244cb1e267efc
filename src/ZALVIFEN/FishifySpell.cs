/*
 * Turns whatever the caster aims at into fish, as a Mirror networked spell. The server sends a
 * TargetRpc to the caster's client. That client picks a target from its own aim and sends one of
 * three commands back: polymorph a player pawn, polymorph an NPC, or shatter a physics prop into
 * several fish. If nothing valid is found it sends commands to restore charges and play a fizzle.
 * A pawn polymorph is timed by a server coroutine and undone by SvEndPolymorph. The two active net
 * id fields let OnDestroy undo a polymorph that is still running.
 */
using System.Collections;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class FishifySpell : Spell
    {
        /// <summary>
        /// Prefabs spawned when a prop is shattered; each fish picks one entry at random.
        /// </summary>
        [SerializeField] private NetworkIdentity[] fishPrefabs;
        /// <summary>
        /// Upper bound for both the wall ray and the sphere cast. The server range check adds
        /// sphereCastRadius to it.
        /// </summary>
        [Header("Fishify Settings")] [SerializeField] private float maxFishifyDistance = 20f;
        [SerializeField] private float sphereCastRadius = 0.5f;
        /// <summary>
        /// The default ~0 sets every bit, so with no inspector change the casts test all layers.
        /// </summary>
        [SerializeField] private LayerMask fishableLayer = ~0;
        [SerializeField] private LayerMask wallLayer = ~0;
        /// <summary>
        /// Collider footprint area that yields one fish; a larger value gives fewer fish per prop.
        /// </summary>
        [SerializeField] private float fishPerArea = 1f;
        /// <summary>
        /// Caps the prop fish count after the per-area division and the minimum of one are applied.
        /// </summary>
        [SerializeField] private int maxFishCount = 10;
        [SerializeField] private float fishScale = 0.4f;
        [SerializeField] private float fishPlayerScale = 0.7f;
        /// <summary>
        /// Fallback NPC fish scale, used only when the NPC's own fishNpcScale is zero.
        /// </summary>
        [SerializeField] private float fishNpcScale = 0.7f;
        [SerializeField] private GameplayTag spellTag;

        [Header("Polymorph Settings")] [SerializeField]
        private GameObject npcFishObj;

        [SerializeField] private GameObject playerFishObj;
        [SerializeField] private float playerFishDuration = 10f;

        [SerializeField] private FishifySO fishifyStatusSO;

        [Header("Sfx")] [SerializeField] private FMODUnity.EventReference fishifySfx;
        [SerializeField] private FMODUnity.EventReference fizzleSfx;

        [Header("Visual Effects")] [SerializeField]
        private GameObject fishifyVFX;

        [SerializeField] private GameObject fizzleVFX;

        /// <summary>
        /// Zero means no pawn polymorph is active. Only one pawn/fish pair is held, so a second
        /// polymorph overwrites the first pair.
        /// </summary>
        private uint activePolymorphPawnNetId;
        private uint activePolymorphFishNetId;

        public override bool IsInstantCast => true;

        /// <summary>
        /// Coroutines stop when their object is destroyed, so PolymorphCoroutine would never reach
        /// SvEndPolymorph. This undoes a running polymorph on the server instead, so the pawn is
        /// not left hidden and invulnerable.
        /// </summary>
        protected void OnDestroy()
        {
            if (isServer && activePolymorphPawnNetId != 0)
            {
                EndPolymorphOnDestroy(activePolymorphPawnNetId);
            }
        }

        [Server]
        private void EndPolymorphOnDestroy(uint pawnNetId)
        {
            if (!NetworkServer.active)
                return;

            // If the pawn is no longer spawned, nothing is undone here. If it exists but is not
            // polymorphed, it returns early. A spawned identity without a Pawn still passes a null
            // pawn to SvEndPolymorph, which then only destroys the fish.
            if (NetworkServer.spawned.TryGetValue(pawnNetId, out NetworkIdentity targetPawnIdentity))
            {
                Pawn targetPawn = targetPawnIdentity.GetComponent<Pawn>();
                if (targetPawn != null && !targetPawn.IsPolymorphed)
                    return;

                // A failed lookup leaves fishIdentity null, and SvEndPolymorph skips the fish
                // destroy in that case.
                NetworkServer.spawned.TryGetValue(activePolymorphFishNetId, out NetworkIdentity fishIdentity);
                SvEndPolymorph(targetPawn, fishIdentity);
            }
        }

        public override void OnSpellActivate()
        {
            base.OnSpellActivate();

            // Target selection runs on the caster's client, where LookOrigin and AimDirection
            // reflect that player's own view. The server only validates what comes back.
            if (isServer && NetworkcasterIdentity != null)
            {
                TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
            }
        }

        [TargetRpc]
        private void TargetRpcSpellActivate(NetworkConnection target)
        {
            PerformFishify();
        }

        /// <summary>
        /// Client-side: chooses a target and sends exactly one server command for it, or sends the
        /// pair that restores charges and plays the fizzle.
        /// </summary>
        private void PerformFishify()
        {
            if (casterPawn == null)
                return;

            Vector3 rayOrigin = casterPawn.LookOrigin;
            Vector3 rayDirection = casterPawn.AimDirection;

            NetworkIdentity targetNetworkIdentity =
                FindValidFishTarget(rayOrigin, rayDirection, casterPawn.netIdentity);

            // If looking straight down and no valid target found, check if we should affect the caster themselves
            if (targetNetworkIdentity == null && rayDirection.y < -0.9f) // Roughly looking straight down
            {
                targetNetworkIdentity = casterPawn.netIdentity;
            }

            bool fishifyPerformed = false;
            if (targetNetworkIdentity)
            {
                // Pawn is checked before NpcBehaviour, so an object with both is handled as a
                // pawn. CmdPolymorphPawn then picks the NPC fish prefab for it.
                if (targetNetworkIdentity.TryGetComponent(out Pawn pawn))
                {
                    if (!pawn.IsDead && !pawn.IsPolymorphed)
                    {
                        CmdPolymorphPawn(pawn.netId);
                        fishifyPerformed = true;
                    }
                }
                else if (targetNetworkIdentity.TryGetComponent(out NpcBehaviour npcBehaviour) &&
                         npcBehaviour.npcToggler != null)
                {
                    if (!npcBehaviour.IsKilled && !npcBehaviour.IsPolymorphed)
                    {
                        CmdPolymorphNpc(npcBehaviour.netId);
                        fishifyPerformed = true;
                    }
                }
                // For other networked objects, calculate fish spawn quantity based on collider area
                else
                {
                    CmdPerformFishifyTarget(targetNetworkIdentity, rayDirection);
                    fishifyPerformed = true;
                }
            }

            if (!fishifyPerformed)
            {
                Debug.Log("No valid fish target found");
                CmdSetFullCharges();
                CmdFizzled();
            }
        }

        /// <summary>
        /// Returns the nearest hit that passes every filter, or null. The wall ray first shortens
        /// the sphere cast. For example, a wall at 8 units limits the sweep to 8 instead of 20, so
        /// targets behind it are never considered.
        /// </summary>
        private NetworkIdentity FindValidFishTarget(Vector3 rayOrigin, Vector3 rayDirection, NetworkIdentity casterIdentity)
        {
            float distance = maxFishifyDistance;
            if (Physics.Raycast(rayOrigin, rayDirection, out RaycastHit wallHit, maxFishifyDistance, wallLayer))
            {
                distance = wallHit.distance;
            }

            RaycastHit[] hits = Physics.SphereCastAll(rayOrigin, sphereCastRadius, rayDirection, distance, fishableLayer);

            if (hits.Length == 0)
            {
                return null;
            }

            // Sort hits by distance from caster
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.CompareTag("IgnoreCollision"))
                {
                    continue;
                }

                // Ignore colliders belonging to the caster
                var targetPawn = casterPawn;
                if (targetPawn != null && hit.collider.transform.IsChildOf(targetPawn.transform))
                {
                    continue;
                }

                // Colliders often sit on child objects, so the identity is searched on the parents
                // as well. Hits with no identity anywhere above them cannot be sent to the server
                // and are skipped.
                NetworkIdentity hitNetworkIdentity = hit.collider.GetComponent<NetworkIdentity>();
                if (hitNetworkIdentity == null)
                {
                    hitNetworkIdentity = hit.collider.GetComponentInParent<NetworkIdentity>();
                    if (hitNetworkIdentity == null)
                    {
                        continue;
                    }
                }

                // Ignore anything that has the immovable tag, regardless of collider hit.
                if (hitNetworkIdentity.TryGetComponent(out TaggableObject taggableObj) &&
                    taggableObj.HasTag(TagReferences.ImmovableTag))
                {
                    continue;
                }

                // Ignore self (caster) specifically to avoid turning ourselves into a fish unless looking straight down
                if (hitNetworkIdentity == casterIdentity)
                {
                    continue;
                }

                // Ignore hits composed of our own constituent colliders (legacy check, mostly for Pawn but keeping it safe)
                if (targetPawn != null && hitNetworkIdentity.transform.IsChildOf(targetPawn.transform))
                {
                    continue;
                }

                // Check if the target can be fishified (NpcBehaviour, Pawn, or networked objects)
                if (!hitNetworkIdentity.TryGetComponent(out NpcBehaviour npcBehaviour))
                {
                    // Check if it's a valid target for other fish types
                    if (hitNetworkIdentity.TryGetComponent(out Pawn pawn))
                    {
                        if (pawn.IsDead)
                            continue;
                        if (pawn.IsPolymorphed)
                            continue;
                    }
                    else if (hitNetworkIdentity.TryGetComponent(out NetworkPhysicsPropDestroy physicsProp))
                    {
                        // This is a valid fishable object (physics prop)
                    }
                    else
                    {
                        continue;
                    }
                }
                else
                {
                    // Don't fishify dead NPCs
                    if (npcBehaviour.IsKilled)
                        continue;
                    if (npcBehaviour.IsPolymorphed)
                        continue;
                }

                // Skip objects that are currently being held by players, but only after confirming they're fishable
                if (hitNetworkIdentity.TryGetComponent(out NetworkPuppetProp puppetProp))
                {
                    if (puppetProp.CurrentState.state == PropState.BeingHeld)
                    {
                        continue; // Skip this hit and look for other targets
                    }
                }

                return hitNetworkIdentity;
            }

            return null;
        }

        /// <summary>
        /// requiresAuthority is false so the caster's client can call this on the spell object. The
        /// server repeats the range, type and immovable checks instead of trusting the client's
        /// choice.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdPerformFishifyTarget(NetworkIdentity targetNetworkIdentity, Vector3 rayDirection, NetworkConnectionToClient sender = null)
        {
            if (!IsCasterConnection(sender))
                return;
            if (targetNetworkIdentity == null || !IsWithinFishifyRange(targetNetworkIdentity))
                return;
            if (!targetNetworkIdentity.TryGetComponent(out NetworkPhysicsPropDestroy _))
                return;
            if (targetNetworkIdentity.TryGetComponent(out TaggableObject taggableObj) &&
                taggableObj.HasTag(TagReferences.ImmovableTag))
                return;
            PerformFishifyTarget(targetNetworkIdentity, rayDirection);
        }

        /// <summary>
        /// For example, with the defaults the range is 20 + 0.5 = 20.5. A target without colliders
        /// is compared by squared distance against 420.25, which avoids a square root. Otherwise
        /// the check is left to IsWithinReach.
        /// </summary>
        private bool IsWithinFishifyRange(NetworkIdentity target)
        {
            if (casterPawn == null || target == null)
                return false;
            float range = maxFishifyDistance + sphereCastRadius;
            if (target.GetComponentInChildren<Collider>() == null)
                return (target.transform.position - casterPawn.LookOrigin).sqrMagnitude <= range * range;
            return IsWithinReach(target, range);
        }

        /// <summary>
        /// Server-side shattering: reads area and position, tags and attributes the target,
        /// destroys it, then spawns the fish.
        /// </summary>
        private void PerformFishifyTarget(NetworkIdentity targetNetworkIdentity, Vector3 rayDirection)
        {
            if (targetNetworkIdentity == null)
                return;


            // Calculate the target's collider area before destroying it
            float totalColliderArea = CalculateTargetColliderSqrArea(targetNetworkIdentity);

            Vector3 spawnPosition = targetNetworkIdentity.transform.position;

            // Add the base fish tag to the target
            if (targetNetworkIdentity.TryGetComponent(out TaggableObject taggable))
            {
                if (spellTag != null)
                    taggable.AddTag(spellTag);
            }

            // Attribute the kill to the caster
            if (targetNetworkIdentity.TryGetComponent(out ValuableObject valuableObject))
            {
                if (NetworkcasterIdentity != null)
                {
                    valuableObject.SetRecentInteractor(NetworkcasterIdentity.netId);
                }
            }

            // Destroy the target
            if (targetNetworkIdentity.TryGetComponent(out NetworkPhysicsPropDestroy propDestroy))
            {
                propDestroy.SvDoDestroy(rayDirection);
            }
            else
            {
                NetworkServer.Destroy(targetNetworkIdentity.gameObject);
            }

            // Calculate fish count based on collider area
            int calculatedFishCount = Mathf.FloorToInt(totalColliderArea / fishPerArea);
            calculatedFishCount = Mathf.Max(1, calculatedFishCount); // Ensure at least 1 fish
            calculatedFishCount = Mathf.Min(calculatedFishCount, maxFishCount); // Ensure we don't exceed the max

            RpcOnFishify(spawnPosition);

            // Spawn random fish prefabs at the target's position
            float spawnRadius = Mathf.Sqrt(totalColliderArea) * 0.5f;
            spawnRadius = Mathf.Max(0.5f, spawnRadius);

            for (int i = 0; i < calculatedFishCount; i++)
            {
                var randomOffset = new Vector3(
                    Random.Range(-spawnRadius, spawnRadius),
                    Random.Range(0f, spawnRadius * 0.5f),
                    Random.Range(-spawnRadius, spawnRadius)
                );

                var spawnPos = spawnPosition + randomOffset;
                var randomRotation = Quaternion.Euler(0, Random.Range(0f, 360f), 0);

                // The int overload of Random.Range excludes its upper bound, so every prefab index
                // is in range.
                GameManager.SpawnNetworkPrefab(fishPrefabs[Random.Range(0, fishPrefabs.Length)], spawnPos,
                    randomRotation, Vector3.one * fishScale);
            }
        }

        /// <summary>
        /// Returns the horizontal footprint of all child colliders: the world-space bounds are
        /// merged and x is multiplied by z. Height is ignored. Returns 0 when there are no
        /// colliders, which leads to one fish and the 0.5 minimum radius.
        /// </summary>
        private float CalculateTargetColliderSqrArea(NetworkIdentity targetNetworkIdentity)
        {
            if (targetNetworkIdentity == null)
                return 0f;

            // Get all colliders on the target object and its children
            Collider[] allColliders = targetNetworkIdentity.GetComponentsInChildren<Collider>();

            Bounds totalBounds;
            if (allColliders.Length > 0)
            {
                totalBounds = allColliders[0].bounds;
                for (int i = 1; i < allColliders.Length; i++)
                {
                    totalBounds.Encapsulate(allColliders[i].bounds);
                }
            }
            else
            {
                return 0f;
            }

            var colliderSize = totalBounds.size;
            return colliderSize.x * colliderSize.z;
        }

        /// <summary>
        /// Runs on every client to play the shatter effect and sound at the target's former
        /// position.
        /// </summary>
        [ClientRpc]
        private void RpcOnFishify(Vector3 position)
        {
            if (fishifyVFX != null)
            {
                VfxManager.Instance.SpawnVfx(fishifyVFX, position, Quaternion.identity);
            }
         
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(fishifySfx, position);
            }
        }

        /// <summary>
        /// Each client computes the position from its own copy of the caster's look data. The
        /// effect appears one unit along the aim from the look origin.
        /// </summary>
        [ClientRpc]
        private void RpcFizzled()
        {
            if (casterPawn == null)
                return;

            Vector3 rayOrigin = casterPawn.LookOrigin;
            Vector3 rayDirection = casterPawn.AimDirection;


            Vector3 fishifyPosition = rayOrigin + rayDirection.normalized;


            if (fizzleVFX != null)
            {
                VfxManager.Instance.SpawnVfx(fizzleVFX, fishifyPosition, Quaternion.identity);
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(fizzleSfx, fishifyPosition);
            }
        }

        /// <summary>
        /// Relays the client's fizzle to all clients. There are no parameters because each client
        /// derives the position itself.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdFizzled()
        {
            RpcFizzled();
        }

        [Command(requiresAuthority = false)]
        private void CmdPolymorphPawn(uint pawnNetId, NetworkConnectionToClient sender = null)
        {
            // Checks run in order: the sender must be the caster, the pawn must be spawned, it
            // must have a Pawn and not already be polymorphed, and it must be in range.
            if (!IsCasterConnection(sender))
                return;
            if (!NetworkServer.spawned.TryGetValue(pawnNetId, out NetworkIdentity targetPawnIdentity))
                return;

            Pawn targetPawn = targetPawnIdentity.GetComponent<Pawn>();
            if (targetPawn == null)
                return;

            if (targetPawn.IsPolymorphed)
                return;

            if (!IsWithinFishifyRange(targetPawnIdentity))
                return;

            // Set first so that a repeated command for this pawn is rejected by the check above.
            targetPawn.IsPolymorphed = true;
            this.casterPawn.NotifyTeleported();
            // The invulnerability lock and the hiding counter are reference counts, and
            // SvEndPolymorph decrements both. The increments here must stay paired with those
            // decrements.
            targetPawn.Hurtbox.SvIncreaseInvulnerableLocks();
            targetPawn.Blackboard.IsHidingLocks++;
           
            // The player fish is the default; a pawn that also has NpcBehaviour gets the NPC fish
            // prefab instead. Both are scaled by fishPlayerScale.
            GameObject fishPrefab = playerFishObj;
            if (targetPawn.TryGetComponent(out NpcBehaviour npcBehaviour))
            {
                fishPrefab = npcFishObj;
            }
            GameObject fishObj = Instantiate(fishPrefab, targetPawn.transform.position, targetPawn.transform.rotation);
            fishObj.transform.localScale = Vector3.one * fishPlayerScale;

            // The fish is spawned before its netId is read below, because Mirror assigns the netId
            // during Spawn.
            NetworkServer.Spawn(fishObj);

            if (npcBehaviour != null && npcBehaviour.npcToggler != null)
            {
                npcBehaviour.npcToggler.Toggle(false);

                var fishMover = fishObj.GetComponent<FishMover>();
                fishMover.polymorphedNpc = npcBehaviour;
            }

            // The pawn's capsule and ragdoll muscle colliders stay in the scene while hidden.
            // Ignoring collisions with every fish collider keeps the two bodies from pushing each
            // other.
            var fishColliders = fishObj.GetComponentsInChildren<Collider>();
            foreach (var fishCol in fishColliders)
            {
                Physics.IgnoreCollision(targetPawn.CapsuleCollider, fishCol, ignore: true);
            }

            var pawnView = targetPawn.GetComponent<PawnView>();
            if (pawnView != null)
            {
                foreach (var muscle in pawnView.PuppetMaster.muscles)
                {
                    foreach (var pawnCol in muscle.colliders)
                    {
                        foreach (var nastyCol in fishColliders)
                        {
                            Physics.IgnoreCollision(pawnCol, nastyCol, ignore: true);
                        }
                    }
                }
            }

            targetPawn.PolymorphFollower = fishObj.transform;

            // The status lasts the same playerFishDuration that the coroutine waits.
            if (fishifyStatusSO != null && targetPawn.PawnStatus != null)
                targetPawn.PawnStatus.AddStatus(fishifyStatusSO, playerFishDuration);

            var fishIdentity = fishObj.GetComponent<NetworkIdentity>();
            uint fishNetId = fishIdentity.netId;

            // Stored so OnDestroy can end this polymorph if the spell object goes away first.
            activePolymorphPawnNetId = pawnNetId;
            activePolymorphFishNetId = fishNetId;

            // The clients are told first, then the server coroutine starts; the coroutine owns
            // ending the polymorph.
            RpcOnPolymorphBegin(pawnNetId, fishNetId);
            StartCoroutine(PolymorphCoroutine(targetPawn, fishIdentity));
        }

        [Command(requiresAuthority = false)]
        private void CmdPolymorphNpc(uint npcNetId)
        {
            if (!NetworkServer.spawned.TryGetValue(npcNetId, out NetworkIdentity npcIdentity))
                return;
            Vector3 spawnPos;
            if (npcIdentity.TryGetComponent(out Rigidbody rb))
            {
                // Use the Rigidbody's center of mass to place the fish
                spawnPos = npcIdentity.transform.TransformPoint(rb.centerOfMass);
            }
            else
            {
                // Fallback to the Transform's position, plus a slight upward offset
                spawnPos = npcIdentity.transform.position + (Vector3.up * 0.75f);
            }
            GameObject fishObj = Instantiate(npcFishObj, spawnPos, npcIdentity.transform.rotation);
            // An NPC's own fishNpcScale wins unless it is zero, in which case the spell's default
            // is used.
            if (npcIdentity.TryGetComponent(out NpcBehaviour npcBehaviour) &&
                       npcBehaviour.fishNpcScale != 0)
            {
                fishObj.transform.localScale = Vector3.one * npcBehaviour.fishNpcScale;

            }
            else
            {
                fishObj.transform.localScale = Vector3.one * fishNpcScale;
            }
            NetworkServer.Spawn(fishObj);
            var fm = fishObj.GetComponent<FishMover>();
            if (fm != null)
            {
                fm.polymorphedEntityTransform = npcIdentity.transform;

                // The NPC is marked polymorphed, paused and linked to the fish only when the fish
                // has a FishMover and the NPC has a toggler. Otherwise the fish is spawned but the
                // NPC keeps running.
                if (npcBehaviour != null && npcBehaviour.npcToggler != null)
                {
                    // When the NPC is fishified, mark it as polymorphed BEFORE pausing
                    // so any debug / state logic can reflect the new state correctly.
                    npcBehaviour.IsPolymorphed = true;
                    npcBehaviour.OnFishified(npcBehaviour);
                    npcBehaviour.npcToggler.Toggle(false);
                    fm.polymorphedNpc = npcBehaviour;
                    fm.NetworkallowRiding = npcBehaviour.fishNpcRideable; // Set whether the fish can be ridden
                }
            }
            RpcOnFishify(spawnPos);
        }

        [ClientRpc]
        private void RpcOnPolymorphBegin(uint pawnNetId, uint fishNetId)
        {
            Pawn localTargetPawn = null;

            if (NetworkClient.spawned.TryGetValue(pawnNetId, out NetworkIdentity targetPawnIdentity))
            {
                localTargetPawn = targetPawnIdentity.GetComponent<Pawn>();
            }

            // The fish is controlled locally if we're the polymorphed player.
            if (NetworkClient.spawned.TryGetValue(fishNetId, out NetworkIdentity fishIdentity))
            {
                // Only the polymorphed player's own client initializes the fish for local control.
                // On a host the server coroutine also calls Initialize.
                if (localTargetPawn != null && localTargetPawn.isLocalPlayer)
                {
                    PlayerFishMove playerFishMove = fishIdentity.GetComponent<PlayerFishMove>();
                    if (playerFishMove != null)
                    {
                        playerFishMove.Initialize(localTargetPawn);
                    }
                }

                if (fishifyVFX != null)
                {
                    VfxManager.Instance.SpawnVfx(fishifyVFX, fishIdentity.transform.position, Quaternion.identity);
                }

                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(fishifySfx, fishIdentity.transform.position);
                }
            }

            // Now do the visual name hide on the actual pawn
            if (localTargetPawn != null)
            {
                // Lowers the name tag while the pawn is hidden. The camera is pointed at the pawn
                // only on the client with view authority.
                localTargetPawn.View.NameHeightOffsetModifier = -1f;

                if (localTargetPawn.HasViewAuthority && CameraManager.Instance != null)
                {
                    CameraManager.Instance.SetFollowTarget(localTargetPawn.transform);
                }
            }
        }

        /// <summary>
        /// Server-side timer that checks the stop conditions every frame. It stops early if the
        /// fish is destroyed, or if the pawn is gone, dead or extracted. Unity's overloaded null
        /// check treats a destroyed fish as null.
        /// </summary>
        private IEnumerator PolymorphCoroutine(Pawn targetPawn, NetworkIdentity fishIdentity)
        {
            if (fishIdentity != null)
            {
                PlayerFishMove playerFishMove = fishIdentity.GetComponent<PlayerFishMove>();
                if (playerFishMove != null)
                {
                    playerFishMove.Initialize(targetPawn);
                }
            }

            var endTime = Time.time + playerFishDuration;

            while (Time.time < endTime)
            {
                if (fishIdentity == null || targetPawn == null || targetPawn.IsDead || targetPawn.IsExtracted)
                    break;
                yield return null;
            }

            SvEndPolymorph(targetPawn, fishIdentity);
        }

        /// <summary>
        /// Reverses CmdPolymorphPawn's changes: the flag, both lock counters, the status and the
        /// follower. It also lifts the pawn 0.5 units, destroys the fish and clears the stored ids.
        /// </summary>
        [Server]
        private void SvEndPolymorph(Pawn targetPawn, NetworkIdentity fishIdentity)
        {
            if (!NetworkServer.active)
                return;

            if (targetPawn != null)
            {
                targetPawn.IsPolymorphed = false;
                targetPawn.Hurtbox.SvDecreaseInvulnerableLocks();
                targetPawn.Blackboard.IsHidingLocks--;


                if (fishifyStatusSO != null && targetPawn.PawnStatus != null)
                    targetPawn.PawnStatus.RemoveStatus(fishifyStatusSO);

                // Lifts the pawn slightly before it becomes active again.
                targetPawn.transform.position += Vector3.up * 0.5f;

                targetPawn.PolymorphFollower = null;
            }

            if (fishIdentity != null)
            {
                NetworkServer.Destroy(fishIdentity.gameObject);
            }

            // Cleared even when the pawn or fish was already gone, so OnDestroy will not try to
            // end this polymorph a second time.
            activePolymorphPawnNetId = 0;
            activePolymorphFishNetId = 0;
        }
    }
}
