/*
 * Runs as an instant cast. On activation the server sends a TargetRpc to the caster's client,
 * which searches along the pawn's LookOrigin and AimDirection and answers with either a swap
 * command or a refill-and-stop pair. The server checks the sender, the target and the distance
 * again. It then teleports the caster to the target and moves the target to the caster's old spot,
 * plays effects at both spots on every client, and deactivates the spell. A miss or a rejected
 * target refills the charges before deactivating.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    // Swaps the caster's place with the pawn, NPC or prop they aim at. Its charges also gate the trade spell,
    // which needs them full and spends them.
    public class SwapSpell : Spell
    {
        [Header("Swap Settings")]
        [SerializeField] private float maxSwapDistance = 50f;
        [SerializeField] private LayerMask swappableLayer = -1;
        [SerializeField] private float sphereCastRadius = 0.5f;
        [SerializeField] private LayerMask wallLayer = -1;

        [Header("Visual Effects")]
        [SerializeField] private GameObject swapVFX;
        [SerializeField] private EventReference swapSfx;

        public override bool IsInstantCast => true;

        public override void OnSpellActivate()
        {
            base.OnSpellActivate();

            // connectionToClient is the caster's own connection, so only that client runs the
            // target search.
            if (isServer && NetworkcasterIdentity != null)
            {
                TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
            }
        }

        [TargetRpc]
        private void TargetRpcSpellActivate(NetworkConnection target)
        {
            if (casterPawn == null)
            {
                return;
            }

            // Runs on the caster's client, using its local aim.
            NetworkIdentity swapTarget = FindSwapTarget(casterPawn.LookOrigin, casterPawn.AimDirection);
            if (swapTarget != null)
            {
                CmdSwapWith(swapTarget);
            }
            else
            {
                // On a miss the charges are refilled first, and then the server is told to end the
                // spell.
                CmdSetFullCharges();
                CmdStopSwap();
            }
        }

        private NetworkIdentity FindSwapTarget(Vector3 rayOrigin, Vector3 rayDirection)
        {
            float castDistance = maxSwapDistance;
            // A wall shortens the cast, so nothing behind it can be picked: with a wall 12 units
            // away and a maximum of 50, the sphere cast stops at 12.
            if (Physics.Raycast(rayOrigin, rayDirection, out RaycastHit wallHit, maxSwapDistance, wallLayer))
            {
                castDistance = wallHit.distance;
            }

            RaycastHit[] hits = Physics.SphereCastAll(rayOrigin, sphereCastRadius, rayDirection, castDistance, swappableLayer, QueryTriggerInteraction.Ignore);
            // SphereCastAll returns hits in no set order, so they are sorted nearest first and the
            // nearest valid target wins.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit hit in hits)
            {
                // Colliders tagged IgnoreCollision are skipped, so the search carries on past
                // them.
                if (hit.collider.CompareTag("IgnoreCollision"))
                {
                    continue;
                }

                // The identity is looked up from the parent, so a hit on a child collider resolves
                // to its networked object.
                NetworkIdentity targetIdentity = hit.collider.GetComponentInParent<NetworkIdentity>();
                if (IsSwappableTarget(targetIdentity))
                {
                    return targetIdentity;
                }
            }

            return null;
        }

        private bool IsSwappableTarget(NetworkIdentity targetIdentity)
        {
            // Rejects a missing target or caster, and anything in the caster's own hierarchy, so
            // the caster's own colliders are never picked.
            if (targetIdentity == null || casterPawn == null || targetIdentity.transform.IsChildOf(casterPawn.transform))
            {
                return false;
            }

            // The immovable tag rules a target out whatever its type.
            if (targetIdentity.TryGetComponent(out TaggableObject taggable) && taggable.HasTag(TagReferences.ImmovableTag))
            {
                return false;
            }

            // A puppet prop can be swapped only while it is Idle.
            if (targetIdentity.TryGetComponent(out NetworkPuppetProp puppetProp) && puppetProp.CurrentState.state != PropState.Idle)
            {
                return false;
            }

            // An NPC counts only if it has an npcToggler, which CmdSwapWith needs to turn off its
            // navigation. Returning here means an NPC never reaches the checks below.
            if (targetIdentity.TryGetComponent(out NpcBehaviour npc))
            {
                return npc.npcToggler != null;
            }

            // Anything else must be a pawn, a destroyable physics prop or a SwappableObject.
            return targetIdentity.TryGetComponent<Pawn>(out _) ||
                   targetIdentity.TryGetComponent<NetworkPhysicsPropDestroy>(out _) ||
                   targetIdentity.TryGetComponent<SwappableObject>(out _);
        }

        [Command(requiresAuthority = false)]
        private void CmdSwapWith(NetworkIdentity targetIdentity, NetworkConnectionToClient sender = null)
        {
            // requiresAuthority is false, so any client can send this command; only the caster's
            // connection gets past this check.
            if (!IsCasterConnection(sender)) return;
            // The target the client picked is checked again here, with the distance taken from the
            // caster's current position. A rejected target is handled like a miss: the charges are
            // refilled and the spell ends.
            if (!IsSwappableTarget(targetIdentity) ||
                Vector3.Distance(casterPawn.transform.position, targetIdentity.transform.position) > maxSwapDistance)
            {
                SetFullCharges();
                OnSpellDeactivate();
                return;
            }

            // Both positions are read before the teleport below moves the caster.
            Vector3 casterPosition = casterPawn.transform.position;
            Vector3 targetPosition = targetIdentity.transform.position;

            casterPawn.SvTeleport(targetPosition, true, true);

            if (targetIdentity.TryGetComponent(out Pawn targetPawn))
            {
                targetPawn.SvTeleport(casterPosition, true, true);
            }
            else if (targetIdentity.TryGetComponent(out NpcBehaviour npc))
            {
                // The NPC turns aggressive toward the caster, and its navigation is switched off
                // before its transform is set directly.
                npc.OnAggro(casterPawn.netIdentity);
                npc.npcToggler.SvDisableNavigation(true);
                targetIdentity.transform.position = casterPosition;
            }
            else
            {
                if (targetIdentity.TryGetComponent(out ValuableObject valuable))
                {
                    // A swapped valuable records the caster's netId as its most recent interactor.
                    valuable.SetRecentInteractor(casterPawn.netId);
                }
                // Other objects are moved through a ClientRpc on every client.
                RpcRepositionObject(targetIdentity, casterPosition);
            }

            // The old positions are passed, so the effects play at both ends of the swap.
            RpcPlaySwapFx(casterPosition, targetPosition);
            OnSpellDeactivate();
        }

        [Command(requiresAuthority = false)]
        private void CmdStopSwap(NetworkConnectionToClient sender = null)
        {
            if (!IsCasterConnection(sender)) return;
            OnSpellDeactivate();
        }

        [ClientRpc]
        private void RpcRepositionObject(NetworkIdentity targetIdentity, Vector3 newPosition)
        {
            // Nothing is moved if the identity does not resolve on this client.
            if (targetIdentity != null)
            {
                targetIdentity.transform.position = newPosition;
            }
        }

        [ClientRpc]
        private void RpcPlaySwapFx(Vector3 firstPosition, Vector3 secondPosition)
        {
            // Visual and sound effects are each skipped if their asset or manager is missing.
            if (swapVFX != null && VfxManager.Instance != null)
            {
                VfxManager.Instance.SpawnVfx(swapVFX, firstPosition, Quaternion.identity);
                VfxManager.Instance.SpawnVfx(swapVFX, secondPosition, Quaternion.identity);
            }

            if (!swapSfx.IsNull && Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(swapSfx, firstPosition);
                audioManager.PlayEvent(swapSfx, secondPosition);
            }
        }
    }
}
