/*
 * Drives a physics-based character's jumping. Input events record a jump request, and
 * UpdateComponent advances the jump-buffer and coyote timers once per frame. FixedUpdateComponent
 * then runs a small state machine (Grounded, JumpRising, JumpApex, JumpFalling, FreeFalling) and
 * applies either a jump impulse or extra gravity for the current state. The grounding, ride-height
 * and movement components come in through Initialize, which must run before OnEnterState caches
 * the weight and subscribes to jump input; OnExitState unsubscribes. While airMovementLocks is
 * above zero, normal jumps are replaced by a steady upward force for as long as jump is held.
 */
using UnityEngine;
using System;

namespace ZALVIFEN
{
    public class ControllerJumpComponent : BaseControllerComponent
    {
        /// <summary>
        /// The gravity factors are total multiples of gravity: the code adds (factor - 1) times the
        /// cached weight, so a factor of 1 adds nothing.
        /// </summary>
        [Serializable]
        public class Settings
        {
            [Header("Air Jump VFX")]
            [Tooltip("Optional VFX spawned on air jumps when double jump (or more) is enabled")]
            public GameObject airJumpVfxPrefab;

            [Header("Jump Settings")]
            public float jumpHeight = 2f;
            public float jumpPeakTime = 0.4f;
            public float jumpCooldown = 0.1f;
            /// <summary>
            /// In this class it is used only by HandleFalling, as the downward speed at which a
            /// jump fall reaches the full fallGravityFactor.
            /// </summary>
            public float maxFallSpeed = 20f;

            [Header("Jump Feel")]
            public float riseGravityFactor = 5f;
            public float fallGravityFactor = 10f;
            public float lowJumpFactor = 2.5f;
            public float apexControlFactor = 0.2f;

            [Header("Jump Timing")]
            public float coyoteTime = 0.2f;
            public float jumpBufferTime = 0.2f;
            public int maxInAirJumpCount = 1;
            /// <summary>
            /// Width of the band around zero vertical speed that counts as the apex; for example, 2
            /// means from -2 to 2.
            /// </summary>
            public float apexThreshold = 2f;
            public float landingVelocityThreshold = 5f;
            [Tooltip("Prevent grounded jump if falling faster than this")]
            public float maxFallSpeedToJump = 10f;

            [Header("Multi-Jump Settings")]
            public float airJumpHeightMultiplier = 0.8f;
            public bool resetVerticalVelocityOnAirJump = true;
            [Header("Air Jump Settings")]
            public float airJumpForce = 100f;
        }

        // Settings and references
        private Settings _settings;
        private ControllerGroundingComponent _groundingComponent;
        private ControllerMovementComponent _movementComponent;
        private ControllerRideHeightComponent _rideHeightComponent;

        // State tracking
        private float _jumpCooldownTimer = 0f;
        /// <summary>
        /// Set by a press and cleared only by PerformJump or OnExitState, so it can outlive the
        /// buffer window; CanAttemptJump therefore also checks the timer.
        /// </summary>
        private bool _jumpRequested = false;
        /// <summary>
        /// Tracks whether jump is held: true on press, false on release or when input is locked.
        /// </summary>
        private bool _airJumping = false;
        private bool _wasGrounded = false;
        /// <summary>
        /// Set by PerformJump. While true it blocks coyote jumps and stops the falling states from
        /// counting ground contact as a landing. It is cleared on landing or on the first frame the
        /// grounding component reports a new contact.
        /// </summary>
        private bool _ungroundedDueToJump = false;
        private float _timeSinceJumpPressed = 0f;
        private float _timeSinceUngrounded = 0f;
        /// <summary>
        /// The weight vector (gravity times mass), cached in OnEnterState and used as the unit for
        /// every extra gravity force.
        /// </summary>
        private Vector3 _gravitationalForce;
        private int _remainingAirJumps;
        private int _additiveMaxInAirJumpCount = 0;
        /// <summary>
        /// A counter: above zero, presses no longer create jump requests and FixedUpdateComponent
        /// takes the held-force path instead.
        /// </summary>
        public int airMovementLocks = 0;
        /// <summary>
        /// Added to the jump height, in the same units as jumpHeight, before the launch speed is
        /// derived; it is not added to the speed itself.
        /// </summary>
        public float AdditiveJumpForce { get; set; } = 0f;
        public int AdditiveMaxInAirJumpCount
        {
            get => _additiveMaxInAirJumpCount;
            set
            {
                _additiveMaxInAirJumpCount = value;
                // Refilling only while grounded makes a newly granted jump usable at once from the
                // ground. In the air, the new count takes effect at the refill after the next
                // landing.
                if (_currentJumpState == JumpState.Grounded)
                {
                    _remainingAirJumps = MaxInAirJumpCount;
                }
            }
        }
        /// <summary>
        /// For example, 1 from settings plus 2 granted gives 3 air jumps per airborne stretch.
        /// </summary>
        private int MaxInAirJumpCount => _settings.maxInAirJumpCount + AdditiveMaxInAirJumpCount;

        // Jump states
        private JumpState _currentJumpState = JumpState.Grounded;
        public event Action<bool> OnJumpPerformed;


        // Temp vectors
        private Vector3 _workVec = new Vector3();
        private Vector3 _jumpForceVec = new Vector3();

        /// <summary>
        /// Both timers start at the limit of their windows, so they leave them on the first Update.
        /// Because the state is still Grounded here, the AdditiveMaxInAirJumpCount setter also
        /// fills the air-jump count.
        /// </summary>
        public void Initialize(IState state, Settings settings, ControllerGroundingComponent groundingComponent, ControllerRideHeightComponent rideHeightComponent, ControllerMovementComponent movementComponent)
        {
            Initialize(state);
            _settings = settings;
            _groundingComponent = groundingComponent;
            _rideHeightComponent = rideHeightComponent;
            _movementComponent = movementComponent;

            // Initialize state
            _timeSinceJumpPressed = settings.jumpBufferTime;
            _timeSinceUngrounded = settings.coyoteTime;
            AdditiveMaxInAirJumpCount = Controller?.Pawn != null ? Controller.Pawn.EffectiveAdditiveExtraAirJumps : 0;
            _remainingAirJumps = MaxInAirJumpCount;
        }

        public override void OnEnterState(IState fromState = null)
        {
            // Cached once per entry, so later changes to gravity or mass are not seen until the
            // state is entered again.
            _gravitationalForce = UnityEngine.Physics.gravity * Rigidbody.mass;
            _currentJumpState = JumpState.Grounded;
            _jumpCooldownTimer = 0f;
            _timeSinceJumpPressed = 0f;
            // Entering while airborne puts the coyote timer at its limit, so only a press before
            // the next Update could still use it.
            _timeSinceUngrounded = _groundingComponent.IsGrounded ? 0f : _settings.coyoteTime;
            _ungroundedDueToJump = false;

            // Each entry adds a handler that OnExitState removes; entering twice without an exit
            // would run HandleJumpInput twice per press.
            this.InputProvider.OnJumpE += HandleJumpInput;
        }

        public override void OnExitState(IState toState = null)
        {
            // Dropping the request keeps a press made before exit from firing a jump after the
            // next entry.
            _jumpRequested = false;
            _jumpCooldownTimer = 0f;
            _timeSinceJumpPressed = 0f;
            _timeSinceUngrounded = 0f;
            this.InputProvider.OnJumpE -= HandleJumpInput;
        }

        /// <summary>
        /// Locks are checked only when a movement component was supplied. A press made under a lock
        /// is dropped, not buffered, and it also ends the held state.
        /// </summary>
        private void HandleJumpInput(bool jumpPressed, InputProvider input)
        {
            // Check input locks first
            if (_movementComponent != null)
            {
                if (State.Pawn.InputLock > 0 || _movementComponent.InputLock > 0)
                {
                    if (_airJumping)
                    {
                        _airJumping = false;
                    }
                    return;
                }
            }

            if (jumpPressed)
            {
                // Marks jump as held even under airMovementLocks, so the held-force path can
                // react, but no buffered request is made in that case.
                _airJumping = true;

                if (airMovementLocks > 0)
                {
                    return;
                }

                _jumpRequested = true;
                // Restarts the buffer window. With the default 0.2 s, a press made 0.15 s before
                // landing still jumps on touchdown.
                _timeSinceJumpPressed = 0f;
            }
            else
            {
                if (_airJumping)
                {
                    _airJumping = false;
                }
            }
        }

        /// <summary>
        /// Runs per rendered frame with Time.deltaTime, while the jump checks run in the fixed
        /// step, so these timers advance at frame rate.
        /// </summary>
        public override void UpdateComponent()
        {
            _timeSinceJumpPressed += Time.deltaTime;

            bool currentGrounded = _groundingComponent.IsGrounded;

            // Coming into contact with ground due to external physics
            if (currentGrounded && !_wasGrounded && _ungroundedDueToJump)
            {
                _ungroundedDueToJump = false;
            }

            _wasGrounded = currentGrounded;

            if (currentGrounded)
            {
                _timeSinceUngrounded = 0f;
            }
            else
            {
                _timeSinceUngrounded += Time.deltaTime;
            }
        }

        /// <summary>
        /// Order matters here. The state is updated before ride height is chosen. The grounded
        /// air-jump refill runs before CanAttemptJump, so a jump from the ground sees the full
        /// count.
        /// </summary>
        public override void FixedUpdateComponent()
        {
            _jumpCooldownTimer -= Time.fixedDeltaTime;

            UpdateJumpState();

            // Ride height is kept only when grounded or free falling; it is off for the rising,
            // apex and jump-fall phases.
            bool shouldMaintainHeight = _currentJumpState == JumpState.Grounded || _currentJumpState == JumpState.FreeFalling;
            _rideHeightComponent.ShouldMaintainHeight = shouldMaintainHeight;

            if (airMovementLocks > 0)
            {
                // Airjumping
                if (_airJumping)
                {
                    if (_groundingComponent.IsGrounded)
                    {
                        // Ungrounds first, so the body counts as airborne from this step on.
                        _groundingComponent.ForceUngrounded();
                    }

                    // Added on every fixed step while held, so total lift grows with hold time.
                    // The method returns before the refill and the normal jump logic.
                    Vector3 airJumpForce = Vector3.up * _settings.airJumpForce;
                    Rigidbody.AddForce(airJumpForce);
                }
                else // Just fall
                {
                    HandleFalling();
                }
                return;
            }

            if (_groundingComponent.IsGrounded && _remainingAirJumps != MaxInAirJumpCount)
            {
                _remainingAirJumps = MaxInAirJumpCount;
            }

            // Check if we can jump
            if (CanAttemptJump())
            {
                PerformJump();
                _jumpCooldownTimer = _settings.jumpCooldown;
            }
            else if (Mathf.Abs(Vector3.Dot(Rigidbody.linearVelocity, Vector3.up)) < _settings.apexThreshold &&
                     _currentJumpState == JumpState.JumpApex)
            {
                Vector3 dampingForce = _gravitationalForce * _settings.apexControlFactor;
                ApplyForce(dampingForce);
            }
            else if (_currentJumpState == JumpState.JumpFalling || _currentJumpState == JumpState.FreeFalling)
            {
                // Apply falling forces
                HandleFalling();
            }
            else if (_currentJumpState == JumpState.JumpRising)
            {
                // Apply rising forces
                HandleRising();
            }
        }

        /// <summary>
        /// JumpRising moves to JumpApex when vertical speed is within ±apexThreshold, and to
        /// JumpFalling only once speed is at or below -apexThreshold. A grounded rise or apex goes
        /// through FreeFalling and becomes Grounded on a later step, once the jump flag is clear.
        /// </summary>
        private void UpdateJumpState()
        {
            float verticalVelocity = Rigidbody.linearVelocity.y;
            bool isGrounded = _groundingComponent.IsGrounded;
            JumpState previousState = _currentJumpState;

            switch (_currentJumpState)
            {
                case JumpState.Grounded:
                    if (!isGrounded)
                    {
                        // Leaving the ground with upward speed counts as a rise even without a
                        // jump press, for example when pushed by an outside force.
                        _currentJumpState = verticalVelocity > 0 ? JumpState.JumpRising : JumpState.FreeFalling;
                    }
                    break;

                case JumpState.JumpRising:
                    if (Mathf.Abs(verticalVelocity) < _settings.apexThreshold)
                    {
                        _currentJumpState = JumpState.JumpApex;
                    }

                    else if (verticalVelocity < 0f)
                    {
                        _currentJumpState = JumpState.JumpFalling;
                    }
                    else if (isGrounded)
                    {
                        _currentJumpState = JumpState.FreeFalling;
                    }
                    break;

                case JumpState.JumpApex:
                    if (verticalVelocity < -_settings.apexThreshold)
                    {
                        _currentJumpState = JumpState.JumpFalling;
                    }
                    else if (isGrounded)
                    {
                        _currentJumpState = JumpState.FreeFalling;
                    }
                    break;

                case JumpState.JumpFalling:
                case JumpState.FreeFalling:
                    // While _ungroundedDueToJump is set, ground contact does not count as landing.
                    if (isGrounded && !_ungroundedDueToJump)
                    {
                        _currentJumpState = JumpState.Grounded;
                    }
                    break;
            }
            
            // Landing
            if (previousState != JumpState.Grounded && _currentJumpState == JumpState.Grounded)
            {
                if (-verticalVelocity >= _settings.landingVelocityThreshold)
                {
                    Blackboard?.TriggerLand();
                }
                _ungroundedDueToJump = false;
            }
        }

        /// <summary>
        /// All jumps need a request still inside the buffer window and an expired cooldown.
        /// Grounded and coyote jumps are also refused when falling faster than maxFallSpeedToJump,
        /// while an air jump only needs a remaining count. For example, walking off a ledge and
        /// pressing within 0.2 s still counts as a coyote jump.
        /// </summary>
        private bool CanAttemptJump()
        {
            bool groundedJump = _groundingComponent.IsGrounded;
            bool coyoteTimeJump = _timeSinceUngrounded <= _settings.coyoteTime && !_ungroundedDueToJump;
            bool inAirJump = _remainingAirJumps > 0;
            bool tooFast = Rigidbody.linearVelocity.y < -_settings.maxFallSpeedToJump;

            // Buffered jump
            bool hasJumpInput = _jumpRequested;
            bool canInitiateJump = hasJumpInput &&
                                 (((groundedJump || coyoteTimeJump) && !tooFast) || inAirJump) &&
                                 _timeSinceJumpPressed <= _settings.jumpBufferTime;
            bool canExecuteJump = _jumpCooldownTimer <= 0f;

            return canInitiateJump && canExecuteJump;
        }

        private void PerformJump()
        {
            // Grounded versus air is worked out again here. A jump that passed CanAttemptJump only
            // through inAirJump, while still grounded or inside coyote time, counts as grounded
            // and spends no air jump.
            bool groundedJump = _groundingComponent.IsGrounded || (_timeSinceUngrounded <= _settings.coyoteTime && !_ungroundedDueToJump);

            // Double jump check
            if (!groundedJump)
            {
                _remainingAirJumps--;
            }

            _currentJumpState = JumpState.JumpRising;
            _ungroundedDueToJump = true;
            _groundingComponent.ForceUngrounded();

            // Reset jump input flag
            _jumpRequested = false;

            Blackboard?.TriggerJump();

            // Calculate jump force
            float jumpHeight = groundedJump
                ? _settings.jumpHeight
                : _settings.jumpHeight * _settings.airJumpHeightMultiplier;

            if (AdditiveJumpForce != 0f)
            {
                jumpHeight += AdditiveJumpForce;
            }

            // Launch speed comes from v = sqrt(2gh). A jumpHeight of 2 with gravity 9.81 gives
            // about 6.26; an air jump at multiplier 0.8 gives sqrt(2·1.6·9.81), about 5.60.
            float jumpForce = Mathf.Sqrt(2f * jumpHeight * -Physics.gravity.y);

            // Apply jump force
            Vector3 currentVelocity = Rigidbody.linearVelocity;

            // Keep existing vertical velocity on air jumps when not resetting it
            if (!groundedJump && !_settings.resetVerticalVelocityOnAirJump)
            {
                // Zeroing the copy makes the impulse add the full launch speed to the real
                // vertical speed. Falling at -3, the default reset gives a change of 9.26 and ends
                // at 6.26; without reset the change is 6.26 and it ends at 3.26.
                currentVelocity.y = 0f;
            }

            // Set new vertical velocity
            Vector3 targetVelocity = new Vector3(
                currentVelocity.x,
                jumpForce,
                currentVelocity.z
            );

            // Apply as impulse and give physics priority temporarily
            Vector3 velocityChange = targetVelocity - currentVelocity;
            // Mass times velocity change gives an impulse with only a vertical component, so
            // horizontal speed is left alone.
            _jumpForceVec = velocityChange * Rigidbody.mass;

            // If on a dynamic object, then set it to not dampen the jump.
            if (State.Pawn.GrabInteractions.GrabbedRb != null)
            {
                if (State.Pawn.GrabInteractions.GrabbedRb == _groundingComponent.GroundHit.rigidbody)
                {
                    if (State.Pawn.GrabInteractions.GrabbedRb.linearVelocity.sqrMagnitude > 0.1f)
                    {
                        _jumpForceVec.y = 0f;
                    }
                }
            }

            ApplyImpulse(_jumpForceVec);

            // Puts the buffer timer at its limit, so the next Update moves it out of the window.
            _timeSinceJumpPressed = _settings.jumpBufferTime;
            // Set here directly, because this step's ride-height choice was made before the jump
            // changed the state.
            _rideHeightComponent.ShouldMaintainHeight = false;

            OnJumpPerformed?.Invoke(groundedJump);

            // VFX trigger for air jumps when extra air jumps are granted
            if (!groundedJump && AdditiveMaxInAirJumpCount > 0 && State.Pawn.isLocalPlayer && _settings.airJumpVfxPrefab != null)
            {
                int vfxId = VfxManager.Instance.GetVfxId(_settings.airJumpVfxPrefab);
                GameManager.Instance.CmdSpawnVfxOnEntityExcludeOwner(vfxId, State.Pawn.netId);
                VfxManager.Instance.SpawnVfx(_settings.airJumpVfxPrefab, State.Pawn.transform.position, Quaternion.identity, State.Pawn.transform);
            }
        }

        /// <summary>
        /// Adds (gravityFactor - 1) times the weight. Free falls get the full factor; jump falls
        /// ramp with downward speed. Falling at 10 with maxFallSpeed 20 gives t = 0.5 and factor
        /// 5.5, so 4.5 extra weights. Lerp clamps t, so from 20 down the factor stays at 10, and
        /// upward motion gives 1.
        /// </summary>
        private void HandleFalling()
        {
            if (_groundingComponent.IsGrounded) return;

            float verticalSpeed = -Rigidbody.linearVelocity.y;

            float gravityFactor;
            if (_currentJumpState == JumpState.FreeFalling)
            {
                gravityFactor = _settings.fallGravityFactor;
            }
            else
            {
                gravityFactor = Mathf.Lerp(
                    1f,
                    _settings.fallGravityFactor,
                    verticalSpeed / _settings.maxFallSpeed
                );
            }

            _workVec.Set(_gravitationalForce.x * (gravityFactor - 1f),
                          _gravitationalForce.y * (gravityFactor - 1f),
                          _gravitationalForce.z * (gravityFactor - 1f));
            ApplyForce(_workVec);
        }

        private void HandleRising()
        {
            if (_groundingComponent.IsGrounded) return;
            if (_currentJumpState != JumpState.JumpRising) return;

            float verticalVelocity = Rigidbody.linearVelocity.y;
            // Maps vertical speed from jumpHeight·1.2 down to 0 onto 0 to 1, clamped. With
            // jumpHeight 2, speed 1.2 gives 0.5, squared 0.25, factor 1 + 0.25·4 = 2, so one extra
            // weight; at launch speed 6.26 the factor is 1.
            float normalizedVelocity = Mathf.InverseLerp(_settings.jumpHeight * 1.2f, 0f, verticalVelocity);
            float gravityFactor = Mathf.Lerp(1f, _settings.riseGravityFactor, normalizedVelocity * normalizedVelocity);
            _workVec.Set(_gravitationalForce.x * (gravityFactor - 1f),
                          _gravitationalForce.y * (gravityFactor - 1f),
                          _gravitationalForce.z * (gravityFactor - 1f));
            ApplyForce(_workVec);

            // Extra gravity for a short jump when jump is released
            if (!InputProvider.GetJumpInput() && verticalVelocity > 0f)
            {
                float lowJumpFactor = Mathf.Lerp(1f, _settings.lowJumpFactor, verticalVelocity / _settings.jumpHeight);
                _workVec.Set(_gravitationalForce.x * (lowJumpFactor - 1f),
                              _gravitationalForce.y * (lowJumpFactor - 1f),
                              _gravitationalForce.z * (lowJumpFactor - 1f));
                ApplyForce(_workVec);
            }
        }
    }
}
