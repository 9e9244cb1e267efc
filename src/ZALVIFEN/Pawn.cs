/*
 * Drives a networked character, either a player or an AI, and exposes its sibling components as
 * read-only properties. Replicated state such as death, extraction, polymorph, shrink and stat
 * upgrades lives in SyncVars, and their hooks react on each client. The Unity update loop ticks
 * the controller and view state machines. Mirror lifecycle callbacks decide where each runs: the
 * controller machine starts on the owning client for players and on the server for AI. The view
 * machine starts once authority or the first replicated view state is known. Server methods change
 * state and then fan out through Rpcs; for example, a teleport moves the network transform, runs
 * OnTeleport on the server and sends RpcTeleport to the other clients. Permanent stat upgrades are
 * saved under keys built from the player id and are reapplied as deltas once the id arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Mirror;
using RootMotion.Dynamics;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    public class Pawn : NetworkBehaviour
    {
        /// <summary>
        /// Awake dereferences the input provider, the material, both prop interactables, the view
        /// and the capsule without null checks, so a missing assignment shows up as an exception as
        /// soon as the pawn is instantiated.
        /// </summary>
        [Header("Required")]
        [SerializeField]
        private NetworkTransformBase _networkTransform;
        [SerializeField]
        private InputProvider _inputProvider;
        [SerializeField]
        private Rigidbody _rigidbody;
        [SerializeField]
        private CapsuleCollider _capsuleCollider;
        [SerializeField]
        private PawnBlackboard _blackBoard;
        [SerializeField]
        private PawnControllerStateMachine _controllerStateMachine;
        [SerializeField]
        private PhysicsPropInteractable _physicsPropInteractable;
        [SerializeField]
        private PhysicsPropInteractable _puppetPropInteractable;
        [SerializeField]
        private PawnView _view;
        [SerializeField]
        private PawnViewStateMachine _viewStateMachine;
        [SerializeField]
        private PawnPropInteractions propInteractions;
        [SerializeField]
        private PawnGrabInteractions grabInteractions;
        [SerializeField]
        private PawnInventory _pawnInventory;
        [SerializeField]
        private PawnVoice _voice;
        [SerializeField]
        private PawnVoiceDSP _voiceDsp;
        [SerializeField]
        private PawnCamera _pawnCamera;
        [SerializeField]
        private PawnHurtbox _hurtbox;
        [SerializeField]
        private PawnEmotes _emotes;
        [SerializeField]
        private PawnSpectate _spectate;
        [SerializeField]
        private PawnMaterial _pawnMaterial;
        [SerializeField]
        private PawnStatus _pawnStatus;
        [SerializeField]
        private DungeonRoomTracker _dungeonRoomTracker;
        [SerializeField]
        private PawnTaskList _pawnTaskList;

        [Header("Fx")]
        [SerializeField]
        private GameObject unstuckPrefabVfx;

        [Header("Settings")]
        [Tooltip("Pawn mass is reduced due to physics interaction reasons.\nApply this multiplier to the rigidbody mass to get the pawn's ideal mass.")]
        [SerializeField, Min(0.01f)]
        private float idealMassMultiplier = 5f;
        [SerializeField]
        private float shrunkSize = 0.5f; // 50%
        [SerializeField, Min(1)]
        private int maxAdditiveExtraAirJumps = 1;
        [Tooltip("The maximum permanent cooldown reduction multiplier. 0.3 = 70% reduction cap.")]
        [SerializeField, Range(0f, 1f)]
        private float permanentCdrCap = 0.3f; // 1 - 0.3 = 0.7 (70% CDR cap)
        [Tooltip("The maximum effective cooldown reduction multiplier. 0.1 = 90% reduction cap.")]
        [SerializeField, Range(0f, 1f)]
        private float effectiveCdrCap = 0.1f; // 1 - 0.9 = 0.1 (90% reduction cap)
        [SyncVar(hook = nameof(OnCooldownReductionMultiplierChanged))]
        private float _cdrMultiplier = 1f;
        public NetworkTransformBase NetworkTransform => _networkTransform;
        public Rigidbody Rigidbody => _rigidbody;
        public CapsuleCollider CapsuleCollider => _capsuleCollider;
        public PawnBlackboard Blackboard => _blackBoard;
        public PawnViewStateMachine ViewStateMachine => _viewStateMachine;
        public PawnControllerStateMachine ControllerStateMachine => _controllerStateMachine;
        public PhysicsPropInteractable PhysicsPropInteractable => _physicsPropInteractable;
        public PhysicsPropInteractable PuppetPropInteractable => _puppetPropInteractable;
        public PawnCamera PawnCamera => _pawnCamera;
        public PawnPropInteractions PropInteractions => propInteractions;
        public PawnGrabInteractions GrabInteractions => grabInteractions;
        public PawnView View => _view;
        public PawnVoice Voice => _voice;
        public PawnVoiceDSP VoiceDSP => _voiceDsp;
        public PawnMaterial PawnMaterial => _pawnMaterial;
        public PawnHurtbox Hurtbox => _hurtbox;
        public PawnEmotes Emotes => _emotes;
        public PawnSpectate Spectate => _spectate;
        public PawnStatus PawnStatus => _pawnStatus;
        public DungeonRoomTracker DungeonRoomTracker => _dungeonRoomTracker;
        public PawnTaskList PawnTaskList => _pawnTaskList;

        public PawnInventory Inventory => _pawnInventory;
        public InputProvider InputProvider => _inputProvider;
        /// <summary>
        /// Whether the pawn is an AI depends only on the concrete type of the assigned input
        /// provider. That answer feeds HasAuthority, registration in playersByPlayerId, and which
        /// lifecycle callback starts the controller machine.
        /// </summary>
        public bool IsAI => _inputProvider is AIInputProvider;
        public Vector3 LookOrigin => PawnCamera.LookOrigin;
        public Vector3 AimDirection => Blackboard.AimDirection;
        public Transform HeadBone => View.HeadBone;

        // Sync vars
        [SyncVar(hook = nameof(OnPlayerNameChanged))]
        private string _playerName;
        /// <summary>
        /// Identity used to build the SaveManager keys. It is set on the server by
        /// ServerSetPlayerId, which also triggers stat restoration.
        /// </summary>
        [SyncVar]
        private string _playerId;
        [SyncVar(hook = nameof(OnIsDeadChanged))]
        private bool _isDead;
        [SyncVar(hook = nameof(OnIsExtractedChanged))]
        private bool _isExtracted;
        [SyncVar]
        private int _inputLock;
        [SyncVar(hook = nameof(OnIsPolymorphedChanged))]
        private bool _isPolymorphed;
        [SyncVar]
        private int _silencedLocks;
        /// <summary>
        /// Count of active NPC grab locks. The hook treats a drop to 0 on the owning client as the
        /// signal to release the grabbed state and hand the camera back.
        /// </summary>
        [SyncVar(hook = nameof(OnGrabbedByNpcLocksChanged))]
        private int _grabbedByNpcLocks;
        [SyncVar(hook = nameof(OnIsSkeletonChanged))]
        private bool _isSkeleton;
        [SyncVar(hook = nameof(OnIsShrunkChanged))]
        private bool _isShrunk;
        /// <summary>
        /// Set by the shrunk grab handlers. Those handlers are subscribed only while shrunk, so
        /// outside that state nothing in this class changes it.
        /// </summary>
        [SyncVar(hook = nameof(OnIsGrabbedChanged))]
        private bool _isGrabbed;
        /// <summary>
        /// Static, so every pawn's Awake overwrites the same value. It equals Rigidbody.mass /
        /// IdealMass, which reduces to 1 / idealMassMultiplier (0.2 with the default 5).
        /// </summary>
        public static float MassCorrectedForce = 1f;
        [SyncVar(hook = nameof(OnTemporaryCdrBonusChanged))]
        private float _temporaryCdrBonusMultiplier;
        [SyncVar(hook = nameof(OnAdditiveExtraAirJumpsChanged))]
        private int _additiveExtraAirJumps;

        public string PlayerName
        {
            get => _playerName;
            // The setter is not server-gated, but only a server-side write replicates, which is
            // what CmdSetPlayerName does.
            set => _playerName = value;
        }

        public string PlayerId => _playerId;
        /// <summary>
        /// Mirror's netId is a uint; the cast produces the int key used by playersByPlayerId and by
        /// the GameManager player events.
        /// </summary>
        public int PlayerNetId => (int)netId;

        public bool IsDead
        {
            get => _isDead;
            set => _isDead = value;
        }

        public bool IsExtracted
        {
            get => _isExtracted;
            set => _isExtracted = value;
        }

        public int InputLock
        {
            get => _inputLock;
            // Writes on clients are dropped silently, so only server code can change the
            // replicated lock value.
            set
            {
                if (!isServer) return;
                _inputLock = value;
            }
        }

        public bool IsPolymorphed
        {
            get => _isPolymorphed;
            set
            {
                // Client writes are ignored. The equality check stops repeated sets from
                // re-running the visibility, physics and spell side effects below.
                if (!isServer) return;

                if (_isPolymorphed == value) return;
                _isPolymorphed = value;

                // Polymorphing hides the material, makes the controller kinematic and disables its
                // collider. Reverting restores all three in the same order.
                if (_isPolymorphed)
                {
                    PawnMaterial.SetVisibility(false);
                    ControllerStateMachine.SetKinematic(true);
                    ControllerStateMachine.ToggleCollider(false);
                }
                else
                {
                    PawnMaterial.SetVisibility(true);
                    ControllerStateMachine.SetKinematic(false);
                    ControllerStateMachine.ToggleCollider(true);
                }

                // Spells are interrupted only when entering the polymorphed state, not when
                // leaving it.
                if (_isPolymorphed) SvInterruptAllSpells();
            }
        }

        public int SilencedLocks
        {
            get => _silencedLocks;
            set => _silencedLocks = value;
        }

        public int GrabbedByNpcLocks
        {
            get => _grabbedByNpcLocks;
            set => _grabbedByNpcLocks = value;
        }

        public bool IsSkeleton
        {
            get => _isSkeleton;
            set => _isSkeleton = value;
        }

        public bool IsShrunk
        {
            get => _isShrunk;
            set
            {
                if (!isServer) return;
                _isShrunk = value;
            }
        }

        public bool IsGrabbed => _isGrabbed;

        /// <summary>
        /// When set, SvTeleport also places this transform one unit above the teleport target.
        /// </summary>
        public Transform PolymorphFollower
        { get; set; }
        public float IdealMass => Rigidbody.mass * idealMassMultiplier;
        public bool LateJoinedActiveRound { get; set; }

        /// <summary>
        /// Get overall cooldown reduction, subtracting bonus CDR
        /// </summary>
        public float EffectiveCDRMultiplier
        {
            // Example: a permanent 0.5 with a temporary bonus of 0.45 gives 0.05, which is raised
            // to the 0.1 floor. A permanent 0.8 with a bonus of 0.2 gives 0.6.
            get => Mathf.Max(
                effectiveCdrCap,
                _cdrMultiplier - _temporaryCdrBonusMultiplier);
        }

        public event Action OnCooldownReductionChanged; // Server & Local events for ability cooldown refresh

        [ServerCallback]
        public void SvModifyCooldownReduction(float delta)
        {
            if (!NetworkServer.active) return;
            if (!isServer) return;
            // Lowers the permanent multiplier by delta, but not below permanentCdrCap, then saves
            // it. For example, 1.0 minus 0.2 gives 0.8, while 0.35 minus 0.2 stops at 0.3.
            _cdrMultiplier = Mathf.Max(
                permanentCdrCap,
                _cdrMultiplier - delta);

            PersistCooldownReduction();
        }

        [ServerCallback]
        public void SvModifyTemporaryCooldownReduction(float delta)
        {
            if (!NetworkServer.active) return;
            if (!isServer) return;
            // No clamp or save here; the floor is applied only when EffectiveCDRMultiplier is
            // read.
            _temporaryCdrBonusMultiplier = _temporaryCdrBonusMultiplier + delta;
        }

        [ServerCallback]
        public void SvModifyMaxStamina(float delta)
        {
            if (!NetworkServer.active) return;
            if (!isServer) return;
            // Dead pawns and non-positive deltas are rejected, so max stamina only grows. Current
            // stamina is refilled to the new maximum before the value is saved.
            if (IsDead) return;
            if (delta <= 0f) return;

            Blackboard.MaxStamina += delta;
            Blackboard.Stamina = Blackboard.MaxStamina;

            PersistMaxStamina();
        }

        [ServerCallback]
        public void SvModifyStaminaRegenRate(float delta)
        {
            if (!NetworkServer.active) return;
            if (!isServer) return;
            // Same gates as max stamina: only a positive increase on a living pawn is applied and
            // then saved.
            if (IsDead) return;
            if (delta <= 0f) return;

            Blackboard.StaminaRegenRate += delta;

            PersistStaminaRegenRate();
        }

        /// <summary>
        /// Additive total only — base mechanics can sit above <see cref="maxAdditiveExtraAirJumps"/>.
        /// Only the additive portion is clamped to 0..max.
        /// </summary>
        public int EffectiveAdditiveExtraAirJumps =>
            Mathf.Clamp(_additiveExtraAirJumps, 0, maxAdditiveExtraAirJumps);

        [ServerCallback]
        public void SvModifyExtraAirJumps(int delta)
        {
            if (!NetworkServer.active) return;
            if (!isServer) return;

            // No IsDead gate here on purpose — upgrades are intentionally allowed to keep
            // landing while a player is dead so the count persists into the respawned pawn.
            // (Stamina/CDR require !IsDead because the buffed stat would otherwise be reset by
            // the death paths, but air jumps don't share that reset.)
            _additiveExtraAirJumps = _additiveExtraAirJumps + delta;

            // Saves the raw counter, not the clamped value. Three upgrades with a cap of 1 are
            // therefore stored as 3, while EffectiveAdditiveExtraAirJumps still reads 1 (a
            // negative counter would read 0).
            PersistExtraAirJumps();
        }

        public event Action<string> OnPlayerNameChangedEvent;
        public event Action<bool, bool> OnIsDeadChangedEvent;
        public event Action<bool, bool> OnIsExtractedChangedEvent;
        public event Action OnExtraAirJumpsChanged;
        public event Action<Pawn> OnStartViewAuthority;
        public event Action<Pawn> OnStopViewAuthority;
        public event Action<Pawn> OnDestroyed;
        /// <summary>
        /// Raised with this pawn when it becomes the local player's pawn, and with null when it
        /// stops being so.
        /// </summary>
        public static event Action<Pawn> OnLocalInstanceChanged;

        public bool NoCooldown { get; set; } = false;

        public DungeonGeneration.RoomData CurrentRoom => _dungeonRoomTracker.CurrentRoom;
        public int CostumeId => _pawnMaterial.CurrentCostumeIndex;
        public Color GetPawnCostumeColor() => UIManager.Instance.GetPawnCostumeColor(CostumeId);

#pragma warning disable IDE1006 // Naming Styles
        /// <summary>
        /// Set in OnStartAuthority for non-AI pawns. Cleared in OnStopAuthority or OnDestroy, but
        /// only while it still points to this pawn.
        /// </summary>
        public static Pawn LocalInstance = null;
#pragma warning restore IDE1006 // Naming Styles
        /// <summary>
        /// Players are driven by their owning client. AI pawns have no owning client, so the server
        /// instance drives them.
        /// </summary>
        public bool HasAuthority => isLocalPlayer || (isServer && IsAI);
        /// <summary>
        /// While spectating is enabled, view authority follows whichever pawn the local spectator
        /// watches, so a remote pawn can own the camera and stamina HUD. Otherwise only the local
        /// player's pawn has it.
        /// </summary>
        public bool HasViewAuthority => PawnSpectate.IsSpectatorEnabled() ? PawnSpectate.IsSpectating(PlayerNetId) : isLocalPlayer;

        #region Main
        private void Awake()
        {
            // Awake runs before Mirror's start callbacks, so the input provider and the costume
            // subscription are ready before OnStartClient or OnStartServer run.
            _inputProvider.Initialize(this);
            _pawnMaterial.OnCostumeIndexChangedAction += OnPawnCostumeChanged;

            MassCorrectedForce = Rigidbody.mass / IdealMass;
            // Both prop interactables start disabled. OnIsShrunkChanged enables
            // PhysicsPropInteractable only while the pawn is shrunk.
            _physicsPropInteractable.enabled = false;
            _puppetPropInteractable.enabled = false;

            // Ignore collision with the pawn's BODY colliders (the CapsuleCollider). Colliders on dependency /
            // tracker bones (e.g. accessory sway-tracker spheres added by an armature attachment) are
            // BoxCollider/SphereCollider with no CapsuleCollider and will still collide with the world.
            foreach (var collider in View.PuppetMaster.GetComponentsInChildren<Collider>(true))
            {
                // Pairs every puppet collider, including inactive ones, with the body capsule so
                // the ragdoll and the controller capsule never push each other.
                Physics.IgnoreCollision(collider, CapsuleCollider);
            }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Only pure clients register here. The server and the host register in OnStartServer,
            // so the host skips this branch.
            if (!IsAI && !isServer)
            {
                Debug.Log($"[Pawn] {PlayerName} OnStartClient: Adding to playersByPlayerId: {PlayerNetId}", this);
                GameManager.Instance.playersByPlayerId[PlayerNetId] = this;
            }

            _blackBoard.OnStaminaChangedEvent += OnStaminaChanged;
            _blackBoard.OnMaxStaminaChangedEvent += OnStaminaChanged;

            // Non-authority copies start their view machine from the replicated view state. If the
            // id is already non-zero, the change event may have fired before this subscription, so
            // the view is started at once instead of waiting for the next change.
            if (!HasAuthority)
            {
                // Non-authority pawns need to wait for initial view state from server
                _blackBoard.OnViewStateChangedEvent += OnInitialViewStateReceived;

                // If we missed the initial packet, catch it now
                if (_blackBoard.CurrentViewStateId != 0) // 0 = unset value
                    OnInitialViewStateReceived(0, _blackBoard.CurrentViewStateId);
            }
            else
            {
                // Only initialize for authority pawns
                if (!_initializedView)
                    InitializeView();
            }

            // Only the owning client wires room changes into the round UI, enables voice subtitles
            // and tells the server it has joined.
            if (isLocalPlayer)
            {
                _dungeonRoomTracker.OnRoomEntered += UIManager.Instance.uiGame.uiGameRound.OnRoomChanged;
                UIManager.Instance.uiGame.SetVoiceSubtitlesEnabled(true);

                GameManager.Instance.CmdOnPlayerJoinedMessage(this);
            }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();

            // Removes the two stamina handlers added in OnStartClient.
            _blackBoard.OnStaminaChangedEvent -= OnStaminaChanged;
            _blackBoard.OnMaxStaminaChangedEvent -= OnStaminaChanged;

            if (isLocalPlayer)
                UIManager.Instance.uiGame.SetVoiceSubtitlesEnabled(false);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();

            // Registration keyed by PlayerNetId. OnDestroy removes the same key for non-AI pawns.
            if (!IsAI)
            {
                Debug.Log($"[Pawn] {PlayerName} OnStartServer: Adding to playersByPlayerId: {PlayerNetId}", this);
                GameManager.Instance.playersByPlayerId[PlayerNetId] = this;
            }

            // The server starts the view machine regardless of authority.
            if (!_initializedView)
                InitializeView();

            // AI pawns run their controller on the server because HasAuthority is true there for
            // them. _isInitialized keeps a second call from subscribing the state-change handler
            // twice.
            if (IsAI)
            {
                if (_isInitialized)
                    return;

                _controllerStateMachine.OnStateChange += HandleControllerStateChange;
                _controllerStateMachine.StartMachine();
                _isInitialized = true;
                Debug.Log($"[Pawn] Initialized controller state machine: {_controllerStateMachine.GetType().Name} {_controllerStateMachine.gameObject.name}", this);
            }
        }

        private void Start()
        {
            // Fires the connected event on clients, including the host, for player pawns.
            // OnDestroy fires the matching disconnected event with the same id.
            if (!IsAI && isClient)
                GameManager.ClOnPlayerConnected?.Invoke(PlayerNetId);
        }

        private void OnDestroy()
        {
            // Listeners get OnDestroyed first; then the static local reference is cleared so
            // nothing keeps pointing at a destroyed pawn.
            OnDestroyed?.Invoke(this);

            if (LocalInstance == this) LocalInstance = null;

            if (!IsAI)
            {
                if (isClient)
                    GameManager.ClOnPlayerDisconnected?.Invoke(PlayerNetId);

                GameManager.Instance.playersByPlayerId.Remove(PlayerNetId);
            }
        }

        public override void OnStartAuthority()
        {
            // AI pawns never become LocalInstance and never take the camera through this path.
            if (IsAI) return;
            LocalInstance = this;
            OnLocalInstanceChanged?.Invoke(this);

            StartViewAuthority();

            // The name and id come from the network manager service and go to the server as
            // commands. An empty id is not sent, so ServerSetPlayerId and the stat restore do not
            // run from here.
            if (isLocalPlayer && Service.Get(out YapNetworkManager networkManager))
            {
                CmdSetPlayerName(networkManager.PlayerName);
                if (!string.IsNullOrEmpty(networkManager.PlayerId))
                    CmdSetPlayerId(networkManager.PlayerId);
            }

            UIManager.Instance.uiGame.uiPlayer.Show();
            // Paired with AddToInputFocusStack in OnStopAuthority; the revive path in
            // OnIsDeadChanged removes it again.
            InputManager.Instance.RemoveFromInputFocusStack(this);

            if (!_initializedView)
                InitializeView();

            // _isInitialized is shared with the AI branch of OnStartServer. Whichever path runs
            // first starts the controller machine and subscribes HandleControllerStateChange, and
            // it happens only once.
            if (_isInitialized)
                return;

            _controllerStateMachine.OnStateChange += HandleControllerStateChange;
            _controllerStateMachine.StartMachine();
            _isInitialized = true;
            Debug.Log($"[Pawn] Initialized controller state machine: {_controllerStateMachine.GetType().Name} {_controllerStateMachine.gameObject.name}", this);
        }

        public override void OnStopAuthority()
        {
            // The static reference is cleared only if it still points here, so a different pawn
            // that has already become local is left alone.
            if (LocalInstance == this)
            {
                LocalInstance = null;
                OnLocalInstanceChanged?.Invoke(null);
            }

            StopViewAuthority();
            InputManager.Instance.AddToInputFocusStack(this);
            // Passing null resets the round UI's room display now that this client no longer
            // controls the pawn.
            UIManager.Instance.uiGame.uiGameRound.OnRoomChanged(null);
        }

        [Server]
        public void ServerSetPlayerId(string id)
        {
            // Stores the id, then restores this pawn's saved stats, then the inventory, then the
            // hurtbox's saved stats.
            _playerId = id;
            ServerTryRestorePermanentStats(_playerId);
            _pawnInventory?.TryRestoreIfPossible();
            _hurtbox?.ServerTryRestorePermanentStats(_playerId);
        }

        [Command]
        public void CmdSetPlayerId(string id)
        {
            ServerSetPlayerId(id);
        }

        [Command]
        public void CmdSetPlayerName(string name)
        {
            // Runs on the server, so the SyncVar write replicates and OnPlayerNameChanged fires on
            // clients.
            PlayerName = name;
        }

        /// <summary>
        /// _isInitialized marks the controller machine as started and subscribed. _initializedView
        /// marks the view machine as started. Both gate the per-frame ticks below.
        /// </summary>
        private bool _isInitialized;
        private bool _initializedView;
        /// <summary>
        /// Both ids are ignored, because any first view-state change is enough to start the view.
        /// The handler unsubscribes itself so later changes do not reach it.
        /// </summary>
        private void OnInitialViewStateReceived(byte oldStateId, byte newStateId)
        {
            if (!_initializedView)
            {
                _blackBoard.OnViewStateChangedEvent -= OnInitialViewStateReceived;
                InitializeView();
            }
        }

        private void InitializeView()
        {
            // If either reference is missing, the flag stays false: the view machine is never
            // ticked, and a later call can try again.
            if (_viewStateMachine == null || _view == null) return;

            _viewStateMachine.StartMachine();
            _initializedView = true;
            Debug.Log($"[Pawn] View initialized: {_viewStateMachine.GetType().Name} {_viewStateMachine.gameObject.name} with authority: {HasAuthority}", this);
        }

        /// <summary>
        /// Runs wherever the controller machine is driven. It mirrors the new controller state into
        /// the view: controller type, then linked view state, then a byte id on the blackboard for
        /// replication, then a local enqueue.
        /// </summary>
        private void HandleControllerStateChange(ControllerState oldState, ControllerState newState)
        {
            if (_viewStateMachine == null) return;

            var newStateType = newState.GetType();
            var linkedViewState = _viewStateMachine.GetLinkedState(newStateType);
            if (linkedViewState == null) return;

            // Get state ID for network sync
            var stateType = linkedViewState.GetType();
            byte stateId = StateMapping.GetStateId(stateType);
            // 0 is the unset id, as also checked in OnStartClient, so a view state without a
            // mapping is logged and neither synced nor enqueued.
            if (stateId == 0)
            {
                Debug.LogError($"[Pawn] Failed to get state ID for view state: {stateType.Name}", this);
                return;
            }

            // Update blackboard for network sync
            _blackBoard.SetViewState(stateId);

            // Enqueue transition
            var enqueueMethod = typeof(NetworkStateMachine<ViewState>)
                .GetMethod("EnqueueTransition")
                ?.MakeGenericMethod(stateType);

            // EnqueueTransition is generic, and the view state type is only known at runtime, so
            // reflection closes the method over stateType. It is called with no arguments, and if
            // the lookup fails the transition is skipped without an error.
            enqueueMethod?.Invoke(_viewStateMachine, null);
        }

        private void Update()
        {
            // The controller machine only ticks where it is driven: the owner client, or the
            // server for AI. The view machine ticks on every instance once it has started.
            if (_isInitialized && HasAuthority)
                _controllerStateMachine.UpdateMachine();

            if (_initializedView)
                _viewStateMachine?.UpdateMachine();
        }

        private void LateUpdate()
        {
            if (_isInitialized && HasAuthority)
                _controllerStateMachine.LateUpdateMachine();

            if (_initializedView)
                _viewStateMachine?.LateUpdateMachine();
        }

        private void FixedUpdate()
        {
            // Sync velocity from puppet rigidbody when in ragdoll mode (server only)
            if (_blackBoard.IsRagdollMode && isServer)
                _blackBoard.Velocity = View.PuppetRootRigidbody.linearVelocity;

            // The controller steps first, so the velocity copied afterwards reflects this physics
            // step. In ragdoll mode the server takes the velocity from the puppet root instead,
            // and this copy is skipped.
            if (_isInitialized && HasAuthority)
            {
                _controllerStateMachine.FixedUpdateMachine();

                // Update velocity (but not if in ragdoll mode - rigidbody is just following the puppet)
                if (!_blackBoard.IsRagdollMode)
                    _blackBoard.Velocity = _rigidbody.linearVelocity;
            }

            if (_initializedView)
                _viewStateMachine?.FixedUpdateMachine();

            // Out-of-bounds recovery is server-only because it teleports through SvTeleport.
            if (isServer)
                CheckOutOfBounds();
        }

        [Server]
        private void CheckOutOfBounds()
        {
            // Example: with a minimum Y of -50, a pawn at -51 triggers recovery. The last grounded
            // point is snapped to the nav mesh when possible and lifted 0.5. If it is still below
            // the minimum, a random spawn is used; otherwise the pawn teleports with effects and
            // with the round-start guard off, so the rescue also works in a round's first two
            // seconds.
            if (transform.position.y < GameManager.Instance.minimumPawnYPosition)
            {
                Debug.Log($"[Pawn] {PlayerName} fell below minimum Y position ({transform.position.y}), respawning at last grounded position");

                // Validate LastGroundedPosition by finding the nearest NavMesh point
                Vector3 targetPosition = ControllerStateMachine.LastGroundedPosition;
                if (Utility.TryFindPointNavMesh(targetPosition, out var navPosition))
                {
                    targetPosition = navPosition;
                }

                // Lift up a bit to make sure pawn is not stuck in obstacles
                targetPosition += Vector3.up * 0.5f;

                if (targetPosition.y < GameManager.Instance.minimumPawnYPosition)
                {
                    // Fallback to random spawn point if NavMesh is also below minimum
                    GameManager.Instance.TeleportPlayerToRandomSpawnPoint(this);
                }
                else
                {
                    SvTeleport(targetPosition, true, false);
                }
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Only the server tags valuables, and only for player pawns, stamping the object with
            // this pawn's netId as its latest interactor.
            if (!isServer) return;
            if (IsAI) return;

            if (collision.collider.TryGetComponent(out ValuableObject valuableObj))
            {
                valuableObj.SetAndPropagateRecentInteractor(netId);
            }
        }
        #endregion

        #region ControllerState
        [Server]
        public void SvSetRagdoll(Vector3 velocity = default)
        {
            // AI controllers run on the server, so the ragdoll transition is queued there
            // directly. Players get the blackboard flag, a forced transition on their own client,
            // and the impact velocity pushed to the server and all clients.
            if (IsAI)
            {
                ControllerStateMachine.EnqueueTransition<ControllerStateRagdoll>();
                return;
            }

            Blackboard.IsRagdollMode = true;
            TargetRpcOnRagdolled();
            SvTransferRagdollVelocity(velocity);
        }

        [TargetRpc]
        private void TargetRpcOnRagdolled()
        {
            // Uses ForceTransition rather than a queued transition to enter ragdoll on the owning
            // client.
            var ragdollState = ControllerStateMachine.GetState<ControllerStateRagdoll>();
            ControllerStateMachine.ForceTransition(ragdollState);
        }

        // Called when ragdoll gets up
        [Command]
        public void CmdOnRagdollGetUp()
        {
            // Relays the owner's get-up to every client. The Rpc skips the local player, which
            // sent this command from its own get-up.
            RpcOnRagdollGetUp();
        }

        [ClientRpc]
        public void RpcOnRagdollGetUp()
        {
            if (isLocalPlayer) return;
            View.StateMachine.GetState<ViewStateRagdoll>().OnStartGetUp();
        }
        #endregion

        #region Ragdoll Velocity
        [Command]
        public void CmdOnClientRagdoll(Vector3 velocity)
        {
            // Applies the client-reported velocity on the server only; nothing is relayed to other
            // clients from here.
            TransferVelocityToRagdoll(velocity);
        }

        [Server]
        public void SvAddExternalImpulse(Vector3 force)
        {
            // The impulse goes to wherever the movement component is driven: the server for AI,
            // the owning client for players.
            if (IsAI)
            {
                AddExternalImpulse(force);
                return;
            }

            TargetRpcAddExternalImpulse(force);
        }

        [TargetRpc]
        private void TargetRpcAddExternalImpulse(Vector3 force)
        {
            AddExternalImpulse(force);
        }

        private void AddExternalImpulse(Vector3 force)
        {
            // If the move-jump state or its movement component is missing, the impulse is dropped.
            ControllerStateMachine.MoveJumpState?.MovementComponent?.AddExternalForce(force);
        }

        [Server]
        public void SvTransferRagdollVelocity(Vector3 velocity)
        {
            TransferVelocityToRagdoll(velocity);
            // The Rpc ignores the host, which already applied the velocity on the line above, so
            // each instance applies it once.
            RpcTransferRagdollVelocity(velocity);
        }

        [ClientRpc]
        private void RpcTransferRagdollVelocity(Vector3 velocity)
        {
            if (isServer) return;
            TransferVelocityToRagdoll(velocity);
        }

        private void TransferVelocityToRagdoll(Vector3 velocity)
        {
            var ragdollState = ControllerStateMachine.GetState<ControllerStateRagdoll>();
            ragdollState.TransferVelocityToRagdoll(velocity);
        }
        #endregion

        #region Teleport
        public event Action OnTeleportedEvent;

        /// <summary>
        /// Call this on the server to notify that this pawn has been teleported.
        /// Clients should respond accordingly.
        /// </summary>
        [Server]
        public void NotifyTeleported()
        {
            // server-side logic
            OnTeleportedEvent?.Invoke();
        }

        /// <summary>
        /// Goes through SvTeleport with its defaults, so both the round-start guard and the poof
        /// effect apply.
        /// </summary>
        [Command]
        public void CmdTeleport(Vector3 targetPosition)
        {
            SvTeleport(targetPosition);
        }

        [Server]
        public void SvTeleport(Vector3 targetPosition, bool playFx = true, bool roundStartedPrevent = true)
        {
            // If round just started, a random spawn may pick a location that is not reachable, and pawns can get stuck in them
            if (roundStartedPrevent && GameManager.Instance.RoundActive && GameManager.Instance.RoundStartedTime != 0 && Time.time - GameManager.Instance.RoundStartedTime < 2f)
                return;

            // Reached only past the guard. A RoundStartedTime of 0 counts as unset. A call 1.5
            // seconds into an active round returns before anything happens, including this
            // notification.
            NotifyTeleported();
            Debug.Log($"[Pawn] Teleporting to {targetPosition}", this);

            // "Trick" if target is inside another collider like the floor, lift up a bit
            if (Physics.Raycast(targetPosition + Vector3.up * 0.5f, Vector3.down, out var _hit, 1f, TagLayerManager.ObstaclesLayerMask))
            {
                Debug.Log($"[Pawn] Teleport hit obstacle at {_hit.point}", this);
                // The probe starts 0.5 above the target and runs 1 unit down, so an obstacle
                // within 0.5 above or below the target lifts it by 0.5. For example, a target at y
                // 2.0 over a floor hit at 1.9 becomes 2.5.
                targetPosition += Vector3.up * 0.5f;
            }

            // An active emote interaction is ended on the server before the move.
            if (Emotes.IsEmoting && Emotes.EmoteInteractTrigger != null)
            {
                Emotes.EmoteInteractTrigger.SvForceExitEmoteInteract();
            }

            // Order: the network transform is teleported with identity rotation, the server runs
            // OnTeleport itself, and the other clients run it through RpcTeleport.
            _networkTransform.ServerTeleport(targetPosition, Quaternion.identity);
            OnTeleport(targetPosition);
            RpcTeleport(targetPosition);
            // Both look-at transforms are placed exactly on the target point.
            View.LookAtTarget.position = targetPosition;
            View.LookAtTr.position = targetPosition;

            if (PolymorphFollower != null)
            {
                PolymorphFollower.position = targetPosition + Vector3.up;
                Debug.Log($"[Pawn] Also teleported pawn follower to {targetPosition}", this);
            }

            // When playFx is false, the poof Rpc is skipped.
            if (playFx)
                View.RpcSpawnMagicPoof();
        }

        private void OnTeleport(Vector3 targetPosition)
        {
            Debug.Log($"[Pawn] {PlayerName} OnTeleport to {targetPosition}", this);

            // Both machines are paused and the collider is disabled for the move. The prior
            // collider state is saved, so a pawn whose collider was off, for example while
            // polymorphed, does not get it back.
            _controllerStateMachine.Pause();
            _viewStateMachine.Pause();
            bool isCollidable = _controllerStateMachine.IsColliderEnabled;
            _controllerStateMachine.ToggleCollider(false);

            // Clear rigidbody velocities to prevent carrying momentum through teleport
            if (!_rigidbody.isKinematic)
            {
                // Velocities are only zeroed on a non-kinematic body, since a kinematic body is
                // not moved by its velocity.
                _rigidbody.linearVelocity = Vector3.zero;
                _rigidbody.angularVelocity = Vector3.zero;
            }
            ControllerStateMachine.MoveJumpState.MovementComponent?.ClearGoalVelocity();

            // Only the owning client aborts a running emote: it drops the trigger reference and
            // returns to the default controller state.
            if (isLocalPlayer && Emotes.IsEmoting)
            {
                Emotes.EmoteInteractTrigger = null;
                ControllerStateMachine.ForceTransitionDefaultState();
            }

            // This pawn's own grab is released before the move.
            if (GrabInteractions.IsGrabbing)
            {
                GrabInteractions.ReleaseGrab();
            }
            PawnGrabInteractions.TryReleaseGrabbedObject(null, netId);

            // Call the teleport for the puppet
            // All the puppet's muscles needs to force target 
            var originalInterpolation = View.PuppetRootRigidbody.interpolation;
            // Interpolation is switched off during the jump so the puppet root snaps rather than
            // blending from the old position. The original setting is restored after the muscles
            // are reset.
            View.PuppetRootRigidbody.interpolation = RigidbodyInterpolation.None;
            transform.position = targetPosition;
            View.PuppetRootRigidbody.transform.position = targetPosition;
            View.NetworkPuppet.OnTeleported(targetPosition);

            // Respawn muscles at the targetPosition
            foreach (var muscle in View.PuppetMaster.muscles)
            {
                // For each muscle, a prop muscle with a target first re-aligns its target
                // transforms. Then every muscle reads its target pose and has all velocities
                // zeroed, so the ragdoll arrives at rest at the new point.
                if (muscle.target != null && muscle.isPropMuscle)
                {
                    muscle.FixTargetTransforms(); // In teleport assume prop is at right transform as well since we are teleporting the root bone
                }
                muscle.Read();
                muscle.ClearVelocities();
                muscle.rigidbody.linearVelocity = Vector3.zero;
                muscle.rigidbody.angularVelocity = Vector3.zero;
            }
            View.PuppetRootRigidbody.interpolation = originalInterpolation;
            // The animator child is reset to the pawn's local origin with identity rotation.
            View.NetworkAnimator.animator.transform.localPosition = Vector3.zero;
            View.NetworkAnimator.animator.transform.localRotation = Quaternion.identity;

            _controllerStateMachine.Resume();
            _viewStateMachine.Resume();
            // The collider returns to its saved state only after both machines have resumed.
            _controllerStateMachine.ToggleCollider(isCollidable);

            // The camera follow target is snapped last, once the pawn and puppet are in place.
            PawnCamera.SnapCamFollowTarget();
        }

        [ClientRpc]
        private void RpcTeleport(Vector3 targetPosition)
        {
            // The host already ran OnTeleport inside SvTeleport.
            if (isServer) return;

            OnTeleport(targetPosition);
        }
        #endregion

        #region Unstuck
        private Coroutine _unstuckProcessCoroutine = null;
        /// <summary>
        /// Seconds the player must wait, without moving, before the unstuck teleport.
        /// </summary>
        private float _unstuckProcessDuration = 10f;

        public void BeginUnstuckProcess()
        {
            // Only one unstuck coroutine runs at a time. The field is cleared when the process
            // cancels or completes.
            if (_unstuckProcessCoroutine != null)
                return;

            _unstuckProcessCoroutine = StartCoroutine(UnstuckProcess());
        }

        IEnumerator UnstuckProcess()
        {
            var vfxInst = VfxManager.Instance.SpawnVfx(unstuckPrefabVfx, transform.position, transform.rotation, transform);
            float timer = _unstuckProcessDuration;

            // Each frame, the process cancels if the pawn is no longer eligible or any move input
            // is non-zero. Otherwise the timer drops and the UI shows the rounded-up seconds: 9.3
            // left shows 10, and 0.2 shows 1.
            while (timer > 0)
            {
                // If not alive or moving, we cancel the process
                if (!CanExecuteUnstuckProcess() || InputProvider.Get3DMoveInput() != Vector3.zero)
                {
                    UIManager.Instance.uiGame.StopUnstuckProcess();
                    VfxManager.Instance.DespawnVfx(vfxInst);
                    _unstuckProcessCoroutine = null;
                    yield break;
                }

                timer -= Time.deltaTime;

                // Update UI with the remaining seconds
                UIManager.Instance.uiGame.UpdateUnstuckProgress(Mathf.CeilToInt(timer));

                yield return null; // wait until next frame
            }

            // Eligibility is checked again after the countdown. The teleport itself is requested
            // from GameManager through a command.
            if (CanExecuteUnstuckProcess())
            {
                UIManager.Instance.uiGame.StopUnstuckProcess();
                VfxManager.Instance.DespawnVfx(vfxInst);
                _unstuckProcessCoroutine = null;
                GameManager.Instance.CmdTeleportPlayerToRandomSpawnPoint(this);
            }
        }

        /// <summary>
        /// Eligible only in the Lobby and Dungeon game states, and only while the pawn is neither
        /// dead nor extracted.
        /// </summary>
        private bool CanExecuteUnstuckProcess()
        {
            // return true if in valid states & is alive
            if (GameManager.Instance.CurrentGameState == GameManager.GameState.Lobby || GameManager.Instance.CurrentGameState == GameManager.GameState.Dungeon)
            {
                return !IsDead && !IsExtracted;
            }

            return false;
        }
        #endregion

        #region States
        [Server]
        public void SvSetLastGroundedPosition(Vector3 position)
        {
            // CheckOutOfBounds falls back to this position when the pawn drops below the minimum
            // Y.
            ControllerStateMachine.LastGroundedPosition = position;
        }

        [TargetRpc]
        public void TargetRpcForceRefreshMicrophone()
        {
            // Forces the microphone refresh since it killed itself, triggered by an ability.
            if (Service.Get(out VoiceManager voiceManager))
                voiceManager.ForceRefreshMicrophone();
        }
        #endregion

        #region Caught
        [TargetRpc]
        public void TargetRpcOnCaught(uint enemyNetId)
        {
            // Runs on the owning client, handing the enemy's netId to the caught state.
            ControllerStateMachine.GetState<ControllerCaughtState>().OnCaught(enemyNetId);
        }

        [TargetRpc]
        public void TargetRpcReleaseCaught()
        {
            ControllerStateMachine.GetState<ControllerCaughtState>().ForceRelease();
        }
        #endregion

        #region Kick
        [Command]
        public void CmdPerformKick()
        {
            // The owning client asks the server to run its kick state's server-side kick.
            ControllerStateMachine.GetState<ControllerStateKick>().SvPerformKick();
        }
        #endregion

        #region Shrunk
        private void OnShrunkGrab(NetworkIdentity identity)
        {
            // Subscribed only while shrunk (see OnIsShrunkChanged); the identity argument is
            // unused.
            _isGrabbed = true;
        }

        private void OnShrunkRelease(NetworkIdentity identity)
        {
            _isGrabbed = false;
        }
        #endregion

        #region Items Gone
        /// <summary>
        /// Get all props that the player is currently carrying (hand props + inventory items)
        /// </summary>
        [Server]
        public List<NetworkPuppetProp> GetAllCarryingItems()
        {
            // Order: right hand, left hand, then non-empty inventory slots that hold a prop
            // instance. A null hands or inventory component is skipped.
            var items = new List<NetworkPuppetProp>();

            // Add items from hands
            if (propInteractions != null)
            {
                if (propInteractions.NetworkCurrentRightHandNetworkProp != null && propInteractions.NetworkCurrentRightHandNetworkProp.gameObject != null)
                {
                    items.Add(propInteractions.NetworkCurrentRightHandNetworkProp);
                }
                if (propInteractions.NetworkCurrentLeftHandNetworkProp != null && propInteractions.NetworkCurrentLeftHandNetworkProp.gameObject != null)
                {
                    items.Add(propInteractions.NetworkCurrentLeftHandNetworkProp);
                }
            }

            // Add items from inventory
            if (Inventory != null)
            {
                foreach (var inventoryItem in Inventory.Items)
                {
                    if (!inventoryItem.IsEmpty && inventoryItem.PropInstance != null)
                    {
                        items.Add(inventoryItem.PropInstance);
                    }
                }
            }

            return items;
        }
        #endregion

        #region Items
        [Server]
        public void SvDropAllProps()
        {
            // Hands first, then inventory; either step is skipped if its component is null.
            propInteractions?.SvDropAllHandProps();
            Inventory?.SvDropAllItemsFromInventory();
        }
        #endregion

        #region Spells
        [Server]
        public void SvInterruptAllSpells()
        {
            var spells = new List<Spell>();
            // One list instance is reused to collect the spells of the right-hand prop and then of
            // the left-hand prop.
            if (PropInteractions.NetworkCurrentRightHandNetworkProp != null)
            {
                PropInteractions.NetworkCurrentRightHandNetworkProp.GetComponents(spells);
                foreach (var spell in spells)
                {
                    // Do not end certain spells
                    if (spell is VoiceSpell || spell is ScoutSpell || spell is MimicSpell || spell is MimicAllySpell || spell is MimicPossessionSpell) continue;

                    spell.StopSpell();
                }
            }
            if (PropInteractions.NetworkCurrentLeftHandNetworkProp != null)
            {
                PropInteractions.NetworkCurrentLeftHandNetworkProp.GetComponents(spells);
                foreach (var spell in spells)
                {
                    // Do not end certain spells
                    if (spell is VoiceSpell || spell is ScoutSpell || spell is MimicSpell || spell is MimicAllySpell || spell is MimicPossessionSpell) continue;

                    spell.StopSpell();
                }
            }

            // Notify all clients to immediately interrupt casting (bypass NetworkTransformHand constraint)
            if (connectionToClient != null) RpcInterruptAllSpellsCasting();
        }

        /// <summary>
        /// Sent with includeOwner, so the owning client's hand IK drops its casting pose too.
        /// SvInterruptAllSpells only sends it when connectionToClient exists.
        /// </summary>
        [ClientRpc(includeOwner = true)]
        private void RpcInterruptAllSpellsCasting()
        {
            ViewStateMachine?.HandIKComponent?.InterruptCasting();
        }

        /// <summary>
        /// Unlike the interrupt path, this also walks inventory items and refreshes every spell
        /// found, with no type exclusions.
        /// </summary>
        [Server]
        public void SvUpdateAllSpellsOwnerState()
        {
            var spells = new List<Spell>();
            if (propInteractions.NetworkCurrentRightHandNetworkProp != null)
            {
                propInteractions.NetworkCurrentRightHandNetworkProp.GetComponents(spells);
                foreach (var spell in spells) spell.SvUpdateOwnerState();
            }
            if (propInteractions.NetworkCurrentLeftHandNetworkProp != null)
            {
                propInteractions.NetworkCurrentLeftHandNetworkProp.GetComponents(spells);
                foreach (var spell in spells) spell.SvUpdateOwnerState();
            }

            // Update all inventory item spells
            foreach (var item in Inventory.Items)
            {
                if (item.PropInstance != null)
                {
                    item.PropInstance.GetComponents(spells);
                    foreach (var spell in spells) spell.SvUpdateOwnerState();
                }
            }
        }
        #endregion
        #region Spectate
        /// <summary>
        /// Raises the event, initializes the stamina HUD with the current values, and takes the
        /// camera. StopViewAuthority raises the opposite event and resets the camera.
        /// </summary>
        public void StartViewAuthority()
        {
            OnStartViewAuthority?.Invoke(this);
            UIManager.Instance.uiGame.uiPlayer.InitializeStamina(Blackboard.Stamina, Blackboard.MaxStamina);
            PawnCamera.TakeCameraTemporary();
        }
        public void StopViewAuthority()
        {
            OnStopViewAuthority?.Invoke(this);
            PawnCamera.ResetAuthCamera();
        }
        #endregion

        #region Restore
        /// <summary>
        /// Each Persist method writes one stat under a PLAYER.&lt;id&gt;.STAT.&lt;name&gt; key. It
        /// does nothing when the id is empty or no SaveManager service is available.
        /// </summary>
        [Server]
        private void PersistCooldownReduction()
        {
            if (string.IsNullOrEmpty(PlayerId)) return;
            if (!Service.Get(out SaveManager saveManager)) return;
            var key = $"PLAYER.{PlayerId}.STAT.CDR";
            saveManager.SetFloat(key, _cdrMultiplier);
        }

        [Server]
        private void PersistMaxStamina()
        {
            if (string.IsNullOrEmpty(PlayerId)) return;
            if (!Service.Get(out SaveManager saveManager)) return;
            var key = $"PLAYER.{PlayerId}.STAT.MAX_STAMINA";
            saveManager.SetFloat(key, Blackboard.MaxStamina);
        }

        [Server]
        private void PersistStaminaRegenRate()
        {
            if (string.IsNullOrEmpty(PlayerId)) return;
            if (!Service.Get(out SaveManager saveManager)) return;
            var key = $"PLAYER.{PlayerId}.STAT.STAMINA_REGEN_RATE";
            saveManager.SetFloat(key, Blackboard.StaminaRegenRate);
        }

        [Server]
        private void PersistExtraAirJumps()
        {
            if (string.IsNullOrEmpty(PlayerId)) return;
            if (!Service.Get(out SaveManager saveManager)) return;
            var key = $"PLAYER.{PlayerId}.STAT.EXTRA_AIR_JUMPS";
            saveManager.SetInt(key, _additiveExtraAirJumps);
        }

        [Server]
        public void ServerTryRestorePermanentStats(string playerId)
        {
            // Only improvements are restored: CDR when the saved value is lower, and stamina,
            // regen and air jumps when the saved value is higher. Each difference goes through the
            // normal Sv modifier, so caps, death gates and re-saving all apply.
            if (!isServer) return;
            if (string.IsNullOrEmpty(playerId)) return;
            if (!Service.Get(out SaveManager saveManager)) return;

            // Restore CDR delta if saved value is lower than current multiplier
            var cdrKey = $"PLAYER.{playerId}.STAT.CDR";
            if (saveManager.TryGetFloat(cdrKey, out float savedCdr) && savedCdr < _cdrMultiplier)
            {
                // Example: current 1.0 and saved 0.7 give a delta of 0.3, and
                // SvModifyCooldownReduction lowers the multiplier to 0.7, or to permanentCdrCap if
                // the saved value is below that cap.
                float delta = _cdrMultiplier - savedCdr;
                SvModifyCooldownReduction(delta);
                Debug.Log($"[PawnHurtbox] Restored CDR for {playerId}: {_cdrMultiplier} (delta -{delta})");
            }

            // Restore max_stamina delta
            var maxStaminaKey = $"PLAYER.{playerId}.STAT.MAX_STAMINA";
            if (saveManager.TryGetFloat(maxStaminaKey, out float savedMaxStamina) && savedMaxStamina > Blackboard.MaxStamina)
            {
                // Example: a current max of 100 and a saved 130 give a delta of 30, so max stamina
                // becomes 130 and stamina is refilled. A dead pawn skips this, because
                // SvModifyMaxStamina rejects the call.
                float delta = savedMaxStamina - Blackboard.MaxStamina;
                SvModifyMaxStamina(delta);
                Debug.Log($"[PawnHurtbox] Restored max_stamina for {playerId}: {Blackboard.MaxStamina} (delta +{delta})");
            }

            // Restore stamina_regen_rate delta
            var staminaRegenKey = $"PLAYER.{playerId}.STAT.STAMINA_REGEN_RATE";
            if (saveManager.TryGetFloat(staminaRegenKey, out float savedStaminaRegenRate) && savedStaminaRegenRate > Blackboard.StaminaRegenRate)
            {
                // Example: a current rate of 5 and a saved 7 add 2. As with max stamina, nothing
                // changes while the pawn is dead.
                float delta = savedStaminaRegenRate - Blackboard.StaminaRegenRate;
                SvModifyStaminaRegenRate(delta);
                Debug.Log($"[PawnHurtbox] Restored stamina_regen_rate for {playerId}: {Blackboard.StaminaRegenRate} (delta +{delta})");
            }

            // Restore extra_air_jumps delta (higher is better — only apply when saved exceeds current additive)
            var extraAirJumpsKey = $"PLAYER.{playerId}.STAT.EXTRA_AIR_JUMPS";
            if (saveManager.TryGetInt(extraAirJumpsKey, out int savedExtraAirJumps) && savedExtraAirJumps > _additiveExtraAirJumps)
            {
                // Example: a saved 2 with a current counter of 0 adds 2. The counter is restored
                // unclamped even if the cap is 1, and this step is not blocked by death.
                int delta = savedExtraAirJumps - _additiveExtraAirJumps;
                SvModifyExtraAirJumps(delta);
                Debug.Log($"[PawnHurtbox] Restored extra_air_jumps for {playerId}: {_additiveExtraAirJumps} (delta +{delta})");
            }
        }
        #endregion

        #region SyncVar Hooks

        private void OnPlayerNameChanged(string oldName, string newName)
        {
            // Raises the global name event keyed by the int netId, then this pawn's own event.
            GameManager.ClOnPlayerNameChanged?.Invoke((int)netId, newName);
            OnPlayerNameChangedEvent?.Invoke(newName);
        }

        private void OnPawnCostumeChanged(int newCostumeId)
        {
            // Costume changes reuse the global name-changed event, with the unchanged name, so its
            // listeners refresh this player's entry. The local player's settings UI is also
            // updated.
            GameManager.ClOnPlayerNameChanged?.Invoke((int)netId, PlayerName);
            if (isLocalPlayer)
                UIManager.Instance.uiSettings.OnLocalPawnCostumeChanged();
        }

        private void OnIsDeadChanged(bool oldValue, bool newValue)
        {
            // External listeners run before local handling. On death the owning client forces
            // ragdoll and clears queued transitions. On revival it retakes the camera, returns to
            // the default state and restores input focus.
            OnIsDeadChangedEvent?.Invoke(oldValue, newValue);

            if (newValue)
            {
                if (isLocalPlayer)
                {
                    ControllerStateMachine.ForceTransition<ControllerStateRagdoll>();
                    ControllerStateMachine.ClearTransitions(); // dont want noclip to transition us out
                    if (UIManager.Instance != null && UIManager.Instance.uiGame != null)
                    {
                        UIManager.Instance.uiGame.uiPlayer.ShowDeathPanel();

                        UIManager.Instance.uiGame.uiPlayer.ClearAllChargesUI();
                    }
                }
            }
            else
            {
                if (isLocalPlayer)
                {
                    PawnCamera.TakeCameraTemporary();
                    ControllerStateMachine.ForceTransitionDefaultState();
                    InputManager.Instance.RemoveFromInputFocusStack(this);
                    if (UIManager.Instance != null && UIManager.Instance.uiGame != null)
                    {
                        UIManager.Instance.uiGame.uiPlayer.ClearAllChargesUI();
                    }
                }

                // Server-side cleanup on revival: a skeleton pawn is turned back, which fires
                // OnIsSkeletonChanged with false.
                if (isServer && IsSkeleton)
                {
                    IsSkeleton = false;
                }
            }

            // On the local player, voice subtitles are enabled only while alive.
            if (isLocalPlayer)
                UIManager.Instance.uiGame.SetVoiceSubtitlesEnabled(!newValue);
        }

        private void OnIsExtractedChanged(bool oldValue, bool newValue)
        {
            OnIsExtractedChangedEvent?.Invoke(oldValue, newValue);

            if (newValue)
            {
                // Runs on every instance where the hook fires, not only the owner. Leaving
                // extraction uses the non-forced default transition.
                ControllerStateMachine.ForceTransition<ControllerStateRagdoll>();
                if (HasViewAuthority)
                    PawnCamera.ReleaseCameraTemporary(); // since a player extraction radar may exist and require the camera to spectate outside the trigger volume
            }
            else
            {
                ControllerStateMachine.TransitionDefaultState();
            }

            if (isLocalPlayer)
                UIManager.Instance.uiGame.SetVoiceSubtitlesEnabled(!newValue);
        }

        private void OnIsShrunkChanged(bool oldValue, bool newValue)
        {
            // Reads the field rather than newValue. For example, a shrunkSize of 0.5 scales the
            // pawn to 0.5, and a configured 0.05 is raised to 0.1.
            var scale = _isShrunk ? shrunkSize : 1f;

            // safety
            scale = Mathf.Max(0.1f, scale);

            transform.localScale = new Vector3(scale, scale, scale);
            if (View.PuppetMaster != null)
            {
                // if puppet rigidbody is active, gpu skinning is used which causes vanishing mesh, quick fix is to temporarily disable it
                bool wasActive = View.PuppetRootRigidbody.gameObject.activeSelf;
                if (wasActive)
                {
                    View.PuppetRootRigidbody.gameObject.SetActive(false);
                }

                View.PuppetRootRigidbody.transform.localScale = new Vector3(scale, scale, scale);

                if (wasActive)
                {
                    View.PuppetRootRigidbody.gameObject.SetActive(wasActive);
                }
            }

            // The pawn itself can be grabbed as a physics prop only while shrunk.
            PhysicsPropInteractable.enabled = _isShrunk;

            // events
            if (_isShrunk)
            {
                // Removing each handler before adding it keeps it subscribed once, even if the
                // hook runs repeatedly with true.
                PhysicsPropInteractable.OnGrabEvent -= OnShrunkGrab;
                PhysicsPropInteractable.OnGrabEvent += OnShrunkGrab;
                PhysicsPropInteractable.OnReleaseEvent -= OnShrunkRelease;
                PhysicsPropInteractable.OnReleaseEvent += OnShrunkRelease;
            }
            else
            {
                // When growing back while held, the grab is released while the release handler is
                // still subscribed; the handlers are removed afterwards.
                if (_isGrabbed)
                {
                    PhysicsPropInteractable.ReleaseGrab(null);
                }
                PhysicsPropInteractable.OnGrabEvent -= OnShrunkGrab;
                PhysicsPropInteractable.OnReleaseEvent -= OnShrunkRelease;
            }
        }

        private void OnGrabbedByNpcLocksChanged(int oldValue, int newValue)
        {
            // The registry has fully drained (no grabbing baakuba is left AND nobody else
            // tagged us this session). Restore the camera to wherever the player left it
            // on this client. Only the owning client restores — remote clients are just
            // observing this pawn.
            if (newValue == 0 && isLocalPlayer)
            {
                var grabbedState = ControllerStateMachine?.GetState<ControllerGrabbedState>();
                // The grabbed controller state is force-released only if it is the current state.
                if (grabbedState != null && ControllerStateMachine.CurrentState == grabbedState)
                {
                    grabbedState.ForceRelease();
                }

                // Hand the camera back once the last camera-affecting lock releases. Any
                // baakuba-style lock the pawn is still installed into keeps ViewModeOverrideLocks
                // >= 1 so we leave the forced FirstPerson intact in that case.
                if (HasViewAuthority && PawnCamera.ViewModeOverrideLocks <= 0)
                {
                    PawnCamera.SetOverrideForceViewMode(null);
                    PawnCamera.SetCurrentViewModeState(false);
                }
            }
        }

        private void OnIsGrabbedChanged(bool oldValue, bool newValue)
        {
            // On instances with authority, grounder IK is off while grabbed and on otherwise.
            if (HasAuthority && View.GrounderFBBIK != null)
            {
                View.GrounderFBBIK.enabled = !_isGrabbed;
            }
        }

        private void OnIsPolymorphedChanged(bool oldValue, bool newValue)
        {
            // Only the instance driving the controller switches state. On reverting, the default
            // state is forced only if the machine is still in the polymorphed state, so any other
            // current state is kept.
            if (!HasAuthority) return;

            if (newValue)
            {
                ControllerStateMachine.ForceTransition<ControllerStatePolymorphed>();
            }
            else
            {
                if (ControllerStateMachine.CurrentState is ControllerStatePolymorphed)
                {
                    ControllerStateMachine.ForceTransitionDefaultState();
                }
            }
        }

        private void OnCooldownReductionMultiplierChanged(float oldValue, float newValue)
        {
            // The permanent and temporary CDR hooks both raise OnCooldownReductionChanged, so
            // listeners should re-read EffectiveCDRMultiplier.
            OnCooldownReductionChanged?.Invoke();
        }

        private void OnTemporaryCdrBonusChanged(float oldValue, float newValue)
        {
            OnCooldownReductionChanged?.Invoke();
        }

        private void OnAdditiveExtraAirJumpsChanged(int oldValue, int newValue)
        {
            // Push the effective AdditiveMaxInAirJumpCount into the jump component immediately
            // so the next jump press respects the new extra-air-jump cap. Local to each pawn —
            // remote (non-authority) clients need their JumpComponent updated too if the
            // upgrade ever changes mid-round.
            var jumpComponent = ControllerStateMachine?.MoveJumpState?.JumpComponent;
            if (jumpComponent != null)
            {
                jumpComponent.AdditiveMaxInAirJumpCount = EffectiveAdditiveExtraAirJumps;
            }

            OnExtraAirJumpsChanged?.Invoke();
        }

        private void OnIsSkeletonChanged(bool oldValue, bool newValue)
        {
            // Applies the skeleton visual both ways. Only turning it on notifies the ragdoll
            // state.
            PawnMaterial.SetPawnSkeletonVisual(newValue);
            if (newValue)
                ControllerStateMachine.GetState<ControllerStateRagdoll>().OnSkeletonEnabled();
        }

        private void OnStaminaChanged(float oldStamina, float newStamina)
        {
            // Gated on view authority so a spectator's HUD follows the watched pawn. The values
            // come from the blackboard rather than from the handler's arguments.
            if (HasViewAuthority)
            {
                UIManager.Instance.uiGame.uiPlayer.OnStaminaChanged(Blackboard.Stamina, Blackboard.MaxStamina);
            }
        }
        #endregion
    }
}
