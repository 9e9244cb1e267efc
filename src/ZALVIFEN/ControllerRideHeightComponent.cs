/*
 * Holds a pawn hovering at a ride height above the ground with a damped spring, and drives
 * crouching. Each fixed step first eases the ride height and capsule height toward standing or
 * crouched targets, scaled by the pawn's y scale, and passes the height to the grounding
 * component. Then, while height is maintained and the pawn is grounded, it applies a
 * gravity-cancelling force plus a clamped spring force. Last, it checks whether a standing-size
 * capsule would hit something to set locked crouch, and for the local player it updates the UI.
 * Entering the state resets the heights and enables maintenance; exiting disables it.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class ControllerRideHeightComponent : BaseControllerComponent
    {
        [System.Serializable]
        public class Settings
        {
            /// <summary>
            /// The only layers IsLockedCrouch tests for obstruction.
            /// </summary>
            public LayerMask uncrouchCheckLayers;

            [Header("Ride Height")]
            public float rideHeight = 1f;
            /// <summary>
            /// Multiplies how far the ground distance is from the current ride height. Positive
            /// results push the pawn down.
            /// </summary>
            public float springStrength = 250f;
            /// <summary>
            /// Multiplies the relative vertical speed between pawn and ground, opposing motion
            /// toward or away from the goal.
            /// </summary>
            public float springDamper = 25f;
            /// <summary>
            /// Clamps the spring term before it is multiplied by mass, so it bounds acceleration
            /// rather than raw force.
            /// </summary>
            public float maxSpringForce = 50f;
            /// <summary>
            /// Compared directly against the body's world y velocity. A faster fall skips the
            /// spring entirely for that step.
            /// </summary>
            public float verticalDownVelDisableRide = -5f; // when jumping off of mount, disable rideheight to prevent forces when we go down

            [Header("Crouch Settings")]
            public float crouchColliderHeightMultiplier = 0.5f;
            public float crouchRideHeightMultiplier = 0.5f;
            /// <summary>
            /// Multiplied by fixedDeltaTime to form the Lerp factor for both ride height and
            /// capsule height.
            /// </summary>
            public float crouchTransitionSpeed = 10f;
        }

        private ControllerRideHeightComponent.Settings _settings;
        private ControllerGroundingComponent _groundingComponent;

        /// <summary>
        /// Crouched or standing height after pawn scale. _currentRideHeight eases toward it every
        /// fixed step.
        /// </summary>
        private float _targetRideHeight;
        private float _currentRideHeight;
        private bool _shouldMaintainHeight = true;
        private bool _lockedCrouch = false;

        /// <summary>
        /// Other code can switch the spring off. OnEnterState always turns it back on.
        /// </summary>
        public bool ShouldMaintainHeight { get => _shouldMaintainHeight; set => _shouldMaintainHeight = value; }
        public bool LockedCrouch => _lockedCrouch;

        public void Initialize(IState state, ControllerRideHeightComponent.Settings settings, ControllerGroundingComponent groundingComponent)
        {
            Initialize(state);
            _settings = settings;
            _groundingComponent = groundingComponent;

            _targetRideHeight = settings.rideHeight;
        }

        // State overrides
        public override void OnEnterState(IState fromState = null)
        {
            _shouldMaintainHeight = true;
            _targetRideHeight = _settings.rideHeight;
            // Setting the current height directly means no easing happens on entry.
            _currentRideHeight = _settings.rideHeight;

            _groundingComponent.SetGoalHeight(_targetRideHeight);
        }

        public override void OnExitState(IState toState = null)
        {
            _shouldMaintainHeight = false;
        }

        // State overrides - Component
        public override void FixedUpdateComponent()
        {
            // Height is updated first, so MaintainHeight uses this step's eased value.
            UpdateRideHeight();

            if (_shouldMaintainHeight)
            {
                MaintainHeight();
            }

            ComputeLockedCrouch();
        }

        private void ComputeLockedCrouch()
        {
            // Locked crouch can only be true while crouching.
            bool computedLockedCrouch = Blackboard.IsCrouching && IsLockedCrouch();

            // The UI is notified only when the value changes.
            if (_lockedCrouch != computedLockedCrouch)
            {
                // update data
                _lockedCrouch = computedLockedCrouch;

                // broadcast action if local player
                if (Controller.isLocalPlayer)
                {
                    UIManager.Instance.uiGame.uiPlayer.SetLockedCrouch(computedLockedCrouch);
                }
            }
        }

        /// <summary>
        /// Tests a narrowed capsule of standing height. Example: radius 0.5 becomes 0.375, and with
        /// height 2 the end points sit at center-0.125 and center+0.625, so the capsule spans
        /// center-0.5 to center+1.0. With no collider the pawn counts as locked.
        /// </summary>
        public bool IsLockedCrouch()
        {
            if (Controller.CapsuleCollider == null)
            {
                return true;
            }

            // A little bit above pawn "feet", until just slightly below head
            Vector3 capsuleStart = Rigidbody.position + Controller.CapsuleCollider.center;
            Vector3 capsuleEnd = capsuleStart;
            float radius = Controller.CapsuleCollider.radius;

            // Compress it slightly, we dont want it to block on ceilings that we can move onto
            radius *= 0.75f;

            // The end points are pulled in by the radius so the swept capsule's total length
            // matches the original height.
            capsuleStart.y -= ((Controller.OriginalCapsuleHeight * 0.5f) - radius);
            capsuleEnd.y += ((Controller.OriginalCapsuleHeight * 0.5f) - radius);

            // Raise slightly since uncrouch bottom half may not collide at start?
            capsuleStart.y += 0.5f;

            // Triggers are ignored, so only solid geometry keeps the pawn crouched.
            bool collides = Physics.CheckCapsule(capsuleStart, capsuleEnd, radius, _settings.uncrouchCheckLayers, QueryTriggerInteraction.Ignore);

            return collides;
        }

        /// <summary>
        /// Example: ground distance 1.2, current height 1, strength 250, and no relative velocity
        /// gives 50, clamped to 50. With mass 1 and default gravity, the force is (0,9.81,0) +
        /// (0,-50,0) = (0,-40.19,0).
        /// </summary>
        private void MaintainHeight()
        {
            if (!_groundingComponent.IsGrounded)
            {
                return;
            }

            // Calculate spring extension
            RaycastHit groundHit = _groundingComponent.GroundHit;

            // Store velocities
            Vector3 bodyVelocity = Rigidbody.linearVelocity;
            // Static ground with no rigidbody contributes zero velocity.
            Vector3 groundVelocity = groundHit.rigidbody?.linearVelocity ?? Vector3.zero;

            // Returns before any force, including the gravity cancel, so fast falls use plain
            // gravity.
            if (bodyVelocity.y < _settings.verticalDownVelDisableRide)
            {
                return;
            }

            // calculate the current and target velocities
            float bodyDownVel = Vector3.Dot(Vector3.down, bodyVelocity);
            float groundDownVel = Vector3.Dot(Vector3.down, groundVelocity);
            // Measures speed relative to the ground, so a moving platform does not look like
            // spring compression.
            float velToGoal = bodyDownVel - groundDownVel;

            float rayDownVel = (groundHit.distance - _currentRideHeight) * _settings.springStrength - velToGoal * _settings.springDamper;
            rayDownVel = Mathf.Clamp(rayDownVel, -_settings.maxSpringForce, _settings.maxSpringForce);

            // The gravity term cancels gravity in every grounded step, so the spring term alone
            // sets the vertical response.
            Vector3 force = -Physics.gravity * Rigidbody.mass + (rayDownVel * Rigidbody.mass * Vector3.down);
            ApplyForce(force);
        }

        public void UpdateRideHeight()
        {
            // Scale ride height based on pawn scale
            float currentScaledRideHeight = _settings.rideHeight * State.Pawn.transform.localScale.y;

            // Scale ride height dynamically when crouching
            _targetRideHeight = Blackboard.IsCrouching ? currentScaledRideHeight * _settings.crouchRideHeightMultiplier : currentScaledRideHeight;

            // At a 0.02 fixed step and speed 10 the factor is 0.2, closing 20% of the gap each
            // step.
            _currentRideHeight = Mathf.Lerp(_currentRideHeight, _targetRideHeight, Time.fixedDeltaTime * _settings.crouchTransitionSpeed);

            // Calculate the target ride height
            _groundingComponent.SetGoalHeight(_currentRideHeight);

            if (Controller.CapsuleCollider != null)
            {
                // The capsule target is not scaled by pawn scale, unlike the ride height.
                float targetColliderHeight = Blackboard.IsCrouching ? Controller.OriginalCapsuleHeight * _settings.crouchColliderHeightMultiplier : Controller.OriginalCapsuleHeight;
                float newColliderHeight = Mathf.Lerp(Controller.CapsuleCollider.height, targetColliderHeight, Time.fixedDeltaTime * _settings.crouchTransitionSpeed);

                // Send it to our controller to synchronize with multiplayer, sets capsule height per local and per server instance
                Controller.SetCapsuleHeight(newColliderHeight);
            }
        }
    }
}
