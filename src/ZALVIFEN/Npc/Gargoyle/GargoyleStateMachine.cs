/*
 * Runs a networked gargoyle NPC on a hierarchical state machine: OnInitializeCustomStates builds
 * the idle, spotted, chase, try-grab, grab, drop, return and teleport-stuck states from inspector
 * settings, and Idle is the initial state. On the server it records the spawn pose and mirrors the
 * targeting component's current target into a synced net id. It also owns the grabbed pawn,
 * keeping that pawn's lock count balanced through the GrabbedPawn setter. Synced fields drive
 * effects on each machine: the inactive flag starts a timed emission and cloth blend in Update,
 * and the grabbed-pawn hook wires teleport events and the pawn's controller grabbed state. Client
 * RPCs play FMOD one-shots, loops and teleport VFX.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using FMODUnity;
using FMOD.Studio;
using MagicaCloth2;
using UnityEngine;
using BAP.HFSM;

namespace ZALVIFEN.Npc.Gargoyle
{
    using static Gargoyle.Idle;
    using static Gargoyle.Spotted;
    using static Gargoyle.Chase;
    using static Gargoyle.TryGrab;
    using static Gargoyle.Grab;
    using static Gargoyle.Drop;
    using static Gargoyle.Return;
    using static Gargoyle.TeleportStuck;

    public class GargoyleStateMachine : NetworkStateMachine<IState>
    {
        #region References

        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] public Transform grabPoint;
        [SerializeField] private SkinnedMeshRenderer _skinnedMeshRenderer;
        [SerializeField] private MagicaCloth magicaclothtail;

        private Material _instancedMaterial;
        /// <summary>
        /// Shader property id is looked up once and shared by every instance, so SetColor never
        /// hashes the name string.
        /// </summary>
        private static readonly int EmissionColorProperty = Shader.PropertyToID("_Emission");

        /// <summary>
        /// The hook only raises _lerpingInactiveWeight; the visible change happens over time in
        /// Update.
        /// </summary>
        [SyncVar(hook = nameof(OnIsInactiveChanged))] private bool _isInactive;
        public bool Network_isInactive { get => _isInactive; set => _isInactive = value; }
        /// <summary>
        /// True while the inactive blend is running; Update clears it once progress reaches its
        /// end.
        /// </summary>
        private bool _lerpingInactiveWeight;
        /// <summary>
        /// Seconds of blend. It grows while inactive and shrinks while active, and it is not
        /// clamped itself; only the progress derived from it is.
        /// </summary>
        private float _inactiveWeightTimer;

        public bool IsInactive
        {
            get => _isInactive;
            set => Network_isInactive = value;
        }

        #endregion

        #region Settings

        // All state settings with nice Inspector organization
        [Header("Detection"), BoxAreaContainer, SerializeField, Space(12)] private Idle.Settings _idleSettings;
        [Header("Spotted (Takeoff)"), BoxAreaContainer, SerializeField, Space(12)] private Spotted.Settings _spottedSettings;
        [Header("Chase"), BoxAreaContainer, SerializeField, Space(12)] private Chase.Settings _chaseSettings;
        [Header("Try Grab"), BoxAreaContainer, SerializeField, Space(12)] private TryGrab.Settings _tryGrabSettings;
        [Header("Grab"), BoxAreaContainer, SerializeField, Space(12)] private Grab.Settings _grabSettings;
        [Header("Drop"), BoxAreaContainer, SerializeField, Space(12)] private Drop.Settings _dropSettings;
        [Header("Return"), BoxAreaContainer, SerializeField, Space(12)] private Return.Settings _returnSettings;
        [Header("Teleport Stuck"), BoxAreaContainer, SerializeField, Space(12)] private TeleportStuck.Settings _teleportStuckSettings;

        // Properties for states
        public float NoProgressTimeout => _noProgressTimeout;
        public float ProgressThreshold => _progressThreshold;
        public float WallCheckDistance => _wallCheckDistance;
        public float WallCheckRadius => _wallCheckRadius;
        public LayerMask WallAvoidanceLayer => _wallAvoidanceLayer;
        public float WallAvoidanceStrength => _wallAvoidanceStrength;
        #endregion

        #region Emission Settings

        [Header("Drop Coyote Time")]
        [SerializeField] private float dropCoyoteTime = 0.6f;
        /// <summary>
        /// Factor applied to downward velocity every frame of the coyote window; values below 1
        /// slow the fall.
        /// </summary>
        [SerializeField] private float dropCoyoteSlowGravityMultiplier = 0.8f;

        [Header("Grab Animation")]
        [SerializeField] private string _playerGrabAnimState = "Idle";

        [Header("Emission")]
        [SerializeField] private Color _emissionStartColor = Color.black;
        [SerializeField] private Color _emissionEndColor = Color.red;
        [SerializeField] private float _inactiveWeightLerpDuration = 1f;

        [Header("Stuck Detection")]
        [SerializeField, Tooltip("Time without making progress toward target before considered stuck")] private float _noProgressTimeout = 3f;
        [SerializeField, Tooltip("Minimum distance we need to get closer to target to count as progress")] private float _progressThreshold = 0.5f;

        [Header("Collision Avoidance")]
        [SerializeField, Tooltip("Distance to check ahead for walls")] private float _wallCheckDistance = 5f;
        [SerializeField, Tooltip("Radius for wall detection sphere cast")] private float _wallCheckRadius = 1.5f;
        [SerializeField, Tooltip("How strongly to steer away from walls")] private float _wallAvoidanceStrength = 8f;
        [SerializeField, Tooltip("Layer mask for walls to avoid")] private LayerMask _wallAvoidanceLayer;

        [Header("Audio")]
        [SerializeField] private EventReference flyingStartSfx;
        [SerializeField] private EventReference flyingStartVoSfx;
        [SerializeField] private EventReference grabSfx;
        [SerializeField] private EventReference grabVoSfx;
        [SerializeField] private EventReference grabStartSfx;
        [SerializeField] private EventReference grabLoopSfx;
        [SerializeField] private EventReference returnLoopSfx;
        [SerializeField] private EventReference teleportSfx;

        /// <summary>
        /// Live loop handles are kept so the stop RPCs and OnDestroy can end and release the same
        /// instances that were started.
        /// </summary>
        private EventInstance _grabLoopInstance;
        private EventInstance _returnLoopInstance;

        [Header("VFX")]
        [SerializeField] private GameObject teleportVfxPrefab;

        [NonSerialized, SyncVar(hook = nameof(OnIsFlyingChanged))] public bool isFlying;
        public bool NetworkisFlying { get => isFlying; set => isFlying = value; }
        [NonSerialized, SyncVar(hook = nameof(OnCurrentTargetNetIdChanged))] public uint currentTargetNetId;
        [NonSerialized, SyncVar] public bool hasGrabbedTarget;
        public bool NetworkhasGrabbedTarget { get => hasGrabbedTarget; set => hasGrabbedTarget = value; }

        /// <summary>
        /// Server-only setter. Reassigning the same pawn does nothing. Otherwise the old pawn's
        /// GrabbedByNpcLocks drops by one and the new pawn's rises by one: switching from pawn A to
        /// pawn B leaves A one lower and B one higher. Writing grabbedPawn directly skips this
        /// bookkeeping.
        /// </summary>
        public Pawn GrabbedPawn
        {
            get => grabbedPawn;
            set
            {
                if (!isServer) return;
                if (grabbedPawn == value) return;

                if (grabbedPawn != null)
                {
                    grabbedPawn.GrabbedByNpcLocks--;
                }

                grabbedPawn = value;

                if (grabbedPawn != null)
                {
                    grabbedPawn.GrabbedByNpcLocks++;
                }
            }
        }

        /// <summary>
        /// Synced, so OnGrabbedPawnChanged runs wherever the value changes and attaches or detaches
        /// the pawn there.
        /// </summary>
        [SyncVar(hook = nameof(OnGrabbedPawnChanged))]
        private Pawn grabbedPawn;
        [NonSerialized] public bool pendingPlayerReturnCooldown;
        /// <summary>
        /// Captured in OnStartServer, so it only holds the spawn pose on the server.
        /// </summary>
        private Vector3 originalPosition;
        public Vector3 OriginalPosition => originalPosition;
        private Quaternion originalRotation;
        public Quaternion OriginalRotation => originalRotation;

        /// <summary>
        /// Not synced; it is cleared together with GrabbedPawn and hasGrabbedTarget in
        /// ReleaseGrabbedTarget.
        /// </summary>
        public Transform grabbedTarget;
        public Vector3 targetDropPosition;
        
        [NonSerialized] public Vector3 currentFlyDirection;
        [NonSerialized] public float currentFlySpeed;

        // Ignored Targets (Stuck timeout or giving up)
	    public void AddIgnoredTarget(Transform target)
	    {
		    // Null targets are dropped, and re-adding a target is a no-op because the store is a
		    // HashSet.
		    if (target != null)
		    {
			    _ignoredTargets.Add(target);
		    }
	    }
	
	    public bool IsTargetIgnored(Transform target)
	    {
		    // A null target always reads as not ignored.
		    return target != null && _ignoredTargets.Contains(target);
	    }
	
	    public void ClearIgnoredTargets()
	    {
		    _ignoredTargets.Clear();
	    }
	
	    // LOS Checked Targets (cleared when target is lost)
	    public void AddLosCheckedTarget(Transform target)
	    {
		    // Same rules as the ignored set: nulls skipped, duplicates collapse.
		    if (target != null)
		    {
			    _losCheckedTargets.Add(target);
		    }
	    }
	
	    public bool IsLosChecked(Transform target)
	    {
		    return target != null && _losCheckedTargets.Contains(target);
	    }
	
	    public void ClearLosCheckedTargets()
	    {
		    _losCheckedTargets.Clear();
	    }

        #endregion

        #region Lifecycle

        protected override void Awake()
        {
            base.Awake();
            // Without a renderer or any material, _instancedMaterial stays null and
            // SetEmissionColor becomes a no-op.
            if (_skinnedMeshRenderer != null && _skinnedMeshRenderer.materials.Length > 0)
            {
                // A separate copy of slot 0 lets this gargoyle's emission change without affecting
                // others sharing the material.
                _instancedMaterial = new Material(_skinnedMeshRenderer.materials[0]);
                var materials = _skinnedMeshRenderer.materials;
                materials[0] = _instancedMaterial;
                // The materials getter hands back an array copy, so the edited array must be
                // assigned back for the new material to be used.
                _skinnedMeshRenderer.materials = materials;
                _instancedMaterial.SetColor(EmissionColorProperty, _emissionStartColor);
            }
        }

        public override void OnStartServer()
        {
            // The spawn pose is stored once at server start and exposed through OriginalPosition
            // and OriginalRotation.
            originalPosition = transform.position;
            originalRotation = transform.rotation;
            // Only the server subscribes, so currentTargetNetId is written only there and reaches
            // clients through sync.
            _npcBehaviour.targeting.OnTargetChanged += OnTargetChanged;

        }

        private void OnDestroy()
        {
            if (grabbedPawn != null)
            {
                grabbedPawn.OnTeleportedEvent -= HandleGrabbedPawnTeleported;
            }
            // A server-side release still runs on destruction, so the pawn gets its lock count
            // lowered and its slowed fall even when the gargoyle vanishes mid-grab.
            if (isServer && grabbedTarget != null)
            {
                ReleaseGrabbedTarget();
            }
            VfxManager.Instance.SpawnVfx(teleportVfxPrefab, transform.position);
            
            if (_grabLoopInstance.isValid())
            {
                // Fading out here, unlike the immediate stop in the RPCs, lets the loop tail
                // finish after the object is gone.
                _grabLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _grabLoopInstance.release();
            }
            if (_returnLoopInstance.isValid())
            {
                _returnLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _returnLoopInstance.release();
            }
        }

        #endregion
        private void Start()
        {
            // Seeds the timer at the fully inactive end when already inactive. With the default
            // duration of 1 second, progress starts at 1 and no blend from active is shown.
            _inactiveWeightTimer = IsInactive ? 1f : 0f;
        }
        private void Update()
        {
            // Update material based on inactive weight
            if (_lerpingInactiveWeight)
            {
                // Example with duration 1 and timer 0.25: progress 0.25, inverse 0.75, so emission
                // is 75% of the way to the end colour and the cloth blend weight is 0.75. Fully
                // inactive gives the start colour and weight 0.
                _inactiveWeightTimer += Time.deltaTime * (IsInactive ? 1f : -1f);
                var progress = Mathf.Clamp01(_inactiveWeightTimer / _inactiveWeightLerpDuration);
                var inverseProgress = 1 - progress;

                // Lerp emission color
                var emissionColor = Color.Lerp(_emissionStartColor, _emissionEndColor, inverseProgress);
                SetEmissionColor(emissionColor);

                if (magicaclothtail != null)
                {
                    magicaclothtail.SerializeData.blendWeight = inverseProgress;
                    // Tells MagicaCloth its serialized parameters changed so the new blend weight
                    // is applied.
                    magicaclothtail.SetParameterChange();
                }

                // Check if the lerp is complete
                if ((IsInactive && progress == 1f) || (!IsInactive && progress == 0f))
                {
                    _lerpingInactiveWeight = false;
                }
            }
        }
        #region RPCs

        /// <summary>
        /// Spawns the VFX only, with no sound, unlike RpcPlayTeleportVfx.
        /// </summary>
        [ClientRpc]
        public void RpcTeleportVfx(Vector3 position)
        {
            VfxManager.Instance.SpawnVfx(teleportVfxPrefab, position);
        }

        #endregion

        /// <summary>
        /// Subscribed by the grabbed-pawn hook, so it can fire on clients too. There the [Server]
        /// attribute keeps ReleaseGrabbedTarget from running, and only the static event is raised.
        /// </summary>
        private void HandleGrabbedPawnTeleported()
        {
            if (grabbedPawn != null)
            {
                // Raised before the release so listeners still receive the pawn that is being
                // cleared.
                OnGrabbedPawnForceRelease?.Invoke(grabbedPawn);
            }
            ReleaseGrabbedTarget();
        }

        [Server]
        public void ReleaseGrabbedTarget()
        {
            if (grabbedPawn != null)
            {
                // The coroutine runs on the pawn rather than this object, so the slowed fall
                // continues even when called from OnDestroy.
                grabbedPawn.StartCoroutine(ApplyLowGravityEffect(grabbedPawn.Rigidbody));
                Debug.Log($"[Gargoyle] Released grabbed target {grabbedPawn.name}");
            }

            // Goes through the setter so the lock count drops, and the synced change lets the hook
            // force the pawn out of its grabbed state.
            GrabbedPawn = null;
            grabbedTarget = null;
            hasGrabbedTarget = false;
        }

        /// <summary>
        /// For dropCoyoteTime seconds, each frame scales only downward velocity. Example with
        /// multiplier 0.8: falling at -10 becomes -8 that frame, then gravity adds again. Kinematic
        /// or destroyed bodies are skipped, but the loop runs to the end of the window.
        /// </summary>
        public IEnumerator ApplyLowGravityEffect(Rigidbody rb)
        {
            float startTime = Time.time;

            while (Time.time - startTime < dropCoyoteTime)
            {
                if (rb != null && !rb.isKinematic)
                {
                    Vector3 currentVelocity = rb.linearVelocity;
                    if (currentVelocity.y < 0)
                    {
                        currentVelocity.y *= dropCoyoteSlowGravityMultiplier;
                        rb.linearVelocity = currentVelocity;
                    }
                }
                yield return null;
            }
        }

        #region State Machine Initialization

        protected override IState GetInitialState() => GetState<Idle.IdleState>();

        /// <summary>
        /// Each Build receives this machine plus its own settings block from the inspector.
        /// </summary>
        protected override void OnInitializeCustomStates()
        {
            Idle.Build(this, _idleSettings);
            Spotted.Build(this, _spottedSettings);
            Chase.Build(this, _chaseSettings);
            TryGrab.Build(this, _tryGrabSettings);
            Grab.Build(this, _grabSettings);
            Drop.Build(this, _dropSettings);
            Return.Build(this, _returnSettings);
            TeleportStuck.Build(this, _teleportStuckSettings);
        }
        
        #endregion

        #region Sync Var Handlers

        private void OnTargetChanged(Transform oldTarget, Transform newTarget)
        {
            // Targets without a NetworkIdentity cannot be referenced by net id, so they are
            // treated like no target.
            if (newTarget != null && newTarget.TryGetComponent(out NetworkIdentity identity))
            {
                currentTargetNetId = identity.netId;
            }
            else
            {
                // Zero stands for no networked target in the synced id.
                currentTargetNetId = 0;
            }
        }

        private void OnIsInactiveChanged(bool oldValue, bool newValue)
        {
            _lerpingInactiveWeight = true;
        }

        private void OnIsFlyingChanged(bool oldValue, bool newValue)
        {
        }
        
        private void OnCurrentTargetNetIdChanged(uint oldValue, uint newValue)
        {
        }

        // Clean up old connections and set up new ones
        private void OnGrabbedPawnChanged(Pawn oldValue, Pawn newValue)
        {
            if (oldValue != null)
            {
                oldValue.OnTeleportedEvent -= HandleGrabbedPawnTeleported;
                // The null-conditional covers pawns without a controller state machine.
                var oldGrabState = oldValue.ControllerStateMachine?.GetState<ControllerGrabbedState>();
                // Forcing release only when the pawn is still in the grabbed state avoids
                // disturbing a pawn that has already moved on to another state.
                if (oldGrabState != null && oldValue.ControllerStateMachine.CurrentState == oldGrabState)
                {
                    oldGrabState.ForceRelease();
                }
            }
            
            if (newValue != null)
            {
                newValue.OnTeleportedEvent += HandleGrabbedPawnTeleported;
                // Attaches the pawn to grabPoint and plays the configured grab animation on it.
                newValue.ControllerStateMachine.GetState<ControllerGrabbedState>().OnGrabbed(grabPoint, _playerGrabAnimState);
            }
        }

        #endregion

        #region RPCs

        [ClientRpc]
        public void RpcPlayFlyingStartAnimation()
        {
            // Each sound is skipped when its event reference is unset or no AudioManager service
            // is registered.
            if (!flyingStartSfx.IsNull && Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(flyingStartSfx, transform.position, 1.0f, true, transform, true);
            }
            if (!flyingStartVoSfx.IsNull && Service.Get<AudioManager>(out var audioManager2))
            {
                audioManager2.PlayEvent(flyingStartVoSfx, transform.position, 1.0f, true, transform, true);
            }
        }

        [ClientRpc]
        public void RpcPlayGrabSfx()
        {
            if (!grabSfx.IsNull && Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(grabSfx, transform.position, 1.0f, true, transform, true);
            }
            if (!grabVoSfx.IsNull && Service.Get<AudioManager>(out var audioManager2))
            {
                audioManager2.PlayEvent(grabVoSfx, transform.position, 1.0f, true, transform, true);
            }
        }

        [ClientRpc]
        public void RpcPlayGrabLoopSfx()
        {
            // A loop is started only when none is valid, so repeated calls do not stack loops; the
            // start one-shot below still plays on every call.
            if (!grabLoopSfx.IsNull && !_grabLoopInstance.isValid() && Service.Get<AudioManager>(out var am))
            {
                _grabLoopInstance = am.PlayLoopingEvent(grabLoopSfx, transform.position, 1.0f, true, transform, true);
            }
            if (!grabStartSfx.IsNull && Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(grabStartSfx, transform.position, 1.0f, true, transform, true);
            }
        }

        [ClientRpc]
        public void RpcStopGrabLoopSfx()
        {
            if (_grabLoopInstance.isValid())
            {
                // The stop is immediate and the instance is released, so FMOD can free the event.
                _grabLoopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                _grabLoopInstance.release();
            }
        }

        [ClientRpc]
        public void RpcPlayReturnLoopSfx()
        {
            if (!returnLoopSfx.IsNull && !_returnLoopInstance.isValid() && Service.Get<AudioManager>(out var am))
            {
                _returnLoopInstance = am.PlayLoopingEvent(returnLoopSfx, transform.position, 1.0f, true, transform, true);
            }
        }

        [ClientRpc]
        public void RpcStopReturnLoopSfx()
        {
            if (_returnLoopInstance.isValid())
            {
                _returnLoopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                _returnLoopInstance.release();
            }
        }

        [ClientRpc]
        public void RpcPlayTeleportVfx(Vector3 fromPosition, Vector3 toPosition)
        {
            if (!teleportSfx.IsNull && Service.Get<AudioManager>(out var am))
            {
                // Passing null as the follow transform leaves both sounds fixed at the departure
                // and arrival points.
                am.PlayEvent(teleportSfx, fromPosition, 1.0f, true, null, true);
                am.PlayEvent(teleportSfx, toPosition, 1.0f, true, null, true);
            }

            if (teleportVfxPrefab != null)
            {
                VfxManager.Instance.SpawnVfx(teleportVfxPrefab, fromPosition);
                VfxManager.Instance.SpawnVfx(teleportVfxPrefab, toPosition);
            }
        }


        #endregion

        #region Helpers

        /// <summary>
        /// Update overwrites this colour every frame while an inactive blend is running.
        /// </summary>
        public void SetEmissionColor(Color color)
        {
            if (_instancedMaterial != null)
            {
                _instancedMaterial.SetColor(EmissionColorProperty, color);
            }
        }

        #endregion

        /// <summary>
        /// Static, so one subscription hears force releases from every gargoyle; the handler
        /// receives the affected pawn.
        /// </summary>
        public static event Action<Pawn> OnGrabbedPawnForceRelease;

        /// <summary>
        /// Both sets keep Transform references until their Clear method is called.
        /// </summary>
        private HashSet<Transform> _ignoredTargets = new HashSet<Transform>();
        private HashSet<Transform> _losCheckedTargets = new HashSet<Transform>();
    }
}
