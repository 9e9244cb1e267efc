/*
 * A push projectile that the server moves in a straight line each physics step and removes once
 * its lifetime or travel distance runs out, while clients only copy their facing into Direction.
 * On each target hit, OnTargetHit filters by layer and by a per-flight set of already-pushed
 * rigidbodies, and runs server-side tagging and NPC aggro. It then sends the push down one of
 * three paths: a pawn impulse, an NPC force, or a plain rigidbody impulse. All three paths size
 * their force through CalculateCombinedForce. The projectile asks to be destroyed on wall hits but
 * not on target hits.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class ProjectilePush : BaseProjectile
    {
        [SerializeField]
        private LayerMask pushableLayer = ~0;

        [SerializeField] private float pushForce = 10f;
        [Header("Wind Push Settings")] [SerializeField]
        public bool unstickOnPush = false;
        /// <summary>
        /// Floor for the push force when decreaseForceByDistance is on, so targets hit late in the
        /// flight still receive at least this much.
        /// </summary>
        [SerializeField] private float decreaseForceByDistanceMinForce = 2f;
        [SerializeField] private bool decreaseForceByDistance = false;

        [Header("Push Multipliers")] [Range(0f, 1f)] [SerializeField]
        private float propPushUpwardsForce = 1f;

        [SerializeField] private float playerPushForceMultiplier = 1f;
        [SerializeField] private float playerRagdollPushForceMultiplier = 1f;
        [SerializeField] private float playerPushLiftMultiplier = 1f;
        /// <summary>
        /// Pawn pushes always end up with a vertical component between these two bounds after the
        /// lift multiplier, so even a level or downward shot lifts a pawn by at least the minimum.
        /// </summary>
        [SerializeField] private float playerMinVerticalForce = 15f;
        [SerializeField] private float playerMaxVerticalForce = 100f;
        [SerializeField] private float npcPushForceMultiplier = 2f;
        [SerializeField] private float heavyTargetPushForceMultiplier = 10;

        [Header("Visual Effects")] [SerializeField]
        private ParticleSystem windVFX;

        [Header("Projectile Overrides")]
        [Tooltip("Override max travel distance from ProjectileData. Set to 0 or less to use ProjectileData value.")]
        [SerializeField]
        [Min(0f)]
        private float maxTravelDistanceOverride = 0f;

        /// <summary>
        /// Divisor in CalculateCombinedForce: the force is capped at mass/15 of its own magnitude,
        /// so only targets with mass below 15 get a reduced push.
        /// </summary>
        private float maxForceMassFactor = 15f;

        // Track rigidbodies that have been affected by this push projectile
        private HashSet<Rigidbody> affectedRigidbodies = new HashSet<Rigidbody>();

        /// <summary>
        /// Starts the wind effect on each client when the projectile appears there.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();

            if (windVFX != null)
            {
                windVFX.Play();
            }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();

            if (windVFX != null)
            {
                // The effect is unparented before VfxManager despawns it, so it is no longer a
                // child of the projectile being torn down.
                windVFX.transform.parent = null;

                VfxManager.Instance.DespawnVfx(windVFX.gameObject,0);
            }
        }

        /// <summary>
        /// Movement is server-driven; clients return after copying transform.forward into
        /// Direction, so hit forces computed on a client use the synced facing.
        /// </summary>
        protected override void FixedUpdate()
        {
            if (!isServer)
            {
                // Clients just follow the network position and visual direction
                Direction = transform.forward;
                return;
            }

            // Server handles movement & lifetime
            if (ttl != 0 && (Time.time - spawnTime) >= ttl)
            {
                // A ttl of 0 means no lifetime limit; otherwise the projectile is removed once ttl
                // seconds have passed since spawnTime.
                DestroySelf();
                return;
            }

            if (hasHit || !hasBeenFired || stopMoving)
                return;

            // A zero direction would give LookRotation nothing to face, so the current facing is
            // used instead.
            if (Direction == Vector3.zero)
                Direction = transform.forward;

            // Advances speed times fixedDeltaTime per step; for example, speed 20 at 0.02 s steps
            // moves 0.4 units.
            transform.position += Direction * (projectileData.speed * Time.fixedDeltaTime);
            transform.rotation = Quaternion.LookRotation(Direction);

            // Use override value if set, otherwise use ProjectileData value
            float effectiveMaxTravelDistance =
                maxTravelDistanceOverride > 0f ? maxTravelDistanceOverride : projectileData.maxTravelDistance;

            // Distance is measured in a straight line from startPosition, and the override wins
            // whenever it is above 0.
            if (Vector3.Distance(startPosition, transform.position) >= effectiveMaxTravelDistance)
                DestroySelf();
        }


        /// <summary>
        /// Runs only on the server and only with a Caster; an NpcBehaviour on the target is made to
        /// aggro toward the caster.
        /// </summary>
        private void HandleNpcAwareness(NetworkIdentity targetIdentity)
        {
            if (!isServer || Caster == null)
                return;

            if (targetIdentity.TryGetComponent<NpcBehaviour>(out var npc)) npc.OnAggro(Caster);
        }

        /// <summary>
        /// Runs on server and client alike. The layer check, the duplicate check, the grab release
        /// and the plain rigidbody impulse happen on both, while tagging and the pawn and NPC
        /// forces run only on the server.
        /// </summary>
        protected override void OnTargetHit(Collider target, Rigidbody targetRigidbody, NetworkIdentity targetIdentity)
        {
            if (targetRigidbody == null)
                return;

            // Bit test: a target on layer 8 passes only if bit 1<<8 is set in pushableLayer.
            if (((1 << target.gameObject.layer) & pushableLayer) == 0)
                return;
            if (affectedRigidbodies.Contains(targetRigidbody))
                return;

            // The body is recorded before the immovable-tag early return below, so an immovable
            // target is still marked and is not reconsidered during this flight.
            affectedRigidbodies.Add(targetRigidbody);

            if (isServer && targetIdentity != null)
            {
                if (unstickOnPush && targetRigidbody.TryGetComponent<UnstickTrigger>(out var trigger))
                    trigger.TryUnstick(Caster);

                HandleNpcAwareness(targetIdentity);

                if (Caster != null && targetIdentity.TryGetComponent<ValuableObject>(out var valuableObject))
                    valuableObject.SetRecentInteractor(Caster.netId);

                if (targetIdentity.TryGetComponent<TaggableObject>(out var taggableObject))
                {
                    // Immovable-tagged targets get no push at all; the grab release and every
                    // force branch below are skipped.
                    if (taggableObject.HasTag(TagReferences.ImmovableTag)) return;
                    taggableObject.AddTag(TagReferences.MovedTag);

                    if (spellTag != null)
                        taggableObject.AddTag(spellTag);
                }
            }

            // Any grab on the body is released before force is applied.
            if (targetRigidbody.GetComponentInParent<IGrabable<NetworkIdentity>>() != null)
                PawnGrabInteractions.TryReleaseGrabbedObject(targetRigidbody);

            // Clearing the identity on ragdoll-layer bodies sends a ragdolled pawn to the plain
            // rigidbody branch instead of the pawn impulse path.
            if (targetRigidbody.gameObject.layer == TagLayerManager.RagdollLayer)
                targetIdentity = null;

            if (targetIdentity != null && targetIdentity.TryGetComponent<Pawn>(out var pawn))
            {
                if (isServer)
                {
                    Vector3 force = CalculateCombinedForce(Direction, targetRigidbody);

                    Vector3 pushWithLift = new Vector3(
                        force.x * playerPushForceMultiplier,
                        force.y * playerPushLiftMultiplier,
                        force.z * playerPushForceMultiplier
                    );
                    // Example: a y force of 5 with lift multiplier 1 is raised to the 15 minimum,
                    // while 200 would be cut to 100.
                    pushWithLift.y = Mathf.Clamp(pushWithLift.y, playerMinVerticalForce, playerMaxVerticalForce);

                    pawn.SvAddExternalImpulse(pushWithLift);
                }
            }
            else if (targetIdentity != null && targetIdentity.TryGetComponent<NpcBehaviour>(out var npc))
            {
                {
                    if (isServer)
                    {
                        Vector3 force = CalculateCombinedForce(Direction, targetRigidbody);

                        // NPCs get the combined force scaled by npcPushForceMultiplier, and their
                        // navigation is disabled on the server.
                        force *= npcPushForceMultiplier;

                        npc.AddForce(force);

                        if (npc.npcToggler != null)
                        {
                            npc.npcToggler.SvDisableNavigation();
                        }
                    }
                }
            }
            else if (!targetRigidbody.isKinematic)
            {
                Vector3 pushDirection = (Direction + Vector3.up * propPushUpwardsForce).normalized;
                Vector3 forceForPush = CalculateCombinedForce(pushDirection, targetRigidbody);

                // Ragdolls are scaled by Pawn.MassCorrectedForce and the ragdoll multiplier, and
                // HeavyTargetObject bodies are multiplied again, so both factors can stack on one
                // body.
                if (targetRigidbody.gameObject.layer == TagLayerManager.RagdollLayer)
                    forceForPush *= Pawn.MassCorrectedForce * playerRagdollPushForceMultiplier;

                if (targetRigidbody.TryGetComponent<HeavyTargetObject>(out var heavyTargetObject))
                    forceForPush *= heavyTargetPushForceMultiplier;

                targetRigidbody.AddForce(forceForPush, ForceMode.Impulse);
            }
        }

        /// <summary>
        /// Takes pushForce, optionally fades it by the share of the maximum distance travelled,
        /// then caps it by target mass. Example with fading on: 5 of 10 units travelled and
        /// pushForce 10 gives a ratio of 0.5 and a force of 5, above the floor of 2; a 3 kg body is
        /// then capped to 5 * 3 / 15 = 1.
        /// </summary>
        private Vector3 CalculateCombinedForce(Vector3 direction, Rigidbody targetRigidbody)
        {
            float effectiveForce = pushForce;

            if (decreaseForceByDistance)
            {
                float distanceRatio = Vector3.Distance(startPosition, transform.position) /
                                      (maxTravelDistanceOverride > 0f
                                          ? maxTravelDistanceOverride
                                          : projectileData.maxTravelDistance);
                effectiveForce *= 1f - distanceRatio;
                // Beyond the full distance the ratio exceeds 1, so the floor also keeps the force
                // from going negative.
                effectiveForce = Mathf.Max(effectiveForce, decreaseForceByDistanceMinForce);
            }

            Vector3 force = direction * (effectiveForce); // Adjusted for large masses
            force = Vector3.ClampMagnitude(force, targetRigidbody.mass * (force.magnitude / maxForceMassFactor));

            return force;
        }

        /// <summary>
        /// Returning false lets the projectile keep flying through targets and push each one in its
        /// path.
        /// </summary>
        protected override bool ShouldDestroyOnTargetHit()
        {
            return false;
        }

        protected override bool ShouldDestroyOnWallHit()
        {
            return true;
        }

        protected override void OnWallHit(Collider wall)
        {
            base.OnWallHit(wall);
            // Clearing the pushed set after the base wall handling lets the same bodies be pushed
            // again afterwards.
            affectedRigidbodies.Clear();
        }

        private void OnDestroy()
        {
            // Clean up tracked rigidbodies when destroyed
            affectedRigidbodies.Clear();
        }
    }
}
