using Mirror;
using System.Collections;
using RootMotion.Dynamics;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Spectral hand projectile that grabs objects and pulls them toward the caster.
    /// Uses animation states for reaching, grabbing, and pulling phases.
    /// </summary>
    public class ProjectileHand : BaseProjectile
    {
        [Header("Spectral Hand Settings")]
        [SerializeField] private float grabAnimationDuration = 0.3f;
        [SerializeField] private float pullAnimationDuration = 1.2f;
        [SerializeField] private float rotationSpeed = 180f;
        [SerializeField] private float disappearDistance = 2f;

        [Header("Forces Settings")]
        [SerializeField] private float playerPullForce = 10f;
        [SerializeField] private float npcPullForce = 10f;
        [SerializeField] private float heavyTargetSpringMultiplier = 10f;
        [SerializeField] private float jointSpring = 200f;
        [SerializeField] private float jointDamper = 15f;
        [SerializeField] private float jointMaxDistance = 0.05f;

        [Header("Spectral Hand References")]
        [SerializeField] private Animator animator;
        [SerializeField] private Transform palmTransform;
        [SerializeField] private ParticleSystem grabVFX;


        // Grab state
        private Rigidbody grabbedObject;
        private SpringJoint grabJoint;
        private GameObject anchorPoint;
        private Collider handCollider;
        private bool hitObstacle;
        private bool hasReachedTarget;
        private bool isGrabbing;
        private bool isPulling;
        private Vector3 localGrabPoint;

        // Animator hash cache
        private static readonly int ReachStateHash = Animator.StringToHash("Reach");
        private static readonly int GrabStateHash = Animator.StringToHash("Grab");
        private static readonly int PullStateHash = Animator.StringToHash("Pull");
        private static readonly int HitObstacleStateHash = Animator.StringToHash("HitObstacle");

        public override void Initialize(NetworkIdentity caster, Spell ownerSpell)
        {
            base.Initialize(caster, ownerSpell);
            // Cached so OnTargetHit can switch off further trigger contacts once something is
            // grabbed.
            handCollider = GetComponent<Collider>();
        }

        public override void Fire(Vector3 direction)
        {
            base.Fire(direction);

            // Play reach animation on server (clients will see it via spawn sync)
            if (isServer)
            {
                RpcPlayReachAnimation();
            }
        }

        /// <summary>
        /// Movement and hit handling happen only on the server. Once an obstacle is hit, or a grab
        /// or pull has begun, the hand stops advancing.
        /// </summary>
        protected override void FixedUpdate()
        {
            if (!isServer)
                return;

            // Skip if already processing grab or hit obstacle
            if (hitObstacle || isGrabbing || isPulling || !hasBeenFired)
                return;

            // Process delayed obstacle hit
            if (delayProcessObstacles && !hitObstacle && hitObstacleFlag)
            {
                // Handles an obstacle flagged during the previous physics step. If a target was
                // grabbed in that step, the early return above drops the pending obstacle, so the
                // grab wins.
                OnWallHit(hitObstacleFlagCollider);
                hitObstacleFlag = false;
                hitObstacleFlagCollider = null;

                // OnWallHit sets hitObstacle, so no movement follows an obstacle hit.
                if (hitObstacle)
                    return;
            }

            // Continue forward movement toward target (parent class movement)
            if (!hasReachedTarget)
            {
                base.FixedUpdate(); // Handle forward movement

                // Also rotate towards target direction (independent of direction changes)
                if (Direction == Vector3.zero)
                {
                    // LookRotation needs a non-zero vector.
                    Direction = transform.forward; // Reference direction for rotation lead
                }

                // Smoothly rotate towards the throw direction
                Quaternion targetRotation = Quaternion.LookRotation(Direction);
                // rotationSpeed is in degrees per second. At 180 and a 0.02 s step the hand turns
                // at most 3.6 degrees per step.
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation,
                    targetRotation,
                    rotationSpeed * Time.fixedDeltaTime
                );
            }
        }

        #region Animation Handling

        private void PlayReachAnimation()
        {
            if (animator != null)
            {
                // CrossFade takes its duration as a fraction of the target state's length, not in
                // seconds.
                animator.CrossFade(ReachStateHash, 0.05f);
            }
        }

        private void PlayGrabAnimation()
        {
            if (animator != null)
            {
                animator.CrossFade(GrabStateHash, 0.05f);
            }
        }

        private void PlayPullAnimation()
        {
            if (animator != null)
            {
                animator.CrossFade(PullStateHash, 0.05f);
            }
        }

        [ClientRpc]
        private void RpcPlayReachAnimation()
        {
            PlayReachAnimation();
        }

        /// <summary>
        /// Tells all clients to play the grab animation.
        /// Called from server when object is grabbed.
        /// </summary>
        [ClientRpc]
        private void RpcPlayGrabAnimation()
        {
            PlayGrabAnimation();
            PlayGrabVFX();
        }

        /// <summary>
        /// Tells all clients to play the pull animation.
        /// Called from server when pull sequence starts.
        /// </summary>
        [ClientRpc]
        private void RpcPlayPullAnimation()
        {
            PlayPullAnimation();

            // Play spell sound on pull
            if (Service.Get(out AudioManager audioManager) && spellData != null)
            {
                audioManager.PlayEvent(spellData.customEvent, transform.position);
            }
        }

        [ClientRpc]
        private void RpcPlayHitObstacleAnim()
        {
            if (animator != null)
            {
                animator.CrossFade(HitObstacleStateHash, 0.05f);
            }
        }

        private void PlayGrabVFX()
        {
            if (grabVFX != null)
            {
                grabVFX.Play();
            }
        }

        #endregion

        /// <summary>
        /// Returning false keeps the base class from destroying the hand on contact. The grab
        /// sequence or DelayDestroy ends it instead.
        /// </summary>
        protected override bool ShouldDestroyOnTargetHit() => false;

        protected override bool ShouldDestroyOnWallHit() => false;

        /// <summary>
        /// Called when hand hits a wall/obstacle - play animation and destroy after delay.
        /// </summary>
        protected override void OnWallHit(Collider wall)
        {
            base.OnWallHit(wall);

            // Also blocks FixedUpdate movement and further trigger handling.
            hitObstacle = true;
            RpcPlayHitObstacleAnim();
            StartCoroutine(DelayDestroy());
        }

        private IEnumerator DelayDestroy()
        {
            // Gives the obstacle animation time to play on clients before the hand is removed.
            yield return new WaitForSeconds(1f);
            DestroySelf();
        }

        #region Detection & Grab

        protected override void OnTriggerEnter(Collider other)
        {
            if (!isServer)
                return;

            // Skip if already processing or hit
            if (hitObstacle || isGrabbing || isPulling || hasReachedTarget || !hasBeenFired)
                return;

            if (projectileData == null) return;

            // Ignore triggers unless it's a physical trigger
            if (other.isTrigger && !other.CompareTag("TriggerPhysical"))
                return;

            // Ignore special tags
            if (other.gameObject.CompareTag("IgnoreCollision") || other.gameObject.CompareTag("EntityBlocker"))
                return;

            // Check invulnerability and fired state
            if (hasHit || Time.time - spawnTime < projectileData.spawnInvulnerability || !hasBeenFired)
                return;

            // Ignore caster's own colliders (always works)
            if (Caster != null && other.transform.IsChildOf(Caster.transform))
                return;

            // Get NetworkIdentity from collider
            NetworkIdentity targetIdentity = other.GetComponent<NetworkIdentity>();
            // For a collider under a PuppetMaster, the identity is read from the root of its
            // targetRoot, not from the collider's own parents.
            if (targetIdentity == null)
            {
                if (other.transform.root.TryGetComponent(out PuppetMaster otherPuppetMaster))
                {
                    targetIdentity = otherPuppetMaster.targetRoot.root.GetComponent<NetworkIdentity>();
                }
                else
                {
                    targetIdentity = other.GetComponentInParent<NetworkIdentity>();
                }
            }

            Rigidbody targetRigidbody = other.attachedRigidbody;

            // Check wall/obstacle hit (wall layer or no rigidbody)
            if ((1 << other.gameObject.layer & projectileData.wallLayer) != 0 || targetRigidbody == null)
            {
                if (delayProcessObstacles)
                {
                    hitObstacleFlag = true;
                    hitObstacleFlagCollider = other;
                }
                else
                {
                    OnWallHit(other);
                }
                return;
            }

            // Check target hit
            if ((1 << other.gameObject.layer & projectileData.targetLayer) != 0 && targetRigidbody != null)
            {
                OnTargetHit(other, targetRigidbody, targetIdentity);

                // Play impact VFX
                if (OwnerSpell != null)
                {
                    OwnerSpell.RpcPlayEffect(SpellEffectType.Impact, transform.position, transform.rotation);
                }
            }
        }

        protected override void OnTargetHit(Collider target, Rigidbody targetRigidbody, NetworkIdentity targetIdentity)
        {
            if (!isServer)
                return;

            // Rejected targets return before hasReachedTarget is set, so the hand keeps flying.
            if (targetRigidbody == null)
                return;

            // Don't grab other hands
            if (targetRigidbody.GetComponent<ProjectileHand>() != null)
                return;

            if (targetIdentity != null)
            {
                // Aggro is applied before the movability check, so an NPC the hand cannot grab
                // still reacts to the caster.
                HandleNpcAwareness(targetIdentity);
            }

            // Don't grab non-movable objects (kinematic without unstick trigger)
            if (targetRigidbody.isKinematic && !targetRigidbody.TryGetComponent(out UnstickTrigger _))
            {
                OnWallHit(target);
                return;
            }

            // Store grabbed object and calculate grab point in local space
            grabbedObject = targetRigidbody;

            Vector3 worldGrabPoint;
            if (target.isTrigger)
            {
                worldGrabPoint = target.transform.position;
            }
            else
            {
                worldGrabPoint = target.ClosestPoint(palmTransform.position);
            }
            
            // Stored in the target's local space so the grab point follows the object as it moves
            // and rotates.
            localGrabPoint = grabbedObject.transform.InverseTransformPoint(worldGrabPoint);

            // Mark as reached target to stop forward movement
            hasReachedTarget = true;

            // Disable collider to avoid hitting other objects
            if (handCollider != null)
            {
                // No further trigger contacts reach the hand while it grabs and pulls.
                handCollider.enabled = false;
            }

            // Play impact VFX
            if (OwnerSpell != null)
            {
                OwnerSpell.RpcPlayEffect(SpellEffectType.Impact, transform.position, transform.rotation);
            }

            // Add tag to target
            if (targetIdentity != null)
            {
                if (Caster != null && targetIdentity.TryGetComponent(out ValuableObject valuableObject))
                {
                    valuableObject.SetAndPropagateRecentInteractor(Caster.netId);
                }

                if (targetIdentity.TryGetComponent(out TaggableObject taggable))
                {
                    taggable.AddTag(TagReferences.MovedTag);

                    // Apply spell-specific tag
                    if (spellTag != null)
                    {
                        taggable.AddTag(spellTag);
                    }
                }
            }

            // Start grab and pull sequence
            StartCoroutine(GrabAndPullSequence());
        }

        #endregion

        #region Physics Joint

        /// <summary>
        /// Creates an anchor at palm position and joint connecting to grabbed object.
        /// Call this when the grab animation completes or moment of contact.
        /// </summary>
        private void CreateGrabJoint()
        {
            // Pawns never get a joint; they are moved by impulse instead. The grabJoint check
            // matters because GrabAndPullSequence can call this twice for a heavy object that is
            // neither a pawn nor an NPC.
            if (grabbedObject == null || palmTransform == null)
                return;

            // Joint already exists for this grab
            if (grabJoint != null)
                return;

            if (grabbedObject.TryGetComponent(out Pawn player))
            {
                return;
            }

            // Create anchor point at palm position (child of hand)
            anchorPoint = new GameObject("GrabAnchor-" + gameObject.name);
            // Parented to the palm so the anchor follows the animated hand.
            anchorPoint.transform.parent = palmTransform;
            anchorPoint.transform.localPosition = Vector3.zero;

            // Add kinematic rigidbody on anchor so joint has a target
            Rigidbody anchorRb = anchorPoint.AddComponent<Rigidbody>();
            anchorRb.isKinematic = true;
            anchorRb.useGravity = false;

            // Add SpringJoint connecting grabbed object to anchor
            grabJoint = grabbedObject.gameObject.AddComponent<SpringJoint>();
            grabJoint.connectedBody = anchorRb;
            // Holds the contact point, not the object's centre, against the palm.
            grabJoint.anchor = localGrabPoint;
            grabJoint.connectedAnchor = Vector3.zero;
            grabJoint.spring = jointSpring;
            grabJoint.damper = jointDamper;
            // Slack of jointMaxDistance (0.05 by default) before the spring engages.
            grabJoint.maxDistance = jointMaxDistance;
            grabJoint.autoConfigureConnectedAnchor = false;
        }

        private void DestroyGrabJoint()
        {
            if (grabJoint != null)
            {
                Destroy(grabJoint);
                grabJoint = null;
            }

            if (anchorPoint != null)
            {
                Destroy(anchorPoint);
                anchorPoint = null;
            }
        }

        #endregion

        #region Grab & Pull Animation

        private IEnumerator GrabAndPullSequence()
        {
            isGrabbing = true;
            RpcPlayGrabAnimation();

            // Wait for grab animation duration, lock object to hand
            float elapsedTime = 0f;
            // The grab phase steps per frame with deltaTime. The pull phase below steps per
            // physics step with fixedDeltaTime.
            while (elapsedTime < grabAnimationDuration)
            {
                if (grabbedObject == null)
                    break;

                // Lock object position to hand
                transform.position = grabbedObject.transform.TransformPoint(localGrabPoint);

                elapsedTime += Time.deltaTime;
                yield return null;
            }

            // Object was destroyed during the grab
            if (grabbedObject == null)
            {
                // No joint exists yet at this point, because it is created only after the grab
                // phase.
                NetworkServer.Destroy(gameObject);
                yield break;
            }

            // Handle unstick logic if target has an unstick trigger
            if (grabbedObject.TryGetComponent(out UnstickTrigger lockable))
            {
                // Unstick is attempted before the joint is created.
                lockable.TryUnstick(Caster);
            }

            // Check object type and create joint for non-player/non-npc objects
            Pawn pawn = null;
            NpcBehaviour npcBehaviour = null;
            // Short-circuit: when a Pawn is found, npcBehaviour stays null, so an object with both
            // is treated only as a pawn.
            if (!grabbedObject.TryGetComponent(out pawn) && !grabbedObject.TryGetComponent(out npcBehaviour))
            {
                CreateGrabJoint();
            }

            // Heavy objects get a joint and are pulled with extra force
            bool heavyObject = false;
            // A heavy object with an NpcBehaviour also gets a joint here, but the heavy-force
            // branch below applies only to objects without one.
            if (grabbedObject.TryGetComponent<HeavyTargetObject>(out HeavyTargetObject heavyTargetObject))
            {
                heavyObject = true;
                CreateGrabJoint();
            }

            isGrabbing = false;
            // isPulling keeps FixedUpdate and OnTriggerEnter idle while the pull runs.
            isPulling = true;
            RpcPlayPullAnimation();

            // Apply pull impulse for special objects
            if (pawn != null)
            {
                // Apply velocity change to hand for fixed mass, or directly to player (does not require mass)
                Vector3 pushForce = -transform.forward * playerPullForce;
                // Applied once, opposite to the hand's facing. Pawns get no per-step force in the
                // loop.
                pawn.SvAddExternalImpulse(pushForce);
            }
            else if (npcBehaviour != null)
            {
                if (npcBehaviour.npcToggler != null)
                {
                    npcBehaviour.npcToggler.SvDisableNavigation(false);
                }
            }

            // Wait for pull animation duration
            elapsedTime = 0f;
            while (elapsedTime < pullAnimationDuration)
            {
                if (Caster == null || grabbedObject == null)
                    break;

                // Check if grabbed object is close enough to caster - disappear
                if (Vector3.Distance(grabbedObject.position, Caster.transform.position) <= disappearDistance)
                    break;

                // Add force towards caster for certain types of object
                Vector3 headingWithoutY = -transform.forward;
                if (pawn == null)
                {
                    if (npcBehaviour != null)
                    {
                        Vector3 pushForce = headingWithoutY * npcPullForce;

                        npcBehaviour.AddForce(pushForce);

                        if (npcBehaviour.npcToggler != null)
                        {
                            npcBehaviour.npcToggler.SvDisableNavigation(false);
                        }

                    }
                    else if (heavyObject)
                    {
                        // Applied every physics step. With the defaults this is 200 × 10 = 2000 N,
                        // opposite to the hand's facing.
                        float newHeavyTargetSpring = jointSpring * heavyTargetSpringMultiplier;
                        Vector3 pushForce = headingWithoutY * newHeavyTargetSpring; 
                        
                        grabbedObject.AddForce(pushForce, ForceMode.Force);
                    }
                }

                // With pullAnimationDuration 1.2 and a 0.02 s step, the loop runs at most 60
                // steps.
                elapsedTime += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }

            if (pawn == null)
            {
                // Also frees the joint left by a heavy object. Pawns never received one.
                DestroyGrabJoint();
            }

            // Destroy hand
            NetworkServer.Destroy(gameObject);
        }

        #endregion

        #region NPC Awareness

        private void HandleNpcAwareness(NetworkIdentity targetIdentity)
        {
            // Does nothing without a caster, since OnAggro needs one.
            if (!isServer || Caster == null || targetIdentity == null)
                return;

            if (targetIdentity.TryGetComponent(out NpcBehaviour targetNpc))
            {
                targetNpc.OnAggro(Caster);
            }
        }

        #endregion
    }
}
