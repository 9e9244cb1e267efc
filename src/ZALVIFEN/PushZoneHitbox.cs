/*
 * Runs a server-side push as a hitbox: a trigger that pushes each non-ragdoll rigidbody entering
 * it away from its centre. It destroys itself over the network once the inherited ttl has elapsed.
 * ApplyPushForce may shatter a light destructible prop, crediting this object's network identity.
 * It then adds the configured tags, optionally unsticks the target, and applies one impulse path
 * for pawns, NPCs, heavy objects or plain rigidbodies. Pawn and NPC hits are also passed to the
 * base class's OnPawnHit and OnNpcHit.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class PushZoneHitbox : HitboxBase
    {
        [Header("Settings")]
        [SerializeField] private GameplayTag[] tagsToApply = {};
        [SerializeField] public bool unstickOnPush;

        [Header("Instant Destroy Settings")]
        [SerializeField] private float instantDestroyRadius = 3f;
        [SerializeField] private float maxImpactThreshold = 50f;
        [SerializeField] private float maxMass = 50f;

        [Header("Push Settings")]
        [SerializeField] private float pushedForce = 10f;
        [SerializeField] private float regularPushedForceMultiplier = 1f;
        [SerializeField] private float playerPushedForceMultiplier = 1f;
        [SerializeField] private float playerMinVerticalForce = 15f;
        [SerializeField] private float playerMaxVerticalForce = 100f;
        [SerializeField] private float npcPushedForceMultiplier = 2f;
        [SerializeField] private float heavyTargetPushForceMultiplier = 10f;
        /// <summary>
        /// Divisor in the mass cap for non-pawn targets: the force length is limited to mass ×
        /// pushedForce / this value, so only bodies lighter than this value are pushed less.
        /// </summary>
        [SerializeField] private float maxForceMassFactor = 50f;
        [SerializeField] private LayerMask pushableLayer = ~0;
        
        /// <summary>
        /// Physics time since spawn, compared with ttl, which this class does not declare and so
        /// takes from its base.
        /// </summary>
        private float timer;

        private void FixedUpdate()
        {
            if (!isServer) return;

            timer += Time.deltaTime;
            if (timer >= ttl)
            {
                NetworkServer.Destroy(gameObject);
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!isServer) return;
            // Ragdoll-layer colliders are ignored entirely, so they get no tags, no destroy and no
            // push from this hitbox.
            if (other.gameObject.layer == TagLayerManager.RagdollLayer) return;
            if (other.attachedRigidbody != null)
            {
                ApplyPushForce(other, other.attachedRigidbody);
            }
        }

        private void ApplyPushForce(Collider target, Rigidbody targetRigidbody)
        {
            if (targetRigidbody == null) return;

            // Check if the target's layer matches the pushable layer mask
            if ((1 << target.gameObject.layer & pushableLayer.value) == 0) return;

            // The direction is zero when both positions coincide. The Vector3.up fallback is
            // applied only after the destroy, tag and unstick steps, so only the push uses it.
            var direction = (targetRigidbody.position - transform.position).normalized;

            // The distance test compares rigidbody positions, not collider surfaces, so a large
            // prop touching the trigger can still be beyond instantDestroyRadius.
            if (targetRigidbody.TryGetComponent(out NetworkPhysicsPropDestroy propDestroy) &&
                Vector3.Distance(transform.position, targetRigidbody.position) < instantDestroyRadius &&
                propDestroy.impactThreshold <= maxImpactThreshold &&
                targetRigidbody.mass <= maxMass &&
                !targetRigidbody.isKinematic)
            {
                propDestroy.SvDoDestroy(direction, true, netIdentity);
            }

            // Apply gameplay tags
            if (targetRigidbody.TryGetComponent(out TaggableObject taggableObject))
            {
                foreach (GameplayTag tag in tagsToApply)
                {
                    taggableObject.AddTag(tag);
                }
            }

            // Try to unstick
            if (unstickOnPush && targetRigidbody.TryGetComponent(out UnstickTrigger trigger))
            {
                trigger.TryUnstick(null);
            }

            // Ensure direction isn't zero (fallback to up if perfectly concentric)
            if (direction.sqrMagnitude < .001f) direction = Vector3.up;

            // The length equals pushedForce because direction has unit length, including the
            // Vector3.up fallback.
            var force = direction * pushedForce;

            bool isPlayer = targetRigidbody.TryGetComponent(out Pawn pawn);

            // With the defaults, a 5 kg body's cap is 5 × 10 / 50 = 1, so it receives an impulse
            // of 1 instead of 10. Bodies of 50 kg or more keep the full 10.
            if (!isPlayer)
                force = Vector3.ClampMagnitude(force, targetRigidbody.mass * (force.magnitude / maxForceMassFactor));

            if (isPlayer)
            {
                Vector3 modifiedForce = force * playerPushedForceMultiplier;
                // The clamp applies even to sideways or downward pushes. A push of (10, 0, 0)
                // becomes (10, 15, 0) with the defaults.
                modifiedForce.y =
                    Mathf.Clamp(modifiedForce.y, playerMinVerticalForce, playerMaxVerticalForce); // Keep upward impulse within bounds
                
                pawn.SvAddExternalImpulse(modifiedForce);
                
                // The hurtbox is looked up after the impulse is applied, so a pawn without a
                // PawnHurtbox is pushed but its hit is not reported.
                if (pawn.TryGetComponent(out PawnHurtbox hurtbox))
                {
                    // Apply this pawn hit if it exists
                    OnPawnHit(hurtbox);
                }
            }
            else
            {
                if (targetRigidbody.TryGetComponent(out NpcBehaviour npcBehaviour))
                {
                    force *= npcPushedForceMultiplier; // Apply different force for NPCs
                    // The hit is reported before the scaled force is handed to the NPC's AddForce.
                    OnNpcHit(npcBehaviour);
                    npcBehaviour.AddForce(force);
                }
                else if (targetRigidbody.TryGetComponent(out HeavyTargetObject _))
                {
                    // Heavy targets get the capped force times heavyTargetPushForceMultiplier,
                    // which is 10 by default, as one impulse.
                    force *= heavyTargetPushForceMultiplier;
                    targetRigidbody.AddForce(force, ForceMode.Impulse);
                }
                else
                {
                    targetRigidbody.AddForce(force * regularPushedForceMultiplier, ForceMode.Impulse); // Regular force
                }
            }
        }
    }
}
