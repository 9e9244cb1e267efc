/*
 * Runs one networked NPC, with authority split between server and clients. On the server it ticks
 * the state machine, keeps the rigidbody and NavMeshAgent in step, and applies knockback velocity.
 * It also batches interest events, throttles alert increases and turns collisions into aggro, stun
 * and hit events. SyncVars carry kill, shrink, sprint, movement, speed and grounding state to
 * clients, where hooks update the animator, scale, mass and grab handling. Clients also run the
 * death erosion, the shrink-timeout flashing, look-IK blending and turn animation. Each fixed step
 * updates physics and speed first, then the state machine, and only then clears the one-step
 * flags, so states see each flag for exactly one step.
 */
using RootMotion.FinalIK;
using System;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using Utilities;
using Mirror;

namespace ZALVIFEN
{
    /// <summary>
    /// Execution order 1 makes these Update, FixedUpdate and LateUpdate callbacks run after scripts
    /// at the default order 0. Interest events arrive through OnInterestEvent from
    /// IInterestEventListener.
    /// </summary>
    [DefaultExecutionOrder(1)]
    public class NpcBehaviour : NetworkBehaviour, IInterestEventListener
    {
        /// <summary>
        /// Ticked only on the server, from FixedUpdate, Update and LateUpdate. SvKill pauses it.
        /// </summary>
        [Header("References")]
        [SerializeField]
        public NetworkStateMachine<IState> stateMachine;
        [SerializeField]
        public NpcTargeting targeting;
        /// <summary>
        /// If left unassigned, Awake fills it from this object. It is used to disable navigation
        /// while a shrunk NPC is held.
        /// </summary>
        [HideInInspector]
        public NpcToggler npcToggler;
        [SerializeField]
        private Rigidbody rb;
        [SerializeField]
        private Animator animator;
        [SerializeField]
        private LookAtIK lookAtIK;
        [SerializeField]
        public NpcLookTargetIK lookTargetIK;
        [SerializeField]
        public HitBoneAnimator hitBoneAnimator;

        /// <summary>
        /// Awake routes this object's impacts into OnCollisionEnter. FixedUpdate realigns its up
        /// axis to the NPC's up every step, and SvKill deactivates it.
        /// </summary>
        [Header("Other References")]
        [SerializeField]
        public OnCollisionEnterEvent blockerRbCollisionEvent;
        /// <summary>
        /// Added in world space without rotation or scale. It gives CenterPosition, which places
        /// the kill score popup and the erosion VFX.
        /// </summary>
        [Tooltip("Offset from npc position for center of npc bounds")]
        [SerializeField]
        private Vector3 centerOffset = new Vector3(0f, 1f, 0f);
        [Tooltip("Target for looking at this npc, usually the head")]
        [SerializeField]
        private Transform lookTargetTransform;
        [Tooltip("Camera target when npc is followed by camera")]
        [SerializeField]
        private Transform cameraTargetTransform;
        /// <summary>
        /// Only used when CameraTargetTransform has to create its helper object.
        /// </summary>
        [Tooltip("Camera offset when no cameraTargetTransform is assigned")]
        [SerializeField]
        private Vector3 cameraOffset = new Vector3(0f, 2, 0f);

        [Header("Spawn Settings")]
        [SerializeField]
        public bool multiSpawn;
        [SerializeField]
        public float chanceToMultiSpawn = 1f;
        [SerializeField]
        public NetworkIdentity npcHolderObjectToSpawn;
        [SerializeField]
        public int multiMinSpawn = 1;
        [SerializeField]
        public int multiMaxSpawn = 3;
        /// <summary>
        /// Neither the spawn settings in this header nor this value are read inside this class.
        /// They are exposed for the spawner to inspect.
        /// </summary>
        [Tooltip("Points added to total power level when spawned")]
        [SerializeField]
        [Min(1)]
        public int powerLevel = 2;
        [Tooltip("Determines which levels can spawn this enemy.")]
        [SerializeField]
        [Range(1, 3)]
        public int tier = 1;
        [Tooltip("Maximum number of instances of this npc type that can be spawned, -1 for unlimited")]
        [SerializeField]
        public int maxSpawnedAmount = -1;
        [SerializeField]
        [Min(0.01f)]
        public float spawnWeight = 1f;

        [Header("Settings")]
        [SerializeField]
        private int npcKillScore = 100;
        [Tooltip("If true, the npc will force upright rotation when the agent is disabled")]
        [SerializeField]
        private bool forceUprightOnNavigationDisabled = true;
        [SerializeField]
        private bool countTowardsTasks = true;

        [Space(5)]
        [SerializeField]
        public bool allowShrink = true;
        [SerializeField]
        [Min(0.1f)]
        private float shrunkSize = 0.4f;
        [SerializeField]
        public string shrunkSfxParameterName = "shrink";
        [SerializeField]
        private bool doTimeRemainingFlashing = true;
        [Tooltip("Seconds before un-shrink when emission overlay flash starts")]
        [SerializeField]
        private float shrunkFlashDuration = 1f;
        [FormerlySerializedAs("shrunkOverlayColor")]
        [SerializeField]
        [ColorUsage(true, true)]
        private Color shrunkFlashOverlayColor = new Color(.5f, .3f, .8f);
        /// <summary>
        /// Length of one on/off flash cycle: the overlay is on during the second half of each cycle
        /// of remaining time. With 0.25 and 0.9 s left, 0.9 % 0.25 = 0.15 &gt; 0.125, so the flash
        /// is on.
        /// </summary>
        [SerializeField]
        private float shrunkFlashFlickerRate = .25f;

        [Tooltip("If true, the npc can be ridden by the fish spell")]
        [SerializeField]
        public bool fishNpcRideable = true;
        [Space(5)]
        [Tooltip("Scale of the npc when fishified. Value of 0 will use the default scale from the fish spell.")]
        [SerializeField]
        public float fishNpcScale = 0f;

        [Header("Impact Settings")]
        [Tooltip("Collision force threshold to trigger an interrupt/stun")]
        [FormerlySerializedAs("hitForceInterruptThreshold")]
        [SerializeField]
        [Min(0)]
        private float hitForceStunThreshold = 50f;
        [Tooltip("Collision force threshold to trigger an general impact for aggro")]
        [SerializeField]
        [Min(0)]
        private float hitForceAggroThreshold = 5f;
        [Tooltip("Try to aggro interactor players on prop impacts")]
        [SerializeField]
        private bool tryAggroOnPropImpact = false;

        [Header("Movement Settings")]
        [SerializeField]
        private float walkSpeed = 2.0f;
        [SerializeField]
        private float runSpeed = 3.0f;
        [SerializeField]
        private float turnSpeed = 2.0f;
        [Tooltip("Automatically turns the npc towards the target direction")]
        [SerializeField]
        public bool rotateTowardsDirection = true;
        [Tooltip("Only turn the npc if the angle towards the target direction surpasses this threshold")]
        [SerializeField]
        [Range(0, 180)]
        public float angleToTurnThreshold = 0f;
        /// <summary>
        /// Scales turnSpeed inside UpdateTurnToTargetDirection.
        /// </summary>
        public float TurnSpeedMultiplier { get; set; } = 1f;
        [SerializeField]
        private bool enableExternalVelocity = true;
        [SerializeField]
        [Range(0f, 1f)]
        private float externalVelocityDamping = 0.9f;
        [Tooltip("If true, the npc speed will be dampened based on the rigidbody's linear damping")]
        [SerializeField]
        private bool modifySpeedByLinearDamping = true;
        [Tooltip("How much to modify the speed by the linear damping difference. 0 = no change, 1 = one to one damp division")]
        [SerializeField]
        [Min(0f)]
        private float modifySpeedLinearDampingFactor = .5f;

        [Header("Alert Level Config")]
        [SerializeField]
        private float alertLevelAddWalkSpeed = 0.5f;
        [SerializeField]
        private float alertLevelAddRunSpeed = 0.5f;
        [Tooltip("Timeout for check to skip any lower recent alerts, to avoid spamming alerts repeatedly")]
        [SerializeField]
        [Min(0)]
        private float recentAlertIncreaseTimeout = 60f;

        [Header("Animation Settings")]
        [SerializeField]
        private bool animateTurn;
        [SerializeField]
        private float minTurnAngle = .1f;
        [SerializeField]
        private float maxTurnAngle = 5f;
        [SerializeField]
        private float turnBlendTime = .25f;
        [Tooltip("Collision force threshold to trigger an animation animation")]
        [SerializeField]
        [Min(0)]
        private float impactForceAnimThreshold = 5f;
        [Tooltip("Intensity force multiplier for the hit bone animator")]
        [SerializeField]
        [Min(0)]
        private float hitBoneAnimatorIntensityMult = 0.5f;
        [SerializeField]
        private string ungroundedAnimState = "Ungrounded";
        [SerializeField]
        private FMODUnity.EventReference deathSfxEvent;

        [Header("Death Settings")]
        [SerializeField]
        private float deathDuration = 1.0f;
        [SerializeField]
        private string deathAnimState = "Death";

        [Space(-8)]
        [Header("Death Erosion Settings")]
        [SerializeField]
        [Min(0.01f)]
        private float deathErosionDuration = 1f;
        [SerializeField]
        private string erosionAmountPropertyName = "_ErosionAmount";
        [SerializeField]
        private string tintColorPropertyName = "_Color";
        [SerializeField]
        private AnimationCurve erosionAnimCurve;
        [SerializeField]
        private Gradient tintColorAnim;
        /// <summary>
        /// Spawned at CenterPosition as a child of the NPC on death. OnStopClient unparents it so
        /// it isn't destroyed along with the NPC.
        /// </summary>
        [SerializeField]
        private GameObject deathErosionVfxPrefab;
        [SerializeField]
        private ParticleSystem[] deathErosionVfx;

        /// <summary>
        /// Both navigation backends are optional. Every navigation wrapper below uses the
        /// NavMeshAgent when it exists and falls back to aiAgent only when there is no NavMeshAgent
        /// component.
        /// </summary>
        private NpcAIAgent aiAgent;
        private NavMeshAgent agent;
        private PhysicsPropInteractable physicsPropInteractable;
        private GrounderFBBIK _grounderFBBIK;
        /// <summary>
        /// Captured in Awake so shrinking can scale the step height and restore it exactly.
        /// </summary>
        private float _grounderFBBIKOriginalMaxStep;
        /// <summary>
        /// Desired kinematic state. UpdateRigidbody writes it onto the rigidbody every server fixed
        /// step, so setting rb.isKinematic directly is overwritten. Change IsKinematic instead.
        /// </summary>
        private bool isKinematic = false;
        /// <summary>
        /// Mass and damping as authored. Shrink restores mass from this value, and UpdateSpeed
        /// measures extra damping against it.
        /// </summary>
        private float originalMass;
        private float originalLinearDamping;

        public NpcAIAgent AIAgent => aiAgent;
        public NavMeshAgent Agent => agent;
        public Rigidbody Rigidbody => rb;
        public Animator Animator => animator;

        public Vector3 CenterPosition => transform.position + centerOffset;
        public bool IsKinematic { get => isKinematic; set => isKinematic = value; }
        public Transform LookTargetTransform
        {
            get
            {
                if (lookTargetTransform != null)
                {
                    return lookTargetTransform;
                }
                return transform;
            }
        }
        public Transform CameraTargetTransform
        {
            get
            {
                // if no focus transform, try this npc's transform
                if (cameraTargetTransform == null)
                {
                    // no camera helper created yet, so create one and set it as the npc focus transform
                    cameraTargetTransform = new GameObject("MindControlCameraHelper").transform;
                    cameraTargetTransform.parent = transform;
                    cameraTargetTransform.localPosition = cameraOffset;
                }
                return cameraTargetTransform;
            }
        }
        public Transform CurrentTarget => targeting != null ? targeting.Target : null;
        public Pawn CurrentTargetPawn => targeting != null ? targeting.PawnTarget : null;
        /// <summary>
        /// Routed to the targeting component when present. Without one, it is stored in a local
        /// field so states can still read and write a target position.
        /// </summary>
        public Vector3 CurrentTargetPosition
        {
            get => targeting != null ? targeting.TargetPosition : _currentTargetPosition;
            set
            {
                if (targeting != null)
                {
                    targeting.TargetPosition = value;
                }
                else
                {
                    _currentTargetPosition = value;
                }
            }
        }
        private Vector3 _currentTargetPosition = Vector3.zero;
        public Vector3 CurrentTargetDirection { get => _currentTargetDirection; set => _currentTargetDirection = value; }
        private Vector3 _currentTargetDirection = Vector3.zero;
        /// <summary>
        /// Flattens only the target direction, not transform.forward. The result is an unsigned
        /// angle of 0–180 degrees, so a tilted NPC reads a slightly larger angle.
        /// </summary>
        public float AngleTowardsDirection => Vector3.Angle(transform.forward, new Vector3(CurrentTargetDirection.x, 0f, CurrentTargetDirection.z));
        public Vector3 ExternalVelocity => _externalVelocity;
        private Vector3 _externalVelocity;

        /// <summary>
        /// Interest events are grouped into one-second windows opened by the first event. See
        /// OnInterestEvent.
        /// </summary>
        private const float InterestEventWindowDuration = 1f;
        private float _interestEventWindowStartTime;
        private bool _isTrackingInterestEvent;
        private InterestEventCaster _highestRadiusEvent;
        private float _highestRadius;
        /// <summary>
        /// This flag, LastAggroFlag and InterruptedFlag are raised by event methods and cleared in
        /// FixedUpdate right after the state machine ticks. States should poll them from
        /// FixedUpdateMachine.
        /// </summary>
        public bool InterestEventTrigger { get; private set; }
        public InterestEventCaster LatestInterestEvent { get; private set; }
        public bool LastAggroFlag { get; private set; }
        public bool InterruptedFlag { get; private set; }
        /// <summary>
        /// While true, OnHit, OnStunned and OnInterrupted do nothing. It is cleared at the end of
        /// every server fixed step.
        /// </summary>
        public bool CollisionHitThisFrame { get; set; }
        public event Action OnMovingChangedAction;
        public event Action<InterestEventCaster> OnInterestEventAction;
        public event Action<NetworkIdentity> OnAggroAction;
        public event Action<int, Vector3, NetworkIdentity> OnHitAction;
        public event Action OnHitSuccessAction;
        public event Action OnInterruptedEvent;
        public event Action OnStunnedEvent;
        public event Action OnKilledEvent;
        public event Action OnShrinkScaleBegin;
        public event Action OnShrinkScaleEnd;

        /// <summary>
        /// Base walk and run speeds plus the current alert-level offset. ModifySpeed and
        /// SetWalkRunSpeed shift these by the same delta as the base, so the offset survives base
        /// changes.
        /// </summary>
        private float _currentWalkSpeed;
        private float _currentRunSpeed;
        /// <summary>
        /// Heading that the turn step is actually rotating toward. It lags CurrentTargetDirection
        /// by up to the angle threshold.
        /// </summary>
        private Vector3 _currentAngleToTurn;
        private float _currentAngleToTurnThreshold;
        /// <summary>
        /// Largest alert increase passed to the chaos meter within the current timeout window. Zero
        /// means no window is open.
        /// </summary>
        private float latestHighestAlertIncrease;
        private float lastAlertTime;
        private const string EmissionOverlayColorName = "_EmissionOverlayColor";
        private const string EmissionOverlayKeyword = "_EMISSIONOVERLAY_ON";
        private static readonly int SpeedHash = Animator.StringToHash("Speed");
        private static readonly int SprintHash = Animator.StringToHash("Sprint");
        private static readonly int MovingHash = Animator.StringToHash("Moving");
        private static readonly int TurnParamHash = Animator.StringToHash("Turn");

        /// <summary>
        /// Caches components, snapshots the original physics values and subscribes to alert level
        /// changes. Speeds start from the base values here, and OnStartServer later adds the
        /// current alert offset.
        /// </summary>
        private void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            if (agent != null)
            {
                // Rotation is driven by UpdateTurnToTargetDirection, so the agent must not rotate
                // the transform itself.
                agent.updateRotation = false;
            }
            aiAgent = GetComponent<NpcAIAgent>();

            if (npcToggler == null)
            {
                npcToggler = GetComponent<NpcToggler>();
            }
            if (lookTargetIK == null)
            {
                lookTargetIK = GetComponent<NpcLookTargetIK>();
            }

            if (TryGetComponent(out physicsPropInteractable))
            {
                // Stays disabled until the NPC is shrunk. OnIsShrunkChanged toggles it and hooks
                // grab and release.
                physicsPropInteractable.enabled = false;
            }

            if (blockerRbCollisionEvent != null)
            {
                blockerRbCollisionEvent.OnImpactAction += OnCollisionEnter;
            }

            if (rb != null)
            {
                isKinematic = rb.isKinematic;
                originalMass = rb.mass;
                originalLinearDamping = rb.linearDamping;
            }

            // prevent all child colliders from colliding with each other
            var colliders = GetComponentsInChildren<Collider>(true);
            foreach (var collider in colliders)
            {
                foreach (var otherCollider in colliders)
                {
                    Physics.IgnoreCollision(otherCollider, collider, true);
                }
            }

            if (animator != null && animator.TryGetComponent(out _grounderFBBIK))
            {
                _grounderFBBIKOriginalMaxStep = _grounderFBBIK.solver.maxStep;
            }

            _currentWalkSpeed = walkSpeed;
            _currentRunSpeed = runSpeed;
            _currentAngleToTurnThreshold = angleToTurnThreshold;
            // A static event, so OnDestroy must unsubscribe. Otherwise a destroyed NPC would keep
            // receiving alert changes.
            GameManager.SvOnAlertLevelChanged += OnAlertLevelChanged;

            _erosionAmountPropertyId = Shader.PropertyToID(erosionAmountPropertyName);
            _tintColorPropertyId = Shader.PropertyToID(tintColorPropertyName);
        }

        /// <summary>
        /// Starts the state machine, then brings speeds up to the current alert level by treating
        /// the previous level as Normal. This is skipped while the dungeon is in its Waiting state.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            if (stateMachine != null)
            {
                stateMachine.StartMachine();
            }

            if (DungeonManager.Instance == null || DungeonManager.Instance.CurrentDungeonState != DungeonManager.DungeonState.Waiting)
            {
                OnAlertLevelChanged(GameManager.AlertLevel.Normal, GameManager.Instance.CurrentAlertLevel);
            }
        }

        private void Start()
        {
            // Seeds the heading with the spawn facing so the turn step doesn't rotate it.
            // _prevEuler is seeded so the first turn-animation delta is zero.
            CurrentTargetDirection = transform.forward;
            _prevEuler = transform.eulerAngles;

            UpdateSpeed();
        }

        public override void OnStopClient()
        {
            base.OnStopClient();

            // The VFX instance is a child of this object, so unparenting it keeps it alive when
            // the NPC is destroyed.
            if (deathErosionVfxInstance != null)
            {
                // unparent the death erosion vfx instance
                deathErosionVfxInstance.transform.parent = null;
            }
        }

        private void OnDestroy()
        {
            GameManager.SvOnAlertLevelChanged -= OnAlertLevelChanged;
        }

        /// <summary>
        /// Server only. It moves in order through agent recovery, knockback, rigidbody sync and
        /// speed, grab lock, turning, the state machine, flag clearing, and finally the alert and
        /// interest timers.
        /// </summary>
        private void FixedUpdate()
        {
            if (!isServer) return;

            // An agent that has left the NavMesh is snapped back to the transform position.
            // Otherwise SetDestination and the pause calls would skip it.
            if (agent != null && !agent.isOnNavMesh)
            {
                agent.Warp(transform.position);
            }

            UpdateExternalVelocity();

            if (rb != null)
            {
                UpdateRigidbody();
                UpdateSpeed();
            }

            if (isGrabbed)
            {
                // Prevent the NPC from walking around while held
                npcToggler.SvDisableNavigation(true);
            }
            UpdateTurnToTargetDirection();

            if (blockerRbCollisionEvent != null)
            {
                // Rotate blocker rb collision event to match NPC's up
                if (blockerRbCollisionEvent.transform.up != transform.up)
                {
                    blockerRbCollisionEvent.transform.up = transform.up;
                }
            }

            if (stateMachine != null)
            {
                stateMachine.FixedUpdateMachine();
            }
            // Cleared after FixedUpdateMachine, so a flag raised during or before this step is
            // visible to the states exactly once.
            if (InterestEventTrigger)
            {
                InterestEventTrigger = false;
            }
            if (LastAggroFlag)
            {
                LastAggroFlag = false;
            }
            if (InterruptedFlag)
            {
                InterruptedFlag = false;
            }
            if (CollisionHitThisFrame)
            {
                CollisionHitThisFrame = false;
            }

            UpdateAlertCooldown();
            // Runs after the flags are cleared, so an event emitted when a window closes stays
            // raised for the next step's state machine.
            UpdateInterestEventWindow();
        }

        private void Update()
        {
            if (isServer)
            {
                if (stateMachine != null)
                {
                    stateMachine.UpdateMachine();
                }
            }

            // Purely visual work runs on every client, including a host, where both branches run.
            if (isClient)
            {
                UpdateDeathErosion();

                if (doTimeRemainingFlashing)
                {
                    ClUpdateShrunkBlinking();
                }
                ClUpdateLookIKTargetWeight();
            }
        }

        private void LateUpdate()
        {
            if (isServer)
            {
                if (stateMachine != null)
                {
                    stateMachine.LateUpdateMachine();
                }

                // Mirrors gravity use into the ungrounded SyncVar. Gravity on means ungrounded,
                // and the hook on clients toggles the animator bool and the grounder.
                if (rb != null && isUngrounded != rb.useGravity)
                {
                    isUngrounded = rb.useGravity;
                }
            }

            if (isClient && animateTurn && ControllingPawn == null)
            {
                HandleTurningAnimations();
            }
        }

        /// <summary>
        /// When the body is dynamic but gravity is off (grounded and navigating), it is pinned to
        /// the agent or the transform each step and its velocity damped. With gravity on, physics
        /// moves it freely.
        /// </summary>
        private void UpdateRigidbody()
        {
            rb.isKinematic = isKinematic;

            if (!isKinematic && !rb.useGravity)
            {
                // physics lock to stop pesky rigidbody roaming

                if (rb.interpolation != RigidbodyInterpolation.None)
                {
                    rb.interpolation = RigidbodyInterpolation.None; // Disable interpolation to prevent physics lag
                }

                // Force the rigidbody to follow the NavMeshAgent exactly
                if (agent != null && agent.hasPath)
                {
                    // nextPosition is where the agent simulated itself to this step, which keeps
                    // the body from drifting away from the path.
                    rb.position = agent.nextPosition;
                }
                else
                {
                    rb.position = transform.position; // Otherwise, keep it at the transform position
                }
                rb.rotation = transform.rotation;

                rb.angularVelocity = Vector3.zero;

                if (agent != null && agent.enabled)
                {
                    // Prevent lag/skidding by capping rigidbody velocity
                    rb.linearVelocity *= 0.5f;

                    if (rb.linearVelocity.sqrMagnitude < 0.01f)
                    {
                        rb.linearVelocity = Vector3.zero; // Reset velocity if it's too small
                    }
                }
            }

            // A dot below 0.999 means a tilt of more than about 2.6 degrees. Only then is pitch
            // and roll removed, keeping the yaw.
            if (forceUprightOnNavigationDisabled && agent != null && !agent.enabled && Vector3.Dot(transform.up, Vector3.up) < 0.999f)
            {
                var uprightRotation = Quaternion.Euler(0, rb.rotation.eulerAngles.y, 0);
                rb.rotation = uprightRotation;
            }
        }

        /// <summary>
        /// Apply external force to the NPC
        /// </summary>
        public void AddForce(Vector3 force)
        {
            if (rb != null && rb.isKinematic)
            {
                return;
            }
            if (!enableExternalVelocity)
            {
                return;
            }

            var mass = rb != null ? rb.mass : 10f;
            _externalVelocity = force / mass;
        }

        /// <summary>
        /// Update the external velocity by various rules. Applies velocity to rigidbody if available, so be mindful not to have the rigidbody kinematic.
        /// </summary>
        private void UpdateExternalVelocity()
        {
            if (isKilled)
            {
                return;
            }
            if (!enableExternalVelocity)
            {
                return;
            }

            if (_externalVelocity != Vector3.zero)
            {
                // Used when physics owns the body (navigation disabled). Half the knockback is
                // added as an instant velocity change, and only while the body is slower than
                // that. A knockback of 10 adds 5, and only while the body moves slower than 5.
                if (rb != null && !rb.isKinematic && agent != null && !agent.enabled)
                {
                    var rbForce = _externalVelocity * .5f;
                    if (rb.linearVelocity.sqrMagnitude < rbForce.sqrMagnitude)
                    {
                        rb.AddForce(rbForce, ForceMode.VelocityChange);
                    }
                }
                else
                {
                    // Otherwise the transform is slid directly, which works whether or not a
                    // rigidbody or agent exists.
                    var moveAmount = _externalVelocity * Time.fixedDeltaTime;
                    transform.position += moveAmount;
                }

                _externalVelocity *= externalVelocityDamping;

                if (_externalVelocity.sqrMagnitude < 0.01f)
                {
                    _externalVelocity = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Picks run or walk speed from the sprint flag, then slows it when the rigidbody's damping
        /// has been raised above its original value.
        /// </summary>
        private void UpdateSpeed()
        {
            // Calculate new speed
            var newSpeed = IsSprinting ? _currentRunSpeed : _currentWalkSpeed;

            if (modifySpeedByLinearDamping && rb != null && !rb.isKinematic)
            {
                // Dampen speed based on rigidbody linear damping - not exactly great to simulate friction, but works for now
                var dampingDifference = rb.linearDamping - originalLinearDamping;
                if (dampingDifference > 0)
                {
                    // Example: original damping 0, now 4, mass 2, factor 0.5 → 4 / 2 × 0.5 = 1 →
                    // divisor 2, so speed halves. The cap of 5 limits slowdown to one sixth.
                    var factor = dampingDifference / rb.mass * modifySpeedLinearDampingFactor;
                    var maxFactor = 5f;
                    var speedFactor = 1f + Mathf.Min(factor, maxFactor);
                    newSpeed /= speedFactor;
                }
            }

            // Only sync if the value matters
            if (Speed != newSpeed)
            {
                Speed = newSpeed;
            }
        }

        /// <summary>
        /// Opens a two-fixed-step window, read through IsPhysicsInvulnerable, after the shrink
        /// state changes and colliders resize.
        /// </summary>
        private void OnColliderEnabled()
        {
            _physicsInvulnerableTime = Time.time + Time.fixedDeltaTime * 2;
        }

        /// <summary>
        /// With a NavMeshAgent, the call is dropped while the agent is off the mesh. FixedUpdate
        /// warps it back, so a retry on a later step can succeed.
        /// </summary>
        public virtual void SetDestination(Vector3 destination)
        {
            if (agent != null)
            {
                if (agent.isOnNavMesh)
                {
                    agent.SetDestination(destination);
                    agent.isStopped = false;
                }
            }
            else if (aiAgent != null)
            {
                aiAgent.SetDestination(destination);
            }
        }

        public virtual void ResetPath()
        {
            if (agent != null)
            {
                agent.ResetPath();
            }
            else if (aiAgent != null)
            {
                aiAgent.ResetPath();
            }
        }

        /// <summary>
        /// Pause and resume only act on an enabled agent on the mesh, because setting isStopped
        /// otherwise raises errors.
        /// </summary>
        public virtual void PauseNavigation()
        {
            if (agent != null)
            {
                if (agent.enabled && agent.isOnNavMesh)
                {
                    agent.isStopped = true;
                }
            }
            else if (aiAgent != null)
            {
                aiAgent.IsStopped = true;
            }
        }

        public virtual void ResumeNavigation()
        {
            if (agent != null)
            {
                if (agent.enabled && agent.isOnNavMesh) {
                    agent.isStopped = false;
                }
            }
            else if (aiAgent != null)
            {
                aiAgent.IsStopped = false;
            }
        }
        /// <summary>
        /// Read-only path queries follow the same NavMeshAgent-then-aiAgent order. With neither,
        /// they return zero, false or PathInvalid.
        /// </summary>
        public virtual Vector3 Destination
        {
            get
            {
                if (agent != null) return agent.destination;
                if (aiAgent != null) return aiAgent.Destination;
                return Vector3.zero;
            }
        }
        public virtual Vector3 SteeringTarget
        {
            get
            {
                if (agent != null) return agent.steeringTarget;
                if (aiAgent != null) return aiAgent.SteeringTarget;
                return Vector3.zero;
            }
        }
        public virtual Vector3 PathEndPosition
        {
            get
            {
                if (agent != null) return agent.pathEndPosition;
                if (aiAgent != null) return aiAgent.PathEndPosition;
                return Vector3.zero;
            }
        }
        public virtual float StoppingDistance
        {
            get
            {
                if (agent != null) return agent.stoppingDistance;
                if (aiAgent != null) return aiAgent.StoppingDistance;
                return 0f;
            }
        }
        public virtual bool HasPath
        {
            get
            {
                if (agent != null) return agent.hasPath;
                if (aiAgent != null) return aiAgent.HasPath;
                return false;
            }
        }
        public virtual NavMeshPathStatus PathStatus
        {
            get
            {
                if (agent != null) return agent.pathStatus;
                if (aiAgent != null) return aiAgent.PathStatus;
                return NavMeshPathStatus.PathInvalid;
            }
        }
        public virtual bool HasPathPending
        {
            get
            {
                if (agent != null) return agent.pathPending;
                if (aiAgent != null) return aiAgent.HasPathPending;
                return false;
            }
        }
        public virtual float RemainingDistance
        {
            get
            {
                if (agent != null) return agent.remainingDistance;
                if (aiAgent != null) return aiAgent.RemainingDistance;
                return 0f;
            }
        }

        /// <summary>
        /// Turns toward CurrentTargetDirection only in the navigating state: rotation enabled, no
        /// gravity, agent enabled, and a non-zero direction that differs from the current facing.
        /// </summary>
        private void UpdateTurnToTargetDirection()
        {
            if (!rotateTowardsDirection)
            {
                return;
            }
            if (rb != null && rb.useGravity)
            {
                return;
            }
            if (agent != null && !agent.enabled)
            {
                return;
            }

            if (CurrentTargetDirection == Vector3.zero)
            {
                return;
            }
            if (CurrentTargetDirection == transform.forward)
            {
                return;
            }

            // The committed heading is replaced only when the threshold is zero, nothing is
            // committed yet, or the target has drifted past the threshold. With 30°, a 20° drift
            // keeps the old heading and a 35° drift re-commits.
            if (_currentAngleToTurnThreshold == 0f || _currentAngleToTurn == Vector3.zero || Vector3.Angle(_currentAngleToTurn, CurrentTargetDirection) > _currentAngleToTurnThreshold)
            {
                _currentAngleToTurn = CurrentTargetDirection;
            }

            // A direction with a vertical part (from the 3D setters) also pitches the NPC here.
            var targetRotation = Quaternion.LookRotation(_currentAngleToTurn);
            var maxRotationDelta = Mathf.Clamp(.1f, turnSpeed * TurnSpeedMultiplier, 10f) * Time.fixedDeltaTime * Mathf.Rad2Deg;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, maxRotationDelta);
        }

        /// <summary>
        /// Converts the yaw change since the last call into a Turn parameter and blends it over
        /// turnBlendTime. A 2° change with maxTurnAngle 5 gives 0.4.
        /// </summary>
        private void HandleTurningAnimations()
        {
            float turnAmount = Mathf.DeltaAngle(_prevEuler.y, transform.eulerAngles.y) / maxTurnAngle;
            if (Mathf.Abs(turnAmount) < minTurnAngle)
            {
                turnAmount = 0;
            }

            if (!Mathf.Approximately(_currentTurnValue, turnAmount))
            {
                // Exponential approach at a rate of deltaTime / turnBlendTime. Once approximately
                // equal, the value snaps to the target.
                _currentTurnValue = Mathf.Lerp(_currentTurnValue, turnAmount, Time.deltaTime / turnBlendTime);
            }
            else
            {
                _currentTurnValue = turnAmount;
            }

            if (animator != null)
            {
                animator.SetFloat(TurnParamHash, _currentTurnValue);
            }

            _prevEuler = transform.eulerAngles;
        }

        /// <summary>
        /// The first event in a window is forwarded at once and records itself as the strongest.
        /// Louder events in the next second replace it. UpdateInterestEventWindow then forwards the
        /// strongest again.
        /// </summary>
        public virtual void OnInterestEvent(InterestEventCaster soundEventCaster)
        {
            var eventRadius = soundEventCaster.Radius;

            if (!_isTrackingInterestEvent)
            {
                // First event in this time window - start tracking
                _isTrackingInterestEvent = true;
                _interestEventWindowStartTime = Time.time;
                _highestRadiusEvent = soundEventCaster;
                _highestRadius = eventRadius;
                OnInterestEventAction?.Invoke(soundEventCaster);
                LatestInterestEvent = soundEventCaster;
                InterestEventTrigger = true;
            }
            else
            {
                // Already tracking a window - check if this event has higher radius
                if (eventRadius > _highestRadius)
                {
                    _highestRadiusEvent = soundEventCaster;
                    _highestRadius = eventRadius;
                }
            }
        }

        /// <summary>
        /// When the window closes, it re-emits the largest-radius event. Radius 5 at t=0 fires
        /// immediately, radius 8 at t=0.4 fires at t≥1. With no louder event, the first fires a
        /// second time.
        /// </summary>
        private void UpdateInterestEventWindow()
        {
            if (!_isTrackingInterestEvent)
            {
                return;
            }

            // Check if the time window has elapsed
            if (Time.time - _interestEventWindowStartTime >= InterestEventWindowDuration)
            {
                _isTrackingInterestEvent = false;
                // Fire the callback with the highest radius event if one was recorded
                if (_highestRadiusEvent != null)
                {
                    OnInterestEventAction?.Invoke(_highestRadiusEvent);
                    LatestInterestEvent = _highestRadiusEvent;
                    InterestEventTrigger = true;
                }
                // Reset for next window
                _highestRadiusEvent = null;
                _highestRadius = 0f;
            }
        }

        private float _physicsInvulnerableTime;
        /// <summary>
        /// True during the two fixed steps after OnColliderEnabled.
        /// </summary>
        public bool IsPhysicsInvulnerable => Time.time < _physicsInvulnerableTime;
        public bool CountTowardsTasks => countTowardsTasks;
        public int NpcKillScore => npcKillScore;

        /// <summary>
        /// Server-written SyncVars. Their hooks keep each client's animator, scale, physics and
        /// death visuals in step.
        /// </summary>
        [SyncVar(hook = nameof(OnIsKilledChanged))]
        private bool isKilled;
        [SyncVar(hook = nameof(OnIsShrunkChanged))]
        private bool _isShrunk;
        [SyncVar]
        private float _shrunkEndTime;
        /// <summary>
        /// Local only and not synced. It is set by the grab and release callbacks of the prop
        /// interactable.
        /// </summary>
        private bool isGrabbed;
        [SyncVar(hook = nameof(OnSprintChanged))]
        private bool isSprinting;
        [SyncVar(hook = nameof(OnMovingChanged))]
        private bool isMoving;
        [SyncVar(hook = nameof(OnSpeedChanged))]
        private float speed;
        [SyncVar(hook = nameof(OnIsUngroundedChanged))]
        private bool isUngrounded;
        [SyncVar]
        private bool _lookIKTargetEnabled = true;
        [SyncVar]
        private Pawn controllingPawn;

        public bool IsKilled => isKilled;
        /// <summary>
        /// The setter only acts on the server. The static OnShrunk event fires only when shrinking,
        /// while the invulnerability window opens for both directions. Scale changes happen in the
        /// hook.
        /// </summary>
        public bool IsShrunk
        {
            get => _isShrunk;
            set
            {
                if (isServer)
                {
                    _isShrunk = value;
                    if (value)
                    {
                        OnShrunk?.Invoke(this);
                    }
                    OnColliderEnabled();
                }
            }
        }
        public bool IsPolymorphed { get; set; } = false;
        /// <summary>
        /// Compared against NetworkTime.time on clients, so it has to be set in network time.
        /// </summary>
        public float ShrunkEndTime
        {
            get => _shrunkEndTime;
            set => _shrunkEndTime = value;
        }
        public bool IsGrabbed { get => isGrabbed; set => isGrabbed = value; }
        public bool IsSprinting
        {
            get => isSprinting;
            set
            {
                isSprinting = value;
                UpdateSpeed();
            }
        }
        /// <summary>
        /// The moving event fires only on an actual change, but speed is recomputed on every
        /// assignment.
        /// </summary>
        public bool IsMoving
        {
            get => isMoving;
            set
            {
                if (isMoving != value)
                {
                    isMoving = value;
                    OnMovingChangedAction?.Invoke();
                }
                UpdateSpeed();
            }
        }
        /// <summary>
        /// Also pushes the value to the NavMeshAgent, so agent speed follows sprinting, alert level
        /// and damping.
        /// </summary>
        public float Speed
        {
            get => speed;
            set
            {
                speed = value;
                if (agent != null)
                {
                    agent.speed = speed;
                }
            }
        }
        public float BaseWalkSpeed => walkSpeed;
        public float BaseRunSpeed => runSpeed;
        public bool IsUngrounded { get => isUngrounded; set => isUngrounded = value; }
        public Pawn ControllingPawn
        {
            // Setting it only takes effect on the server. While it is non-null, turn animations
            // stop and collisions credit this pawn on valuables.
            get => controllingPawn;
            set
            {
                if (isServer)
                {
                    controllingPawn = value;
                }
            }
        }

        private List<Renderer> _renderers;
        /// <summary>
        /// Built once from the animator's children, or an empty list without an animator. Renderers
        /// added later are not picked up.
        /// </summary>
        public List<Renderer> Renderers
        {
            get
            {
                if (_renderers == null)
                {
                    _renderers = GetRenderers();
                }
                return _renderers;
            }
        }

        private float _erosionOverlayTimer;
        private int _erosionAmountPropertyId;
        private int _tintColorPropertyId;
        private GameObject deathErosionVfxInstance;

        private bool _isShrunkBlinking;

        public Vector3 CurrentAngleToTurn { get => _currentAngleToTurn; set => _currentAngleToTurn = value; }
        public float CurrentAngleToTurnThreshold { get => _currentAngleToTurnThreshold; set => _currentAngleToTurnThreshold = value; }

        private Vector3 _prevEuler;
        private float _currentTurnValue;

        public static event Action<NpcBehaviour> OnFallZoneDestroyEvent;
        public static event Action<NpcBehaviour, NetworkIdentity> OnKilled;
        public static event Action<NpcBehaviour> OnFishifiedAction;
        public static event Action<NpcBehaviour> OnShrunk;

        /// <summary>
        /// Called when the NPC is destroyed by a fall zone.
        /// You could skip this and instead only rely on <see cref="OnKilledEvent"/>, but this is more specific for the DungeonManager logic.
        /// </summary>
        [Server]
        public void SvFallZoneDestroy()
        {
            if (isKilled)
            {
                return;
            }

            Debug.Log($"[NpcBehaviour] {name} destroyed by fall zone");
            // Invoke the specialized static event first
            OnFallZoneDestroyEvent?.Invoke(this);
            // Then trigger the general kill logic (which might invoke OnKilled static event as well)
            SvKill(true);
        }

        [ServerCallback]
        public void SvKill(bool immediately = false, NetworkIdentity source = null)
        {
            if (isKilled)
            {
                return;
            }
            Debug.Log("[NpcBehaviour] SvKill " + name);

            GameManager.Instance.ModifyRoundScore(npcKillScore);
            GameManager.Instance.RpcOnScoreEvent(npcKillScore, CenterPosition);

            OnKilledEvent?.Invoke();
            OnKilled?.Invoke(this, source);

            // Setting this SyncVar triggers OnIsKilledChanged on clients, which runs the death
            // animation, sound and erosion.
            isKilled = true;

            // Disable NavMeshAgent if it's enabled
            if (agent != null)
            {
                agent.enabled = false;
            }

            // Pause the state machine so it doesn't try to move or do other logic
            if (stateMachine != null)
            {
                stateMachine.Pause();
            }

            // Stop physics movement
            if (rb != null)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            // Disable colliders so player can't interact with the dead body
            var colliders = GetComponentsInChildren<Collider>();
            foreach (var col in colliders)
            {
                if (col != null)
                {
                    col.enabled = false;
                }
            }

            // Disable any aggro/interest event colliders
            if (blockerRbCollisionEvent != null)
            {
                blockerRbCollisionEvent.gameObject.SetActive(false);
            }

            // Invoke schedules the destroy on this object, so the state machine is already paused
            // by the time the body is removed.
            if (!immediately && deathDuration > 0)
            {
                Invoke(nameof(DestroyNpc), deathDuration);
            }
            else
            {
                DestroyNpc();
            }
        }

        [ServerCallback]
        private void DestroyNpc()
        {
            NetworkServer.Destroy(gameObject);
        }

        [Server]
        public void SetLookIKEnabled(bool ikEnabled)
        {
            if (lookTargetIK != null)
            {
                lookTargetIK.enabled = ikEnabled;
            }
            // Synced so clients blend the look-IK weight toward 1 or 0 in
            // ClUpdateLookIKTargetWeight.
            _lookIKTargetEnabled = ikEnabled;
        }

        /// <summary>
        /// Shifts base and current speeds by the same amount, so the alert offset stays intact.
        /// Walk 2 with a current of 2.5, plus 1, gives 3 and 3.5.
        /// </summary>
        public void ModifySpeed(float speed)
        {
            walkSpeed += speed;
            _currentWalkSpeed += speed;
            runSpeed += speed;
            _currentRunSpeed += speed;
            UpdateSpeed();
        }

        /// <summary>
        /// Moves current speeds by the change in base. Base walk 2, current 3, new walk 4 → current
        /// 5, base 4.
        /// </summary>
        public void SetWalkRunSpeed(float newWalk, float newRun)
        {
            _currentWalkSpeed += newWalk - walkSpeed;
            walkSpeed = newWalk;
            _currentRunSpeed += newRun - runSpeed;
            runSpeed = newRun;
            UpdateSpeed();
        }

        public void SetDirectionFacing()
        {
            SetDirectionLookAt(SteeringTarget);
        }

        /// <summary>
        /// Steers along the flattened direction to the agent's steering point. The distance check
        /// uses the full 3D offset, with a squared distance of 2, about 1.41 units.
        /// </summary>
        public void SetDirectionFacingNormalized()
        {
            var pos = SteeringTarget;
            var diff = pos - transform.position;
            if (diff.sqrMagnitude > 2f)
            {
                var dirNoY = pos - transform.position; dirNoY.y = 0; dirNoY.Normalize();
                if (dirNoY != Vector3.zero)
                {
                    CurrentTargetDirection = dirNoY;
                }
            }
            else
            {
                SetDirectionLookAt(pos);
                return;
            }
        }

        /// <summary>
        /// Flattens and normalizes the direction. A direction that is zero after flattening, such
        /// as one pointing straight up, leaves the current heading unchanged.
        /// </summary>
        public void SetDirection(Vector3 dir)
        {
            dir.y = 0;
            dir.Normalize();
            if (dir != Vector3.zero)
            {
                CurrentTargetDirection = dir;
            }
        }

        public void SetDirectionLookAt(Vector3 worldPosition)
        {
            var dir = worldPosition - transform.position; dir.y = 0; dir.Normalize();
            if (dir != Vector3.zero)
            {
                CurrentTargetDirection = dir;
            }
        }

        /// <summary>
        /// Keeps the vertical component, so the turn step will also pitch the NPC toward the point.
        /// </summary>
        public void SetDirectionLookAt3D(Vector3 worldPosition)
        {
            var dir = worldPosition - transform.position;
            dir.Normalize();
            if (dir != Vector3.zero)
            {
                CurrentTargetDirection = dir;
            }
        }

        public void SetTargetDirection3D(Vector3 direction)
        {
            if (direction != Vector3.zero)
            {
                CurrentTargetDirection = direction;
            }
        }

        /// <summary>
        /// Yaw only. It then re-seeds the heading to the new forward so the turn step doesn't
        /// rotate it back.
        /// </summary>
        public void Rotate(Vector3 euler)
        {
            euler.x = 0;
            euler.z = 0;
            transform.Rotate(euler, Space.Self);

            CurrentTargetDirection = transform.forward;
        }

        public void Rotate3D(Vector3 euler)
        {
            transform.Rotate(euler, Space.Self);

            CurrentTargetDirection = transform.forward;
        }

        /// <summary>
        /// Sounds are sent by integer id and resolved to an event on each client through
        /// AudioManager. Without an AudioManager, nothing plays.
        /// </summary>
        [ClientRpc]
        public void RpcPlaySfxEvent(int id, float volume, Vector3 position)
        {
            if (!Service.Get(out AudioManager audio))
            {
                return;
            }
            var fmodEvent = audio.GetEventFromId(id);
            ClPlaySfxEvent(fmodEvent, position, volume);
        }

        [ClientRpc]
        public void RpcPlaySfxEvent(int id)
        {
            if (!Service.Get(out AudioManager audio))
            {
                return;
            }
            var fmodEvent = audio.GetEventFromId(id);
            ClPlaySfxEvent(fmodEvent, transform.position, 1);
        }

        [ClientRpc]
        public void RpcPlayAnimation(string animName)
        {
            if (animator != null)
            {
                animator.CrossFadeInFixedTime(animName, .2f, 0);
            }
        }

        [ClientRpc]
        public void RpcPlayAnimation(string animName, int layer)
        {
            if (animator != null)
            {
                animator.CrossFadeInFixedTime(animName, .2f, layer);
            }
        }

        [ClientRpc]
        public void RpcSetAnimationBool(string animName, bool value)
        {
            if (animator != null)
            {
                animator.SetBool(animName, value);
            }
        }

        /// <summary>
        /// Sets the shrink parameter to 1 before start while shrunk. Releasing right after start
        /// lets FMOD free the instance when it finishes.
        /// </summary>
        public void ClPlaySfxEvent(EventReference eventReference, Vector3 position, float volume = 1)
        {
            if(!Service.Get(out AudioManager audio))
            {
                return;
            }

            var fmodEvent = audio.PlayEvent(eventReference, position, volume, true);
            if (IsShrunk)
            {
                fmodEvent.setParameterByName(shrunkSfxParameterName, 1f);
            }
            fmodEvent.start();
            fmodEvent.release();
        }

        /// <summary>
        /// Runs on clients through the isKilled hook. It plays the sound, animation and VFX, then
        /// prepares every renderer for the erosion fade that UpdateDeathErosion drives.
        /// </summary>
        private void OnDeath()
        {
            // Play death sfx event
            if (Service.Get(out AudioManager audio))
            {
                audio.PlayEvent(deathSfxEvent, transform.position, 1, true, null, true);
            }
            // Play death animation
            if (animator != null)
            {
                animator.CrossFadeInFixedTime(deathAnimState, .1f);
            }

            // Disable look IK
            if (lookAtIK != null)
            {
                lookAtIK.enabled = false;
            }

            // Play death erosion VFX
            if (deathErosionVfx != null)
            {
                foreach (var vfx in deathErosionVfx)
                {
                    if (vfx != null)
                    {
                        vfx.gameObject.SetActive(true);
                        vfx.Play(true);
                    }
                }
            }
            if (deathErosionVfxPrefab != null)
            {
                deathErosionVfxInstance = VfxManager.Instance.SpawnVfx(deathErosionVfxPrefab, CenterPosition, transform.rotation, transform);
            }

            // Start erosion material animation
            _erosionOverlayTimer = deathErosionDuration;
            foreach (var rend in Renderers)
            {
                if (rend == null)
                {
                    continue;
                }

                // Clearing the property block lets the per-material values written during erosion
                // show.
                rend.SetPropertyBlock(null);

                foreach (var rendMat in rend.materials)
                {
                    if (rendMat == null)
                    {
                        continue;
                    }

                    // Reading rend.materials gives this renderer its own material instances.
                    // Moving them to the transparent queue lets the eroding mesh blend.
                    rendMat.renderQueue = (int)RenderQueue.Transparent;
                }
            }
        }

        /// <summary>
        /// Counts the timer down and samples the curve and gradient at normalized time. With a
        /// duration of 1 and 0.25 s left, the sample point is 0.75.
        /// </summary>
        private void UpdateDeathErosion()
        {
            if (_erosionOverlayTimer <= 0)
            {
                return;
            }

            _erosionOverlayTimer -= Time.deltaTime;

            var normalizedTime = 1f - Mathf.Clamp01(_erosionOverlayTimer / deathErosionDuration);

            foreach (var rend in Renderers)
            {
                if (rend == null)
                {
                    continue;
                }

                foreach (var rendMat in rend.materials)
                {
                    if (rendMat == null)
                    {
                        continue;
                    }

                    rendMat.SetFloat(_erosionAmountPropertyId, erosionAnimCurve.Evaluate(normalizedTime));
                    rendMat.SetColor(_tintColorPropertyId, tintColorAnim.Evaluate(normalizedTime));
                }
            }
        }

        /// <summary>
        /// Flashes the emission overlay during the last seconds of a shrink. When shrinking ends,
        /// or time runs out while flashing, it reverts the overlay once.
        /// </summary>
        private void ClUpdateShrunkBlinking()
        {
            if (!IsShrunk)
            {
                if (_isShrunkBlinking)
                {
                    RevertShrunkEmissionOverlay();
                    _isShrunkBlinking = false;
                }
                return;
            }

            // Synced end time minus network time, so every client flashes at roughly the same
            // moment.
            var timeRemaining = _shrunkEndTime - (float)NetworkTime.time;
            var shouldBlink = timeRemaining < shrunkFlashDuration && timeRemaining > 0f;
            if (shouldBlink)
            {
                var flashOn = timeRemaining % shrunkFlashFlickerRate > shrunkFlashFlickerRate * 0.5f;
                ApplyShrunkEmissionOverlayColor(flashOn ? shrunkFlashOverlayColor : Color.clear);
            }
            else if (_isShrunkBlinking)
            {
                RevertShrunkEmissionOverlay();
            }
            _isShrunkBlinking = shouldBlink;
        }

        /// <summary>
        /// Eases the solver weight toward the synced target at 3× deltaTime, snaps it within 0.01,
        /// and disables the component once the weight reaches zero.
        /// </summary>
        private void ClUpdateLookIKTargetWeight()
        {
            if (lookAtIK == null)
            {
                return;
            }

            var targetWeight = _lookIKTargetEnabled ? 1f : 0f;
            var solver = lookAtIK.solver;
            if (solver.IKPositionWeight != targetWeight)
            {
                solver.IKPositionWeight = Mathf.Lerp(solver.IKPositionWeight, targetWeight, 3f * Time.deltaTime);
                if (Mathf.Abs(solver.IKPositionWeight - targetWeight) < 0.01f)
                {
                    solver.IKPositionWeight = targetWeight;
                }
                lookAtIK.enabled = solver.IKPositionWeight > 0f;
            }
        }

        private List<Renderer> GetRenderers()
        {
            if (animator != null)
            {
                var rend = animator.GetComponentsInChildren<Renderer>();
                return new List<Renderer>(rend);
            }
            return new List<Renderer>();
        }

        /// <summary>
        /// Visits every non-null material of every non-null cached renderer.
        /// </summary>
        private void ForEachRendererMaterial(Action<Renderer, Material> action)
        {
            foreach (var rend in Renderers)
            {
                if (rend == null)
                {
                    continue;
                }
                foreach (var rendMat in rend.materials)
                {
                    if (rendMat == null)
                    {
                        continue;
                    }
                    action(rend, rendMat);
                }
            }
        }

        /// <summary>
        /// Writes the colour and enables the overlay keyword on every material instance each time
        /// it is called.
        /// </summary>
        private void ApplyShrunkEmissionOverlayColor(Color color)
        {
            foreach (var rend in Renderers)
            {
                if (rend == null)
                {
                    continue;
                }

                for (int i = 0; i < rend.materials.Length; i++)
                {
                    var rendMat = rend.materials[i];
                    if (rendMat == null)
                    {
                        continue;
                    }

                    rendMat.SetColor(EmissionOverlayColorName, color);
                    rendMat.EnableKeyword(EmissionOverlayKeyword);
                }
            }
        }

        /// <summary>
        /// Turns the overlay off and zeroes its colour. Other overlays are restored afterwards by
        /// OnIsShrunkChanged through TaggableObject.
        /// </summary>
        private void RevertShrunkEmissionOverlay()
        {
            foreach (var rend in Renderers)
            {
                if (rend == null)
                {
                    continue;
                }

                for (int i = 0; i < rend.materials.Length; i++)
                {
                    var rendMat = rend.materials[i];
                    if (rendMat == null)
                    {
                        continue;
                    }

                    rendMat.DisableKeyword(EmissionOverlayKeyword);
                    rendMat.SetColor(EmissionOverlayColorName, Color.clear);
                }
            }
        }

        /// <summary>
        /// Re-applies the synced values to the animator, for cases where the animator has lost its
        /// parameters, for example after being re-enabled.
        /// </summary>
        public void RefreshAnimatorParameters()
        {
            if (animator == null)
            {
                return;
            }

            animator.SetBool(MovingHash, IsMoving);
            animator.SetBool(SprintHash, IsSprinting);
            animator.SetFloat(SpeedHash, Speed);
            animator.SetBool(ungroundedAnimState, IsUngrounded);
        }

        public void PlayEnabledAnimation()
        {
            if (animator == null)
            {
                return;
            }

            // Restarts the state named by ungroundedAnimState from its start on layer 0, then sets
            // the matching bool.
            animator.Play(ungroundedAnimState, 0, 0);
            animator.SetBool(ungroundedAnimState, IsUngrounded);
        }

        /// <summary>
        /// Runs on clients when the shrink state syncs. It sets an absolute scale, adjusts step
        /// height and mass, and enables grabbing only while shrunk.
        /// </summary>
        private void OnIsShrunkChanged(bool oldValue, bool newValue)
        {
            // Callback before and after to refresh anything that needs it, since physics ray casting won't update immediately
            OnShrinkScaleBegin?.Invoke();
            transform.localScale = (newValue ? Vector3.one * shrunkSize : Vector3.one);
            OnShrinkScaleEnd?.Invoke();

            if (_grounderFBBIK != null)
            {
                _grounderFBBIK.solver.maxStep = newValue ? _grounderFBBIKOriginalMaxStep * shrunkSize : _grounderFBBIKOriginalMaxStep;
            }

            if (rb != null)
            {
                if (newValue)
                {
                    rb.mass = originalMass * shrunkSize;
                }
                else
                {
                    rb.mass = originalMass;
                }
            }

            if (physicsPropInteractable != null)
            {
                physicsPropInteractable.enabled = newValue;
                if (newValue)
                {
                    // Removing before adding keeps a single subscription even if the hook runs
                    // more than once.
                    physicsPropInteractable.OnGrabEvent -= OnShrunkGrab;
                    physicsPropInteractable.OnGrabEvent += OnShrunkGrab;
                    physicsPropInteractable.OnReleaseEvent -= OnShrunkRelease;
                    physicsPropInteractable.OnReleaseEvent += OnShrunkRelease;
                }
                else
                {
                    // Release the npc?
                    if(isGrabbed)
                    {
                        // A held NPC is released before grabbing is disabled, so it isn't left
                        // grabbed at full size.
                        physicsPropInteractable.ReleaseGrab();
                    }

                    physicsPropInteractable.OnGrabEvent -= OnShrunkGrab;
                    physicsPropInteractable.OnReleaseEvent -= OnShrunkRelease;
                }
            }

            if (!newValue && doTimeRemainingFlashing)
            {
                _isShrunkBlinking = false;
                RevertShrunkEmissionOverlay();

                // Restore the overlay materials for the client-side
                if (TryGetComponent(out TaggableObject taggableObject))
                {
                    // Reverting the shrink overlay clears the overlay keyword, so any tag overlays
                    // are re-applied afterwards.
                    taggableObject.ApplyAllEmissionOverlays();
                }
            }
        }

        private void OnIsKilledChanged(bool oldValue, bool newValue)
        {
            if (newValue)
            {
                OnDeath();
            }
        }

        private void OnSprintChanged(bool oldValue, bool newValue)
        {
            if (animator != null)
            {
                animator.SetBool(SprintHash, newValue);
            }
        }

        private void OnMovingChanged(bool oldValue, bool newValue)
        {
            if (animator != null)
            {
                animator.SetBool(MovingHash, newValue);
            }
        }

        private void OnSpeedChanged(float oldValue, float newValue)
        {
            if (animator != null)
            {
                animator.SetFloat(SpeedHash, newValue);
            }
        }

        private void OnIsUngroundedChanged(bool oldValue, bool newValue)
        {
            if (animator != null)
            {
                animator.SetBool(ungroundedAnimState, newValue);
            }
            if (_grounderFBBIK != null)
            {
                // The grounder is turned off while airborne so foot IK doesn't reach for the
                // ground.
                _grounderFBBIK.enabled = !newValue;
            }
        }

        /// <summary>
        /// Navigation is disabled at once. FixedUpdate then keeps it disabled while isGrabbed stays
        /// true.
        /// </summary>
        private void OnShrunkGrab(NetworkIdentity identity)
        {
            isGrabbed = true;
            if (npcToggler != null)
            {
                npcToggler.SvDisableNavigation(true);
            }
        }
        
        private void OnShrunkRelease(NetworkIdentity identity)
        {
            isGrabbed = false;
        }

        public void OnFishified(NpcBehaviour npc)
        {
            OnFishifiedAction?.Invoke(npc);
        }

        /// <summary>
        /// Handles impacts from this NPC and from the blocker body. Impacts are filtered by
        /// trigger, ignore tag and prop layer mask, and small or kinematic impacts are dropped
        /// before aggro, hit animation and stun.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (collision.collider.isTrigger)
            {
                return;
            }
            // ignore objects tagged to skip collision
            if (collision.gameObject.CompareTag("IgnoreCollision"))
            {
                return;
            }

            //Ignore certain layers
            if (!Utility.MaskContainsLayer(TagLayerManager.DefaultEntityPropsMask, collision.gameObject.layer))
            {
                return;
            }

            // set players recent interacted
            if (ControllingPawn != null && collision.collider.TryGetComponent<ValuableObject>(out var valuableObject))
            {
                valuableObject.SetAndPropagateRecentInteractor(ControllingPawn.netId);
            }

            // This is the other body's rigidbody, not this NPC's. It shadows the field inside this
            // method.
            var rb = collision.rigidbody;
            if (rb == null || rb.isKinematic)
            {
                return;
            }

            if (collision.relativeVelocity.magnitude <= 1)
            {
                return;
            }

            // Example: an impulse of 60 passes the animation threshold of 5 with intensity
            // Clamp01(30) = 1, and passes the stun threshold of 50.
            var hitForce = collision.impulse.magnitude;

            // Aggro on high impact hits
            if (tryAggroOnPropImpact && hitForce >= hitForceAggroThreshold && collision.transform.root.gameObject.TryGetComponent<ValuableObject>(out var obj)
                && obj.RecentInteractorNetId > 0 && NetworkServer.spawned.TryGetValue(obj.RecentInteractorNetId, out var interactorIdentity))
            {
                OnAggro(interactorIdentity);
            }

            // Play hit anim on impact
            if (hitForce >= impactForceAnimThreshold && hitBoneAnimator != null)
            {
                hitBoneAnimator.DoHit(collision.relativeVelocity.normalized, 0f, Mathf.Clamp01(hitForce * hitBoneAnimatorIntensityMult));
            }

            // Check if collider hit is above the required threshold
            if (hitForce >= hitForceStunThreshold)
            {
                OnStunned();
            }
        }

        /// <summary>
        /// Only an increase larger than the largest in the current window reaches the meter, and it
        /// is added in full. With 2 then 1, the 1 is skipped; with 2 then 3, all 3 is added.
        /// </summary>
        public virtual void OnActivityAlerted(float alertLevelMeterIncrease)
        {
            lastAlertTime = Time.time;

            if (latestHighestAlertIncrease != 0f && alertLevelMeterIncrease <= latestHighestAlertIncrease) // Dont count smaller alert increases
            {
                return;
            }

            latestHighestAlertIncrease = alertLevelMeterIncrease;

            GameManager.Instance.ModifyChaosAlertMeter(alertLevelMeterIncrease);
        }

        /// <summary>
        /// A zero lastAlertTime means no window is open. Once the timeout passes, any increase
        /// counts again.
        /// </summary>
        private void UpdateAlertCooldown()
        {
            if (lastAlertTime != 0f && (Time.time - lastAlertTime) >= recentAlertIncreaseTimeout)
            {
                latestHighestAlertIncrease = 0f;
                lastAlertTime = 0f;
            }
        }

        // Listen to alert level changes to modify walk/run speeds
        private void OnAlertLevelChanged(GameManager.AlertLevel oldLevel, GameManager.AlertLevel newLevel)
        {
            // revert old alert level adds
            _currentWalkSpeed -= (int)oldLevel * alertLevelAddWalkSpeed;
            _currentRunSpeed -= (int)oldLevel * alertLevelAddRunSpeed;
            // add the speed modifier
            _currentWalkSpeed += (int)newLevel * alertLevelAddWalkSpeed;
            _currentRunSpeed += (int)newLevel * alertLevelAddRunSpeed;
            UpdateSpeed();
        }

        /// <summary>
        /// Retargets when an identity is given. The event and the aggro flag fire even for a null
        /// identity.
        /// </summary>
        public void OnAggro(NetworkIdentity targetIdentity)
        {
            if (targeting != null && targetIdentity != null)
            {
                targeting.SetTarget(targetIdentity.transform);
            }

            OnAggroAction?.Invoke(targetIdentity);
            LastAggroFlag = true;
        }

        /// <summary>
        /// Forwards damage and its source to listeners. forceStun also runs OnStunned, which the
        /// same per-step guard can block.
        /// </summary>
        public void OnHit(int damage = 0, Vector3 forceDir = default, bool forceStun = false, NetworkIdentity source = null)
        {
            if (CollisionHitThisFrame)
                return;
            OnHitAction?.Invoke(damage, forceDir, source);
            if (forceStun)
                OnStunned();
        }

        /// <summary>
        /// A stun also raises InterruptedFlag, so states polling for interrupts react to stuns too.
        /// </summary>
        public void OnStunned()
        {
            if (CollisionHitThisFrame)
                return;

            InterruptedFlag = true;
            OnStunnedEvent?.Invoke();
        }

        public void OnInterrupted()
        {
            if (CollisionHitThisFrame)
                return;
            InterruptedFlag = true;
            OnInterruptedEvent?.Invoke();
        }

        public void OnHitSuccess()
        {
            OnHitSuccessAction?.Invoke();
        }

        /// <summary>
        /// True once the targeting component has gone despawnTime seconds without finding a target.
        /// Last found at 10 with despawnTime 30 gives true from time 40. A found time of 0 or a
        /// non-positive despawnTime never despawns.
        /// </summary>
        public bool ShouldDespawn(float despawnTime)
        {
            if (despawnTime <= 0)
            {
                return false;
            }

            // Check if failed to find target for too long
            if (targeting != null && targeting.LastTargetFoundTime > 0 && Time.time - targeting.LastTargetFoundTime >= despawnTime)
            {
                return true;
            }

            return false;
        }
    }
}
