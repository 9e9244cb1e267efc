/*
 * Drives the pawn's two hand IK effectors and its two arm animator layers from a small state
 * machine for each hand. Initialize caches the effectors, their rest poses and the layer indices.
 * UpdateComponent then runs the handler for each hand's current state, which sets target weights
 * and the next local effector position, and on the authority it publishes the smoothed IK weights
 * to the blackboard. ApplyIKWeights runs through OnPuppetReadIK: it writes those positions on the
 * authority and applies the blackboard weights on every peer, while LateUpdateComponent eases the
 * arm layer weights. Casting events from the view and public calls move hands between states
 * through SetHandState, which also crossfades the matching arm animation.
 */
using System;
using System.Linq;
using Mirror;
using RootMotion.Dynamics;
using RootMotion.FinalIK;
using UnityEngine;
using UnityEngine.Serialization;

namespace ZALVIFEN
{
    /// <summary>
    /// Both hands share one Settings instance and one set of handlers; a side argument, or the
    /// identity of the HandStateData, picks the effector, chain and layer for that hand.
    /// </summary>
    public class ViewHandIKComponent : IStateComponent
    {
        #region Fields
        // Settings
        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Each entry pairs a one-shot casting type with how long the hand stays in Casting
            /// before moving to PostCast; GetCastingAnimation returns the first entry whose type
            /// matches, and a type with no entry falls back to one second.
            /// </summary>
            [Header("Casting Animation Durations")]
            [Tooltip("Define the duration for each one-shot casting animation.")]
            [GenericObjectProperties("type")]
            public CastingAnimationData[] oneShotCastDurations;

            /// <summary>
            /// Units per second for the MoveTowards on the IK weight, and also the Lerp rate for
            /// returning hand positions to rest; at 5 a weight goes from 0 to 1 in 0.2 seconds.
            /// </summary>
            [Header("Smoothing")]
            public float weightTransitionSpeed = 5f;
            /// <summary>
            /// Upper bound on how far a reaching hand's effector may be from its target; the arm
            /// chain's own length lowers it further in HandleReachingState.
            /// </summary>
            public float reachDistance = 2f;
            /// <summary>
            /// Local-space units per second that a reaching hand's next position moves toward its
            /// target.
            /// </summary>
            public float reachSpeed = 5f;

            /// <summary>
            /// Looked up once in Initialize; a name with no matching layer leaves that side's index
            /// at -1, which turns off its layer weights and most of its crossfades.
            /// </summary>
            [Header("Upper Body Animation")]
            public string leftArmLayerName = "LeftArm";
            public string rightArmLayerName = "RightArm";
            /// <summary>
            /// Hashed in Initialize; only UpdateLayerWeight uses them, setting the value to 0 while
            /// the hand is Holding.
            /// </summary>
            public string leftArmIndexParam = "LeftArmIndex";
            public string rightArmIndexParam = "RightArmIndex";
            /// <summary>
            /// Lerp rate for the arm layer weight; at 60 frames per second a speed of 3 closes
            /// about 5 percent of the remaining gap each frame.
            /// </summary>
            public float layerWeightTransitionSpeed = 3f;

            [Header("Camera Aiming")]
            public bool enableCameraAiming = true;
            /// <summary>
            /// Fraction of the way from the rest position to the computed aim position where a
            /// holding hand settles; 0.7 places it 70 percent of the way toward the aim point.
            /// </summary>
            public float cameraAimInfluence = 0.7f;
            public float cameraAimTransitionSpeed = 8f;
            /// <summary>
            /// Distance from the pawn's origin along the aim direction where the aim point sits,
            /// before height and side offsets are added.
            /// </summary>
            public float aimDistanceFromBody = 0.8f;
            /// <summary>
            /// Sideways offset of each hand from the aim line, lerped from this value to
            /// handSeparationOffsetMax by separationOffsetCurve; with both at 0.15 the curve has no
            /// effect.
            /// </summary>
            public float handSeparationOffset = 0.15f;
            public float handSeparationOffsetMax = 0.15f;
            /// <summary>
            /// Minimum dot product between the flattened aim direction and the pawn's flattened
            /// forward; below it the aim direction is pulled toward forward. A dot of 0.25 is an
            /// angle of about 75.5 degrees.
            /// </summary>
            [Range(-1f, 1f)]
            public float cameraAimClampDotThreshold = 0.25f;

            /// <summary>
            /// Evaluated at the vertical influence of the aim, from 0 when level or aiming down to
            /// 1 when aiming straight up.
            /// </summary>
            public AnimationCurve separationOffsetCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            /// <summary>
            /// Vertical offset added to the aim point, lerped from minHeightOffset when aiming
            /// level or downward to maxHeightOffset when aiming straight up.
            /// </summary>
            public float maxHeightOffset = 0.4f;
            public float minHeightOffset = -0.2f;
            public float heightInfluence = 0.5f;

            [Header("Casting Transitions")]
            public float castTransitionDuration = 0.1f;
            public float castPrimingTransitionDuration = 0.5f;
            /// <summary>
            /// Seconds a hand spends in PostCast before HandlePostCastState returns it to Holding
            /// or Idle.
            /// </summary>
            public float postCastTransitionDuration = 0.5f;

            /// <summary>
            /// getUpAnimationDuration is how long both hands stay in Waiting after leaving ragdoll
            /// before they go to Idle, or to Holding when they have a prop.
            /// </summary>
            [Header("Ragdoll Transition")]
            public float getUpAnimationDuration = 2f;
            
            /// <summary>
            /// At 60 frames per second a speed of 15 gives a Lerp factor of 0.25 per frame.
            /// </summary>
            [Header("Hand Rotation Override")]
            [Tooltip("Speed at which hand rotations lerp towards their target rotation.")]
            public float handRotationLerpSpeed = 15f;
        }

        /// <summary>
        /// Held by reference and read every frame, so changes made to the same Settings instance
        /// take effect right away.
        /// </summary>
        private Settings _settings;
        
        // Components
        private PawnPropInteractions _pawnPropInteractions;
        
        // IK References
        private FullBodyBipedIK _ik;
        /// <summary>
        /// Re-read from the solver by ApplyIKWeights if any of them is null.
        /// </summary>
        private IKEffector _leftHandEffector, _rightHandEffector;
        private FBIKChain _leftArmChain, _rightArmChain;
        
        // Target positions
        private Vector3 _leftHandOriginalPosition;
        /// <summary>
        /// Rest pose of the effector targets in their parent's local space, captured once in
        /// Initialize; idle, waiting and post-cast hands ease back to these positions.
        /// </summary>
        private Vector3 _rightHandOriginalPosition;
        private Quaternion _leftHandOriginalRotation;
        private Quaternion _rightHandOriginalRotation;
        /// <summary>
        /// Local-space positions computed by the state handlers in each update and written to the
        /// effector targets by ApplyIKWeights, but only on the authority.
        /// </summary>
        private Vector3 _nextLeftHandPosition;
        private Vector3 _nextRightHandPosition;
        /// <summary>
        /// Optional rotation overrides; null means the hand eases back to its original local
        /// rotation.
        /// </summary>
        private Quaternion? _leftHandTargetRotation;
        private Quaternion? _rightHandTargetRotation;

        /// <summary>
        /// Mutable data for each hand; the handlers and SetHandState write to these, and the public
        /// accessors expose the same instances.
        /// </summary>
        private readonly HandStateData _leftHandState = new HandStateData();
        private readonly HandStateData _rightHandState = new HandStateData();

        // Animation layer hashes
        private int _leftArmLayerIndex = -1;
        /// <summary>
        /// Both layer indices stay -1 unless Initialize finds the named layers; -1 makes
        /// UpdateLayerWeight skip that side, and it also makes the Casting, CastingLoop, Priming
        /// and ExplicitTarget crossfades skip.
        /// </summary>
        private int _rightArmLayerIndex = -1;
        private int _leftArmIndexParamHash;
        private int _rightArmIndexParamHash;

        // Camera aiming
        private Vector3? _cameraAimTarget = null;
        /// <summary>
        /// Refreshed from the blackboard in UpdateGlobalConditions; _isCameraAiming only mirrors
        /// whether the target has a value.
        /// </summary>
        private bool _isCameraAiming = false;

        /// <summary>
        /// Source of the pawn, view, blackboard and authority flag below; Initialize must assign it
        /// before any other member runs.
        /// </summary>
        private PawnViewStateMachine _stateMachine;
        
        private Pawn Pawn => _stateMachine.Pawn;
        private PawnView View => _stateMachine.View;
        private PawnBlackboard Blackboard => _stateMachine.Pawn.Blackboard;
        private bool HasAuthority => _stateMachine.Pawn.HasAuthority;

        // Public events
        public event Action<HandSide, HandState, HandState> OnHandStateChanged;
        /// <summary>
        /// OnHandStateExited fires before the transition, and these two fire after the animator
        /// crossfade, even when the new state equals the old one.
        /// </summary>
        public event Action<HandSide, HandState> OnHandStateEntered;
        public event Action<HandSide, HandState> OnHandStateExited;
        /// <summary>
        /// Set by OnEnterState and OnExitState; UpdateComponent and LateUpdateComponent do nothing
        /// while it is false.
        /// </summary>
        public bool IsActive { get; set; }
        public HandStateData LeftHandState => _leftHandState;
        public HandStateData RightHandState => _rightHandState;
        #endregion
        
        /// <summary>
        /// Must run before the update methods. If FullBodyBipedIK is missing, it logs and returns
        /// before caching the effectors or subscribing ApplyIKWeights, and UpdateComponent then
        /// exits early because _ik is null. A missing blackboard is only logged.
        /// </summary>
        public void Initialize(PawnViewStateMachine stateMachine, Settings settings)
        {
            _stateMachine = stateMachine;
            _settings = settings;
            _pawnPropInteractions = Pawn.PropInteractions;
            _ik = View.FullBodyBipedIK;
            
            if(Blackboard == null)
                Debug.LogError("HandIKComponent: Could not find PawnBlackboard component.");
            
            if (_ik == null)
            {
                Debug.LogError("HandIKComponent: Could not find FullBodyBipedIK component.");
                return;
            }
            
            // Get IK references
            _leftArmChain = _ik.solver.leftArmChain;
            _rightArmChain = _ik.solver.rightArmChain;
            _leftHandEffector = _ik.solver.leftHandEffector;
            _rightHandEffector = _ik.solver.rightHandEffector;
            
            // Store original targets
            _leftHandOriginalPosition = _leftHandEffector.target.localPosition;
            _rightHandOriginalPosition = _rightHandEffector.target.localPosition;
            _leftHandOriginalRotation = _leftHandEffector.target.localRotation;
            _rightHandOriginalRotation = _rightHandEffector.target.localRotation;
            
            // Initialize hand states
            InitializeHandState(_leftHandState, _leftHandOriginalPosition);
            InitializeHandState(_rightHandState, _rightHandOriginalPosition);
            
            // Seeding the next positions with the rest pose means the first ApplyIKWeights call
            // writes the targets back to where they already are.
            _nextLeftHandPosition = _leftHandOriginalPosition;
            _nextRightHandPosition = _rightHandOriginalPosition;
            
            // Cache animation layer hashes
            _leftArmIndexParamHash = Animator.StringToHash(_settings.leftArmIndexParam);
            _rightArmIndexParamHash = Animator.StringToHash(_settings.rightArmIndexParam);
            
            // Unity's GetLayerIndex returns -1 for an unknown layer name, which the guards here
            // and in UpdateLayerWeight rely on; layers start at weight 0 so arm animations have no
            // effect until a state raises TargetLayerWeight.
            if (View.NetworkAnimator?.animator != null)
            {
                Animator animator = View.NetworkAnimator.animator;
                _leftArmLayerIndex = animator.GetLayerIndex(_settings.leftArmLayerName);
                _rightArmLayerIndex = animator.GetLayerIndex(_settings.rightArmLayerName);
                
                // Initialize layer weights to 0
                if (_leftArmLayerIndex != -1)
                    animator.SetLayerWeight(_leftArmLayerIndex, 0f);
                
                if (_rightArmLayerIndex != -1)
                    animator.SetLayerWeight(_rightArmLayerIndex, 0f);
            }
            
            // ApplyIKWeights runs when the state machine raises OnPuppetReadIK; OnEnterState and
            // OnExitState also add and remove this handler.
            _stateMachine.OnPuppetReadIK += ApplyIKWeights;
        }
        
        /// <summary>
        /// Puts a hand at rest: every position is set to the original one, both states are set to
        /// Idle and every weight is set to 0.
        /// </summary>
        private void InitializeHandState(HandStateData state, Vector3 originalPosition)
        {
            state.OriginalPosition = originalPosition;
            state.CurrentPosition = originalPosition;
            state.TargetPosition = originalPosition;
            state.CurrentState = HandState.Idle;
            state.PreviousState = HandState.Idle;
            state.CurrentIKWeight = 0f;
            state.TargetIKWeight = 0f;
            state.CurrentLayerWeight = 0f;
            state.TargetLayerWeight = 0f;
        }
        
        // Public API
        public void SetHandState(HandSide side, HandState newState, object stateData = null, float stateTime = 0f, bool isMainHand = true)
        {
            // Every public method and handler changes state through this path. The order is: the
            // exited event with the old state, TransitionTo, ApplyStateData to copy the payload,
            // an animator crossfade chosen by the new state, then the entered and changed events.
            // Nothing is skipped when the state is unchanged. stateTime becomes the fixed time
            // offset, in seconds, into the destination animation, and isMainHand chooses between
            // main-hand and OffHand animation names.
            var state = GetHandState(side);
            var oldState = state.CurrentState;
            
            OnHandStateExited?.Invoke(side, oldState);
            
            // ApplyStateData runs after TransitionTo so the payload lands on the data for the new
            // state.
            state.TransitionTo(newState);
            ApplyStateData(side, newState, stateData);
            
            // Play state for animator based on new target state
            Animator animator = View.NetworkAnimator?.animator;
            // Without an animator the state still changes and the events still fire; only the
            // crossfades and the weight setup below are skipped.
            if (animator != null)
            {
                // The 0.5 IK weight is only a starting point, because HandleCastingState sets
                // TargetIKWeight to 0 on the next UpdateHandIK and the weight then moves down from
                // 0.5. StateTime is zeroed so the cast duration in HandleCastingState counts from
                // this call.
                if (newState == HandState.Casting)
                {
                    // Initialize weight for cast transition
                    state.CurrentIKWeight = 0.5f;
                    state.TargetIKWeight = 1f;
                    state.StateTime = 0f;
                    var layerIndex = side == HandSide.Left ? _leftArmLayerIndex : _rightArmLayerIndex;
                    var targetStateName = GetAnimationStateNameForCast(state.CastingType, isMainHand);
                    if(layerIndex != -1 && !string.IsNullOrEmpty(targetStateName))
                    {
                        animator.CrossFadeInFixedTime(targetStateName, _settings.castTransitionDuration, layerIndex, stateTime);
                    }
                }
                else if (newState == HandState.CastingLoop)
                {
                    // Initialize weight for cast transition
                    state.CurrentIKWeight = 0.5f;
                    state.TargetIKWeight = 1f;
                    var layerIndex = side == HandSide.Left ? _leftArmLayerIndex : _rightArmLayerIndex;
                    // The loop type comes from LoopCastingType, which ApplyStateData has just set
                    // when the payload was a CastingLoopAnimationType.
                    var targetStateName = GetAnimationStateNameForLoop(state.LoopCastingType, isMainHand);
                    if(layerIndex != -1 && !string.IsNullOrEmpty(targetStateName))
                    {
                        animator.CrossFadeInFixedTime(targetStateName, _settings.castTransitionDuration, layerIndex, stateTime);
                    }
                }
                else if (newState == HandState.Priming)
                {
                    // Initialize weight for cast transition
                    state.CurrentIKWeight = 0.5f;
                    state.TargetIKWeight = 1f;
                    var layerIndex = side == HandSide.Left ? _leftArmLayerIndex : _rightArmLayerIndex;
                    // Priming passes the state itself, so the lookup only chooses between the
                    // main-hand and OffHand priming loop; this crossfade uses
                    // castPrimingTransitionDuration, 0.5 seconds by default.
                    var targetStateName = GetAnimationStateNameForPriming(newState, isMainHand);
                    if(layerIndex != -1 && !string.IsNullOrEmpty(targetStateName))
                    {
                        animator.CrossFadeInFixedTime(targetStateName, _settings.castPrimingTransitionDuration, layerIndex, stateTime);
                    }
                }
                else if (newState == HandState.PostCast)
                {
                    // PostCast crossfades by hash to the fixed state name "Hold Tree" over 0.25
                    // seconds, not to a name derived from the casting type.
                    var layerIndex = side == HandSide.Left ? _leftArmLayerIndex : _rightArmLayerIndex;
                    int idleStateNameHash = Animator.StringToHash("Hold Tree");
                    animator.CrossFadeInFixedTime(idleStateNameHash, 0.25f, layerIndex, stateTime);
                }
                else if (newState == HandState.ExplicitTarget)
                {
                    // ExplicitTarget only crossfades when the payload named an animation; a plain
                    // position leaves the arm layer animation as it is.
                    if(state.ExplicitTargetAnim != ExplicitTargetAnimationType.None)
                    {
                        var layerIndex = side == HandSide.Left ? _leftArmLayerIndex : _rightArmLayerIndex;
                        var targetStateName = GetAnimationStateNameForExplicitTarget(state.ExplicitTargetAnim);
                        if(layerIndex != -1 && !string.IsNullOrEmpty(targetStateName))
                        {
                            animator.CrossFadeInFixedTime(targetStateName, _settings.castTransitionDuration, layerIndex, stateTime);
                        }
                    }
                }
            }
            
            OnHandStateEntered?.Invoke(side, newState);
            OnHandStateChanged?.Invoke(side, oldState, newState);
        }
        
        /// <summary>
        /// Copies the payload onto the hand's data according to the new state. A payload of the
        /// wrong type, or null, leaves that state's fields unchanged, so entering Reaching without
        /// a Transform keeps the previous ReachTarget. States not listed here take no payload.
        /// </summary>
        private void ApplyStateData(HandSide side, HandState state, object data)
        {
            var handState = GetHandState(side);
            
            switch (state)
            {
                case HandState.Reaching:
                    if (data is Transform target)
                        handState.ReachTarget = target;
                    break;
                    
                case HandState.ExplicitTarget:
                    // ExplicitTarget accepts three payload shapes: a bare Vector3, a (position,
                    // snap, animation) tuple as SetHandTargetPositions sends, or a (position,
                    // snap) pair. The positional patterns on object match the boxed ValueTuple by
                    // its ITuple element count, so the three-element pattern cannot match a pair.
                    if (data is Vector3 explicitPos) // just position
                    {
                        handState.ExplicitTargetPosition = explicitPos;
                        handState.SnapToTarget = false;
                        handState.ExplicitTargetAnim = ExplicitTargetAnimationType.None;
                    }
                    else if (data is (Vector3 pos, bool snap, ExplicitTargetAnimationType anim)) // position, snap, anim
                    {
                        handState.ExplicitTargetPosition = pos;
                        handState.SnapToTarget = snap;
                        handState.ExplicitTargetAnim = anim;
                    }
                    else if (data is (Vector3 pos2, bool snap2)) // position, snap (animation none)
                    {
                        handState.ExplicitTargetPosition = pos2;
                        handState.SnapToTarget = snap2;
                        handState.ExplicitTargetAnim = ExplicitTargetAnimationType.None;
                    }
                    break;
                    
                case HandState.Casting:
                    if (data is CastingAnimationType castingType)
                    {
                        handState.CastingType = castingType;
                    }
                    break;
                    
                case HandState.CastingLoop:
                    if (data is CastingLoopAnimationType loopType)
                    {
                        handState.LoopCastingType = loopType;
                    }
                    break;
                    
                // HandleWaitingState compares WaitingDuration against StateTime, and
                // CompleteWaiting enters the stored follow-up state.
                case HandState.Waiting:
                    if (data is WaitingStateData waitData)
                    {
                        handState.WaitingDuration = waitData.duration;
                        handState.TargetStateAfterWaiting = waitData.targetStateAfterWaiting;
                    }
                    break;
            }
        }
        
        /// <summary>
        /// Any side other than Left maps to the right hand.
        /// </summary>
        private HandStateData GetHandState(HandSide side) => side == HandSide.Left ? _leftHandState : _rightHandState;
        
        public HandState GetCurrentHandState(HandSide side) => GetHandState(side).CurrentState;
        
        public bool IsHandInState(HandSide side, HandState state) => GetHandState(side).IsInState(state);
        
        /// <summary>
        /// A null side leaves that hand alone unless it is in ExplicitTarget, in which case it goes
        /// back to Idle. One snap flag applies to both hands. Each call with a value enters
        /// ExplicitTarget again, which replays the events and any crossfade.
        /// </summary>
        public void SetHandTargetPositions(Vector3? left, Vector3? right, bool snap = false, ExplicitTargetAnimationType leftAnim = ExplicitTargetAnimationType.None, ExplicitTargetAnimationType rightAnim = ExplicitTargetAnimationType.None)
        {
            if (left.HasValue)
            {
                SetHandState(HandSide.Left, HandState.ExplicitTarget, (left.Value, snap, leftAnim));
            }
            else
            {
                if (IsHandInState(HandSide.Left, HandState.ExplicitTarget))
                    SetHandState(HandSide.Left, HandState.Idle);
            }

            if (right.HasValue)
            {
                SetHandState(HandSide.Right, HandState.ExplicitTarget, (right.Value, snap, rightAnim));
            }
            else
            {
                if (IsHandInState(HandSide.Right, HandState.ExplicitTarget))
                    SetHandState(HandSide.Right, HandState.Idle);
            }
        }
        
        /// <summary>
        /// Only hands in ExplicitTarget go back to Idle; hands in other states are untouched.
        /// </summary>
        public void ClearHandTargets()
        {
            if (IsHandInState(HandSide.Left, HandState.ExplicitTarget))
                SetHandState(HandSide.Left, HandState.Idle);
            if (IsHandInState(HandSide.Right, HandState.ExplicitTarget))
                SetHandState(HandSide.Right, HandState.Idle);
        }
        
        /// <summary>
        /// Picks one Idle hand to reach with: the only Idle one, or the one whose effector is
        /// strictly closer to the target. For example, left at 0.4 and right at 0.6 picks left, and
        /// equal distances pick right. If neither hand is Idle nothing happens, so holding or
        /// casting hands are not redirected.
        /// </summary>
        public void ReachTowards(Transform target)
        {
            if (target == null) return;
            
            var leftPos = _leftHandEffector.position;
            var rightPos = _rightHandEffector.position;
            var targetPos = target.position;
            
            bool leftAvailable = IsHandInState(HandSide.Left, HandState.Idle);
            bool rightAvailable = IsHandInState(HandSide.Right, HandState.Idle);
            
            if (!leftAvailable && !rightAvailable) return;
            
            if (leftAvailable && (!rightAvailable || Vector3.Distance(leftPos, targetPos) < Vector3.Distance(rightPos, targetPos)))
            {
                SetHandState(HandSide.Left, HandState.Reaching, target);
            }
            else if (rightAvailable)
            {
                SetHandState(HandSide.Right, HandState.Reaching, target);
            }
        }
        
        /// <summary>
        /// Only hands still in Reaching go back to Idle.
        /// </summary>
        public void StopReaching()
        {
            if (IsHandInState(HandSide.Left, HandState.Reaching))
                SetHandState(HandSide.Left, HandState.Idle);
            if (IsHandInState(HandSide.Right, HandState.Reaching))
                SetHandState(HandSide.Right, HandState.Idle);
        }
        
        /// <summary>
        /// Sends any hand in Casting, CastingLoop, PostCast or Priming straight to Idle, even when
        /// it holds a prop; UpdateHoldingStatus then moves a hand with a prop from Idle to Holding
        /// on the next update.
        /// </summary>
        public void ForceResetCastingState()
        {
            if (IsHandInState(HandSide.Left, HandState.Casting) || IsHandInState(HandSide.Left, HandState.CastingLoop) || IsHandInState(HandSide.Left, HandState.PostCast) || IsHandInState(HandSide.Left, HandState.Priming))
                SetHandState(HandSide.Left, HandState.Idle);
            if (IsHandInState(HandSide.Right, HandState.Casting) || IsHandInState(HandSide.Right, HandState.CastingLoop) || IsHandInState(HandSide.Right, HandState.PostCast) || IsHandInState(HandSide.Right, HandState.Priming))
                SetHandState(HandSide.Right, HandState.Idle);
        }
        
        /// <summary>
        /// The hand stays in Waiting with zero weights until its StateTime reaches duration, then
        /// CompleteWaiting enters targetStateAfterWaiting.
        /// </summary>
        public void SetHandToWait(HandSide side, float duration, HandState targetStateAfterWaiting)
        {
            var waitingData = new WaitingStateData(duration, targetStateAfterWaiting);
            SetHandState(side, HandState.Waiting, waitingData);
        }

        public void SetBothHandsToWait(float duration, HandState targetStateAfterWaiting)
        {
            SetHandToWait(HandSide.Left, duration, targetStateAfterWaiting);
            SetHandToWait(HandSide.Right, duration, targetStateAfterWaiting);
        }
        
        /// <summary>
        /// Overrides persist until cleared; UpdateComponent eases the effector target's local
        /// rotation toward them each frame.
        /// </summary>
        public void SetHandRotationOverride(HandSide side, Vector3 euler)
        {
            if (side == HandSide.Left)
                _leftHandTargetRotation = Quaternion.Euler(euler);
            else
                _rightHandTargetRotation = Quaternion.Euler(euler);
        }
        
        public void SetHandsRotationOverrides(Vector3 leftEuler, Vector3 rightEuler)
        {
            _leftHandTargetRotation = Quaternion.Euler(leftEuler);
            _rightHandTargetRotation = Quaternion.Euler(rightEuler);
        }
        
        /// <summary>
        /// Clearing lets the hand ease back to the rotation captured in Initialize rather than snap
        /// to it.
        /// </summary>
        public void ClearHandRotationOverride(HandSide side)
        {
            if (side == HandSide.Left)
                _leftHandTargetRotation = null;
            else
                _rightHandTargetRotation = null;
        }
        
        public void ClearHandsRotationOverrides()
        {
            _leftHandTargetRotation = null;
            _rightHandTargetRotation = null;
        }
        
        // Lifecycle methods
        public void OnEnterState(IState fromState = null)
        {
            // Entering while the current state is ViewStatePolymorphed does nothing: IsActive, the
            // IK subscription and the casting event subscriptions all stay as they were.
            if (_stateMachine.CurrentState is ViewStatePolymorphed)
                return;

            IsActive = true;
            _stateMachine.OnPuppetReadIK += ApplyIKWeights;
            // Runs after IsActive is set, so a hand left casting by an interrupted transition
            // starts this state in Idle.
            ForceResetCastingState(); // clean up any previous casting state in the case of transitions interrupting it
            
            if(View != null)
            {
                // Subscribe to casting trigger events
                View.OnCastingAnimationTriggered += OnCastingAnimationTriggered;
                View.OnCastingAnimationFreeHandTriggered += OnCastingAnimationFreeHandTriggered;
                View.OnCastingAnimationStopped += OnCastingAnimationStopped;
                View.OnCastingLoopAnimationStarted += OnCastingLoopAnimationStarted;
                View.OnCastingLoopAnimationStopped += OnCastingLoopAnimationStopped;
                View.OnCastingPrimingStarted += OnCastingPrimingStarted;
                View.OnCastingPrimingStopped += OnCastingPrimingStopped;
            }
        }
        
        /// <summary>
        /// Explicit targets survive a move into ViewStateLedgeMantle, and any other exit clears
        /// them. Reaching always stops, and ApplyIKWeights and the casting events are unsubscribed,
        /// so casting events no longer change hand states while the component is inactive.
        /// </summary>
        public void OnExitState(IState toState = null)
        {
            IsActive = false;
            
            if (toState is not ViewStateLedgeMantle)
            {
                ClearHandTargets();
            }

            StopReaching();
            _stateMachine.OnPuppetReadIK -= ApplyIKWeights;
            
            if(View != null)
            {
                // Unsubscribe from casting trigger events
                View.OnCastingAnimationTriggered -= OnCastingAnimationTriggered;
                View.OnCastingAnimationFreeHandTriggered -= OnCastingAnimationFreeHandTriggered;
                View.OnCastingAnimationStopped -= OnCastingAnimationStopped;
                View.OnCastingLoopAnimationStarted -= OnCastingLoopAnimationStarted;
                View.OnCastingLoopAnimationStopped -= OnCastingLoopAnimationStopped;
                View.OnCastingPrimingStarted -= OnCastingPrimingStarted;
                View.OnCastingPrimingStopped -= OnCastingPrimingStopped;
            }
        }
        
        /// <summary>
        /// Exit runs before enter, each only when its state is non-null, and each receives the
        /// other state so the ledge-mantle and polymorph checks see the correct one.
        /// </summary>
        public void OnStateTransition(IState fromState, IState toState)
        {
            if (fromState != null) OnExitState(toState);
            if (toState != null) OnEnterState(fromState);
        }
        // IStateComponent methods which this class uses
        public void UpdateComponent()
        {
            // The order matters. Holding status and the aim target are refreshed first so the
            // handlers see them, and emotes take their own weight fade and return. An input lock
            // returns before hand positions, rotations and the blackboard are touched. The
            // blackboard write comes last so it carries the weights after this frame's
            // MoveTowards.
            if (!IsActive || _ik == null || _pawnPropInteractions == null)
                return;
            
            UpdateGlobalConditions();
            
            if (_stateMachine.CurrentState is ViewStateEmote)
            {
                HandleEmoteState();
                return;
            }

            // Returning here also stops StateTime from advancing, so timed states such as Casting,
            // PostCast and Waiting pause while the lock is held.
            if (Pawn.InputLock > 0) return;
            
            UpdateHandIK(HandSide.Left, _leftHandState, ref _nextLeftHandPosition, _leftHandOriginalPosition);
            UpdateHandIK(HandSide.Right, _rightHandState, ref _nextRightHandPosition, _rightHandOriginalPosition);
            
            // Apply hand rotations using lerp
            Quaternion leftTargetRotation = _leftHandTargetRotation ?? _leftHandOriginalRotation;
            Quaternion rightTargetRotation = _rightHandTargetRotation ?? _rightHandOriginalRotation;
            
            // Quaternion.Lerp clamps its factor at 1, so with a speed of 15 at 60 frames per
            // second each frame covers a quarter of the remaining angle, and a very long frame
            // snaps straight to the target.
            _leftHandEffector.target.localRotation = Quaternion.Lerp(
                _leftHandEffector.target.localRotation, 
                leftTargetRotation, 
                Time.deltaTime * _settings.handRotationLerpSpeed);
                
            _rightHandEffector.target.localRotation = Quaternion.Lerp(
                _rightHandEffector.target.localRotation, 
                rightTargetRotation, 
                Time.deltaTime * _settings.handRotationLerpSpeed);
            
            // Only the authority writes these values; other peers leave the blackboard untouched
            // here.
            if (HasAuthority) {
                Blackboard.LeftHandWeight = _leftHandState.CurrentIKWeight;
                Blackboard.RightHandWeight = _rightHandState.CurrentIKWeight;
            }
        }
        
        /// <summary>
        /// Runs only on the authority, and only when an animator exists. It forces the layer target
        /// to 0 for emotes, for explicit targets without an animation and for waiting hands, then
        /// eases each layer. Emotes return from UpdateComponent before the handlers run, so this is
        /// where their arm layers fade out.
        /// </summary>
        public void LateUpdateComponent()
        {
            if (!IsActive || View.NetworkAnimator?.animator == null)
                return;

            if (!HasAuthority)
                return;
            
            bool isEmote = _stateMachine.CurrentState is ViewStateEmote;
                
            if (isEmote ||
                (IsHandInState(HandSide.Left, HandState.ExplicitTarget) && _leftHandState.ExplicitTargetAnim == ExplicitTargetAnimationType.None) ||
                IsHandInState(HandSide.Left, HandState.Waiting)) {
                _leftHandState.TargetLayerWeight = 0f;
            }
            
            if (isEmote ||
                (IsHandInState(HandSide.Right, HandState.ExplicitTarget) && _rightHandState.ExplicitTargetAnim == ExplicitTargetAnimationType.None) ||
                IsHandInState(HandSide.Right, HandState.Waiting)) {
                _rightHandState.TargetLayerWeight = 0f;
            }
            
            UpdateLayerWeight(HandSide.Left);
            UpdateLayerWeight(HandSide.Right);
        }

        
        public void FixedUpdateComponent()
        {
            // No fixed update needed for hand IK
        }
        
        // Private methods
        private void UpdateGlobalConditions()
        {
            // With aiming disabled, the target is forced to null whatever the blackboard holds.
            _cameraAimTarget = _settings.enableCameraAiming ? Pawn.Blackboard.AimTargetPosition : null;
            _isCameraAiming = _cameraAimTarget.HasValue;
            
            UpdateHoldingStatus(HandSide.Left);
            UpdateHoldingStatus(HandSide.Right);
        }
        
        /// <summary>
        /// Only moves a hand between Idle and Holding: a prop appearing turns Idle into Holding,
        /// and losing it turns Holding into Idle. Hands in any other state keep that state until
        /// their handler or an event ends it, and this check then applies on the next update.
        /// </summary>
        private void UpdateHoldingStatus(HandSide side)
        {
            PropMuscle propMuscle = side == HandSide.Left ? _pawnPropInteractions.LeftHandPropMuscle : _pawnPropInteractions.RightHandPropMuscle;
            bool isHoldingProp = propMuscle != null && propMuscle.activeProp != null;
            
            if (isHoldingProp && IsHandInState(side, HandState.Idle))
            {
                SetHandState(side, HandState.Holding);
            }
            else if (!isHoldingProp && IsHandInState(side, HandState.Holding))
            {
                SetHandState(side, HandState.Idle);
            }
        }
        
        /// <summary>
        /// Advances StateTime, lets the current state's handler set the target weights and the next
        /// position, then moves the IK weight toward its target by weightTransitionSpeed per
        /// second. A handler that calls SetHandState changes the state during this call, and the
        /// MoveTowards still runs with whatever target was left.
        /// </summary>
        private void UpdateHandIK(HandSide side, HandStateData handState, ref Vector3 nextPosition, Vector3 originalPosition)
        {
            handState.StateTime += Time.deltaTime;
            
            switch (handState.CurrentState)
            {
                case HandState.Idle:
                    HandleIdleState(handState, ref nextPosition, originalPosition);
                    break;
                    
                case HandState.Holding:
                    HandleHoldingState(side, handState, ref nextPosition, originalPosition);
                    break;
                    
                case HandState.Reaching:
                    HandleReachingState(side, handState, ref nextPosition, originalPosition);
                    break;
                
                case HandState.Priming:
                    HandlePrimingState(side, handState, ref nextPosition);
                    break;
                
                case HandState.Casting:
                    HandleCastingState(side, handState, ref nextPosition);
                    break;
                    
                case HandState.CastingLoop:
                    HandleCastingLoopState(side, handState, ref nextPosition);
                    break;
                    
                case HandState.ExplicitTarget:
                    HandleExplicitTargetState(handState, ref nextPosition);
                    break;
                    
                case HandState.PostCast:
                    HandlePostCastState(side, handState, ref nextPosition, originalPosition);
                    break;
                    
                case HandState.Waiting:
                    HandleWaitingState(side, handState, ref nextPosition, originalPosition);
                    break;
            }
            
            // Smooth weight transitions
            handState.CurrentIKWeight = Mathf.MoveTowards(
                handState.CurrentIKWeight, 
                handState.TargetIKWeight, 
                Time.deltaTime * _settings.weightTransitionSpeed);
        }
        
        /// <summary>
        /// Zeroes the current IK weights but not the targets, so a hand whose state still wants IK
        /// ramps back up from 0, taking about 0.2 seconds at the default speed.
        /// </summary>
        public void OnHandItemSwapped()
        {
            // Reset hand weights
            _rightHandState.CurrentIKWeight = 0f;
            _leftHandState.CurrentIKWeight = 0f;
        }
        
        /// <summary>
        /// The same reset as OnHandItemSwapped, applied to the right hand only.
        /// </summary>
        public void OnMainHandSlotChanged()
        {
            // Reset hand weights
            _rightHandState.CurrentIKWeight = 0f;
        }
        
        /// <summary>
        /// Idle releases both the IK and the layer weight and eases the next position back to rest,
        /// so the next state starts near the rest pose.
        /// </summary>
        private void HandleIdleState(HandStateData handState, ref Vector3 nextPosition, Vector3 originalPosition)
        {
            handState.TargetIKWeight = 0f;
            handState.TargetLayerWeight = 0f;
            nextPosition = Vector3.Lerp(nextPosition, originalPosition, Time.deltaTime * _settings.weightTransitionSpeed);
        }
        
        /// <summary>
        /// Holding keeps full IK and layer weight; the hand tracks the camera aim point while one
        /// exists and otherwise eases back to its rest position.
        /// </summary>
        private void HandleHoldingState(HandSide side, HandStateData handState, ref Vector3 nextPosition, Vector3 originalPosition)
        {
            handState.TargetIKWeight = 1f;
            handState.TargetLayerWeight = 1f;
            
            if (_isCameraAiming)
            {
                ApplyCameraAimingToHand(side, ref nextPosition, originalPosition);
            }
            else
            {
                nextPosition = Vector3.Lerp(nextPosition, originalPosition, Time.deltaTime * _settings.weightTransitionSpeed);
            }
        }
        
        /// <summary>
        /// Falls back to Idle if the target is gone, inactive in the hierarchy, or farther away
        /// than the smaller of reachDistance and the arm chain length. For example, a chain of 0.58
        /// with reachDistance 2 gives a 0.58 limit, so a target 0.7 away ends the reach. Within
        /// range the arm layer is released and the hand moves toward the target at reachSpeed.
        /// </summary>
        private void HandleReachingState(HandSide side, HandStateData handState, ref Vector3 nextPosition, Vector3 originalPosition)
        {
            var effector = side == HandSide.Left ? _leftHandEffector : _rightHandEffector;
            
            if (handState.ReachTarget == null || !handState.ReachTarget.gameObject.activeInHierarchy)
            {
                SetHandState(side, HandState.Idle);
                return;
            }
            
            float distance = Vector3.Distance(effector.position, handState.ReachTarget.position);
            var armChain = side == HandSide.Left ? _leftArmChain : _rightArmChain;
            float maxReach = Mathf.Min(_settings.reachDistance, CalculateChainLength(armChain));
            
            if (distance <= maxReach)
            {
                handState.TargetIKWeight = 1f;
                handState.TargetLayerWeight = 0f;
                var localTarget = effector.target.parent.InverseTransformPoint(handState.ReachTarget.position);
                nextPosition = Vector3.MoveTowards(nextPosition, localTarget, Time.deltaTime * _settings.reachSpeed);
            }
            else
            {
                SetHandState(side, HandState.Idle);
            }
        }
        
        /// <summary>
        /// Gives the pose to the arm animation: the IK weight heads to 0 and the next position is
        /// copied from the animated hand bone, so the IK target already sits at the hand when the
        /// weight rises again.
        /// </summary>
        private void HandlePrimingState(HandSide side, HandStateData handState, ref Vector3 nextPosition)
        {
            handState.TargetIKWeight = 0f;
            handState.TargetLayerWeight = 1f;
            var effector = side == HandSide.Left ? _leftHandEffector : _rightHandEffector;
            nextPosition = effector.target.parent.InverseTransformPoint(effector.bone.position);
        }

        /// <summary>
        /// Uses the same handover as priming, plus a timer: after the duration set for the casting
        /// type, or 1 second with no entry, the hand moves to PostCast. When the entry's
        /// doLerpWeight is false, the layer weight is pinned to 1 each frame instead of easing in.
        /// </summary>
        private void HandleCastingState(HandSide side, HandStateData handState, ref Vector3 nextPosition)
        {
            handState.TargetIKWeight = 0f; // Blend to 0 to apply animation pose directly
            handState.TargetLayerWeight = 1f;

            var effector = side == HandSide.Left ? _leftHandEffector : _rightHandEffector;
            nextPosition = effector.target.parent.InverseTransformPoint(effector.bone.position);
            
            // Get cast animation duration
            var castingData = GetCastingAnimation(handState.CastingType);
            float duration = 1f;
            
            if (castingData != null)
            {
                duration = castingData.duration;
                
                if (!castingData.doLerpWeight)
                {
                    handState.CurrentLayerWeight = 1f;
                }
            }
            
            // Auto complete after animation duration
            if (handState.StateTime >= duration)
            {
                SetHandState(side, HandState.PostCast);
            }
        }
        
        /// <summary>
        /// Loop casts have no timer; the hand stays in CastingLoop until an event or a call such as
        /// StopCasting moves it elsewhere.
        /// </summary>
        private void HandleCastingLoopState(HandSide side, HandStateData handState, ref Vector3 nextPosition)
        {
            handState.TargetIKWeight = 0f; // Blend to 0 to apply animation pose directly
            handState.TargetLayerWeight = 1f;

            var effector = side == HandSide.Left ? _leftHandEffector : _rightHandEffector;
            nextPosition = effector.target.parent.InverseTransformPoint(effector.bone.position);
        }
        
        /// <summary>
        /// Without a position this returns early and the previous weights stay. The effector is
        /// chosen by comparing this data object with the left hand's instance. A pending snap
        /// places the next position on the target once and clears the flag; after that the hand
        /// lerps at twice weightTransitionSpeed.
        /// </summary>
        private void HandleExplicitTargetState(HandStateData handState, ref Vector3 nextPosition)
        {
            if (!handState.ExplicitTargetPosition.HasValue)
                return;
            
            handState.TargetIKWeight = 1f;
            bool hasAnimation = handState.ExplicitTargetAnim != ExplicitTargetAnimationType.None;
            handState.TargetLayerWeight = hasAnimation ? 1f : 0f;

            var effector = GetHandState(HandSide.Left) == handState ? _leftHandEffector : _rightHandEffector;
            var localTarget = effector.target.parent.InverseTransformPoint(handState.ExplicitTargetPosition.Value);
            
            if (handState.SnapToTarget)
            {
                nextPosition = localTarget;
                handState.SnapToTarget = false; // Consume the snap flag
            }
            else
            {
                nextPosition = Vector3.Lerp(nextPosition, localTarget, Time.deltaTime * _settings.weightTransitionSpeed * 2f);
            }
        }
        
        /// <summary>
        /// TransitionProgress grows by deltaTime divided by postCastTransitionDuration, so at 0.5
        /// seconds it reaches 1 after half a second. The hand then enters Holding if it has a prop
        /// and Idle if not. Meanwhile the weights head to 1 with a prop and to 0 without one.
        /// </summary>
        private void HandlePostCastState(HandSide side, HandStateData handState, ref Vector3 nextPosition, Vector3 originalPosition)
        {
            handState.TransitionProgress += Time.deltaTime / _settings.postCastTransitionDuration;
            handState.TransitionProgress = Mathf.Clamp01(handState.TransitionProgress);
            
            PropMuscle propMuscle = side == HandSide.Left ? _pawnPropInteractions.LeftHandPropMuscle : _pawnPropInteractions.RightHandPropMuscle;
            bool hasProp = propMuscle != null && propMuscle.activeProp != null;
            
            handState.TargetIKWeight = hasProp ? 1f : 0f;
            handState.TargetLayerWeight = hasProp ? 1f : 0f;
            nextPosition = Vector3.Lerp(nextPosition, originalPosition, Time.deltaTime * _settings.weightTransitionSpeed);
            
            if (handState.TransitionProgress >= 1f)
            {
                SetHandState(side, hasProp ? HandState.Holding : HandState.Idle);
            }
        }
        
        /// <summary>
        /// Waiting releases both weights and eases back to rest for the whole duration, even while
        /// a prop is held; CompleteWaiting then decides the next state.
        /// </summary>
        private void HandleWaitingState(HandSide side, HandStateData handState, ref Vector3 nextPosition, Vector3 originalPosition)
        {
            handState.TargetIKWeight = 0f;
            handState.TargetLayerWeight = 0f;
            
            nextPosition = Vector3.Lerp(nextPosition, originalPosition, Time.deltaTime * _settings.weightTransitionSpeed);
            
            if (handState.StateTime >= handState.WaitingDuration)
            {
                CompleteWaiting(side, handState);
            }
        }
        
        /// <summary>
        /// Emotes put both next positions at rest at once and fade the IK weights to 0 here,
        /// because UpdateComponent returns before UpdateHandIK and its MoveTowards. Hand states are
        /// left unchanged.
        /// </summary>
        private void HandleEmoteState()
        {
            _nextLeftHandPosition = _leftHandOriginalPosition;
            _nextRightHandPosition = _rightHandOriginalPosition;

            _leftHandState.TargetIKWeight = 0f;
            _rightHandState.TargetIKWeight = 0f;
            
            float speed = Time.deltaTime * _settings.weightTransitionSpeed;
            
            _leftHandState.CurrentIKWeight = Mathf.MoveTowards(_leftHandState.CurrentIKWeight, 0f, speed);
            _rightHandState.CurrentIKWeight = Mathf.MoveTowards(_rightHandState.CurrentIKWeight, 0f, speed);

            if (HasAuthority)
            {
                Blackboard.LeftHandWeight = _leftHandState.CurrentIKWeight;
                Blackboard.RightHandWeight = _rightHandState.CurrentIKWeight;
            }
        }

        /// <summary>
        /// Effector and chain references are re-read from the solver if any is missing. Positions
        /// come from this component only on the authority, while weights come from the blackboard
        /// on every peer. Rotation weight follows position weight, and each bend constraint gets
        /// half the hand weight, so a weight of 1 gives 0.5.
        /// </summary>
        private void ApplyIKWeights()
        {
            if (_ik == null) return;
            
            if(_leftHandEffector == null || _rightHandEffector == null || _leftArmChain == null || _rightArmChain == null)
            {
                _leftArmChain = _ik.solver.leftArmChain;
                _rightArmChain = _ik.solver.rightArmChain;
                _leftHandEffector = _ik.solver.leftHandEffector;
                _rightHandEffector = _ik.solver.rightHandEffector;
            }
            
            if (HasAuthority)
            {
                // Apply authority hand positions to the effector targets
                _leftHandEffector.target.localPosition = _nextLeftHandPosition;
                _rightHandEffector.target.localPosition = _nextRightHandPosition;
            }
            
            // Always read the weights from the blackboard, so both authority and spectators apply them
            _leftHandEffector.positionWeight = Blackboard.LeftHandWeight;
            _leftHandEffector.rotationWeight = Blackboard.LeftHandWeight;
            _leftArmChain.bendConstraint.weight = Blackboard.LeftHandWeight/2f;
            
            _rightHandEffector.positionWeight = Blackboard.RightHandWeight;
            _rightHandEffector.rotationWeight = Blackboard.RightHandWeight;
            _rightArmChain.bendConstraint.weight = Blackboard.RightHandWeight/2f;
        }
        
        /// <summary>
        /// A Lerp toward the target layer weight that depends on frame time, skipped when the layer
        /// was not found. While the hand is Holding, the index parameter is held at 0.
        /// </summary>
        private void UpdateLayerWeight(HandSide side)
        {
            var state = GetHandState(side);
            Animator animator = View.NetworkAnimator.animator;
            
            int layerIndex = side == HandSide.Left ? _leftArmLayerIndex : _rightArmLayerIndex;
            int indexParamHash = side == HandSide.Left ? _leftArmIndexParamHash : _rightArmIndexParamHash;
            
            if (layerIndex == -1) return;
            
            state.CurrentLayerWeight = Mathf.Lerp(
                state.CurrentLayerWeight,
                state.TargetLayerWeight,
                Time.deltaTime * _settings.layerWeightTransitionSpeed);
            
            animator.SetLayerWeight(layerIndex, state.CurrentLayerWeight);
            
            // Set index parameter to 0 when holding
            if (IsHandInState(side, HandState.Holding))
            {
                animator.SetFloat(indexParamHash, 0f);
            }
        }
        
        /// <summary>
        /// Builds a world aim point in front of the pawn and converts it to a local target for one
        /// hand. With the defaults, a target 1 up and 1 ahead gives a direction of about (0, 0.71,
        /// 0.71) and an aim point 0.8 along it. The height shifts by about -0.2 + 0.6 × 0.71 ≈
        /// 0.22, and each hand sits 0.15 to its own side.
        /// </summary>
        private void ApplyCameraAimingToHand(HandSide side, ref Vector3 nextPosition, Vector3 originalPosition)
        {
            if (!_cameraAimTarget.HasValue) return;
            
            Vector3 targetPosition = _cameraAimTarget.Value;
            Vector3 characterPosition = Pawn.transform.position;
            Vector3 baseDirection = targetPosition - characterPosition;
            
            Vector3 characterForward = Vector3.ProjectOnPlane(Pawn.transform.forward, Vector3.up);
            Vector3 cameraAimDirection = Vector3.ProjectOnPlane(baseDirection, Vector3.up);
            

            // Clamp aim direction within a cone around the character's forward to prevent hands crossing through the chest
            if (characterForward.sqrMagnitude > 0.1f)
            {
                characterForward.Normalize();
                float dot = Vector3.Dot(cameraAimDirection.normalized, characterForward);
                // For example, forward (0,0,1) and an aim 135 degrees to the side (dot about
                // -0.71) is rebuilt as 0.25 of forward plus its sideways part, normalized to about
                // (0.94, 0, 0.33), keeping the original horizontal length and height.
                if (dot < _settings.cameraAimClampDotThreshold)
                {
                    var clamped = cameraAimDirection.normalized;
                    clamped = (characterForward * _settings.cameraAimClampDotThreshold + Vector3.ProjectOnPlane(clamped, characterForward)).normalized;
                    baseDirection = clamped * cameraAimDirection.magnitude + Vector3.up * baseDirection.y;
                }
            }

            // horizontalDirection still carries the vertical component, which is what makes the
            // height and separation respond to aiming up; any downward aim clamps
            // verticalInfluence to 0 and uses minHeightOffset.
            Vector3 horizontalDirection = baseDirection.normalized;
            Vector3 aimPosition = characterPosition + horizontalDirection * _settings.aimDistanceFromBody;
            
            float verticalInfluence = Mathf.Clamp01(horizontalDirection.y);
            aimPosition.y += Mathf.Lerp(_settings.minHeightOffset, _settings.maxHeightOffset, verticalInfluence);
            
            float baseHandOffset = Mathf.Lerp(_settings.handSeparationOffset, _settings.handSeparationOffsetMax, _settings.separationOffsetCurve.Evaluate(verticalInfluence));
            
            // Offset hands horizontally from aim direction
            Vector3 handOffset = Vector3.Cross(horizontalDirection, Vector3.up).normalized * baseHandOffset;

            // The cross product with up points to the left of the aim direction, so the right hand
            // uses its negation.
            if(side == HandSide.Right)
                handOffset *= -1;

            Vector3 handTargetWorldPosition = aimPosition + handOffset;
            
            var effector = side == HandSide.Left ? _leftHandEffector : _rightHandEffector;
            Vector3 cameraAimLocalPosition = effector.target.parent.InverseTransformPoint(handTargetWorldPosition);
            cameraAimLocalPosition = Vector3.Scale(cameraAimLocalPosition, Pawn.transform.lossyScale); // Compensate for scale
            
            // The final target sits cameraAimInfluence of the way from rest to the aim point, 70
            // percent at 0.7, and the hand eases toward it at cameraAimTransitionSpeed.
            Vector3 blendedPosition = Vector3.Lerp(originalPosition, cameraAimLocalPosition, _settings.cameraAimInfluence);
            nextPosition = Vector3.Lerp(nextPosition, blendedPosition, Time.deltaTime * _settings.cameraAimTransitionSpeed);
        }
        
        /// <summary>
        /// Sums the straight-line distances between consecutive node transforms at their current
        /// positions, so n nodes give n-1 segments. Fewer than two nodes give 0, which limits any
        /// reach to a distance of 0.
        /// </summary>
        private float CalculateChainLength(FBIKChain chain)
        {
            float totalLength = 0f;
            
            if (chain == null || chain.nodes == null || chain.nodes.Length <= 1)
                return 0f;
            
            for (int i = 0; i < chain.nodes.Length - 1; i++)
            {
                totalLength += Vector3.Distance(
                    chain.nodes[i].transform.position,
                    chain.nodes[i + 1].transform.position
                );
            }
            
            return totalLength;
        }
        
        /// <summary>
        /// A linear search that returns the first entry with a matching type, or null when the
        /// array is missing or has no match.
        /// </summary>
        private CastingAnimationData GetCastingAnimation(CastingAnimationType type)
        {
            if (_settings.oneShotCastDurations != null)
            {
                foreach (CastingAnimationData data in _settings.oneShotCastDurations)
                {
                    if (data.type == type)
                        return data;
                }
            }
            return null;
        }
        
        /// <summary>
        /// A request to go Idle becomes Holding when the hand still has an active prop, so a hand
        /// waiting after a ragdoll picks its prop back up; any other requested state is entered as
        /// given.
        /// </summary>
        private void CompleteWaiting(HandSide side, HandStateData handState)
        {
            HandState nextState = handState.TargetStateAfterWaiting;
            
            if (nextState == HandState.Idle)
            {
                var propMuscle = side == HandSide.Left ? _pawnPropInteractions.LeftHandPropMuscle : _pawnPropInteractions.RightHandPropMuscle;
                if (propMuscle != null && propMuscle.activeProp != null)
                {
                    nextState = HandState.Holding;
                }
            }
                
            SetHandState(side, nextState);
        }
        
        /// <summary>
        /// Clears the aim target and zeroes the current and target IK weights of both hands, and on
        /// the authority the blackboard weights as well. Hand states are unchanged, so the next
        /// UpdateHandIK sets targets again from each hand's state.
        /// </summary>
        public void OnEnterRagdoll()
        {
            // Clear state
            _cameraAimTarget = null;
            _isCameraAiming = false;
            _leftHandState.CurrentIKWeight = 0f;
            _leftHandState.TargetIKWeight = 0f;
            _rightHandState.CurrentIKWeight = 0f;
            _rightHandState.TargetIKWeight = 0f;
            if (HasAuthority)
            {
                Blackboard.LeftHandWeight = 0f;
                Blackboard.RightHandWeight = 0f;
            }
        }
        
        public void OnExitRagdoll()
        {
            StartWaitingForGetUpAnimation();
        }
        
        /// <summary>
        /// Puts both hands in Waiting for getUpAnimationDuration, 2 seconds by default, with Idle
        /// as the follow-up, which CompleteWaiting turns into Holding for a hand with a prop. Both
        /// hands receive the same WaitingStateData, whose fields ApplyStateData copies onto each
        /// hand.
        /// </summary>
        private void StartWaitingForGetUpAnimation()
        {
            float duration = _settings.getUpAnimationDuration;
            var waitingData = new WaitingStateData(duration, HandState.Idle);
            
            SetHandState(HandSide.Left, HandState.Waiting, waitingData);
            SetHandState(HandSide.Right, HandState.Waiting, waitingData);
        }
        
        /// <summary>
        /// Stops casting on both hands and moves them into the post-cast transition.
        /// </summary>
        public void StopCasting()
        {
            // Priming and PostCast hands are left as they are; PostCast's own timer later returns
            // the hand to Holding or Idle.
            if(IsHandInState(HandSide.Left, HandState.Casting) || IsHandInState(HandSide.Left, HandState.CastingLoop))
                SetHandState(HandSide.Left, HandState.PostCast);

            if(IsHandInState(HandSide.Right, HandState.Casting) || IsHandInState(HandSide.Right, HandState.CastingLoop))
                SetHandState(HandSide.Right, HandState.PostCast);
        }
        
        /// <summary>
        /// Interrupts casting on both hands and returns them to normal state.
        /// If the hand is holding a prop, returns to Holding state, otherwise Idle.
        /// </summary>
        public void InterruptCasting()
        {
            // Unlike ForceResetCastingState, this checks for a prop right away and enters Holding
            // directly.
            if(IsCastingOrPostCast(HandSide.Left) || IsHandInState(HandSide.Left, HandState.Priming))
                SetHandState(HandSide.Left, _pawnPropInteractions.LeftHandPropMuscle?.activeProp != null ? HandState.Holding : HandState.Idle);

            if(IsCastingOrPostCast(HandSide.Right) || IsHandInState(HandSide.Right, HandState.Priming))
                SetHandState(HandSide.Right, _pawnPropInteractions.RightHandPropMuscle?.activeProp != null ? HandState.Holding : HandState.Idle);
        }

        private bool IsCastingOrPostCast(HandSide side)
        {
            HandState current = GetHandState(side).CurrentState;
            return current == HandState.Casting || current == HandState.CastingLoop || current == HandState.PostCast;
        }

        /// <summary>
        /// Casts with the named hand and, unless the other hand is Holding, with the other hand
        /// too, passing the same stateTime and isMainHand to both. For example, a right-hand
        /// trigger gives isMainHand true, so both hands crossfade to main-hand names such as
        /// "CastForward".
        /// </summary>
        private void OnCastingAnimationTriggered(CastingAnimationType animationType, HandSide hand, float stateTime = 0)
        {            
            if (animationType == CastingAnimationType.None)
                return;

            // Trigger casting state on the specified hand
            bool isMainHand = hand == HandSide.Right;

            SetHandState(hand, HandState.Casting, animationType, stateTime, isMainHand);
            
            if(!IsHandInState(hand == HandSide.Right ? HandSide.Left : HandSide.Right, HandState.Holding))
            {
                SetHandState(hand == HandSide.Right ? HandSide.Left : HandSide.Right, HandState.Casting, animationType, stateTime, isMainHand);
            }
        }
        
        /// <summary>
        /// With freeHand true and the right hand Holding, the left hand casts; with the right hand
        /// Idle or in PostCast, or with freeHand false, the right hand casts. Only one hand casts,
        /// and isMainHand stays at its default of true.
        /// </summary>
        private void OnCastingAnimationFreeHandTriggered(CastingAnimationType animationType, bool freeHand = true, float stateTime = 0)
        {            
            if (animationType == CastingAnimationType.None)
                return;

            // Use the right hand unless a free hand is requested and the right hand is busy
            if(!freeHand || IsHandInState(HandSide.Right, HandState.Idle) || IsHandInState(HandSide.Right, HandState.PostCast))
            {
                SetHandState(HandSide.Right, HandState.Casting, animationType, stateTime);
            } else {
                SetHandState(HandSide.Left, HandState.Casting, animationType, stateTime);
            }
        }
        
        private void OnCastingAnimationStopped()
        {
            // When the animation signals it's done, trigger the same stop logic
            StopCasting();
        }
        
        /// <summary>
        /// Mirrors OnCastingAnimationTriggered for loops, but always starts the loop animation at
        /// time offset 0.
        /// </summary>
        private void OnCastingLoopAnimationStarted(CastingLoopAnimationType animationType, HandSide hand)
        {
            if (animationType == CastingLoopAnimationType.None)
                return;
            
            // Enter the dedicated CastingLoop state with the specified animation type
            bool isMainHand = hand == HandSide.Right;

            SetHandState(hand, HandState.CastingLoop, animationType, 0f, isMainHand);
            
            if(!IsHandInState(hand == HandSide.Right ? HandSide.Left : HandSide.Right, HandState.Holding))
            {
                SetHandState(hand == HandSide.Right ? HandSide.Left : HandSide.Right, HandState.CastingLoop, animationType, 0f, isMainHand);
            }
        }
        
        private void OnCastingLoopAnimationStopped()
        {
            // Trigger post-cast transition
            StopCasting();
        }
        
        /// <summary>
        /// Follows the same pairing rule as the casting triggers: the other hand primes too unless
        /// it is Holding.
        /// </summary>
        private void OnCastingPrimingStarted(HandSide hand)
        {
            // Enter priming on the specified hand and on the other hand if it is free
             bool isMainHand = hand == HandSide.Right;

             SetHandState(hand, HandState.Priming, null, 0f, isMainHand);
            
            if(!IsHandInState(hand == HandSide.Right ? HandSide.Left : HandSide.Right, HandState.Holding))
            {
                SetHandState(hand == HandSide.Right ? HandSide.Left : HandSide.Right, HandState.Priming, null, 0f, isMainHand);
            }
        }
        
        /// <summary>
        /// Only hands still in Priming go back to Idle; a hand with a prop then moves to Holding
        /// through UpdateHoldingStatus on the next update.
        /// </summary>
        private void OnCastingPrimingStopped()
        {
            // Return priming hands to idle
            if(IsHandInState(HandSide.Left, HandState.Priming))
            {
                SetHandState(HandSide.Left, HandState.Idle);
            }

            if(IsHandInState(HandSide.Right, HandState.Priming))
            {
                SetHandState(HandSide.Right, HandState.Idle);
            }
        }
        
        /// <summary>
        /// Maps a casting type to an animator state name on the arm layer. Throw types use one name
        /// for both hands, and the other listed types add an OffHand suffix for the off hand.
        /// Unlisted types use the enum name with the same suffix rule. None gives an empty string,
        /// which SetHandState treats as no crossfade.
        /// </summary>
        private string GetAnimationStateNameForCast(CastingAnimationType type, bool isMainHand)
        {
            switch (type)
            {
                case CastingAnimationType.CastForward:
                    return isMainHand ? "CastForward" : "CastForwardOffHand";
                case CastingAnimationType.CastAcross:
                    return isMainHand ? "CastAcross" : "CastAcrossOffHand";
                case CastingAnimationType.CastSummon:
                    return isMainHand ? "CastSummon" : "CastSummonOffHand";
                case CastingAnimationType.ThrowCharge:
                    return "ThrowCharge";
                case CastingAnimationType.ThrowRelease:
                    return "ThrowRelease";
                case CastingAnimationType.None:
                    return string.Empty;
                default:
                    return isMainHand ? type.ToString() : $"{type}OffHand";
            }
        }
        
        /// <summary>
        /// Unlisted loop types fall back to the enum name for both hands, with no OffHand suffix.
        /// </summary>
        private string GetAnimationStateNameForLoop(CastingLoopAnimationType type, bool isMainHand)
        {
            switch (type)
            {
                case CastingLoopAnimationType.CastLoopCrotch:
                    return isMainHand ? "CastLoopCrotch" : "CastLoopCrotchOffHand";
                case CastingLoopAnimationType.CastLoopPoint:
                    return isMainHand ? "CastLoopPoint" : "CastLoopPointOffHand";
                case CastingLoopAnimationType.ThrowLoop:
                    return "ThrowLoop";
                case CastingLoopAnimationType.None:
                    return string.Empty;
                default:
                    return type.ToString();
            }
        }
        
        /// <summary>
        /// None maps to an empty string, which suppresses the crossfade; every other type uses its
        /// enum name.
        /// </summary>
        private string GetAnimationStateNameForExplicitTarget(ExplicitTargetAnimationType type)
        {
            switch (type)
            {
                case ExplicitTargetAnimationType.None:
                    return string.Empty;
                case ExplicitTargetAnimationType.Grabbing:
                    return "Grabbing";
                default:
                    return type.ToString();
            }
        }

        /// <summary>
        /// Any state other than Priming gives an empty string, so no crossfade happens.
        /// </summary>
        private string GetAnimationStateNameForPriming(HandState state, bool isMainHand)
        {
            if(state != HandState.Priming)
            {
                return string.Empty;
            }
            
            return isMainHand ? "SpellPrimingLoop" : "SpellPrimingLoopOffHand";
        }
    }
}
