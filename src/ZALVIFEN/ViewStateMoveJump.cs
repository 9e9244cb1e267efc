/*
 * Animates ground and air locomotion for a pawn. Each late update, the authority turns the
 * rigidbody's local-space velocity and the blackboard's sprint, crouch and grounded flags into
 * smoothed animator parameters, jump and land triggers, and a lower-body turn layer weight. For
 * the local player it also drives camera noise and lean. Blackboard events are subscribed on entry
 * and removed on exit. Jump and land events only raise flags, which the next LateUpdateState
 * consumes, so the triggers fire in the animation update rather than inside the event. The look-at
 * IK and footstep components are created on first entry and reused afterwards.
 */
using FMODUnity;
using FMOD.Studio;
using RootMotion.FinalIK;
using UnityEngine;

namespace ZALVIFEN
{
    public class ViewStateMoveJump : ViewState
    {
        [System.Serializable]
        public class AnimationSettings
        {
            [Header("Animation Parameters")]
            public string moveSpeedParam = "MoveSpeed";
            public string isMovingParam = "Moving";
            public string forwardParam = "Forward";
            public string rightParam = "Right";
            public string isGroundedParam = "Grounded";
            public string jumpParam = "Jump";
            public string jumpIndexParam = "JumpIndex";
            public string landParam = "Land";
            public string crouchParam = "Crouch";
            public string fallingParam = "Falling";
            public string fallSpeedParam = "FallSpeed";
            public string turnParam = "Turn";
            
            /// <summary>
            /// Jump animations cycle through indices 0 to this count minus one. The count must be
            /// above zero because the index is taken modulo it.
            /// </summary>
            public int numberOfJumpAnimations = 3;
            /// <summary>
            /// Jumps spaced at least this many seconds apart advance to the next jump animation;
            /// quicker repeats reuse the current one.
            /// </summary>
            public float jumpCycleTime = 0.5f;
            public float jumpCamKickPower = 0.5f;
            public float landCamKickPower = 0.5f;

            /// <summary>
            /// Caps on the MoveSpeed parameter, chosen by sprint state.
            /// </summary>
            public float maxWalkSpeed = 4f;
            public float maxSprintSpeed = 5f;

            [Header("Turning Animation")]
            public float minTurnAngle = 0.1f;
            public float maxTurnAngle = 5f;
            public float turnBlendTime = 0.2f;
            public string lowerBodyLayerName = "Lower";

            [Header("Side Lean Settings")]
            public float maxLeanAmount = 4f;
            public float leanVelAmount = 1f;
            public float leanSmoothing = 2f;
            
            [Header("Look Lean Settings")]
            public float maxLookLeanAmount = 5f;
            public float lookLeanSmoothing = 2f;
        }

        [System.Serializable]
        public class MovementSettings
        {
            public EventReference landedAudioEvent;
            public EventReference jumpAudioEvent;
            
            [Header("Movement")]
            public float movementInterpolationSpeed = 10f;
            public float linearVelocityDivisor = 10f;
            public float sprintSpeedMultiplier = 1.5f;
            public float crouchSpeedMultiplier = 0.5f;
            public float idleCamNoiseAmplitude = 0.7f;
            public float idleCamNoiseFrequency = 0.6f;
            public float walkCamNoiseAmplitude = 0.8f;
            public float walkCamNoiseFrequency = 1.5f;
            public float sprintCamNoiseAmplitude = 1f;
            public float sprintCamNoiseFrequency = 2f;

            [Header("Falling")]
            public float fallingThreshold = -0.5f;
            public float fallSpeedMultiplier = 1f;

            public float sprintCamKickPower = 0.5f;
        }

        [SerializeField] private AnimationSettings _animSettings;
        [SerializeField] private MovementSettings _moveSettings;
        [SerializeField] private ViewLookAtIKComponent.Settings _lookAtIKSettings;
        [SerializeField] private ViewFootstepComponent.Settings _footstepSettings;

        private ViewLookAtIKComponent _lookAtIKComponent;
        private ViewFootstepComponent _footstepComponent;
        /// <summary>
        /// -1 means the index has not been looked up yet. It also stays -1 when the animator has no
        /// layer with the configured name, which the bounds checks handle.
        /// </summary>
        private int _lowerBodyLayerIndex = -1;

        /// <summary>
        /// Parameter hashes are computed once in Awake from the configured names, so changing a
        /// name at runtime has no effect.
        /// </summary>
        private int _moveSpeedHash;
        private int _isMovingHash;
        private int _forwardHash;
        private int _rightHash;
        private int _isGroundedHash;
        private int _jumpHash;
        private int _jumpIndexHash;
        private int _landHash;
        private int _crouchHash;
        private int _fallingHash;
        private int _fallSpeedHash;
        private int _turnParamHash;
        /// <summary>
        /// Smoothed Forward and Right values, carried from frame to frame.
        /// </summary>
        private float _currentForward;
        private float _currentRight;

        private bool IsSprinting;
        private bool IsCrouching;
        private bool IsGrounded;
        private bool IsFalling;
        /// <summary>
        /// Jumped and Landed are set by blackboard events and cleared once LateUpdateState has
        /// fired the matching trigger.
        /// </summary>
        private bool Jumped;
        private bool Landed;
        private int _currentJumpIndex;
        private float _lastJumpTime;
        /// <summary>
        /// Rotation at the previous turn update, used to measure the per-frame yaw change.
        /// </summary>
        private Vector3 _prevEuler;
        private float _currentTurnValue;
        private float _currentLayerWeight;
        private float _leanFactor;
        private float _lerpedLeanFactor;
        private float _lookLeanFactor;
        private float _lerpedLookLeanFactor;
        private CinemachineAnimator _camAnimator => CameraManager.Instance.camAnimator;
        
        // Properties to expose components
        public ViewLookAtIKComponent LookAtIKComponent => _lookAtIKComponent;
        public ViewFootstepComponent FootstepComponent => _footstepComponent;

        protected override void Awake()
        {
            base.Awake();
            _moveSpeedHash = Animator.StringToHash(_animSettings.moveSpeedParam);
            _isMovingHash = Animator.StringToHash(_animSettings.isMovingParam);
            _rightHash = Animator.StringToHash(_animSettings.rightParam);
            _forwardHash = Animator.StringToHash(_animSettings.forwardParam);
            _isGroundedHash = Animator.StringToHash(_animSettings.isGroundedParam);
            
            _jumpHash = Animator.StringToHash(_animSettings.jumpParam);
            _jumpIndexHash = Animator.StringToHash(_animSettings.jumpIndexParam);
            _landHash = Animator.StringToHash(_animSettings.landParam);
            _crouchHash = Animator.StringToHash(_animSettings.crouchParam);
            _fallingHash = Animator.StringToHash(_animSettings.fallingParam);
            _fallSpeedHash = Animator.StringToHash(_animSettings.fallSpeedParam);
            
            _turnParamHash = Animator.StringToHash(_animSettings.turnParam);
        }

        /// <summary>
        /// The null checks make this idempotent, so repeated entries reuse the same components
        /// instead of adding duplicates.
        /// </summary>
        public void InitializeComponents()
        {
            if (_lookAtIKComponent == null)
            {
                _lookAtIKComponent = new ViewLookAtIKComponent();
                _lookAtIKComponent.Initialize(this, _lookAtIKSettings);
                AddComponent(_lookAtIKComponent);
            }
            
            if (_footstepComponent == null)
            {
                _footstepComponent = new ViewFootstepComponent();
                _footstepComponent.Initialize(this, _footstepSettings);
                AddComponent(_footstepComponent);
            }
        }

        public override void EnterState(IState fromState)
        {
            InitializeComponents();
            // Each subscription must be matched in ExitState. Otherwise every re-entry would add
            // another handler and events would fire repeatedly.
            Pawn.Blackboard.OnSprintStateChangedEvent += OnSprintChange;
            Pawn.Blackboard.OnCrouchStateChangedEvent += OnCrouchChange;
            Pawn.Blackboard.OnGroundedStateChangedEvent += OnGroundedChange;
            Pawn.Blackboard.OnJumpedEvent += OnJumpedEvent;
            Pawn.Blackboard.OnLandedEvent += OnLandedEvent;
            
            // Flags are seeded from the blackboard because change events only report later
            // transitions.
            IsGrounded = Pawn.Blackboard.IsGrounded;
            IsSprinting = Pawn.Blackboard.IsSprinting;
            IsCrouching = Pawn.Blackboard.IsCrouching;
            // Resetting the previous yaw stops rotation made in other states from counting as a
            // turn on the first frame.
            _prevEuler = transform.eulerAngles;
            _currentTurnValue = 0f;
            _currentLayerWeight = 0f;
            _leanFactor = 0f;
            _lookLeanFactor = 0f;
            _lerpedLeanFactor = _leanFactor;
            _lerpedLookLeanFactor = _lookLeanFactor;

            // The layer index is looked up once, on the first entry where an animator exists.
            if (_lowerBodyLayerIndex == -1)
            {
                if (NetworkAnimator?.animator != null)
                {
                    _lowerBodyLayerIndex = NetworkAnimator.animator.GetLayerIndex(_animSettings.lowerBodyLayerName);
                }
            }

            if (Pawn.HasViewAuthority)
            {
                Pawn.PawnCamera.TakeCameraTemporary();
            }
            
            // Base entry runs last, after the components and fields are ready.
            base.EnterState(fromState);
        }

        public override void ExitState(IState toState)
        {
            Pawn.Blackboard.OnSprintStateChangedEvent -= OnSprintChange;
            Pawn.Blackboard.OnCrouchStateChangedEvent -= OnCrouchChange;
            Pawn.Blackboard.OnGroundedStateChangedEvent -= OnGroundedChange;
            Pawn.Blackboard.OnJumpedEvent -= OnJumpedEvent;
            Pawn.Blackboard.OnLandedEvent -= OnLandedEvent;

            // Animator parameters are reset only where this instance has view authority, which
            // leaves the next state a neutral idle pose.
            if (Pawn.HasViewAuthority)
            {
                if (NetworkAnimator?.animator != null)
                {
                    NetworkAnimator.animator.SetFloat(_turnParamHash, 0f);
                    if (_lowerBodyLayerIndex >= 0 && _lowerBodyLayerIndex < NetworkAnimator.animator.layerCount)
                    {
                        NetworkAnimator.animator.SetLayerWeight(_lowerBodyLayerIndex, 0f);
                    }

                    NetworkAnimator.animator.SetBool(_isMovingHash, false);
                    NetworkAnimator.animator.SetBool(_isGroundedHash, false);
                    NetworkAnimator.animator.SetBool(_crouchHash, false);
                    NetworkAnimator.animator.SetBool(_fallingHash, false);
                    NetworkAnimator.animator.SetFloat(_moveSpeedHash, 0f);
                    
                    NetworkAnimator.animator.SetFloat(_forwardHash, 0f);
                    NetworkAnimator.animator.SetFloat(_rightHash, 0f);
                }
            }

            // Camera noise and lean are cleared so that another state does not keep the walking
            // camera motion.
            if (Pawn.isLocalPlayer)
            {
                _camAnimator.SetNoise(0, 0);
                _camAnimator.LeanFactor = 0;
                _camAnimator.LookLeanFactor = 0;
            }
            
            base.ExitState(toState);
        }

        private void OnGroundedChange(bool oldValue, bool newValue)
        {
            IsGrounded = newValue;
        }

        private void OnCrouchChange(bool oldValue, bool newValue)
        {
            IsCrouching = newValue;
            // Only the local player's UI shows the crouch indicator.
            if (Pawn.isLocalPlayer) UIManager.Instance.uiGame.uiPlayer.SetCrouch(newValue);
        }

        private void OnSprintChange(bool oldValue, bool newValue)
        {
            IsSprinting = newValue;
            // The camera kick plays when sprinting starts, not when it stops.
            if (Pawn.HasViewAuthority && IsSprinting)
            {
                CameraManager.Instance.screenShake.DoKick(_moveSettings.sprintCamKickPower, Vector3.right);
            }
        }
        
        /// <summary>
        /// The sound plays right away, while the Land trigger waits for the next authoritative late
        /// update.
        /// </summary>
        private void OnLandedEvent()
        {
            Landed = true;
            
            // Play footstep sound for landing
            if (!Service.Get(out AudioManager audioManager))
                return;
                
            EventInstance footstepEventInstance = audioManager.PlayEvent(
                _moveSettings.landedAudioEvent,
                transform.position
            );
            
            // The surface under the pawn is found by raycast and passed as the Footstep Material
            // parameter. This happens only when the audio event instance is valid.
            if (footstepEventInstance.isValid())
            {
                SurfaceManager.SurfaceType footstepMaterial = SurfaceManager.Instance.FindSurfaceRaycast(transform.position);
                footstepEventInstance.setParameterByName("Footstep Material", (int)footstepMaterial);
            }
        }

        private void OnJumpedEvent()
        {
            Jumped = true;
            
            // Play jump sound
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(_moveSettings.jumpAudioEvent, transform.position);
            }
        }

        public override void LateUpdateState()
        {
            // The animator is re-enabled here because other states, such as ragdoll while
            // unconscious, turn it off.
            if (!NetworkAnimator.animator.enabled)
            {
                NetworkAnimator.animator.enabled = true;
            }
            
            // Remote pawns still get Grounded from the replicated blackboard flag before the
            // authority check returns.
            if (!Pawn.isLocalPlayer)
            {
                NetworkAnimator.animator.SetBool(_isGroundedHash, IsGrounded);
            }
            
            if (!Pawn.HasAuthority)
                return;
        
            base.LateUpdateState();

            if (NetworkAnimator == null || NetworkAnimator.animator == null)
                return;

            if (Rigidbody == null) 
                return;
            
            // Velocity is converted to local space: z is forward, x is right and y is up relative
            // to the pawn.
            Vector3 linearVelocity = transform.InverseTransformDirection(Rigidbody.linearVelocity);
            Vector2 horiSpeed = new Vector2(linearVelocity.x, linearVelocity.z);

            // A horizontal speed above 0.05 counts as moving.
            bool isMoving = horiSpeed.magnitude > 0.05f;

            IsFalling = !IsGrounded && linearVelocity.y < _moveSettings.fallingThreshold;
            
            NetworkAnimator.animator.SetBool(_fallingHash, IsFalling);
            NetworkAnimator.animator.SetFloat(_fallSpeedHash, Mathf.Abs(linearVelocity.y) * _moveSettings.fallSpeedMultiplier);

            NetworkAnimator.animator.SetBool(_isMovingHash, isMoving);
            NetworkAnimator.animator.SetBool(_isGroundedHash, IsGrounded);
            NetworkAnimator.animator.SetBool(_crouchHash, IsCrouching);

            if (Jumped)
            {
                // _lastJumpTime starts at zero, so the first jump advances from index 0 to 1. With
                // 3 animations, jumps at least 0.5 s apart step through 1, 2, 0, 1, while a second
                // jump within 0.5 s keeps the same index. The time is recorded on every jump
                // either way.
                if (Time.time - _lastJumpTime >= _animSettings.jumpCycleTime)
                    _currentJumpIndex = (_currentJumpIndex + 1) % _animSettings.numberOfJumpAnimations;

                _lastJumpTime = Time.time;

                // The index is set before the trigger so that the jump animation reads the new
                // value.
                NetworkAnimator.animator.SetFloat(_jumpIndexHash, _currentJumpIndex);
                NetworkAnimator.SetTrigger(_jumpHash);
                
                if (Pawn.HasViewAuthority && Pawn.PawnCamera.IsFirstPerson)
                {
                    CameraManager.Instance.screenShake.DoKick(_animSettings.jumpCamKickPower, Vector3.right);
                }
                
                Jumped = false;
            }

            if (Landed)
            {
                NetworkAnimator.SetTrigger(_landHash);

                if (Pawn.HasViewAuthority && Pawn.PawnCamera.IsFirstPerson)
                {
                    CameraManager.Instance.screenShake.DoKick(_animSettings.landCamKickPower, Vector3.right);
                }
                
                Landed = false;
            }

            if (isMoving)
            {
                // Normalizing the full vector includes vertical speed, so the forward and right
                // shares shrink while rising or falling. Halving when not sprinting keeps walking
                // within ±0.5, while sprinting reaches ±1.
                Vector3 normalizedLinearVelocity = linearVelocity.normalized;
                
                if (!IsSprinting) normalizedLinearVelocity *= 0.5f;

                float forwardVal = normalizedLinearVelocity.z;
                float rightVal = normalizedLinearVelocity.x;

                // Backward values are pushed out of a middle band. A z below -0.2 becomes at most
                // -0.35 (for example, -0.25 becomes -0.35 and -0.5 stays -0.5). A z between -0.2
                // and -0.01 becomes -0.01, so slight backward drift gives almost no backward
                // blend.
                if (forwardVal < -0.01f)
                {
                    if (forwardVal < -0.2f)
                    {
                        forwardVal = Mathf.Min(forwardVal, -0.35f);
                    }
                    else
                    {
                        forwardVal = Mathf.Max(forwardVal, -0.01f);
                    }
                }

                // The blend rate is full when grounded, 0.3 of it when falling and 0.5 otherwise
                // in the air. With the default of 10 and a 0.016 s frame, the lerp moves 16%, 4.8%
                // or 8% of the way.
                float smoothingFactor = _moveSettings.movementInterpolationSpeed * (IsGrounded ? 1f : (IsFalling ? 0.3f : 0.5f));
                
                _currentForward = Mathf.Lerp(_currentForward, forwardVal, Time.deltaTime * smoothingFactor);
                _currentRight = Mathf.Lerp(_currentRight, rightVal, Time.deltaTime * smoothingFactor);

                NetworkAnimator.animator.SetFloat(_forwardHash, _currentForward);
                NetworkAnimator.animator.SetFloat(_rightHash, _currentRight);

                if (Pawn.isLocalPlayer)
                {
                    if (IsSprinting)
                    {
                        _camAnimator.SetNoise(_moveSettings.sprintCamNoiseAmplitude, _moveSettings.sprintCamNoiseFrequency);
                    }
                    else
                    {
                        _camAnimator.SetNoise(_moveSettings.walkCamNoiseAmplitude, _moveSettings.walkCamNoiseFrequency);
                    }
                }
            }
            else
            {
                // When the pawn stops, the blend values ease back to zero at the same rate rather
                // than snapping.
                float smoothingFactor = _moveSettings.movementInterpolationSpeed * (IsGrounded ? 1f : (IsFalling ? 0.3f : 0.5f));
                _currentForward = Mathf.Lerp(_currentForward, 0f, Time.deltaTime * smoothingFactor);
                _currentRight = Mathf.Lerp(_currentRight, 0f, Time.deltaTime * smoothingFactor);
                NetworkAnimator.animator.SetFloat(_forwardHash, _currentForward);
                NetworkAnimator.animator.SetFloat(_rightHash, _currentRight);

                if (Pawn.isLocalPlayer)
                {
                    _camAnimator.SetNoise(_moveSettings.idleCamNoiseAmplitude, _moveSettings.idleCamNoiseFrequency);
                }
            }

            // Uses the full world velocity including vertical speed, capped at 5 while sprinting
            // or 4 otherwise.
            float predictedSpeed =
                Mathf.Min(Rigidbody.linearVelocity.magnitude, IsSprinting ? _animSettings.maxSprintSpeed : _animSettings.maxWalkSpeed);
            NetworkAnimator.animator.SetFloat(_moveSpeedHash, predictedSpeed);

            HandleTurningAnimations();

            if (Pawn.isLocalPlayer && Pawn.PawnCamera.IsFirstPerson)
            {
                // Sideways speed drives camera lean. For example, 3 units/s gives 3, while 6
                // clamps to 4 with the defaults. Both lean values are negated before being handed
                // to the camera animator.
                float maybeLeanFactor = linearVelocity.x * _animSettings.leanVelAmount;
                _leanFactor = Mathf.Clamp(maybeLeanFactor, -_animSettings.maxLeanAmount, _animSettings.maxLeanAmount);
                
                _lerpedLeanFactor = Mathf.Lerp(_lerpedLeanFactor, _leanFactor, _animSettings.leanSmoothing * Time.deltaTime);
                
                // Horizontal look input is clamped to ±maxLookLeanAmount and smoothed the same
                // way.
                float lookX = Pawn.InputProvider.Look.x;

                _lookLeanFactor = Mathf.Clamp(lookX, -_animSettings.maxLookLeanAmount, _animSettings.maxLookLeanAmount);

                _lerpedLookLeanFactor = Mathf.Lerp(_lerpedLookLeanFactor, _lookLeanFactor, _animSettings.lookLeanSmoothing * Time.deltaTime);

                _camAnimator.LeanFactor = -_lerpedLeanFactor;
                _camAnimator.LookLeanFactor = -_lerpedLookLeanFactor;
            }
        }

        private void HandleTurningAnimations()
        {
            // DeltaAngle wraps across 0/360, so a change from 350 to 10 degrees is +20, not -340.
            float yawDiff = Mathf.DeltaAngle(_prevEuler.y, transform.eulerAngles.y);

            // With maxTurnAngle 5, a 2-degree yaw change in one frame gives 0.4. The value is not
            // clamped, so 10 degrees gives 2.
            float turnValue = yawDiff / _animSettings.maxTurnAngle;
            float targetLayerWeight = 0f;
            
            if (Mathf.Abs(turnValue) < _animSettings.minTurnAngle)
            {
                turnValue = 0f;
            }
            else
            {
                targetLayerWeight = 1f;
            }

            // Smooths toward the target by Time.deltaTime / turnBlendTime per frame (0.08 at 0.016
            // s with 0.2), and snaps once the two are approximately equal.
            if (!Mathf.Approximately(_currentTurnValue, turnValue))
            {
                _currentTurnValue = Mathf.Lerp(_currentTurnValue, turnValue, Time.deltaTime / _animSettings.turnBlendTime);
            }
            else
            {
                _currentTurnValue = turnValue;
            }

            NetworkAnimator.animator.SetFloat(_turnParamHash, _currentTurnValue);
            // The lower-body layer fades in while turning and out when not, at the same rate.
            _currentLayerWeight = Mathf.Lerp(_currentLayerWeight, targetLayerWeight, Time.deltaTime / _animSettings.turnBlendTime);
            
            // The bounds check covers both an unfound layer (-1) and an index beyond the
            // animator's layers.
            if (_lowerBodyLayerIndex >= 0 && _lowerBodyLayerIndex < NetworkAnimator.animator.layerCount)
            {
                NetworkAnimator.animator.SetLayerWeight(_lowerBodyLayerIndex, _currentLayerWeight);
            }

            // Stored after use so that the next call measures only that frame's rotation.
            _prevEuler = transform.eulerAngles;
        }
    }
}
