/*
 * Grants a protection status to a pawn the caster aims at, or to the caster when looking steeply
 * down. The server's activation sends a TargetRpc to the caster's own client, which runs the
 * aiming casts locally. That client answers with a Command: either apply the status by net id, or
 * reset charges and ask the server to broadcast a fizzle effect. The apply command checks that the
 * sender is the caster's connection before touching any pawn.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class ProtectionSpell : Spell
    {
        [SerializeField]
        private StatusProtectionSO protectionStatus;

        [Header("Protection Settings")]
        [SerializeField]
        private float maxProtectionDistance = 20f;
        [SerializeField]
        private float sphereCastRadius = 0.5f;
        [SerializeField]
        private LayerMask protectionLayer = ~0;
        [SerializeField]
        private LayerMask wallLayer = ~0;

        [Header("Sfx")]
        [SerializeField]
        private EventReference fizzleSfx;

        [Header("Visual Effects")]
        [SerializeField]
        private GameObject fizzleVFX;

        public override bool IsInstantCast => true;

        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            // Only the caster's connection receives the targeting request, so other clients never
            // run the casts.
            if (isServer && NetworkcasterIdentity != null)
            {
                TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
            }
        }

        [TargetRpc]
        private void TargetRpcSpellActivate(NetworkConnection target)
        {
            PerformProtection();
        }

        /// <summary>
        /// Runs on the caster's client. Its results reach the server only as Commands.
        /// </summary>
        private void PerformProtection()
        {
            if (casterPawn == null)
                return;

            // Get camera's look direction and origin
            Vector3 rayOrigin = casterPawn.LookOrigin;
            Vector3 rayDirection = casterPawn.AimDirection;

            // Use shared SphereCast logic
            NetworkIdentity targetIdentity = FindValidProtectionTarget(rayOrigin, rayDirection, casterPawn.netIdentity);

            // If no target found, target self when looking significantly down
            if (targetIdentity == null)
            {
                // With a unit aim vector, y below -0.9 means aiming more than about 64 degrees
                // below horizontal.
                if (rayDirection.y < -0.9f)
                {
                    targetIdentity = casterPawn.netIdentity;
                }
            }

            if (targetIdentity != null)
            {
                // A target whose identity has no Pawn is handled like a miss: charges are reset
                // and the spell fizzles.
                if (targetIdentity.TryGetComponent(out Pawn targetPawn))
                {
                    CmdApplyProtection(targetPawn.netId);
                }
                else
                {
                    //IGNORED COLLIDER
                    CmdSetFullCharges();
                    CmdFizzled();
                }
            }
            else
            {
                //NO COLLIDER -> FIZZLED SPELL
                CmdSetFullCharges();
                CmdFizzled();
            }
        }

        /// <summary>
        /// Clips the search at the first wall so the sphere cannot reach targets behind it.
        /// Example: with a 20 unit range and a wall at 7, the sphere cast only travels 7. Only the
        /// first sphere hit counts. A hit tagged IgnoreCollision, the caster itself, or an identity
        /// with no Pawn gives null, so a nearer non-pawn blocks a pawn behind it.
        /// </summary>
        private NetworkIdentity FindValidProtectionTarget(Vector3 rayOrigin, Vector3 rayDirection, NetworkIdentity casterIdentity)
        {
            float maxHitDistance = maxProtectionDistance;
            if (Physics.Raycast(rayOrigin, rayDirection, out RaycastHit wallHit, maxProtectionDistance, wallLayer))
            {
                maxHitDistance = wallHit.distance;
            }

            if (Physics.SphereCast(rayOrigin, sphereCastRadius, rayDirection, out RaycastHit sphereHit, maxHitDistance, protectionLayer))
            {
                if (sphereHit.collider.CompareTag("IgnoreCollision"))
                    return null;

                NetworkIdentity identity = sphereHit.collider.GetComponent<NetworkIdentity>();

                if (identity == null)
                {
                    // Colliders on child objects resolve to the NetworkIdentity on a parent.
                    identity = sphereHit.collider.GetComponentInParent<NetworkIdentity>();
                }

                if (identity != null && identity == casterIdentity)
                {
                    return null;
                }

                if (identity != null && identity.TryGetComponent(out Pawn pawn))
                {
                    return identity;
                }
            }

            return null;
        }

        /// <summary>
        /// Any client may call this command, so the caster-connection check is what limits who can
        /// apply protection.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdApplyProtection(uint pawnNetId, NetworkConnectionToClient sender = null)
        {
            if (NetworkcasterIdentity == null || !IsCasterConnection(sender))
                return;

            ApplyProtection(pawnNetId);
        }

        /// <summary>
        /// Resolves the id against the server's spawned objects and ignores an unknown id or a
        /// non-pawn. The status is added with the duration given by its asset's defaultDuration.
        /// </summary>
        private void ApplyProtection(uint pawnNetId)
        {
            if (!NetworkServer.spawned.TryGetValue(pawnNetId, out NetworkIdentity identity))
                return;

            Pawn pawn = identity.GetComponent<Pawn>();
            if (pawn == null)
                return;

            pawn.PawnStatus.AddStatus(protectionStatus, protectionStatus.defaultDuration, 0);
        }

        /// <summary>
        /// Each client places the fizzle effect one unit along the caster's aim from the look
        /// origin, using its own copy of the caster's look data.
        /// </summary>
        [ClientRpc]
        private void RpcFizzled()
        {
            if (casterPawn == null)
                return;

            Vector3 rayOrigin = casterPawn.LookOrigin;
            Vector3 rayDirection = casterPawn.AimDirection;
            Vector3 vfxPosLook = (rayOrigin + rayDirection.normalized);

            if (fizzleVFX != null)
            {
                VfxManager.Instance.SpawnVfx(fizzleVFX, vfxPosLook, Quaternion.identity, null, 2);
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(fizzleSfx, vfxPosLook);
            }
        }

        /// <summary>
        /// Relays the fizzle from the caster's client to all clients through RpcFizzled.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdFizzled()
        {
            RpcFizzled();
        }
    }
}
