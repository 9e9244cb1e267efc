/*
 * Moves a rigidbody character with forces. Each fixed step it turns move input into a world
 * direction (camera yaw, then ground slope), moves a smoothed goal velocity toward input times the
 * current speed, and applies the clamped force needed to reach that goal in one step. A decaying
 * external velocity is added on top, and a yaw spring torque turns the body toward the chosen look
 * direction. Sprint and crouch input events only set request flags; HandleSprint and HandleCrouch
 * turn those into Blackboard state and pick the base speed. OnEnterState and OnExitState subscribe
 * to and unsubscribe from input and reset this state.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class ControllerMovementComponent : BaseControllerComponent
    {
        /// <summary>
        /// maxAccelForce and maxDecelForce cap an acceleration before mass is applied. Both curves
        /// map the dot product of input and current goal direction (-1 to 1) to a factor; the
        /// defaults give 0 when reversing, 0.5 sideways and 1 straight on. moveForceScale
        /// multiplies the force per axis, and its default removes vertical force.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            [Header("Movement")]
            public float walkSpeed = 5f;
            public float sprintSpeed = 8f;
            public float crouchSpeed = 3f;
            public float acceleration = 10f;
            public float deceleration = 10f;
            public float airControl = 0.075f;
            public float maxAccelForce = 150f;
            public float maxDecelForce = 300f;
            public float leanFactor = 0.25f;
            public Vector3 moveForceScale = new Vector3(1f, 0f, 1f);
            public AnimationCurve accelerationFactorFromDot = AnimationCurve.Linear(-1f, 0f, 1f, 1f);
            public AnimationCurve maxAccelerationForceFactorFromDot = AnimationCurve.Linear(-1f, 0f, 1f, 1f);

            [Header("External Velocity")]
            [Range(0f, 1f)] public float externalVelocityDamping = 0.9f;
            /// <summary>
            /// Compared with the external vertical velocity after it has been multiplied by 10.
            /// </summary>
            [Min(0f)] public float externalVelocityUngroundedYThreshold = 10f;

            [Header("Advanced")]
            public bool adjustInputsToCameraAngle = true;
            public LookDirectionOptions characterLookDirection = LookDirectionOptions.MoveInput;

            [Header("Rotation")]
            public float rotationSpringStrength = 40f;
            public float rotationSpringDamper = 5f;

            [Header("Upright Control")]
            public float uprightSpringStrength = 40f;
            public float uprightSpringDamper = 5f;
        }

        public enum LookDirectionOptions
        {
            Velocity,
            Acceleration,
            MoveInput,
            CameraForward,
            TargetDirection
        }

        // Temp vectors
        private Vector3 _workVec = new Vector3();
        private Vector3 _lookVec = new Vector3();

        // Target settings
        private float _speed = 1f;
        /// <summary>
        /// Every assignment in this class sets this to settings.acceleration, so the force cap
        /// scales with it: 150 × 10 = 1500 with the defaults.
        /// </summary>
        private float _maxAccelForceFactor = 1f;
        /// <summary>
        /// Smoothed target velocity, moved toward input times speed at a limited rate per step.
        /// </summary>
        private Vector3 _goalVel;
        private Vector3 _previousVelocity;
        /// <summary>
        /// Starts at -1 so the first Acceleration look sample always runs.
        /// </summary>
        private float _lastAccelSampleTime = -1f;
        /// <summary>
        /// Holds this step's processed input; it is projected onto the ground only while grounded,
        /// and it is the look source in MoveInput mode.
        /// </summary>
        private Vector3 _lastGroundedMoveInput = Vector3.zero;
        private Vector3 _targetDirection = Vector3.forward;

        // References
        private Settings _settings;
        private ControllerGroundingComponent _groundingComponent;
        private ControllerRideHeightComponent _rideHeightComponent;

        // States
        private bool _sprintInput = false;
        private bool _crouchInput = false;
        private bool _shouldSprint = false;
        private bool _shouldCrouch = false;
        /// <summary>
        /// Ensures this component adds at most one count to Blackboard.IsHidingLocks.
        /// </summary>
        private bool _hasHidingLock = false;

        // External velocity
        private Vector3 _externalVelocity;
        public Vector3 ExternalVelocity => _externalVelocity;
        public float AdditiveWalkSpeed { get; set; } = 0f;
        public float AdditiveSprintSpeed { get; set; } = 0f;
        public int RotationLock { get; set; } = 0;
        public int InputLock { get; set; } = 0;

        /// <summary>
        /// Requires a positive dot product above 0.15 between last step's input and the look
        /// direction. In MoveInput mode that dot is the squared input length, so input must be
        /// longer than about 0.39. Under any lock the look direction is zero, so sprint is refused.
        /// </summary>
        private bool CanSprint
        {
            get
            {
                if (Blackboard.IsCrouching) return false;
                if (Blackboard.Stamina <= 0f) return false;
                Vector3 lookDirection = GetLookDirection();
                bool facingGoalVelocity = Vector3.Dot(_lastGroundedMoveInput, lookDirection) > 0.15f;
                return facingGoalVelocity;
            }
        }

        private bool CanCrouch
        {
            get
            {
                if (Blackboard.IsSprinting) return false;
                return true;
            }
        }

        public void Initialize(IState state, Settings settings, ControllerGroundingComponent groundingComponent, ControllerRideHeightComponent rideHeightComponent)
        {
            Initialize(state);
            _settings = settings;

            _groundingComponent = groundingComponent;
            _rideHeightComponent = rideHeightComponent;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);
            _goalVel.Set(0f, 0f, 0f);
            _previousVelocity.Set(0f, 0f, 0f);
            _lastGroundedMoveInput.Set(0f, 0f, 0f);

            _speed = _settings.walkSpeed;
            _maxAccelForceFactor = _settings.acceleration;
            _externalVelocity = Vector3.zero;

            this.InputProvider.OnSprintE += HandleSprintInput;
            this.InputProvider.OnCrouchE += HandleCrouchInput;
            this.InputProvider.OnFireE += HandleFireInput;

            // The handlers react only to changes, so the current button states are read once here.
            // Under a lock they stay false until the next change event.
            if (State.Pawn.InputLock <= 0 && InputLock <= 0)
            {
                HandleSprintInput(this.InputProvider.GetSprintInput(), this.InputProvider);
            }
            if (State.Pawn.InputLock <= 0 && InputLock <= 0)
            {
                HandleCrouchInput(this.InputProvider.GetCrouchInput(), this.InputProvider);
            }
        }

        public override void OnExitState(IState toState = null)
        {
            base.OnExitState(toState);
            this.InputProvider.OnSprintE -= HandleSprintInput;
            this.InputProvider.OnCrouchE -= HandleCrouchInput;
            this.InputProvider.OnFireE -= HandleFireInput;

            _sprintInput = false;
            _crouchInput = false;
            _shouldSprint = false;
            _shouldCrouch = false;

            Blackboard.IsSprinting = false;
            Blackboard.IsCrouching = false;

            // Returns the hiding count this component added, so leaving the state while crouched
            // under a ceiling does not leave it raised.
            if (_hasHidingLock)
            {
                Blackboard.IsHidingLocks--;
                _hasHidingLock = false;
            }

            Blackboard.ApplyingForce = 0f;
            Blackboard.GoalVelocity = Vector3.zero;
            Blackboard.DirectionalInput = Vector3.zero;

            _rideHeightComponent.UpdateRideHeight();
        }

        /// <summary>
        /// Repeated values are ignored. In ToggleSprint mode, pressing sprint while crouch is on
        /// also switches crouch input off at the source.
        /// </summary>
        private void HandleSprintInput(bool sprintInput, InputProvider input)
        {
            if (sprintInput == _sprintInput) return;

            _sprintInput = sprintInput;
            _shouldSprint = _sprintInput;

            _shouldCrouch = _crouchInput && !_sprintInput;

            if (_sprintInput && _crouchInput && InputManager.Instance != null && InputManager.Instance.ToggleSprint)
            {
                Controller.InputProvider.ExternalSetCrouchInput(false);
            }
        }

        /// <summary>
        /// Mirrors HandleSprintInput: crouching withdraws a sprint request, and in ToggleSprint
        /// mode it switches sprint input off.
        /// </summary>
        private void HandleCrouchInput(bool crouchInput, InputProvider input)
        {
            if (crouchInput == _crouchInput) return;

            _crouchInput = crouchInput;
            _shouldCrouch = _crouchInput;

            _shouldSprint = _sprintInput && !_crouchInput;

            if (_crouchInput && _sprintInput && InputManager.Instance != null && InputManager.Instance.ToggleSprint)
            {
                Controller.InputProvider.ExternalSetSprintInput(false);
            }
        }

        private void HandleFireInput(bool fireInput, InputProvider input)
        {
            if (fireInput)
            {
                Blackboard.TriggerFireInputPressed();
            }
        }

        public override void FixedUpdateComponent()
        {
            // A grabbed pawn skips movement, rotation and Blackboard updates entirely.
            if (!this.IsActive) return;
            if (State.Pawn.IsGrabbed) return;

            // Check if is moving or not from velocity
            Vector3 localVelocity = State.transform.InverseTransformDirection(Rigidbody.linearVelocity);
            var localHorizontalVelocity = new Vector2(localVelocity.x, localVelocity.z);
            // Moving means local horizontal speed above 0.1, whatever the input.
            bool movingFlag = localHorizontalVelocity.magnitude > 0.1f;

            Blackboard.IsMoving = movingFlag;

            HandleCrouch();
            HandleSprint();

            // Get and process move input
            Vector3 moveInput = this.InputProvider.Get3DMoveInput();
            // Recorded before inversion, locks and camera rotation, so it shows the raw input.
            Blackboard.DirectionalInput = moveInput;

            if (InputManager.Instance.InputInverted)
            {
                moveInput = -moveInput;
            }

            if (State.Pawn.InputLock > 0 || InputLock > 0)
            {
                moveInput = Vector3.zero;
            }

            if (_settings.adjustInputsToCameraAngle)
            {
                // Only x and z are carried into the camera adjustment; any y in the input is
                // dropped.
                moveInput = AdjustInputToFaceCamera(new Vector2(moveInput.x, moveInput.z));
            }

            bool isGrounded = _groundingComponent.IsGrounded;

            // Project move input onto the ground
            if (isGrounded)
            {
                Vector3 groundNormal = _groundingComponent.GroundNormal;
                // Projecting and then restoring the length keeps input strength on slopes: input
                // of length 1 stays length 1 along the slope surface.
                _lastGroundedMoveInput = Vector3.ProjectOnPlane(moveInput, groundNormal).normalized * moveInput.magnitude;
            }
            else
            {
                _lastGroundedMoveInput = moveInput;
            }

            Vector3 moveDirection = _lastGroundedMoveInput;
            Vector3 goalDirection = _goalVel.normalized;
            float velocityDot = Vector3.Dot(moveDirection, goalDirection);
            bool hasMoveInput = moveDirection.magnitude > 0.01f;

            // Get goal movement vector
            float accel = hasMoveInput
                ? _settings.acceleration * _settings.accelerationFactorFromDot.Evaluate(velocityDot)
                : _settings.deceleration * _settings.accelerationFactorFromDot.Evaluate(-velocityDot);

            if (!isGrounded)
            {
                // In the air the rate is cut to airControl, so 10 × 0.075 = 0.75.
                accel *= _settings.airControl;
            }

            // AdditiveWalkSpeed is added in every mode, including sprint and crouch.
            float speed = _speed + AdditiveWalkSpeed;
            Vector3 targetVelocity = moveDirection * speed;
            _goalVel = Vector3.MoveTowards(_goalVel, targetVelocity, accel * Time.fixedDeltaTime);

            // Damp external velocity
            Vector3 currentVelocity = GetCurrentVelocity();
            // With damping 0.9, about 35% remains after 10 steps; it snaps to zero below a
            // magnitude of 0.1.
            _externalVelocity *= _settings.externalVelocityDamping;
            if (_externalVelocity.sqrMagnitude < 0.01f)
            {
                _externalVelocity = Vector3.zero;
            }

            // Get goal force
            Vector3 ownVelocity = currentVelocity - _externalVelocity;
            // The acceleration needed to reach the goal in one step. Goal 5 and own speed 3 at a
            // 0.02 s step gives 100, which is clamped to the cap and then multiplied by mass.
            Vector3 neededAcceleration = (_goalVel - ownVelocity) / Time.fixedDeltaTime;
            float maxAccelForce = hasMoveInput
                ? _settings.maxAccelForce * _settings.maxAccelerationForceFactorFromDot.Evaluate(velocityDot) * _maxAccelForceFactor
                : _settings.maxDecelForce * _settings.maxAccelerationForceFactorFromDot.Evaluate(-velocityDot) * _maxAccelForceFactor;
            Vector3 goalForce = Vector3.Scale(Vector3.ClampMagnitude(neededAcceleration, maxAccelForce) * Rigidbody.mass, _settings.moveForceScale);

            if (_externalVelocity != Vector3.zero)
            {
                // Added directly as a force, without mass or moveForceScale, with its vertical
                // part multiplied by 10. An external y velocity above 1 passes the default
                // threshold of 10 and ungrounds the body.
                Vector3 externalForce = _externalVelocity;
                externalForce.y *= 10f;
                goalForce += externalForce;

                if (externalForce.y > _settings.externalVelocityUngroundedYThreshold)
                {
                    _groundingComponent.ForceUngrounded();
                }
            }

            // Apply movement forces
            if (_settings.leanFactor != 0f && isGrounded)
            {
                Vector3 forcePosition = Rigidbody.position + new Vector3(0f, Rigidbody.transform.localScale.y * _settings.leanFactor, 0f);
                ApplyForceAtPosition(goalForce, forcePosition);
            }
            else
            {
                ApplyForce(goalForce);
            }

            // Update blackboard
            Blackboard.ApplyingForce = goalForce.magnitude;
            // Records the processed input direction, not _goalVel.
            Blackboard.GoalVelocity = moveDirection;

            // Handle rotation
            HandleRotation(GetLookDirection());
        }

        /// <summary>
        /// The next fixed step then ramps up from zero again.
        /// </summary>
        public void ClearGoalVelocity()
        {
            _goalVel = Vector3.zero;
        }

        /// <summary>
        /// The value is treated as a velocity: it adds to the current one while active and replaces
        /// it while inactive.
        /// </summary>
        public void AddExternalForce(Vector3 force)
        {
            if (IsActive)
            {
                _externalVelocity += force;
            }
            else
            {
                _externalVelocity = force;
            }
        }

        private void HandleCrouch()
        {
            // Needs crouch input, no sprinting and a crouch request that has not been withdrawn.
            bool shouldCrouch = _crouchInput && CanCrouch && _shouldCrouch;

            if (Blackboard.IsCrouching)
            {
                HandleHiding();
            }

            // While the ride height component reports LockedCrouch, an already crouched character
            // stays crouched.
            if (Blackboard.IsCrouching && !shouldCrouch && _rideHeightComponent.LockedCrouch)
            {
                shouldCrouch = true;
            }

            if (Blackboard.IsCrouching == shouldCrouch) return;

            // When uncrouching while sprinting, the sprint speed is kept.
            if (shouldCrouch)
            {
                _speed = _settings.crouchSpeed;
                _maxAccelForceFactor = _settings.acceleration;
            }
            else if (!Blackboard.IsSprinting)
            {
                _speed = _settings.walkSpeed;
                _maxAccelForceFactor = _settings.acceleration;
            }

            Blackboard?.SetCrouchState(shouldCrouch);

            // Releases the hiding count as soon as crouch ends.
            if (!Blackboard.IsCrouching && _hasHidingLock)
            {
                Blackboard.IsHidingLocks--;
                _hasHidingLock = false;
            }
        }

        /// <summary>
        /// Casts 2 units upward from the body's position against layer mask 1, which is only
        /// Unity's layer 0. It adds or removes this component's single hiding count as a ceiling
        /// appears or disappears.
        /// </summary>
        private void HandleHiding()
        {
            const int defaultLayerMask = 1;
            bool ceilingAbove = Physics.Raycast(Rigidbody.position, Vector3.up, 2f, defaultLayerMask);
            if (ceilingAbove && !_hasHidingLock)
            {
                Blackboard.IsHidingLocks++;
                _hasHidingLock = true;
            }
            else if (!ceilingAbove && _hasHidingLock)
            {
                Blackboard.IsHidingLocks--;
                _hasHidingLock = false;
            }
        }

        private void HandleSprint()
        {
            bool shouldSprint = _sprintInput && CanSprint && _shouldSprint;

            if (Blackboard.IsSprinting == shouldSprint) return;

            if (shouldSprint)
            {
                // AdditiveSprintSpeed is read only when sprint starts, so later changes take
                // effect at the next sprint start.
                _speed = _settings.sprintSpeed + AdditiveSprintSpeed;
                _maxAccelForceFactor = _settings.acceleration;
            }
            else if (!Blackboard.IsCrouching)
            {
                _speed = _settings.walkSpeed;
                _maxAccelForceFactor = _settings.acceleration;
            }

            Blackboard?.SetSprintState(shouldSprint);
        }

        private void HandleRotation(Vector3 lookDirection)
        {
            // Current rotation
            Quaternion current = Rigidbody.rotation;

            // Scale with radius
            float radius = Controller.CapsuleCollider.radius;
            // Spring strength and damper scale with capsule radius: a radius of 0.5 gives 20 and
            // 2.5 with the defaults.
            float strength = _settings.rotationSpringStrength * radius;
            float damper = _settings.rotationSpringDamper * radius;

            // Get current angular velocity and damp
            Vector3 angularVel = GetCurrentAngularVelocity();
            Vector3 yawAngularVel = Vector3.Project(angularVel, Vector3.up);
            // Damps only the yaw part of angular velocity, leaving pitch and roll spin alone.
            Vector3 dampingTorque = -yawAngularVel * damper;

            // Calculate rotation spring torque
            Quaternion goal = current;

            // A zero or vertical look direction leaves goal equal to current, so only damping
            // applies.
            if (lookDirection.sqrMagnitude > 0.001f)
            {
                lookDirection = Vector3.ProjectOnPlane(lookDirection, Vector3.up).normalized;
                if (lookDirection.sqrMagnitude > 0.001f)
                {
                    Quaternion targetYaw = Quaternion.LookRotation(lookDirection, Vector3.up);
                    Vector3 euler = current.eulerAngles;
                    // Keeps the current pitch and roll and replaces only the yaw.
                    goal = Quaternion.Euler(euler.x, targetYaw.eulerAngles.y, euler.z);
                }
            }

            Quaternion deltaQ = MathsUtils.ShortestRotation(goal, current);
            deltaQ.ToAngleAxis(out float angle, out Vector3 axis);
            Vector3 yawAxis = Vector3.Project(axis, Vector3.up);

            Vector3 torque = dampingTorque;
            // Spring torque is the angle in radians times strength along the yaw axis: 90° at
            // strength 20 gives about 31.4.
            if (angle >= 0.01f && yawAxis.sqrMagnitude > 0.001f)
            {
                float angleRad = angle * Mathf.Deg2Rad;
                Vector3 springTorque = yawAxis.normalized * (angleRad * strength);
                torque += springTorque;
            }

            if (torque.sqrMagnitude > 0.0001f)
            {
                Vector3 inertia = Rigidbody.inertiaTensor;
                float inertiaMagnitude = inertia.magnitude;
                const float minInertiaThreshold = 0.025f;

                // Small inertia tensors (magnitude below 0.025) get their torque scaled by 0.025.
                if (inertiaMagnitude < minInertiaThreshold)
                {
                    torque *= minInertiaThreshold;
                }

                ApplyTorque(torque);
            }
        }

        private Vector3 GetLookDirection()
        {
            _lookVec.Set(0f, 0f, 0f);

            // Under any lock it returns zero, which stops turning and blocks sprint.
            if (State.Pawn.InputLock > 0 || InputLock > 0 || RotationLock > 0)
            {
                return _lookVec;
            }

            switch (_settings.characterLookDirection)
            {
                case LookDirectionOptions.Velocity:
                    Vector3 vel = GetCurrentVelocity();
                    _lookVec.Set(vel.x, 0f, vel.z);
                    break;

                case LookDirectionOptions.Acceleration:
                    // Sampled once per fixed step, because CanSprint and HandleRotation both call
                    // this. The first sample compares against a zero previous velocity.
                    if (Time.fixedTime != _lastAccelSampleTime)
                    {
                        Vector3 currentVelocity = GetCurrentVelocity();
                        currentVelocity.y = 0f;

                        _workVec.Set(
                            (currentVelocity.x - _previousVelocity.x) / Time.fixedDeltaTime,
                            0f,
                            (currentVelocity.z - _previousVelocity.z) / Time.fixedDeltaTime
                        );

                        _previousVelocity = currentVelocity;
                        _lastAccelSampleTime = Time.fixedTime;
                    }
                    _lookVec = _workVec;
                    break;

                case LookDirectionOptions.MoveInput:
                    _lookVec = _lastGroundedMoveInput;
                    break;

                case LookDirectionOptions.CameraForward:
                    // Stays zero when no camera manager exists.
                    if (CameraManager.Instance != null)
                    {
                        Vector3 cameraForward = CameraManager.Instance.MainCamera.transform.forward;
                        _lookVec.Set(cameraForward.x, 0f, cameraForward.z);
                    }
                    break;
                    
                case LookDirectionOptions.TargetDirection:
                    _lookVec = _targetDirection;
                    break;
            }

            return _lookVec;
        }

        /// <summary>
        /// Rotates input by camera yaw only, so camera pitch does not shorten it. With a yaw of
        /// 90°, input (0, 1) becomes (1, 0, 0).
        /// </summary>
        private Vector3 AdjustInputToFaceCamera(Vector2 moveInput)
        {
            if (moveInput == Vector2.zero || CameraManager.Instance == null)
            {
                return new Vector3(moveInput.x, 0f, moveInput.y);
            }

            float cameraY = CameraManager.Instance.MainCamera.transform.eulerAngles.y;
            Quaternion cameraRotation = Quaternion.Euler(0f, cameraY, 0f);

            return cameraRotation * new Vector3(moveInput.x, 0f, moveInput.y);
        }

        private Vector3 GetCurrentVelocity()
        {
            return Rigidbody.linearVelocity;
        }
        
        private Vector3 GetCurrentAngularVelocity()
        {
            return Rigidbody.angularVelocity;
        }
        
        /// <summary>
        /// Flattens the direction; a near-zero direction is ignored and the previous target is
        /// kept.
        /// </summary>
        public void SetTargetDirection(Vector3 direction)
        {
            direction.y = 0f;
            
            if (direction.sqrMagnitude > 0.001f)
            {
                _targetDirection = direction.normalized;
            }
        }
    }
}
