/*
 * Two projectiles are defined here. ProjectileTag runs on the server when it hits a target: it
 * finds a TaggableObject on the hit rigidbody or one of its parents, adds the configured tags and
 * can then remove others. ProjectileTeleporter starts a timed sequence from Initialize. First it
 * attaches itself to the caster's pawn on both server and clients. The server then plays sound and
 * effects, waits, lifts or drops the caster to a checked free spot, and shifts nearby bodies by
 * the same offset. The projectile is destroyed three seconds later, and upward teleports also slow
 * the falls of the moved bodies.
 */
using FMODUnity;
using Mirror;
using System;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Applies gameplay tags to the hit object.
    /// Can add and optionally remove tags.
    /// </summary>
    public class ProjectileTag : BaseProjectile
    {
        [Header("Tag Settings")]
        [SerializeField] public GameplayTag[] tagsToApply;
        /// <summary>
        /// Gates tagsToRemove; while false, that list is ignored even if filled.
        /// </summary>
        [SerializeField] public bool removeTagsOnHit = false;
        [SerializeField] public GameplayTag[] tagsToRemove;
        [SerializeField] public bool applyToChildren = true;

        /// <summary>
        /// Server only: lookup tries the rigidbody's own object first, then its parents, and
        /// ignores null tag entries. Additions run before removals, so a tag listed in both arrays
        /// ends up removed.
        /// </summary>
        protected override void OnTargetHit(Collider target, Rigidbody targetRigidbody, NetworkIdentity targetIdentity)
        {
            if (!isServer) return;

            // Colliders without an attached rigidbody are never tagged, even if they carry a
            // TaggableObject themselves.
            if (targetRigidbody == null) return;

            TaggableObject taggableObject = targetRigidbody.GetComponent<TaggableObject>();
            if (taggableObject == null)
            {
                taggableObject = targetRigidbody.GetComponentInParent<TaggableObject>();
            }

            if (taggableObject == null) return;

            if (tagsToApply != null && tagsToApply.Length > 0)
            {
                foreach (GameplayTag tag in tagsToApply)
                {
                    if (tag != null)
                    {
                        taggableObject.AddTag(tag);
                    }
                }
            }

            if (removeTagsOnHit && tagsToRemove != null && tagsToRemove.Length > 0)
            {
                foreach (GameplayTag tag in tagsToRemove)
                {
                    if (tag != null)
                    {
                        taggableObject.RemoveTag(tag);
                    }
                }
            }
        }

        /// <summary>
        /// Returning false asks the base class to keep this projectile alive after a target hit.
        /// </summary>
        protected override bool ShouldDestroyOnTargetHit()
        {
            return false;
        }
    }

    /// <summary>
    /// Teleports the caster and nearby objects vertically from the caster's position.
    /// 
    /// Without negativeDistance:
    /// - Teleports upward by teleportDistance
    /// - Applies slow fall effect
    /// 
    /// With negativeDistance:
    /// - Teleports downward by teleportDistance
    /// - Skips slow fall effect
    /// </summary>
    public class ProjectileTeleporter : BaseProjectile
    {
        /// <summary>
        /// teleportDistance is the vertical distance in world units; negativeDistance flips it
        /// downward, turns on the ground check and skips both slow-fall paths.
        /// </summary>
        [Header("Homing Projectile Settings")]
        [SerializeField] private float teleportDistance = 1f;
        [SerializeField] private bool negativeDistance = false;

        [Header("Teleport Radius Settings")]
        [SerializeField] private float teleportTime = 2f;
        /// <summary>
        /// Radius of the sphere around the caster's pre-teleport position whose bodies move along
        /// with the caster.
        /// </summary>
        [SerializeField] private float targetRadius = 5f;
        [SerializeField] private LayerMask teleportTargetLayers = -1;
        /// <summary>
        /// Used only by the downward ground raycast in FindValidTeleportPosition.
        /// </summary>
        [SerializeField] private LayerMask groundLayers = -1;

        [Header("FX")]
        [SerializeField] private GameObject teleportVFX;
        [SerializeField] private GameObject teleportDestinationVFX;
        [SerializeField] private GameObject obstacleDestroyVfx;
        [SerializeField] private EventReference obstacleDestroyEvent;

        [Header("Slowfall Settings")]
        [SerializeField] private float duration = 1f;
        [SerializeField] private float fallSlowMultiplier = 0.8f;

        /// <summary>
        /// Captured on the server just before the caster moves; it also serves as the centre of the
        /// overlap sphere.
        /// </summary>
        private Vector3 casterOriginalPosition;
        private bool hitSoundPlayed = false;
        /// <summary>
        /// Keeps a body from being moved twice when several of its colliders fall inside the
        /// sphere.
        /// </summary>
        private System.Collections.Generic.List<Rigidbody> teleportedRigidbodies =
            new System.Collections.Generic.List<Rigidbody>();

        /// <summary>
        /// The coroutine starts on every instance that is initialized; the steps after channeling
        /// run only on the server.
        /// </summary>
        public override void Initialize(NetworkIdentity caster, Spell ownerSpell)
        {
            base.Initialize(caster, ownerSpell);
            StartCoroutine(TeleportSequence());
        }

        /// <summary>
        /// Neither kind of hit destroys the projectile; its lifetime ends with
        /// NetworkServer.Destroy in TeleportSequence.
        /// </summary>
        protected override bool ShouldDestroyOnTargetHit()
        {
            return false;
        }

        protected override bool ShouldDestroyOnWallHit()
        {
            return false;
        }

        protected override void OnTargetHit(Collider target, Rigidbody targetRigidbody, NetworkIdentity targetIdentity)
        { }

        /// <summary>
        /// Effects go to clients through RpcOnWallHit, and ClOnWallHit is called directly when this
        /// instance is also a client.
        /// </summary>
        protected override void OnWallHit(Collider wall)
        {
            RpcOnWallHit();
            if (isClient)
            {
                ClOnWallHit();
            }
        }

        /// <summary>
        /// Runs the setup locally and broadcasts it, so the server copy and each client copy follow
        /// the caster.
        /// </summary>
        private void StartChanneling()
        {
            SetupFollowTarget();
            RpcSetupFollowTarget();
        }

        [ClientRpc]
        private void RpcSetupFollowTarget()
        {
            SetupFollowTarget();
        }

        /// <summary>
        /// Does nothing if there is no caster, the caster has no Pawn, or this object has no
        /// FollowTransformAndRotation.
        /// </summary>
        private void SetupFollowTarget()
        {
            if (Caster == null) return;

            Pawn casterPawn = Caster.GetComponent<Pawn>();

            if (casterPawn != null)
            {
                FollowTransformAndRotation followComp = GetComponent<FollowTransformAndRotation>();
                if (followComp != null)
                {
                    followComp.Target = casterPawn.transform;
                }
            }
        }

        /// <summary>
        /// Server only. The caster is moved first, then every eligible rigidbody in range gets the
        /// same offset. Example: the caster at (0,2,0) with distance 3 upward is validated to
        /// (0,5,0), giving offset (0,3,0). A crate at (4,1,0) then goes to (4,4,0), or to (0,5,0)
        /// if that spot is blocked.
        /// </summary>
        private void TeleportRadiusTargets()
        {
            if (!isServer || Caster == null) return;

            casterOriginalPosition = Caster.transform.position;
            Vector3 teleportDestination = FindValidTeleportPosition(
                casterOriginalPosition, Caster.GetComponent<Rigidbody>());

            RpcSpawnDestinationVFX(teleportDestination);
            if (isClient) ClSpawnDestinationVFX(teleportDestination);

            Pawn casterPawn = Caster.GetComponent<Pawn>();
            if (casterPawn != null)
            {
                casterPawn.SvTeleport(teleportDestination, true, true);
                TargetApplyLowGravityEffect(Caster.connectionToClient, Caster);
            }

            // Taken from the computed destination, not from where SvTeleport actually placed the
            // caster.
            Vector3 offset = teleportDestination - casterOriginalPosition;

            // Centred on the pre-teleport position because the caster has already left it.
            Collider[] overlapColliders =
                Physics.OverlapSphere(casterOriginalPosition, targetRadius, teleportTargetLayers);

            foreach (Collider col in overlapColliders)
            {
                if (col == null) continue;
                // Other teleporter projectiles are never moved.
                if (col.GetComponent<ProjectileTeleporter>() != null) continue;

                // Maps a child collider to the rigidbody that owns it.
                Rigidbody rb = col.GetComponentInParent<Rigidbody>();
                if (rb == null || teleportedRigidbodies.Contains(rb)) continue;

                if (rb.TryGetComponent<HingeJoint>(out HingeJoint jointComponent)) continue;

                NetworkIdentity identity = rb.GetComponent<NetworkIdentity>();
                // Bodies without a NetworkIdentity on the rigidbody's own object are skipped, as
                // is the caster.
                if (identity == null || identity == Caster) continue;

                Pawn targetPawn = identity.GetComponent<Pawn>();
                // Kinematic bodies stay put unless they are a Pawn or carry an UnstickTrigger.
                if (rb.isKinematic && targetPawn == null && !identity.TryGetComponent<UnstickTrigger>(out _))
                    continue;

                Vector3 originalPosition = rb.position;
                Vector3 relativeOffset = rb.position - originalPosition;
                Vector3 newPosition = originalPosition + offset + relativeOffset;

                // When the shifted spot overlaps the wall layer, the body falls back to the
                // caster's destination, so several bodies can land on the same point.
                if (!IsPositionValid(newPosition))
                {
                    newPosition = teleportDestination;
                }

                // Pawns are moved through SvTeleport and get slow fall on their owning client.
                // Other bodies are moved on the server, and their slow-fall coroutine runs on the
                // caster's pawn so it outlives this projectile.
                if (targetPawn != null)
                {
                    targetPawn.SvTeleport(newPosition, true, true);
                    TargetApplyLowGravityEffect(targetPawn.connectionToClient, targetPawn.netIdentity);
                }
                else
                {
                    SafeTeleportRigidbody(rb, newPosition);
                    casterPawn.StartCoroutine(ApplyLowGravityEffect(rb));
                }

                if (identity.TryGetComponent<ValuableObject>(out ValuableObject valuable))
                {
                    valuable.SetAndPropagateRecentInteractor(Caster.netId);
                }

                if (identity.TryGetComponent<UnstickTrigger>(out UnstickTrigger unstickTrigger))
                {
                    unstickTrigger.TryUnstick(Caster);
                }

                // TaggableObject is looked up on the rigidbody's object; MovedTag is always added,
                // spellTag only when set.
                if (rb.TryGetComponent<TaggableObject>(out var taggableObject))
                {
                    taggableObject.AddTag(TagReferences.MovedTag);
                    if (spellTag != null)
                    {
                        taggableObject.AddTag(spellTag);
                    }
                }

                // Recorded last, so a body skipped by an earlier check can still be evaluated
                // through another of its colliders.
                teleportedRigidbodies.Add(rb);
            }
        }

        /// <summary>
        /// Order matters. Channeling runs everywhere, and only the server continues. The hit sound
        /// plays once and the caster VFX starts, then there is a wait of teleportTime before the
        /// teleport. After three more seconds the network object is destroyed, which also stops
        /// coroutines running on this component.
        /// </summary>
        private System.Collections.IEnumerator TeleportSequence()
        {
            StartChanneling();

            if (!isServer) yield break;

            if (!hitSoundPlayed)
            {
                hitSoundPlayed = true;
                RpcPlayHitSound();
            }

            RpcPlayTeleportVFX(Caster);

            yield return new WaitForSeconds(teleportTime);

            TeleportRadiusTargets();

            yield return new WaitForSeconds(3f);

            NetworkServer.Destroy(gameObject);
        }

        /// <summary>
        /// The target is straight above or below the original by teleportDistance, refined by
        /// ValidateTeleportPosition. Example: original y=2, distance 1, downward gives a target of
        /// y=1. A downward result is kept only if a ray up to 100 units down hits groundLayers,
        /// ignoring triggers, on a collider not tagged ObstacleBlocker; otherwise the caster stays
        /// at originalPosition.
        /// </summary>
        private Vector3 FindValidTeleportPosition(Vector3 originalPosition, Rigidbody targetRigidbody)
        {
            float directionMultiplier = negativeDistance ? -1f : 1f;
            Vector3 targetPosition = originalPosition + Vector3.up * teleportDistance * directionMultiplier;
            Vector3 validatedPosition = ValidateTeleportPosition(targetPosition, originalPosition);

            if (negativeDistance)
            {
                float distanceToGround = 100f;
                RaycastHit groundHit;
                if (!(Physics.Raycast(validatedPosition, Vector3.down, out groundHit,
                    distanceToGround, groundLayers, QueryTriggerInteraction.Ignore) &&
                    !groundHit.collider.CompareTag("ObstacleBlocker")))
                {
                    return originalPosition;
                }
            }

            return validatedPosition;
        }

        /// <summary>
        /// Collects free candidates: the navmesh sphere-cast result, if it moved, plus samples
        /// taken every 0.05 units along a line. The candidate nearest targetPosition wins, and if
        /// there is none, originalPosition is returned.
        /// </summary>
        private Vector3 ValidateTeleportPosition(Vector3 targetPosition, Vector3 originalPosition)
        {
            var validPositions = new System.Collections.Generic.List<Vector3>();
            Vector3 teleportDestination = Utilities.Utility.FindPointNavMeshSphereCast(
                originalPosition, targetPosition, 5f);

            Vector3 offsetDirection = Vector3.zero;

            if (teleportDestination != originalPosition)
            {
                if (IsPositionValid(teleportDestination))
                {
                    validPositions.Add(teleportDestination);
                }

                Vector3 offset = teleportDestination - originalPosition;
                // Only the horizontal part of the navmesh shift is kept, as an alternative offset
                // for blocked samples.
                offset.y = 0;
                // A squared magnitude of 0.01 means shifts shorter than 0.1 units are ignored.
                if (offset.sqrMagnitude > 0.01f)
                {
                    offsetDirection = offset;
                }
            }

            Vector3 startPosition;
            Vector3 checkDirection;
            float maxCheckDistance;

            // Downward walks from the original straight down, up to twice the distance. Upward
            // walks from the target back toward the original and stops within 0.1 units of it.
            if (negativeDistance)
            {
                startPosition = originalPosition;
                checkDirection = Vector3.down;
                maxCheckDistance = teleportDistance * 2;
            }
            else
            {
                startPosition = targetPosition;
                checkDirection = (originalPosition - targetPosition).normalized;
                maxCheckDistance = Vector3.Distance(targetPosition, originalPosition) - 0.2f;
            }

            Vector3 currentPosition = startPosition;
            // 400 steps of 0.05 units cap the walk at 20 units. Example: an upward distance of 3
            // takes about 58 steps, and a downward distance of 1 stops after 40.
            int maxIterations = 400;
            for (int iterations = 0; iterations < maxIterations; iterations++)
            {
                if (IsPositionValid(currentPosition))
                {
                    validPositions.Add(currentPosition);
                }
                else if (offsetDirection != Vector3.zero)
                {
                    Vector3 offsetPosition = currentPosition + offsetDirection;
                    if (IsPositionValid(offsetPosition))
                    {
                        validPositions.Add(offsetPosition);
                    }
                }

                if (negativeDistance)
                {
                    if (originalPosition.y - currentPosition.y >= maxCheckDistance)
                        break;
                }
                else
                {
                    if (Vector3.Distance(currentPosition, originalPosition) <= 0.1f)
                        break;
                }

                currentPosition += checkDirection * 0.05f;
            }

            // Linear scan for the candidate with the smallest distance to targetPosition; on ties,
            // the earlier entry is kept.
            if (validPositions.Count > 0)
            {
                Vector3 closestPosition = validPositions[0];
                float closestDistance = Vector3.Distance(closestPosition, targetPosition);

                for (int i = 1; i < validPositions.Count; i++)
                {
                    float distance = Vector3.Distance(validPositions[i], targetPosition);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestPosition = validPositions[i];
                    }
                }

                return closestPosition;
            }

            Debug.LogWarning("[ProjectileTeleporter] No valid positions found, using target position", this);
            return originalPosition;
        }

        /// <summary>
        /// Two spheres of radius 0.35 sit at the point and 0.4 above it, so the checked volume
        /// spans roughly y-0.35 to y+1.15. Triggers are ignored, and the spot is free only if
        /// neither sphere touches projectileData.wallLayer.
        /// </summary>
        private bool IsPositionValid(Vector3 position)
        {
            bool isLowCollision = Physics.CheckSphere(position + Vector3.up * 0f,
                0.35f, projectileData.wallLayer, QueryTriggerInteraction.Ignore);
            bool isHighCollision = Physics.CheckSphere(position + Vector3.up * 0.4f,
                0.35f, projectileData.wallLayer, QueryTriggerInteraction.Ignore);
            return !isLowCollision && !isHighCollision;
        }

        /// <summary>
        /// Server only. The body is made kinematic and all its child colliders are disabled during
        /// the move. Each collider then gets its earlier enabled state back, and the original
        /// kinematic flag is restored. Bodies that were dynamic also get a coroutine that clears
        /// isKinematic again at end of frame.
        /// </summary>
        private void SafeTeleportRigidbody(Rigidbody rb, Vector3 destination)
        {
            if (!isServer || rb == null) return;

            bool wasKinematic = rb.isKinematic;
            rb.isKinematic = true;

            Collider[] cols = rb.GetComponentsInChildren<Collider>();
            bool[] colStates = new bool[cols.Length];

            for (int i = 0; i < cols.Length; i++)
            {
                colStates[i] = cols[i].enabled;
                cols[i].enabled = false;
            }

            rb.position = destination;

            if (!rb.isKinematic)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            for (int i = 0; i < cols.Length; i++)
            {
                cols[i].enabled = colStates[i];
            }

            rb.isKinematic = wasKinematic;

            if (!wasKinematic)
            {
                StartCoroutine(ReenablePhysicsAfterTeleport(rb));
            }
        }

        /// <summary>
        /// Waits for the end of the frame and skips the reset if the body has been destroyed by
        /// then.
        /// </summary>
        private System.Collections.IEnumerator ReenablePhysicsAfterTeleport(Rigidbody rb)
        {
            if (!isServer) yield break;

            yield return new WaitForEndOfFrame();
            if (rb != null) rb.isKinematic = false;
        }

        /// <summary>
        /// Runs only on the client owning conn and does nothing for downward teleports. It uses the
        /// identity's own Rigidbody, or pawn.Rigidbody when that is missing.
        /// </summary>
        [TargetRpc]
        private void TargetApplyLowGravityEffect(NetworkConnectionToClient conn, NetworkIdentity targetIdentity)
        {
            if (negativeDistance) return;

            Rigidbody rb = targetIdentity.GetComponent<Rigidbody>();
            Pawn pawn = targetIdentity.GetComponent<Pawn>();

            if (rb == null && pawn != null)
            {
                rb = pawn.Rigidbody;
            }

            if (rb != null)
            {
                pawn.StartCoroutine(ApplyLowGravityEffect(rb));
            }
        }

        /// <summary>
        /// While duration lasts, each frame scales downward velocity on dynamic bodies. Example: vy
        /// -10 with 0.8 becomes -8, and next frame about -6.4 before gravity adds to it. Afterwards
        /// the whole velocity is multiplied by 2.5, so (1,-2,0) becomes (2.5,-5,0).
        /// </summary>
        private System.Collections.IEnumerator ApplyLowGravityEffect(Rigidbody rb)
        {
            if (negativeDistance) yield break;

            float startTime = Time.time;

            while (Time.time - startTime < duration)
            {
                if (rb != null && !rb.isKinematic)
                {
                    Vector3 vel = rb.linearVelocity;
                    if (vel.y < 0)
                    {
                        vel.y *= fallSlowMultiplier;
                        rb.linearVelocity = vel;
                    }
                }
                yield return null;
            }

            if (rb != null)
            {
                rb.linearVelocity *= 2.5f;
            }
        }

        /// <summary>
        /// Parented to the caster so the effect travels with it, with a lifetime of 4 seconds.
        /// </summary>
        [ClientRpc]
        private void RpcPlayTeleportVFX(NetworkIdentity caster)
        {
            VfxManager.Instance.SpawnVfx(teleportVFX, caster.transform.position,
                Quaternion.identity, caster.transform, 4f);
        }

        [ClientRpc]
        private void RpcSpawnDestinationVFX(Vector3 destination)
        {
            ClSpawnDestinationVFX(destination);
        }

        /// <summary>
        /// Spawned at the projectile's own position; VFXWaitForSimPosition receives the destination
        /// through Initialize. Lifetime is 2 seconds.
        /// </summary>
        private void ClSpawnDestinationVFX(Vector3 destination)
        {
            if (teleportDestinationVFX == null) return;

            VfxManager.Instance.SpawnVfx(teleportDestinationVFX, transform.position,
                transform.rotation, null, 2f).GetComponent<VFXWaitForSimPosition>().
                Initialize(destination);
        }

        /// <summary>
        /// Plays only when spellData has a set impactEvent and an AudioManager service is
        /// registered.
        /// </summary>
        [ClientRpc]
        private void RpcPlayHitSound()
        {
            if (spellData != null && !spellData.impactEvent.IsNull)
            {
                if (Service.Get<AudioManager>(out var audioManager))
                {
                    audioManager.PlayEvent(spellData.impactEvent, transform.position);
                }
            }
        }

        [ClientRpc]
        private void RpcOnWallHit()
        {
            ClOnWallHit();
        }

        /// <summary>
        /// Obstacle VFX and sound both play at the projectile's current position.
        /// </summary>
        private void ClOnWallHit()
        {
            VfxManager.Instance.SpawnVfx(obstacleDestroyVfx, transform.position, transform.rotation, null);

            if (Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(obstacleDestroyEvent, transform.position, 1f);
            }
        }
    }
}
