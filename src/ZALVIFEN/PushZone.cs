/*
 * Spawns a short-lived, server-only trigger that pushes each rigidbody entering it away from its
 * centre, then destroys itself over the network. OnTriggerEnter passes each rigidbody to
 * ApplyPushForce. That method may first shatter a light destructible prop, then adds the
 * configured gameplay tags and optionally unsticks the target. It then applies one impulse path
 * for pawns, NPCs, heavy objects or plain rigidbodies. FixedUpdate tracks the zone's lifetime, and
 * clients skip both the timer and the pushes.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class PushZone : NetworkBehaviour
    {
        [Header("Settings")]
        [SerializeField] private float ttl = .1f;
        [SerializeField] private GameplayTag[] tagsToApply = {};
        [SerializeField] public bool unstickOnPush;

        [Header("Instant Destroy Settings")]
        [SerializeField] private float instantDestroyRadius = 3f;
        [SerializeField] private float maxImpactThreshold = 50f;
        [SerializeField] private float maxMass = 50f;

        [Header("Push Settings")]
        [SerializeField] private float pushForce = 10f;
        [SerializeField] private float regularPushForceMultiplier = 1f;
        [SerializeField] private float playerPushForceMultiplier = 1f;
        [SerializeField] private float playerMinVerticalForce = 15f;
        [SerializeField] private float playerMaxVerticalForce = 100f;
        [SerializeField] private float npcPushForceMultiplier = 2f;
        [SerializeField] private float heavyTargetPushForceMultiplier = 10f;
        /// <summary>
        /// Divisor in the mass cap for non-pawn targets: the force length is limited to mass ×
        /// pushForce / this value, so only bodies lighter than this value get a reduced push.
        /// </summary>
        [SerializeField] private float maxForceMassFactor = 50f;
        /// <summary>
        /// Damage is dealt only when this is above zero, so the default of -1 turns NPC damage off.
        /// </summary>
        [SerializeField] private int npcDamage = -1;
        [SerializeField] private LayerMask pushableLayer = ~0;

        private float timer;

        /// <summary>
        /// NPCs already damaged by this zone. HashSet.Add returns false for repeats, so an NPC that
        /// re-enters the trigger is pushed again but not damaged again.
        /// </summary>
        private HashSet<NpcBehaviour> _hitNpcs = new();

        private void FixedUpdate()
        {
            if (!isServer) return;

            // Inside FixedUpdate, Time.deltaTime returns the fixed step length, so timer counts
            // physics time.
            timer += Time.deltaTime;
            if (timer >= ttl)
            {
                NetworkServer.Destroy(gameObject);
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!isServer) return;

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

            // Unit vector from the zone's position to the body's position. It is zero when the two
            // coincide, and the Vector3.up fallback further down comes after the destroy, tag and
            // unstick steps, so only the push uses it.
            var direction = (targetRigidbody.position - transform.position).normalized;

            // A prop shatters only if it is closer than instantDestroyRadius, its impactThreshold
            // is at most maxImpactThreshold, its mass is at most maxMass and it is not kinematic.
            // The push below still runs afterwards.
            if (targetRigidbody.TryGetComponent(out NetworkPhysicsPropDestroy propDestroy) &&
                Vector3.Distance(transform.position, targetRigidbody.position) < instantDestroyRadius &&
                propDestroy.impactThreshold <= maxImpactThreshold &&
                targetRigidbody.mass <= maxMass &&
                !targetRigidbody.isKinematic)
            {
                propDestroy.SvDoDestroy(direction, true, null);
            }

            // Apply gameplay tags
            if (targetRigidbody.TryGetComponent(out TaggableObject taggableObject))
            {
                foreach (var tag in tagsToApply)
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

            // Because direction has unit length, the magnitude here equals pushForce.
            var force = direction * pushForce;

            bool isPlayer = targetRigidbody.TryGetComponent(out Pawn pawn);

            // Worked example with the defaults: the cap is mass × 10 / 50. A 2 kg body is held to
            // 0.4, while a 100 kg body keeps the full 10 because its cap of 20 exceeds the force.
            if (!isPlayer)
                force = Vector3.ClampMagnitude(force, targetRigidbody.mass * (force.magnitude / maxForceMassFactor));

            // If ragdoll
            if (targetRigidbody.gameObject.layer == TagLayerManager.RagdollLayer)
            {
                // Ragdoll-layer bodies are scaled after the mass cap, and the result still goes
                // through whichever branch below matches the body.
                force *= Pawn.MassCorrectedForce * playerPushForceMultiplier;
            }

            if (isPlayer)
            {
                Vector3 modifiedForce = force * playerPushForceMultiplier;
                // The vertical part is clamped whatever the direction. With the defaults, a
                // sideways push of (10, 0, 0) becomes (10, 15, 0), and a downward push still lifts
                // the pawn by at least playerMinVerticalForce.
                modifiedForce.y =
                    Mathf.Clamp(modifiedForce.y, playerMinVerticalForce, playerMaxVerticalForce); // Keep upward impulse within bounds

                pawn.SvAddExternalImpulse(modifiedForce);
            }
            else if (targetRigidbody.TryGetComponent(out NpcBehaviour npc))
            {
                // The scaled force goes to the NPC's own AddForce, not to its rigidbody.
                force *= npcPushForceMultiplier; // Apply different force for NPCs
                npc.AddForce(force);
                
                if (npcDamage > 0 && _hitNpcs.Add(npc)) npc.OnHit(npcDamage, direction, false, netIdentity);
            }
            else if (targetRigidbody.TryGetComponent(out HeavyTargetObject _))
            {
                force *= heavyTargetPushForceMultiplier;
                targetRigidbody.AddForce(force, ForceMode.Impulse);
            }
            else
            {
                // Any other body receives the capped force times regularPushForceMultiplier as a
                // single impulse.
                targetRigidbody.AddForce(force * regularPushForceMultiplier, ForceMode.Impulse);
            }
        }
    }
}
