/*
 * Performs an instant short-range teleport for the caster. When the spell activates on the server,
 * it flags a pending blink and asks only the caster's client to pick a destination. That
 * destination is either next to another pawn found along the aim direction (while the astral eye
 * is active) or a point straight ahead that stops short of walls. A remote client sends the chosen
 * points back in a command, which the server checks before teleporting and broadcasting the
 * effects. A host player teleports directly.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class BlinkSpell : Spell
    {
        [Header("Blink Settings")]
        [SerializeField]
        private float maxBlinkDistance = 10f;

        [SerializeField]
        private LayerMask wallLayer = -1;

        [SerializeField]
        private LayerMask playerLayer = -1;

        [SerializeField]
        private float sphereCastRadius = 0.3f;

        /// <summary>
        /// Distance from the target pawn, measured toward the caster, at which an ally blink lands.
        /// With the default 0.1 the caster ends up almost on top of the ally.
        /// </summary>
        [SerializeField]
        private float allyTeleportOffset = 0.1f;

        [Header("Visual Effects")]
        [SerializeField]
        private ParticleSystem[] blinkParticles;

        [SerializeField]
        private GameObject teleportStartVFX;

        [SerializeField]
        private GameObject teleportEndVFX;

        [SerializeField]
        private EventReference teleportStartSfx;

        [SerializeField]
        private EventReference teleportEndSfx;

        /// <summary>
        /// Looked up on the same GameObject. When it is missing or inactive, only the forward,
        /// wall-limited blink is possible, and the server rejects any destination beyond normal
        /// range.
        /// </summary>
        private AstralEyeSpell astralEyeSpell;

        /// <summary>
        /// Set on the server when the spell activates and cleared by the first blink that uses it.
        /// A client command with no pending activation is ignored.
        /// </summary>
        private bool blinkPending;

        public override bool IsInstantCast
        {
            get { return true; }
        }

        public override void Initialize(NetworkIdentity caster)
        {
            base.Initialize(caster);

            if (caster != null)
            {
                // Resolved only when a caster is given, so an uninitialised spell keeps a null
                // reference and IsAstralEyeActive stays false.
                astralEyeSpell = GetComponent<AstralEyeSpell>();
            }
        }

        protected void OnDestroy() { }

        private bool IsAstralEyeActive()
        {
            return astralEyeSpell != null && astralEyeSpell.IsActive;
        }

        public override void OnSpellActivate()
        {
            base.OnSpellActivate();

            if (isServer && NetworkcasterIdentity != null)
            {
                blinkPending = true;
                // Only the caster's own connection receives this, so exactly one client computes
                // the destination for this activation.
                TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
            }
        }

        [TargetRpc]
        private void TargetRpcSpellActivate(NetworkConnection target)
        {
            PerformBlink();
        }

        private void PerformBlink()
        {
            if (casterPawn == null)
                return;

            Debug.Log("Performing blink teleportation");

            // Forward is flattened to the horizontal plane so the blink never gains or loses
            // height. Facing straight up or down normalises to zero, and the next check aborts.
            Vector3 moveDirection = casterPawn.transform.forward;
            moveDirection.y = 0;
            moveDirection.Normalize();

            if (moveDirection == Vector3.zero)
                return;

            // Vector3.zero means no ally destination was found. That triggers the forward
            // wall-limited search.
            Vector3 destination = Vector3.zero;

            if (IsAstralEyeActive())
            {
                Vector3 lookDirection = casterPawn.AimDirection;
                lookDirection.Normalize();

                destination = FindAllyTeleportDestination(lookDirection);
            }

            if (destination == Vector3.zero)
            {
                destination = FindValidTeleportDestination(moveDirection);
            }

            // Only the local player's copy acts. A destination equal to the current position does
            // nothing.
            if (destination != casterPawn.transform.position)
            {
                if (casterPawn.isLocalPlayer)
                {
                    if (!isServer)
                    {
                        Debug.Log("BlinkSpell: CmdSetBlinkPositions");
                        // A remote client cannot move itself. It sends start and end to the
                        // server, which validates them in CmdSetBlinkPositions.
                        CmdSetBlinkPositions(casterPawn.transform.position, destination);
                    }
                    else
                    {
                        Debug.Log("BlinkSpell: Server teleporting");
                        // On a host the destination was computed on the server itself, so the
                        // teleport happens without calling IsReachableBlinkDestination.
                        blinkPending = false;
                        RpcSpawnBlinkVfx(casterPawn.transform.position, destination);
                        casterPawn.SvTeleport(destination, true, true);
                    }
                }
            }
        }

        private Vector3 FindAllyTeleportDestination(Vector3 direction)
        {
            if (casterPawn == null)
                return Vector3.zero;

            Vector3 castOrigin = casterPawn.LookOrigin;
            // Sweeps along the aim direction for the astral eye's sphereRadius, looking for
            // player-layer colliders thick enough to touch a sphere of sphereCastRadius.
            RaycastHit[] hits = Physics.SphereCastAll(
                castOrigin,
                sphereCastRadius,
                direction,
                astralEyeSpell.sphereRadius,
                playerLayer,
                QueryTriggerInteraction.Ignore
            );

            if (hits.Length == 0)
                return Vector3.zero;

            // SphereCastAll returns hits in no guaranteed order. Sorting by distance makes the
            // nearest qualifying pawn win.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit hit in hits)
            {
                // Colliders belonging to the caster's own hierarchy would otherwise be the first
                // hit.
                if (hit.collider.transform.IsChildOf(casterPawn.transform))
                    continue;

                Pawn hitPawn = hit.collider.GetComponent<Pawn>();
                if (hitPawn == null)
                {
                    hitPawn = hit.collider.GetComponentInParent<Pawn>();
                    if (hitPawn == null)
                        continue;
                }

                if (hitPawn == casterPawn)
                    continue;

                // The offset points from the ally back toward the caster. For example, with the
                // ally 5 units east and offset 0.1, the destination is at most 0.1 units west of
                // the ally, at the ally's height.
                Vector3 allyToPlayerDir = (castOrigin - hitPawn.transform.position).normalized;
                allyToPlayerDir.y = 0;

                Vector3 destination = hitPawn.transform.position + (allyToPlayerDir * allyTeleportOffset);
                destination.y = hitPawn.transform.position.y;

                Debug.Log($"Found ally teleport destination near {hitPawn.name}");
                return destination;
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Find valid teleport destination, accounting for walls
        /// </summary>
        private Vector3 FindValidTeleportDestination(Vector3 direction)
        {
            // The ray starts one unit behind the look origin and runs maxBlinkDistance + 1. With
            // the default 10, it reaches 10 units ahead of the look origin.
            Vector3 startPosition = casterPawn.LookOrigin - direction;

            RaycastHit hit;
            if (
                Physics.Raycast(
                    startPosition,
                    direction,
                    out hit,
                    maxBlinkDistance + 1f,
                    wallLayer
                )
            )
            {
                // The caster lands half a unit before the wall hit point so they do not end up
                // inside the wall. Height is reset to the pawn's feet.
                Vector3 wallDestination = hit.point - (direction * 0.5f);
                wallDestination.y = casterPawn.transform.position.y;
                return wallDestination;
            }
            else
            {
                Vector3 destination = startPosition + (direction * (maxBlinkDistance + 1f));
                destination.y = casterPawn.transform.position.y;
                return destination;
            }
        }

        [Command]
        private void CmdSetBlinkPositions(Vector3 startPos, Vector3 endPos)
        {
            if (!blinkPending || casterPawn == null)
                return;

            // The flag is consumed before validation, so a rejected destination cannot be retried
            // until the spell activates again.
            blinkPending = false;

            if (!IsReachableBlinkDestination(endPos))
                return;

            casterPawn.SvTeleport(endPos, true, true);
            RpcSpawnBlinkVfx(startPos, endPos);
        }

        private bool IsReachableBlinkDestination(Vector3 endPos)
        {
            Vector3 origin = casterPawn.LookOrigin;
            Vector3 horizontal = endPos - origin;
            horizontal.y = 0;

            // Normal blink check: horizontal distance from the look origin within maxBlinkDistance
            // + 1 (11 by default), and no wall on a line run at the destination's height.
            if (
                horizontal.magnitude <= maxBlinkDistance + 1f
                && !Physics.Linecast(new Vector3(origin.x, endPos.y, origin.z), endPos, wallLayer)
            )
                return true;

            // Otherwise the destination is accepted only as an ally blink. It must lie within the
            // astral eye radius plus cast radius plus one unit of the look origin.
            if (
                astralEyeSpell == null
                || (endPos - origin).magnitude > astralEyeSpell.sphereRadius + sphereCastRadius + 1f
            )
                return false;

            // With the defaults, this searches 0.3 + 0.1 + 1 = 1.4 units around the destination
            // for any pawn other than the caster.
            Collider[] nearby = Physics.OverlapSphere(
                endPos,
                sphereCastRadius + allyTeleportOffset + 1f,
                playerLayer,
                QueryTriggerInteraction.Ignore
            );

            foreach (Collider collider in nearby)
            {
                Pawn pawn = collider.GetComponentInParent<Pawn>();
                if (pawn != null && pawn != casterPawn)
                    return true;
            }

            return false;
        }

        [ClientRpc]
        private void RpcSpawnBlinkVfx(Vector3 startPos, Vector3 endPos)
        {
            if (teleportStartVFX != null)
            {
                VfxManager.Instance.SpawnVfx(
                    teleportStartVFX,
                    startPos,
                    Quaternion.identity,
                    null,
                    2.0f
                );
            }

            if (teleportEndVFX != null)
            {
                VfxManager.Instance.SpawnVfx(teleportEndVFX, endPos, Quaternion.identity, null, 2.0f);
            }

            // Sounds play only when an AudioManager service is registered. The visual effects
            // above do not depend on it.
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(teleportStartSfx, startPos, 1f, true, null, true);

                audioManager.PlayEvent(teleportEndSfx, endPos, 1f, true, null, true);
            }
        }
    }
}
