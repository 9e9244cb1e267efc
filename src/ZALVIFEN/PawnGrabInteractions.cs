using System;
using FMODUnity;
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    public class PawnGrabInteractions : NetworkBehaviour
    {
        private Pawn _pawn;

        [Header("Force Settings")]
        [Tooltip("The force applied to the grabbed object.")]
        [SerializeField] private float grabForce = 500f;

        [SerializeField] private float grabDamping = 1f;
        [SerializeField] private float maxDragVelocity = 10f;
        [SerializeField] private float angularForceMultiplier = 0.25f;
        [SerializeField] private float angularVelocityDamping = 0.5f;

        [Header("Upwards Assist")]
        [Tooltip("Apply upwards assist for grabbed objects heavier than the threshold, scaled by mass ratio.\nHelps with heavy objects barely moving due to gravity and aiming slightly down.")]
        [SerializeField] private float upwardsForceMassThreshold = 10f;

        [Header("Grab Settings")]
        [SerializeField] private RangeFloat grabRange = new(1f, 2f);
        [SerializeField] private float playerRagdollForceMultiplier = 2f;

        [Tooltip("Allow applying upwards grab forces when ungrounded after this duration threshold.")]
        [SerializeField, Min(0f)] private float grabForceUngroundedTimeThreshold = 0.25f;

        [Tooltip("Release the grabbed object if the distance to it exceeds this threshold.\nNeeds to be larger than grab range and player max constraint distance, as it will be released if above this value.")]
        [SerializeField, Min(0f)] private float grabReleaseDistance = 6f;

        [Header("Constraint Settings")]
        [SerializeField] private float playerConstraintMaxDistance = 3f;

        [Tooltip("Spring force applied to maintain constraint distance")]
        [SerializeField] private float constraintSpringForce = 1000f;

        [Tooltip("Damping force to prevent oscillation")]
        [SerializeField] private float constraintDampingForce = 50f;

        [Tooltip("Maximum constraint force to prevent unrealistic forces")]
        [SerializeField] private float maxConstraintForce = 2000f;

        [Header("IK Settings")]
        [Tooltip("Maximum distance the hand can reach for IK.")]
        [SerializeField] private float maxIKReachDistance = 0.25f;
        [SerializeField] Vector3 ikLeftHandLocalRotation;
        [SerializeField] private Vector3 ikLeftHandLocalOffset = new(-0.1f, 0f, 0f);

        [SerializeField] Vector3 ikRightHandLocalRotation;
        [SerializeField] private Vector3 ikRightHandLocalOffset = new(0.1f, 0f, 0f);
        private enum HandPreference { LeftHand = 0, RightHand }

        #region Grab Interactions
        /// <summary>
        /// A netId of 0 means nothing is held.
        /// </summary>
        public bool IsGrabbing => this._grabbedObject.netId != 0;
        public Rigidbody GrabbedRb => this._grabbedRb;

        public GrabbedObject GrabbedObject => this._grabbedObject;
        [SyncVar(hook = nameof(OnGrabbedObjectChanged))]
        private GrabbedObject _grabbedObject;
        private Rigidbody _grabbedRb;
        private ValuableObject _grabbedRbValuable;
        private Interactable _grabbedRbInteractable;


        private float currentForce;
        private float currentGrabRange;

        // Point of the rigidbody in local space that will be kept in line with our aim direction
        private Vector3 grabbedObjectPointOffset;
        /// <summary>
        /// Rotation relative to our look direction when we grabbed the object.
        /// </summary>
        private Quaternion grabbedObjectRotOffset;

        /// <summary>
        /// Global position of the object when it was grabbed, used for adding the moved tag.
        /// </summary>
        private Vector3 _grabbedObjectStartPosition;

        /// <summary>
        /// Point on the grabbed rigidbody where the center of the crosshair icon should render.
        /// </summary>
        private Vector3 cursorGrabbedObjectPointOffset;

        private readonly RaycastHit[] cachedHits = new RaycastHit[16];
        #endregion

        #region Client-Side Object Grab Collision
        private const float clientIgnoreCollisionMassThreshold = 15f;
        /// <summary>
        /// One buffer is shared by every instance.
        /// </summary>
        private static Collider[] cachedCollidersInBounds = new Collider[16];

        /// <summary>
        /// True while collision between the player and the held object is being ignored.
        /// </summary>
        public bool IsCurrentGrabbedObjectInAir => ignoringCollision;

        private bool clientGrabbing;
        private bool alwaysIgnoreCollision;
        private bool ignoringCollision;

        private Bounds localBounds;
        #endregion
        protected override void OnValidate()
        {
            base.OnValidate();

            // Keeps the release distance at least the constraint distance, so the spring gets a
            // chance to act before a forced release.
            if (grabReleaseDistance < playerConstraintMaxDistance)
            {
                grabReleaseDistance = playerConstraintMaxDistance;
            }
        }

        private void Awake()
        {
            _pawn = GetComponent<Pawn>();

            currentForce = grabForce;
        }

        private void OnDestroy()
        {
            // OnExitState releases only for the local player. If a grab is still recorded, the
            // hook runs by hand to clear the prop's GrabbingPlayerId and the IK targets.
            OnExitState();

            if (_grabbedObject.netId != 0)
            {
                OnGrabbedObjectChanged(_grabbedObject, GrabbedObject.None);
            }
        }

        #region State Methods

        public void OnEnterState(IState fromState = null)
        {
            _pawn.InputProvider.OnFireE += HandleFireInput;
        }

        public void OnExitState(IState toState = null)
        {
            _pawn.InputProvider.OnFireE -= HandleFireInput;

            ReleaseGrab();
        }

        public void HandleFireInput(bool useInput, InputProvider input)
        {
            if (!isLocalPlayer) return;

            if (!useInput)
            {
                // Only releasing the input releases the grab; pressing does nothing here.
                ReleaseGrab();
                return;
            }
        }

        #endregion

        public void ReleaseGrab()
        {
            HandleGrab(null, null);
        }

        public void HandleGrab(IGrabable<NetworkIdentity> interactable, Collider hitCollider)
        {
            if (!isLocalPlayer) return;
            // A grab needs input focus; a release (null interactable) always goes through.
            if (interactable != null && (InputManager.Instance == null || !InputManager.Instance.HasFocus)) return;

            // Captured before the state changes, so the crosshair and IK reset below runs only
            // when something was actually held.
            bool wasGrabbing = IsGrabbing;
            bool isSuccessfulGrab = TryGetGrabInteractable(interactable, hitCollider, out GrabbedObject newGrabbedObject);

            if (isSuccessfulGrab)
            {
                // Holds the netId, rigidbody index and point offset so other peers can rebuild
                // _grabbedRb in the hook.
                _grabbedObject = newGrabbedObject;
                interactable.HandleGrab(this.netIdentity);

                if (isClient)
                {
                    EnableClientIgnoreCollision();
                }
            }
            else
            {
                // The grabbable is notified only when its identity is still spawned and has
                // IGrabable. The local state below is cleared either way.
                if (_grabbedObject.netId != 0 && NetworkClient.spawned.TryGetValue(_grabbedObject.netId, out NetworkIdentity receivedGrabbedIdentity) &&
                    receivedGrabbedIdentity.TryGetComponent<IGrabable<NetworkIdentity>>(out var receivedGrabbable) && receivedGrabbable != null)
                {
                    receivedGrabbable.ReleaseGrab(this.netIdentity);

                    if (isClient)
                    {
                        DisableClientIgnoreCollision();
                    }
                }

                _grabbedObject = GrabbedObject.None;
                _grabbedRb = null;
                _grabbedRbValuable = null;
                _grabbedRbInteractable = null;

                UIGame uiGame = UIManager.Instance?.uiGame;
                if (uiGame != null)
                {
                    // Re-centres the grab crosshair after it followed the object.
                    uiGame.crosshairGrabbingTr.anchorMax = new Vector2(0.5f, 0.5f);
                    uiGame.crosshairGrabbingTr.anchorMin = new Vector2(0.5f, 0.5f);
                    uiGame.crosshairGrabbingTr.anchoredPosition = Vector2.zero;
                }
                this.cursorGrabbedObjectPointOffset = default;
            }

            // Prevent interactables from finding us while we are grabbing to avoid interface clutter
            _pawn.ControllerStateMachine.VisionComponent.CanFindInteractable = !isSuccessfulGrab;

            if (isSuccessfulGrab)
            {
                if (UIManager.Instance?.uiGame != null)
                {
                    UIManager.Instance.uiGame.SetGrabbingCrosshair();
                }

                UpdateGrabIKTarget();
            }
            else if (wasGrabbing)
            {
                if (UIManager.Instance?.uiGame != null)
                {
                    UIManager.Instance.uiGame.SetNormalCrosshair();
                }

                ClearGrabIKTarget();
            }
        }

        /// <param name="newGrabbedObject">Returns the GrabbedObject if true.</param>
        /// <returns>Returns true if we can grab the passed interactable.</returns>
        private bool TryGetGrabInteractable(IGrabable<NetworkIdentity> interactable, Collider hitCollider, out GrabbedObject newGrabbedObject)
        {
            newGrabbedObject = GrabbedObject.None;

            if (interactable == null)
            {
                return false;
            }

            if (!interactable.IsGrabable)
            {
                return false;
            }

            if (interactable is Interactable grabbableInteractable && TryGetPhysicsPropGrab(grabbableInteractable, hitCollider, out newGrabbedObject))
            {
                return true;
            }
            
            return false;
        }

        private bool TryGetPhysicsPropGrab(Interactable propInteractable, Collider hitCollider, out GrabbedObject newGrabbedObject)
        {
            newGrabbedObject = GrabbedObject.None;

            NetworkIdentity interactableNetIdentity = propInteractable.NetworkIdentity;

            if (interactableNetIdentity == null) return false;

            int rigidbodyIndex = 0;
            //If its a compound rigidbody, find the one that was hit
            if (interactableNetIdentity.TryGetComponent<CompoundRigidbodySync>(out CompoundRigidbodySync compoundSync))
            {
                // If the hit collider belongs to none of the compound's rigidbodies the grab is
                // refused instead of falling back to the root.
                rigidbodyIndex = Array.FindIndex(compoundSync.Rigidbodies, rb => hitCollider.attachedRigidbody == rb);
                if (rigidbodyIndex == -1)
                {
                    Debug.LogWarning($"[{_pawn.PlayerName}] - No rigidbody found for compound physics prop {compoundSync.name}, index {rigidbodyIndex}.");
                    return false;
                }
            }
            else if (!interactableNetIdentity.TryGetComponent<Rigidbody>(out _))
            {
                return false;
            }

            //Apply actual grab logic
            GetGrabbedRb(interactableNetIdentity, rigidbodyIndex);
            
            grabbedObjectPointOffset = GetGrabbedObjectBoundsPoint(_grabbedRb);
            cursorGrabbedObjectPointOffset = GetGrabbedObjectPoint(_grabbedRb);

            // The rigidbody index travels as a byte, so it must stay within 0–255.
            newGrabbedObject = new GrabbedObject(interactableNetIdentity.netId, (byte)rigidbodyIndex, grabbedObjectPointOffset);

            return true;
        }

        /// <param name="rigidbodyIndex">If grabbing a compound rigidbody, input which index within compound rigidbodies you want to grab.</param>
        private void GetGrabbedRb(NetworkIdentity grabNetIdentity, int rigidbodyIndex)
        {
            // Falls back to the root Rigidbody when there is no compound sync or the index is out
            // of range.
            if (grabNetIdentity.TryGetComponent(out CompoundRigidbodySync compoundSync) && compoundSync.Rigidbodies.Length != 0 && rigidbodyIndex < compoundSync.Rigidbodies.Length)
            {
                _grabbedRb = compoundSync.Rigidbodies[rigidbodyIndex];
            }
            else
            {
                _grabbedRb = grabNetIdentity.GetComponent<Rigidbody>();
            }

            _grabbedRbValuable = _grabbedRb.GetComponent<ValuableObject>();
            _grabbedRbInteractable = _grabbedRb.GetComponentInChildren<Interactable>();

            // grab range, applied range, etc.
            RangeFloat applyGrabRange = grabRange;
            if (_grabbedRbInteractable is PhysicsPropInteractable physicsPropInteractable && physicsPropInteractable.GrabRangeOverride is { min: > 0, max: > 0 })
                applyGrabRange = physicsPropInteractable.GrabRangeOverride;
            
            float distanceFromGrabbedObject = Vector3.Distance(transform.position, _grabbedRb.position);

            // Jointed bodies get an identity offset, and TurnGrabbedObject returns early on
            // identity, so they are never turned.
            if (_grabbedRb.transform.TryGetComponent(out Joint joint))
            {
                // no rotation when on joints
                grabbedObjectRotOffset = Quaternion.identity;
            }
            else
            {
                // calculate rotation offset
                Vector3 aimDirection = _pawn.Blackboard.AimDirection;
                // Storing inverse(look) × current rotation lets TurnGrabbedObject rebuild the
                // target as LookRotation(aim) × offset. The object then keeps its pose relative to
                // the view.
                this.grabbedObjectRotOffset = Quaternion.Inverse(Quaternion.LookRotation(aimDirection)) * _grabbedRb.transform.rotation;
            }
            
            _grabbedObjectStartPosition = _grabbedRb.position;
            // The range max is reduced by 0.01 so the held distance stays strictly inside the
            // range. With range 1–2, grabbing at 3 m holds at 1.99 and grabbing at 0.5 m holds at
            // 1.
            currentGrabRange = Mathf.Clamp(distanceFromGrabbedObject, applyGrabRange.min, applyGrabRange.max - 0.01f);
        }

        /// <returns>Our aim direction closest point to our aim direction on the local space of the rigidbody bounds.</returns>
        private Vector3 GetGrabbedObjectBoundsPoint(Rigidbody grabbedRb)
        {
            Bounds combinedBounds = Utility.GetCombinedColliderBoundsTransform(grabbedRb.transform);

            // The combined bounds are in the object's local space, so the look origin is moved
            // into that space. The returned point is local and follows the object as it rotates.
            Vector3 localLookOrigin = grabbedRb.transform.InverseTransformPoint(_pawn.LookOrigin);

            return combinedBounds.ClosestPoint(localLookOrigin);
        }

        /// <returns>Returns our aim direction hit point on the grabbed Rigidbody, otherwise closest point on the grabbed rigidbody coll using <see cref="GetGrabbedObjectBoundsPoint"/>.</returns>
        private Vector3 GetGrabbedObjectPoint(Rigidbody grabbedRb)
        {
            Vector3 aimDirection = _pawn.Blackboard.AimDirection;
            float distanceFromGrabbedObject = Vector3.Distance(transform.position, grabbedRb.position);

            // Directly from aim origin
            if (Physics.Raycast(_pawn.LookOrigin, aimDirection, out RaycastHit hit, distanceFromGrabbedObject, TagLayerManager.DefaultEntityPropsMask, QueryTriggerInteraction.Ignore)
                && hit.rigidbody == grabbedRb)
            {
                // Stored in local space so the crosshair stays on the same spot as the object
                // turns.
                return grabbedRb.transform.InverseTransformPoint(hit.point);
            }

            // Spherecast around look origin
            int nonAlloc = Physics.SphereCastNonAlloc(_pawn.LookOrigin, 0.25f, aimDirection,
                cachedHits, distanceFromGrabbedObject, TagLayerManager.DefaultEntityPropsMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < nonAlloc; i++)
            {
                RaycastHit sphereCastHit = cachedHits[i];

                if (sphereCastHit.rigidbody == grabbedRb)
                {
                    return grabbedRb.transform.InverseTransformPoint(sphereCastHit.point);
                }
            }

            return GetGrabbedObjectBoundsPoint(grabbedRb);
        }

        private void FixedUpdate()
        {
            // Needed to wait on the client for the grab rigidbody to sync.
            if (this._grabbedObject.netId != 0)
            {
                // The SyncVar can arrive before the grabbed object has spawned on this client.
                // Re-running the hook with None as the old value builds the rigidbody references
                // once the object appears.
                if (this._grabbedRb == null) OnGrabbedObjectChanged(GrabbedObject.None, _grabbedObject);
            }
            else
            {
                // Drops stale references so nothing is dragged once the grab is cleared.
                _grabbedRb = null;
                _grabbedRbValuable = null;
                _grabbedRbInteractable = null;
            }

            // Check if our grab object got lost
            if (isLocalPlayer && this._grabbedObject.netId != 0)
            {
                // Release if the object was destroyed or deactivated, or its interactable was
                // disabled.
                if (this._grabbedRb == null || !this._grabbedRb.gameObject.activeInHierarchy ||
                    (this._grabbedRbInteractable != null && !this._grabbedRbInteractable.enabled))
                {
                    Debug.Log($"[{_pawn.PlayerName}] - Grabbed object not available anymore, netId: {_grabbedObject.netId}, rb index: {_grabbedObject.rigidbodyIndex}, _grabbedRb: {_grabbedRb}, _grabbedRbInteractable: {_grabbedRbInteractable}, _grabbedRbValuable: {_grabbedRbValuable}.");
                    this.ReleaseGrab();
                }
            }

            if (_grabbedRb != null)
            {
                DragGrabbedObject();
                TurnGrabbedObject();

                if (isServer)
                {
                    // Tagging and the recent-interactor record run only on the server.
                    ProcessTryAddMovedTag();

                    // Prevent cases where the putter gets killed by it's own container before it orbs the interactable.putter value
                    if (_grabbedRbValuable != null)
                    {
                        _grabbedRbValuable.SetRecentInteractor(netIdentity.netId);
                    }
                }

                if (isLocalPlayer)
                {
                    // Only the local player moves its own rigidbody toward the held point.
                    ConstraintPlayerGrabPosition();

                    // Only needed on client for more responsive collisions
                    if (isClient)
                    {
                        FixedUpdateClientGrabbing();
                    }
                }

                // Update IK Target
                if (isClient)
                {
                    UpdateGrabIKTarget();
                }
            }
        }

        /// <summary>
        /// Plenty more responsive to update the crosshair in late update.
        /// Instead of the fixedUpdate it is late.
        /// </summary>
        private void LateUpdate()
        {
            if (isLocalPlayer)
            {
                UpdateCrosshairPosition();
            }
        }

        private void UpdateCrosshairPosition()
        {
            if (_grabbedRb == null) return;

            UIGame uiGame = UIManager.Instance?.uiGame;

            // Only update if crosshair is visible
            if (uiGame != null && CameraManager.Instance != null)
            {
                // Transform local point to world
                Vector3 worldPoint = _grabbedRb.transform.TransformPoint(cursorGrabbedObjectPointOffset);

                // Get viewport position (0-1 range)
                Vector3 viewportPoint = CameraManager.Instance.MainCamera.WorldToViewportPoint(worldPoint);

                // Viewport Z is below 0 if targeting behind the camera: mirror it to show on the other side
                if (viewportPoint.z < 0)
                {
                    // A point behind the camera projects mirrored, so x and y are flipped to show
                    // it on the side it really is.
                    viewportPoint.x = 1f - viewportPoint.x;
                    viewportPoint.y = 1f - viewportPoint.y;
                }

                // Keeps the crosshair at least 10% of the screen away from every edge.
                Vector2 clampedViewportPoint = new(
                    Mathf.Clamp(viewportPoint.x, 0.1f, 0.9f),
                    Mathf.Clamp(viewportPoint.y, 0.1f, 0.9f));

                // Directly set anchors - these accept 0-1 range values
                uiGame.crosshairGrabbingTr.anchorMax = clampedViewportPoint;
                uiGame.crosshairGrabbingTr.anchorMin = clampedViewportPoint;
                uiGame.crosshairGrabbingTr.anchoredPosition = Vector2.zero;
            }
        }

        /// <summary>
        /// Prevents magical torque from being applied by faking a drag force.
        /// https://discussions.unity.com/t/how-to-make-rigidbody-addforceatposition-not-add-torque/789507/2
        /// </summary>
        private void DragGrabbedObject()
        {
            // Forces have no effect on kinematic bodies.
            if (_grabbedRb.isKinematic) return;

            Vector3 aimDirection = _pawn.Blackboard.AimDirection;

            // Sometimes our aim direction wont be parallel to horizontal, this happens when our distance is low, and causes objects to stall mid air
            // So we just apply a slight upwards direction to avoid that but only for objects above a certain mass since they need a bit of lift.
            if (aimDirection.y < 0f && _grabbedRb.mass >= upwardsForceMassThreshold)
            {
                // Scale up mass factor to our desired force threshold
                float upwardBias = Mathf.Clamp01((_grabbedRb.mass - upwardsForceMassThreshold) / upwardsForceMassThreshold);

                if(upwardBias > 0)
                {
                    aimDirection += Vector3.up * upwardBias;
                    aimDirection.Normalize();
                }
            }

            // Force (target position - grabbed point wp) * our damping
            Vector3 goalPoint = _pawn.LookOrigin + aimDirection * currentGrabRange;

            Vector3 grabbedPointWorld = _grabbedRb.transform.TransformPoint(grabbedObjectPointOffset);

            // Target speed is the gap to the goal, capped at length 1, times maxDragVelocity. With
            // the default of 10, a gap of 1 m or more asks for 10 m/s and a 0.3 m gap asks for 3
            // m/s. Subtracting the current velocity and dividing by fixedDeltaTime gives the
            // acceleration that would reach that speed in one physics step.
            Vector3 goalVelocity = (Vector3.ClampMagnitude(goalPoint - grabbedPointWorld, 1f) * maxDragVelocity - _grabbedRb.linearVelocity) / Time.fixedDeltaTime;
            Vector3 forceToAdd = _grabbedRb.mass * goalVelocity;
            // Scaling by 1 + linearDamping compensates for the rigidbody's own damping; a damping
            // of 2 triples the force.
            forceToAdd *= 1 + _grabbedRb.linearDamping;

            // currentForce caps only this part. The ragdoll multiplier below and the damping force
            // added at the end can push the applied total past it; a ragdoll with default settings
            // gets up to 1000.
            forceToAdd = Vector3.ClampMagnitude(forceToAdd, currentForce);

            if (_grabbedRb.gameObject.layer == TagLayerManager.RagdollLayer)
            {
                forceToAdd *= playerRagdollForceMultiplier;
            }

            // This section mainly was to try and remove the "magic" of adding way more force than is possible in game.
            Vector3 linearDampingForce = -_grabbedRb.linearVelocity * grabDamping;

            // Don't be afraid, this is just a fancy way of saying 'playerIsUngrounded ' and isn't anything too complicated :D
            // Basically when the player is ungrounded we tend to add extra force, even if we shouldn't, this is because the vector3 computed is not parallel to the direction to being grounded
            // So there's the third component, which is an expected potential Y component to make our rays hit when grounded, anyway, when we are not grounded, should prevent upwards force values.
            ControllerGroundingComponent grounding = _pawn.ControllerStateMachine.GroundingComponent;
            if (grounding != null && (!grounding.IsGrounded && Time.time - grounding.LastUngroundedTime > grabForceUngroundedTimeThreshold 
                || grounding.GroundHit.rigidbody == _grabbedRb)) // Don't remove upwards assist if the grabbed object is the ground we are standing on
            {
                // Gravity's y is normally negative, so this drops any upward part of the force. It
                // applies once the player has been airborne longer than the threshold, or while
                // standing on the object being held, so a held object can't be used to lift
                // yourself.
                forceToAdd.y = Mathf.Min(forceToAdd.y, Physics.gravity.y);
            }

            _grabbedRb.AddForce(forceToAdd + linearDampingForce);
        }

        /// <summary>
        /// Prevent magic torque causing us to grab rigidbodies that can rotate freely and control them in an unrealistic way.
        /// Instead we just use Target (rot * offset) - Current Rot, as torque.
        /// This also causes objects to cross over lines of collision with our model if they are in our way.
        /// </summary>
        private void TurnGrabbedObject()
        {
            if (_grabbedRb.isKinematic) return;
            // Don't need to turn if object is already satisfactory RB.transformed.
            if (grabbedObjectRotOffset == Quaternion.identity) return;

            // Final rot when multiplying
            Quaternion quaternion = Quaternion.LookRotation(_pawn.Blackboard.AimDirection) * grabbedObjectRotOffset *
                                    Quaternion.Inverse(_grabbedRb.rotation);
            quaternion.ToAngleAxis(out float radFloat, out Vector3 radVector);

            // Maps the angle from the 0 to 360 range into -180 to 180.
            // This fixes an issue that causes the RB to act on wrong rotation axis, especially when you point behind context of character.
            if (radFloat > 180f)
            {
                radFloat -= 360f;
            }

            // Torque grows with the angle error in radians. At 90 degrees with the default force
            // 500 and multiplier 0.25 it is about 1.571 × 125 ≈ 196 along the axis.
            Vector3 rotateDir = radVector * (radFloat * Mathf.Deg2Rad) * currentForce * angularForceMultiplier;
            // Angular damping scales with mass so heavy and light objects settle at similar rates.
            Vector3 angularDamping = -_grabbedRb.angularVelocity * angularVelocityDamping * _grabbedRb.mass;

            Vector3 inertiaTensor = _grabbedRb.inertiaTensor;
            float minTensorValue = Mathf.Min(inertiaTensor.x, Mathf.Min(inertiaTensor.y, inertiaTensor.z));
            float balancedValue = 0.1f;
            // Bodies with any inertia component under 0.1 spin very easily. Their turning torque
            // is scaled to 10% and their damping to 15% to keep them from overshooting.
            if (minTensorValue < balancedValue)
            {
                rotateDir *= balancedValue;
                angularDamping *= balancedValue * 1.5f;
            }

            Vector3 torque = rotateDir + angularDamping;
            _grabbedRb.AddTorque(torque);
        }

        /// <summary>
        /// Constrict the player max distance from the object since have free-rein in a lot of controller states.
        /// </summary>
        private void ConstraintPlayerGrabPosition()
        {
            Vector3 grabbedPointWorld = _grabbedRb.transform.TransformPoint(grabbedObjectPointOffset);
            Vector3 playerPosition = _pawn.Rigidbody.position;

            // Account for the point of grabbing as well.
            float maxDistance = playerConstraintMaxDistance + grabbedObjectPointOffset.magnitude;
            // Both limits grow by the grab point's offset from the object's origin. A point
            // grabbed 0.5 m off-center allows 3.5 m before the spring acts and 6.5 m before
            // release.
            float releaseDistance = grabReleaseDistance + grabbedObjectPointOffset.magnitude;
            if (isClientOnly)
            {
                // Client-only peers widen both limits by round-trip time so lag does not trigger
                // false releases. An RTT of 0.1 s turns the default 3 m into 3.3 m.
                maxDistance *= 1 + (float)NetworkTime.rtt;
                releaseDistance *= 1 + (float)NetworkTime.rtt;
            }

            Vector3 constraintVector = playerPosition - grabbedPointWorld;
            float currentDistance = constraintVector.magnitude;

            // Force release if we exceed maximum area
            if (currentDistance > releaseDistance)
            {
                ReleaseGrab();
                return;
            }

            // Only apply constraint if we're beyond our max distance
            if (currentDistance > maxDistance)
            {
                // Calculate required movement to get back within constraint
                Vector3 constraintDirection = constraintVector.normalized;
                // This correction would place the player back on the sphere of radius maxDistance
                // around the grab point.
                Vector3 requiredCorrection = (grabbedPointWorld + constraintDirection * maxDistance) - playerPosition;

                // We will apply additional forces to our required correction if we've been ungrounded long enough, this is mainly to help with when you are horizontally bound to an object
                // Sometimes we have nothing to offset us vertically, this can cause us to have rather unstable movement physics
                if (_pawn.ControllerStateMachine?.GroundingComponent?.IsGrounded != true && constraintDirection.y < -0.25f)
                {
                    Vector3 vertical = -Utility.y(constraintVector);
                    requiredCorrection += vertical * 0.25f;
                }

                // Don't move us through the terrain, this will cancel out if our correction is a bit off
                if (requiredCorrection.y < 0)
                {
                    requiredCorrection.y = 0;
                }

                // Calculate spring force to restore constraint
                Vector3 springForce = requiredCorrection * constraintSpringForce;

                // Add damping force to prevent oscillation
                float velocityAlongConstraint = Vector3.Dot(_pawn.Rigidbody.linearVelocity, constraintDirection);
                if (velocityAlongConstraint > 0) // Only dampen if moving away from constraint
                {
                    Vector3 dampingForce = -constraintDirection * velocityAlongConstraint * constraintDampingForce;
                    springForce += dampingForce;
                }

                // Clamp force to prevent unrealistic forces
                springForce = Vector3.ClampMagnitude(springForce, maxConstraintForce);

                _pawn.Rigidbody.AddForce(springForce);
            }
        }
        

        private void ProcessTryAddMovedTag()
        {
            Vector3 distanceMoved = _grabbedObjectStartPosition - _grabbedRb.position;

            // Has not been moved 2m
            if (distanceMoved.sqrMagnitude < 4f) return;

            if (_grabbedRbInteractable != null && _grabbedRbInteractable.TryGetComponent(out TaggableObject taggableObject))
            {
                // Props flagged not to count toward tasks never receive the moved tag.
                if (_grabbedRbInteractable.TryGetComponent(out NetworkPhysicsPropDestroy physicsPropDestroy) && !physicsPropDestroy.CountTowardsTasks) return;

                taggableObject.AddTag(TagReferences.MovedTag);

            }
        }

        public void ModifyForce(float addForce)
        {
            // Adds to the running total. It caps the drag force and scales torque, and nothing in
            // this class resets it to grabForce.
            currentForce += addForce;
        }

        public void ClearGrabbedObject()
        {
            // Clears only local state and IK; the caller must notify the grabbable and restore
            // collision itself.
            if (!IsGrabbing) return;

            _grabbedObject = GrabbedObject.None;
            _grabbedRb = null;
            _grabbedRbValuable = null;
            _grabbedRbInteractable = null;

            ClearGrabIKTarget();
        }

        /// <summary>
        /// Invoked on both client and server when _grabbedRb changes.
        /// </summary>
        private void OnGrabbedObjectChanged(GrabbedObject oldValue, GrabbedObject newValue)
        {
            if (oldValue.netId != 0)
            {
                // Null the grabbed player id of any prior grabbed object
                if (TryGetNetworkIdentityFromNetId(oldValue.netId, out NetworkIdentity oldGrabbedIdentity))
                {
                    if (oldGrabbedIdentity.TryGetComponent(out PhysicsPropInteractable physicsPropInteractable))
                    {
                        physicsPropInteractable.GrabbingPlayerId = 0;
                    }
                    else if (oldGrabbedIdentity.TryGetComponent(out Pawn pawn))
                    {
                        pawn.PuppetPropInteractable.GrabbingPlayerId = 0;
                    }
                }

                ClearGrabIKTarget();
            }

            // Setup grabbed Rigidbody references for the client on SyncVar change, the server is handled in HandleGrab
            if (newValue.netId != 0)
            {
                if (TryGetNetworkIdentityFromNetId(newValue.netId, out NetworkIdentity grabbedIdentity))
                {
                    // The local player already built these references from its own aim in
                    // HandleGrab. Other peers take the point offset from the synced value rather
                    // than from their own view.
                    if (!isLocalPlayer) // We already do this in HandleGrab
                    {
                        GetGrabbedRb(grabbedIdentity, newValue.rigidbodyIndex);
                        grabbedObjectPointOffset = newValue.pointOffset;
                    }

                    if (grabbedIdentity.TryGetComponent(out PhysicsPropInteractable physicsPropInteractable))
                    {
                        physicsPropInteractable.GrabbingPlayerId = netId;
                    }
                    else if (grabbedIdentity.TryGetComponent(out Pawn pawn))
                    {
                        pawn.PuppetPropInteractable.GrabbingPlayerId = netId;
                    }
                }

                UpdateGrabIKTarget();
            }
        }

        /// <returns>Returns if we found it, so we can use NetworkIdentity.spawned, otherwise we need to use NetworkClient.spawned or NetworkServer.spawned</returns>
        private bool TryGetNetworkIdentityFromNetId(uint objectNetId, out NetworkIdentity identity)
        {
            identity = null;

            // The server's spawned set is checked first, then the client's, so a host finds the
            // object in either.
            return (NetworkServer.active && NetworkServer.spawned.TryGetValue(objectNetId, out identity) || 
                (NetworkClient.active && NetworkClient.spawned.TryGetValue(objectNetId, out identity)));
        }

        /// <summary>
        /// The local pawn gets a full release first and returns. Only when it is not the holder
        /// does the server scan every pawn.
        /// </summary>
        public static void TryReleaseGrabbedObject(Rigidbody targetRigidbody = null, uint objectNetId = 0)
        {
            // Attempt to release grabbed object on client
            if (Pawn.LocalInstance != null && Pawn.LocalInstance.GrabInteractions.IsGrabbing)
            {
                if ((targetRigidbody != null && Pawn.LocalInstance.GrabInteractions.GrabbedRb == targetRigidbody) ||
                    (objectNetId != 0 && Pawn.LocalInstance.GrabInteractions.GrabbedObject.netId == objectNetId))
                {
                    Pawn.LocalInstance.GrabInteractions.ReleaseGrab();
                    return;
                }
            }

            // Ensure host frees up grabbed object locks
            if (NetworkServer.active)
            {
                foreach (Pawn pawn in GameManager.Instance.playersByPlayerId.Values)
                {
                    if (pawn == null) continue;

                    if (pawn.GrabInteractions.IsGrabbing &&
                        ((targetRigidbody != null && pawn.GrabInteractions.GrabbedRb == targetRigidbody) ||
                         objectNetId != 0 && pawn.GrabInteractions.GrabbedObject.netId == objectNetId))
                    {
                        // ReleaseGrab returns early for non-local pawns, so the server clears
                        // remote pawns directly after notifying the grabbable.
                        if (pawn.GrabInteractions.isLocalPlayer)
                        {
                            pawn.GrabInteractions.ReleaseGrab();
                        }
                        else
                        {
                            pawn.GrabInteractions.ReleaseRemoteGrab();
                        }
                    }
                }
            }
        }

        private void ReleaseRemoteGrab()
        {
            if (TryGetNetworkIdentityFromNetId(_grabbedObject.netId, out NetworkIdentity grabbedIdentity) &&
                grabbedIdentity.TryGetComponent(out IGrabable<NetworkIdentity> grabbable) && grabbable != null)
            {
                grabbable.ReleaseGrab(this.netIdentity);
            }

            ClearGrabbedObject();
        }

        private void EnableClientIgnoreCollision()
        {
            // Objects with a predicted rigidbody never get client-side collision ignoring.
            if (_grabbedRb.TryGetComponent(out CustomPredictedNetworkRigidbody caveDwellerSync)) return;

            bool isRagdoll = _grabbedRb.gameObject.layer == TagLayerManager.RagdollLayer;
            bool isEntity = _grabbedRb.gameObject.layer == TagLayerManager.EntityLayer;
            bool isFish = _grabbedRb.TryGetComponent(out FishMover _);
            alwaysIgnoreCollision = isRagdoll || isEntity || isFish;

            // Objects at 15 mass or more keep colliding with the player unless they are ragdolls,
            // entities or fish. clientGrabbing then stays false and the per-step check never runs.
            if (_grabbedRb.mass >= clientIgnoreCollisionMassThreshold && !alwaysIgnoreCollision) return;

            localBounds = Utility.GetCombinedColliderBoundsTransform(_grabbedRb.transform);
            // Growing the box by 0.025 on each axis counts near-touching contacts as overlaps, so
            // collision returns just before the object meets something.
            localBounds.size += Vector3.one * 0.025f;

            clientGrabbing = true;
        }

        private void DisableClientIgnoreCollision()
        {
            if (!clientGrabbing) return;

            clientGrabbing = false;
            alwaysIgnoreCollision = false;
            SetIgnoreCollision(false);
        }

        private void FixedUpdateClientGrabbing()
        {
            if (!clientGrabbing || _grabbedRb == null) return;

            if (alwaysIgnoreCollision)
            {
                SetIgnoreCollision(true);
                return;
            }

            // Find overlapping colliders
            int nonAlloc = Physics.OverlapBoxNonAlloc(_grabbedRb.transform.TransformPoint(localBounds.center),
                localBounds.extents, cachedCollidersInBounds, _grabbedRb.transform.rotation, TagLayerManager.ObstaclesPropsLayerMask, QueryTriggerInteraction.Ignore);

            bool shouldCollide = false;
            for (int i = 0; i < nonAlloc; i++)
            {
                // Stop ignore collisions when overlapping with grabbed rb and non-rb collider
                if (cachedCollidersInBounds[i].attachedRigidbody != _grabbedRb)
                {
                    shouldCollide = true;
                    break;
                }
            }

            // Enable collisions when we want to collide.
            SetIgnoreCollision(!shouldCollide);
        }

        /// <summary>
        /// Ignore physics collisions between pawn collider and all colliders in the rb, including any of the sub colliders.
        /// </summary>
        /// <param name="ignore">True if we should ignore collisions, otherwise collision is re-enabled.</param>
        private void SetIgnoreCollision(bool ignore)
        {
            // State changes are tracked even without a rigidbody, so IgnoreCollision runs only
            // when the value flips.
            if (ignoringCollision == ignore) return;
            ignoringCollision = ignore;

            if (_grabbedRb == null) return;

            // Ignore _grabbedRb + any rigidbody descendants collisions, including the root component.
            Collider[] colliders = _grabbedRb.transform.root.GetComponentsInChildren<Collider>();

            // Pretend the grabbed object does not exist
            foreach (Collider collider in colliders)
            {
                Physics.IgnoreCollision(_pawn.CapsuleCollider, collider, ignore);
            }
        }

        private void UpdateGrabIKTarget()
        {
            if (_grabbedRb == null) return;

            ViewHandIKComponent viewHandIkComponent = _pawn.ViewStateMachine?.HandIKComponent;
            if (viewHandIkComponent == null) return;
            if (_pawn.View?.FullBodyBipedIK == null) return;

            Vector3 grabbedPoint = _grabbedRb.transform.TransformPoint(grabbedObjectPointOffset);

            HandPreference handToUse = ChooseGrabHand(grabbedPoint);

            Vector3? leftHandTarget = null;
            Vector3? rightHandTarget = null;

            RootMotion.FinalIK.FullBodyBipedIK fullBodyBipedIK = _pawn.View.FullBodyBipedIK;
            
            Vector3 handRoot;
            // Reach follows the pawn's x scale, so a pawn at scale 2 can reach 0.5 m with the
            // default 0.25.
            float ikMaxReachDistance = maxIKReachDistance * transform.localScale.x; // adjust reach for scaling

            
            if (handToUse == HandPreference.LeftHand)
            {
                handRoot = fullBodyBipedIK.solver.leftArmChain.nodes[0].transform.position;
                Vector3 clamped = ClampIKTargetToMaxDistance(handRoot, grabbedPoint, ikMaxReachDistance);
                leftHandTarget = clamped + transform.TransformVector(ikLeftHandLocalOffset);
            }
            else
            {
                handRoot = fullBodyBipedIK.solver.rightArmChain.nodes[0].transform.position;
                Vector3 clamped = ClampIKTargetToMaxDistance(handRoot, grabbedPoint, ikMaxReachDistance);
                rightHandTarget = clamped + transform.TransformVector(ikRightHandLocalOffset);
            }

            // Only the chosen hand gets a target; the other is passed as null.
            viewHandIkComponent.SetHandTargetPositions(leftHandTarget, rightHandTarget, false, 
                ExplicitTargetAnimationType.Grabbing, ExplicitTargetAnimationType.Grabbing);

            // Set hand rotation overrides based on hand usage
            if (leftHandTarget != null)
            {
                // If we're grabbing with left hand, set left hand rotation override
                viewHandIkComponent.SetHandRotationOverride(HandSide.Left, ikLeftHandLocalRotation);
            }
            else
            {
                // Clear left hand rotation override when not using it
                viewHandIkComponent.ClearHandRotationOverride(HandSide.Left);
            }

            if (rightHandTarget != null)
            {
                // If we're grabbing with right hand, set right hand rotation override
                viewHandIkComponent.SetHandRotationOverride(HandSide.Right, ikRightHandLocalRotation);
            }
            else
            {
                // Clear right hand rotation override when not using it
                viewHandIkComponent.ClearHandRotationOverride(HandSide.Right);
            }
        }

        private void ClearGrabIKTarget()
        {
            if (_pawn.ViewStateMachine?.HandIKComponent != null)
            {
                _pawn.ViewStateMachine.HandIKComponent.ClearHandTargets();
                // Also clear any hand rotation overrides when clearing IK targets
                _pawn.ViewStateMachine.HandIKComponent.ClearHandsRotationOverrides();
            }
        }

        private Vector3 ClampIKTargetToMaxDistance(Vector3 referencePosition, Vector3 targetPosition, float maxDistance)
        {
            Vector3 directionToTarget = targetPosition - referencePosition;
            
            // If already within the max distance, return the target position
            if (directionToTarget.magnitude <= maxDistance)
                return targetPosition;
            
            // Clamp the target position to the maximum distance
            return referencePosition + directionToTarget.normalized * maxDistance;
        }

        /// <summary>
        /// Decides which hand should grab the object. Will prefer the hand not currently holding a prop. If both occupied or both free,
        /// chooses the closest hand to the grab point.
        /// </summary>
        private HandPreference ChooseGrabHand(Vector3 grabPosition)
        {
            // Defensive checks
            if (_pawn.PropInteractions == null)
            {
                // Without prop interactions the right hand is used.
                return HandPreference.RightHand;
            }

            // Check active prop muscle references
            bool leftBusy = _pawn.PropInteractions.LeftHandPropMuscle != null && _pawn.PropInteractions.LeftHandPropMuscle.activeProp != null;
            bool rightBusy = _pawn.PropInteractions.RightHandPropMuscle != null && _pawn.PropInteractions.RightHandPropMuscle.activeProp != null;

            // A hand already holding a prop is avoided when the other is free.
            if (rightBusy && !leftBusy)
            {
                return HandPreference.LeftHand;
            }

            if (leftBusy && !rightBusy)
            {
                return HandPreference.RightHand;
            }

            // Both free or both busy, choose closest effector
            float leftDist = float.MaxValue;
            float rightDist = float.MaxValue;
            
            if (_pawn.ViewStateMachine?.HandIKComponent != null)
            {
                if (_pawn.View?.FullBodyBipedIK != null)
                {
                    var ik = _pawn.View.FullBodyBipedIK;
                    Vector3 leftEffector = ik.solver.leftHandEffector.position;
                    Vector3 rightEffector = ik.solver.rightHandEffector.position;

                    leftDist = (leftEffector - grabPosition).sqrMagnitude;
                    rightDist = (rightEffector - grabPosition).sqrMagnitude;
                }
            }

            // Ties and near-ties go to the right hand, because the left wins only when its squared
            // distance is at least 0.5 smaller. For example, left 0.3 against right 0.7 picks
            // right, since 0.8 > 0.7. With no IK both stay float.MaxValue, and MaxValue + 0.5f
            // rounds back to MaxValue, so the left hand is returned.
            return leftDist + 0.5f <= rightDist ? HandPreference.LeftHand : HandPreference.RightHand;
        }
    }
}
