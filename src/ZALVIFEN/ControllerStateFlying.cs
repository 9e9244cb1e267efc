/*
 * Flies a pawn freely by driving its Rigidbody. EnterState borrows the vision component from the
 * move/jump state, saves the body's constraints, gravity and damping, then applies the fly
 * settings. ExitState puts those values back and stands the pawn upright. Each Update picks a
 * speed from the precision key and the sprint event. Each FixedUpdate eases a goal velocity toward
 * camera-relative input, pushes the body toward it with an acceleration force, then turns it
 * toward the chosen look direction with a damped spring torque. _goalVelocity and _currentSpeed
 * carry state between frames, and SetTargetDirection feeds the TargetDirection look mode.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [LinkedState(typeof(ViewStateFlying))]
    public class ControllerStateFlying : ControllerState
    {
        [System.Serializable]
        public class NoClipFlySettings
        {
            [Header("Movement")]
            public float moveSpeed = 10f;
            public float sprintSpeed = 20f;
            public float precisionSpeed = 3f;
            /// <summary>
            /// acceleration and deceleration are rates, in velocity units per second, for easing
            /// _goalVelocity rather than forces; deceleration is used while there is no move input.
            /// </summary>
            public float acceleration = 15f;
            public float deceleration = 15f;
            /// <summary>
            /// Per-axis multiplier on the world-space force that would close the velocity gap in
            /// one step; a 0 on an axis removes flight control along that world axis.
            /// </summary>
            public Vector3 moveForceScale = new Vector3(1f, 1f, 1f);

            /// <summary>
            /// Strength multiplies the remaining angle in radians and the damper multiplies the
            /// current angular velocity; HandleRotation uses both as angular acceleration.
            /// </summary>
            [Header("Rotation")]
            public float rotationSpringStrength = 40f;
            public float rotationSpringDamper = 5f;
            public LookDirectionOptions lookDirection = LookDirectionOptions.CameraForward;

            /// <summary>
            /// drag and angularDrag replace the body's damping for the whole flight; ExitState
            /// restores the saved values.
            /// </summary>
            [Header("Physics")]
            public bool disableCollisions = true;
            public bool disableGravity = true;
            public float drag = 0.1f;
            public float angularDrag = 5f;

            [Header("Follow Target")]
            public float followDistance = 5f;
            public float followHeight = 2f;
            public float followSmoothSpeed = 5f;
            public LayerMask followTargetLayerMask = -1;
            public float raycastDistance = 100f;
        }

        public enum LookDirectionOptions
        {
            Velocity,
            MoveInput,
            CameraForward,
            TargetDirection
        }

        [SerializeField]
        private NoClipFlySettings _flySettings;

        private PawnVisionComponent _visionComponent;

        private bool _sprintInput;
        private bool _precisionInput;

        private Transform _followTarget;
        private Vector3 _followOffset;
        private bool _isFollowingTarget;

        // Movement
        private Vector3 _goalVelocity = Vector3.zero;
        /// <summary>
        /// World-space input from the last FixedUpdate, reused as the look direction in MoveInput
        /// mode.
        /// </summary>
        private Vector3 _lastMoveInput = Vector3.zero;
        /// <summary>
        /// Unit facing used only by TargetDirection mode; it is reset to the pawn's forward on each
        /// enter.
        /// </summary>
        private Vector3 _targetDirection = Vector3.forward;
        private float _currentSpeed = 10f;

        // Original rigidbody settings
        private RigidbodyConstraints _originalConstraints;
        private bool _originalGravity;
        private float _originalLinearDamping;
        private float _originalAngularDamping;

        public override void EnterState(IState fromState)
        {
            // Initialize shared components
            ControllerStateMoveJump moveJumpState = Controller.MoveJumpState;
            // If the move/jump state is missing, the error is only logged and entry continues
            // without a vision component.
            if (moveJumpState == null)
            {
                Debug.LogError(
                    $"[ControllerStateFlying] {Pawn.name} MoveJumpState is not initialized"
                );
            }
            else
            {
                // The vision component belongs to the move/jump state and is shared; it is fetched
                // and registered with this state only on the first entry, because the field stays
                // set afterwards.
                moveJumpState.InitializeComponents();

                if (_visionComponent == null)
                {
                    _visionComponent = moveJumpState.VisionComponent;
                    AddComponent(_visionComponent);
                }
            }

            base.EnterState(fromState);

            // Store original rigidbody settings
            _originalConstraints = Rigidbody.constraints;
            _originalGravity = Rigidbody.useGravity;
            _originalLinearDamping = Rigidbody.linearDamping;
            _originalAngularDamping = Rigidbody.angularDamping;

            // Sprint arrives as an event, so the handler is attached for the stay and detached in
            // ExitState, while precision is polled each frame.
            InputProvider.OnSprintE += HandleSprintInput;

            // Apply noclip fly settings
            if (_flySettings.disableCollisions)
            {
                // ExitState re-enables the collider under the same flag, so disableCollisions must
                // not change while flying or the collider stays off.
                Controller.ToggleCollider(false);
            }

            if (_flySettings.disableGravity)
            {
                Rigidbody.useGravity = false;
            }

            // Constraints are cleared so the spring torque can turn the body on every axis,
            // including pitch and roll.
            Rigidbody.constraints = RigidbodyConstraints.None;
            Rigidbody.linearDamping = _flySettings.drag;
            Rigidbody.angularDamping = _flySettings.angularDrag;

            // Initialize movement state
            _targetDirection = transform.forward;
            _currentSpeed = _flySettings.moveSpeed;
        }

        public override void ExitState(IState toState)
        {
            base.ExitState(toState);

            InputProvider.OnSprintE -= HandleSprintInput;

            if (_flySettings.disableCollisions)
            {
                Controller.ToggleCollider(true);
            }

            // Set rotation upright, keeping forward direction
            Vector3 forward = transform.forward;
            Vector3 flattenedForward = new Vector3(forward.x, 0, forward.z).normalized;
            // When the pawn looks straight up or down, the flattened vector normalizes to zero, so
            // the rotation is left as it is instead of being built from a zero look vector.
            if (flattenedForward.sqrMagnitude > 0.001f)
            {
                Quaternion uprightRotation = Quaternion.LookRotation(
                    flattenedForward,
                    Vector3.up
                );
                Rigidbody.rotation = uprightRotation;
            }
            // Spin left over from the rotation spring is removed before the saved constraints are
            // restored.
            Rigidbody.angularVelocity = Vector3.zero;

            // Restore rigidbody settings
            Rigidbody.constraints = _originalConstraints;
            Rigidbody.useGravity = _originalGravity;
            Rigidbody.linearDamping = _originalLinearDamping;
            Rigidbody.angularDamping = _originalAngularDamping;

            // Reset pawn movement state
            Pawn.Blackboard.GoalVelocity = Vector3.zero;
            // Clearing the blackboard keeps other readers from seeing the last flying movement
            // after the state ends.
            Pawn.Blackboard.ApplyingForce = 0f;
            Pawn.Blackboard.IsMoving = false;
        }

        public override void UpdateState()
        {
            base.UpdateState();

            HandleInputs();
            UpdateSpeed();
        }

        public override void FixedUpdateState()
        {
            base.FixedUpdateState();

            HandleMovement();
            // Movement runs before rotation, so MoveInput mode looks along the input read in the
            // same step.
            HandleRotation();
        }

        private void HandleInputs()
        {
            // Precision takes priority over sprint in UpdateSpeed; with the defaults, holding both
            // gives 3 rather than 20.
            _precisionInput = Input.GetKey(KeyCode.LeftControl);
        }

        private void HandleSprintInput(bool sprintInput, InputProvider input)
        {
            _sprintInput = sprintInput;
        }

        private void UpdateSpeed()
        {
            if (_precisionInput)
            {
                _currentSpeed = _flySettings.precisionSpeed;
            }
            else if (_sprintInput)
            {
                _currentSpeed = _flySettings.sprintSpeed;
            }
            else
            {
                _currentSpeed = _flySettings.moveSpeed;
            }
        }

        private void HandleMovement()
        {
            Vector3 moveInput = InputProvider.Get3DMoveInput();

            float yMoveInput = 0f;

            // E and Q add vertical input and cancel out when both are held; the result replaces
            // whatever y the provider returned.
            if (Input.GetKey(KeyCode.E))
                yMoveInput += 1f;
            if (Input.GetKey(KeyCode.Q))
                yMoveInput -= 1f;

            moveInput.y = yMoveInput;

            // Input is turned by the camera transform, so forward follows the camera's pitch and
            // the Q/E axis is the camera's up rather than the world's.
            Vector3 globalMoveInput = Pawn.PawnCamera.camTransform.TransformVector(moveInput);
            _lastMoveInput = globalMoveInput;

            // Normalizing makes diagonal input as fast as straight input.
            Vector3 moveDirection = globalMoveInput.normalized;

            // Zero input normalizes to a zero vector, which selects the deceleration rate.
            float omegaSpeed =
                moveDirection.magnitude > 0.01f
                    ? _flySettings.acceleration
                    : _flySettings.deceleration;

            Vector3 goalMoveVelocity = moveDirection * _currentSpeed;
            // The goal moves at most omegaSpeed * fixedDeltaTime per step: with acceleration 15
            // and a 0.02 s step it grows by 0.3 each step and reaches 10 after about 34 steps,
            // roughly 0.67 s.
            _goalVelocity = Vector3.MoveTowards(
                _goalVelocity,
                goalMoveVelocity,
                omegaSpeed * Time.fixedDeltaTime
            );

            Vector3 unitGoal = Rigidbody.linearVelocity;
            // This is the acceleration that would close the whole gap in one step: goal 0.3,
            // velocity 0 and a 0.02 s step give 15, which adds exactly 0.3 over the step before
            // damping.
            Vector3 neededAccel = (_goalVelocity - unitGoal) / Time.fixedDeltaTime;
            Vector3 applyForce = Vector3.Scale(neededAccel, _flySettings.moveForceScale);

            Rigidbody.AddForce(applyForce, ForceMode.Acceleration);

            // The blackboard receives the unit direction, not the speed-scaled goal velocity.
            Pawn.Blackboard.GoalVelocity = moveDirection;
            Pawn.Blackboard.ApplyingForce = applyForce.magnitude;
            Pawn.Blackboard.IsMoving = Rigidbody.linearVelocity.magnitude > 0.1f;
        }

        private void HandleRotation()
        {
            Vector3 lookDirection = GetLookDirection();

            Quaternion currentRotation = Rigidbody.rotation;
            Quaternion goalRotation = currentRotation;

            // A near-zero look direction, such as Velocity mode at rest, keeps the current
            // rotation as the goal.
            if (lookDirection.sqrMagnitude > 0.001f)
            {
                goalRotation = Quaternion.LookRotation(lookDirection, Vector3.up);
            }

            Quaternion deltaRotation = MathsUtils.ShortestRotation(goalRotation, currentRotation);
            deltaRotation.ToAngleAxis(out float angleInDegrees, out Vector3 rotationAxis);

            // Tiny angles are skipped, and the NaN and zero-axis checks below skip cases where
            // ToAngleAxis gives no usable axis.
            if (angleInDegrees < 0.01f)
                return;

            if (float.IsNaN(rotationAxis.x) || float.IsNaN(rotationAxis.y) || float.IsNaN(rotationAxis.z))
                return;

            if (rotationAxis.sqrMagnitude < 0.001f)
                return;

            float angleInRadians = angleInDegrees * Mathf.Deg2Rad;

            if (rotationAxis.sqrMagnitude > 0.001f)
            {
                // Spring-damper torque: a 90 degree error is about 1.571 rad, and times the
                // default strength 40 that gives about 62.8 rad/s², from which 5 times the current
                // angular velocity is subtracted.
                Vector3 rotationTorque =
                    (rotationAxis.normalized * (angleInRadians * _flySettings.rotationSpringStrength))
                    - (Rigidbody.angularVelocity * _flySettings.rotationSpringDamper);

                // A NaN component makes the step skip rather than pass the torque to the body.
                if (
                    float.IsNaN(rotationTorque.x)
                    || float.IsNaN(rotationTorque.y)
                    || float.IsNaN(rotationTorque.z)
                )
                    return;

                Rigidbody.AddTorque(rotationTorque, ForceMode.Acceleration);
            }
        }

        private Vector3 GetLookDirection()
        {
            switch (_flySettings.lookDirection)
            {
                case LookDirectionOptions.Velocity:
                    // Near zero velocity, normalized returns a zero vector, which HandleRotation
                    // treats as keeping the current facing.
                    return Rigidbody.linearVelocity.normalized;
                case LookDirectionOptions.MoveInput:
                    return _lastMoveInput.normalized;
                case LookDirectionOptions.CameraForward:
                    // Falls back to world forward when there is no camera manager.
                    return CameraManager.Instance != null
                        ? CameraManager.Instance.MainCamera.transform.forward
                        : Vector3.forward;
                case LookDirectionOptions.TargetDirection:
                    return _targetDirection;
                default:
                    return Vector3.forward;
            }
        }

        public void SetTargetDirection(Vector3 direction)
        {
            // Directions of near-zero length are ignored, so the previous target stays.
            if (direction.sqrMagnitude > 0.001f)
            {
                _targetDirection = direction.normalized;
            }
        }
    }
}
