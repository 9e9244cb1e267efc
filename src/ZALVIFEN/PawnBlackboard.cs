/*
 * Holds one pawn's shared state (view state, hand IK weights, movement flags, stamina, ragdoll and
 * task-list flags, nearest entity, aim, platform data) as Mirror SyncVars and raises a C# event
 * whenever most of these values change. Each change goes through a property setter. The
 * authoritative side (the local player, or the server for an AI pawn) writes the SyncVar. On the
 * server, for a pawn it does not own, the value is pushed to the owning client with a TargetRpc.
 * Both paths end in a shared handler that stores the value and raises the matching event. Awake
 * must run before networking starts, because it decides AI status and the sync direction that all
 * setters depend on.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Blackboard to share data between player components. Holds network state used by animators, UI and pawn controller.
    /// </summary>
    public class PawnBlackboard : NetworkBehaviour
    {
        #region Private Serialized Fields
        /// <summary>
        /// Set only in Awake, from whether an AIInputProvider component is present. It feeds
        /// HasAuthority and the choice of sync direction.
        /// </summary>
        private bool isAI = false;
        #endregion
        #region Private Fields
        /// <summary>
        /// Local cache resolved from _nearestEntityNetId in OnNearestEntityNetIdChanged. Only the
        /// net id is synchronized, so this reference exists on each peer separately and is null
        /// when the lookup fails.
        /// </summary>
        private NetworkIdentity _nearestEntity;

        /// <summary>
        /// Every hooked SyncVar below shares a handler with its property setter and its TargetRpc.
        /// The hook, the setter and the RPC all end in the same store-then-raise step, so
        /// subscribers see one event path whichever route delivered the change.
        /// </summary>
        [SyncVar(hook = nameof(OnViewStateChanged))]
        private byte _currentViewStateId;

        [SyncVar(hook = nameof(OnRightHandWeightChanged))]
        private float _rightHandWeight = 0f;

        [SyncVar(hook = nameof(OnLeftHandWeightChanged))]
        private float _leftHandWeight = 0f;

        [SyncVar(hook = nameof(OnGroundedStateChanged))]
        private bool _isGrounded;

        [SyncVar(hook = nameof(OnCrouchStateChanged))]
        private bool _isCrouching = false;

        /// <summary>
        /// A counter rather than a flag, with no hook and no event. IsHiding is true while at least
        /// one lock is held, so two sources can each hold a lock independently.
        /// </summary>
        [SyncVar]
        private int _isHidingLocks;

        [SyncVar(hook = nameof(OnSprintStateChanged))]
        private bool _isSprinting = false;

        /// <summary>
        /// Has no hook, but the IsMoving setter and its TargetRpc still route through
        /// OnIsMovingStateChanged, which only stores the value and raises no event.
        /// </summary>
        [SyncVar]
        private bool _isMoving = false;

        [SyncVar(hook = nameof(OnStaminaChanged))]
        private float _stamina = 0f;

        [SyncVar(hook = nameof(OnMaxStaminaChanged))]
        private float _maxStamina = 0f;

        [SyncVar(hook = nameof(OnStaminaRegenRateChanged))]
        private float _staminaRegenRate = 0f;

        [SyncVar(hook = nameof(OnRagdollModeChanged))]
        private bool _isRagdollMode = false;

        [SyncVar(hook = nameof(OnViewingTaskListChanged))]
        private bool _isViewingTaskList = false;

        /// <summary>
        /// The nearest entity is synchronized as a net id because that is what crosses the network.
        /// A value of 0 stands for no entity, as produced by the NearestEntity setter for null.
        /// </summary>
        [SyncVar(hook = nameof(OnNearestEntityNetIdChanged))]
        private uint _nearestEntityNetId;

        /// <summary>
        /// Vector3.zero is the encoding for no target. See the AimTargetPosition getter.
        /// </summary>
        [SyncVar(hook = nameof(OnAimTargetChanged))]
        private Vector3 _aimTargetPosition;

        [SyncVar(hook = nameof(OnAimDirectionChanged))]
        private Vector3 _aimDirection;

        /// <summary>
        /// Velocity, applying force, moving direction and directional input have no hooks and are
        /// written directly by their properties, without the authority check the other setters use.
        /// </summary>
        [SyncVar]
        private Vector3 _velocity;

        [SyncVar]
        private float _applyingForce;

        [SyncVar]
        private Vector3 _movingDirection;

        [SyncVar]
        private Vector3 _directionalInput;

        /// <summary>
        /// A struct SyncVar pairing a net id with a rigidbody index. Only the local player's setter
        /// writes it.
        /// </summary>
        [SyncVar]
        private IdentityRigidbodySync _platformIdentity;

        [SyncVar]
        private Vector3 _platformOffsetPosition;
        #endregion

        #region Public Accessors

        /// <summary>
        /// Debug display is on exactly when a PawnBlackboardDebug component is attached. The getter
        /// tests for its presence, and the setter adds or removes it, doing nothing when it is
        /// already in the requested state.
        /// </summary>
        public bool DebugGUI
        {
            get => TryGetComponent(out PawnBlackboardDebug _);
            set
            {
                if(value)
                {
                    if (!TryGetComponent(out PawnBlackboardDebug _))
                    {
                        gameObject.AddComponent<PawnBlackboardDebug>();
                    }
                }
                else
                {
                    if (TryGetComponent(out PawnBlackboardDebug component))
                    {
                        // Unity's Destroy takes effect at the end of the frame, so the getter can
                        // still report true for the rest of the current frame after this call.
                        Destroy(component);
                    }
                }
            }
        }

        /// <summary>
        /// Check if this instance can update synchronized variables.
        /// </summary>
        private bool HasAuthority => isLocalPlayer || (isServer && isAI);

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// Runs before the network start callbacks, so isAI and syncDirection are fixed before any
        /// setter or OnStartServer/OnStartClient uses them.
        /// </summary>
        private void Awake()
        {
            if(GetComponent<AIInputProvider>() != null)
            {
                isAI = true;
            }
            else
            {
                isAI = false;
            }

            if (isAI)
            {
                // An AI pawn is driven by the server, so the server is the writer. A player pawn
                // is written by its owning client, matching the isLocalPlayer half of
                // HasAuthority.
                syncDirection = SyncDirection.ServerToClient;
            }
            else
            {
                syncDirection = SyncDirection.ClientToServer;
            }

            // Turns on the per-entity debug component when the debug manager exists and entity
            // debugging is enabled. Without a manager, debugging stays off.
            if(ZALVIFEN.Debugging.DebugManager.Instance != null)
            {
                if (ZALVIFEN.Debugging.DebugManager.Instance.entityDebugEnabled)
                {
                    DebugGUI = true;
                }
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Value events carry (old, new) in that order, as passed by the handlers and by the
        /// initial replay.
        /// </summary>
        public event System.Action<byte, byte> OnViewStateChangedEvent;
        public event System.Action<float, float> OnRightHandWeightChangedEvent;
        public event System.Action<float, float> OnLeftHandWeightChangedEvent;
        public event System.Action<bool, bool> OnGroundedStateChangedEvent;
        public event System.Action<bool, bool> OnCrouchStateChangedEvent;
        public event System.Action<bool, bool> OnSprintStateChangedEvent;
        public event System.Action<float, float> OnStaminaChangedEvent;
        public event System.Action<float, float> OnMaxStaminaChangedEvent;
        public event System.Action<float, float> OnStaminaRegenRateChangedEvent;
        /// <summary>
        /// Jump, land and fire events carry no payload; they are one-shot signals rather than state
        /// changes.
        /// </summary>
        public event System.Action OnJumpedEvent;
        public event System.Action OnLandedEvent;
        public event System.Action OnFireInputPressedEvent;
        public event System.Action<bool, bool> OnRagdollModeChangedEvent;
        public event System.Action<bool, bool> OnViewingTaskListChangedEvent;
        public event System.Action<uint, uint> OnNearestEntityNetIdChangedEvent;
        public event System.Action<Vector3> OnFootstepEvent;
        /// <summary>
        /// Declared with nullable vectors, but the handler passes plain Vector3 values that convert
        /// implicitly. Subscribers receive Vector3.zero, not null, when there is no target.
        /// </summary>
        public event System.Action<Vector3?, Vector3?> OnAimTargetChangedEvent;
        public event System.Action<Vector3, Vector3> OnAimDirectionChangedEvent;

        #endregion

        // Public properties
        public byte CurrentViewStateId
        {
            get => _currentViewStateId;
            // Private, so outside code changes the view state only through SetViewState.
            private set
            {
                // Equal values return without writing, sending an RPC or raising an event, so
                // repeated sets of the same state are free. The same guard appears in every hooked
                // setter below.
                if (value != _currentViewStateId)
                {
                    byte oldStateId = _currentViewStateId;

                    if (HasAuthority)
                    {
                        _currentViewStateId = value;
                    }
                    else if (isServer && connectionToClient != null)
                    {
                        // Reached on the server for a pawn it does not own, for example the server
                        // copy of a remote player. The owner client gets the new value and runs
                        // the handler there with its own current field as the old value.
                        TargetRpcSetViewState(connectionToClient, value);
                    }

                    // Runs the handler directly unless this instance is an authoritative host
                    // (server and client at once), so the handler is not run a second time
                    // alongside the SyncVar hook. For example, a remote client's own pawn (not
                    // server) runs it here, and so does a dedicated server's AI pawn (not client).
                    // A server copy of someone else's pawn also runs it here, which is what stores
                    // the value on the server in that branch.
                    if (!(HasAuthority && isServer && isClient)) { OnViewStateChanged(oldStateId, value); }
                }
            }
        }
        /// <summary>
        /// Weight (0..1) of the right hand IK.
        /// </summary>
        public float RightHandWeight
        {
            get => _rightHandWeight;
            set
            {
                if (value != _rightHandWeight)
                {
                    float oldWeight = _rightHandWeight;

                    if (HasAuthority)
                    {
                        _rightHandWeight = value;
                    }
                    else if (isServer && connectionToClient != null)
                    {
                        // Same routing as the view state: the server forwards to the owning client
                        // when it lacks authority.
                        TargetRpcSetRightHandWeight(connectionToClient, value);
                    }

                    if (!(HasAuthority && isServer && isClient)) { OnRightHandWeightChanged(oldWeight, value); }
                }
            }
        }
        /// <summary>
        /// Weight (0..1) of the left hand IK.
        /// </summary>
        public float LeftHandWeight
        {
            get => _leftHandWeight;
            set
            {
                if (value != _leftHandWeight)
                {
                    float oldWeight = _leftHandWeight;

                    if (HasAuthority)
                    {
                        _leftHandWeight = value;
                    }
                    else if (isServer && connectionToClient != null)
                    {
                        TargetRpcSetLeftHandWeight(connectionToClient, value);
                    }

                    if (!(HasAuthority && isServer && isClient)) { OnLeftHandWeightChanged(oldWeight, value); }
                }
            }
        }

        /// <summary>
        /// Whether the pawn is currently grounded.
        /// </summary>
        public bool IsGrounded
        {
            get => _isGrounded;
            set
            {
                if (value != _isGrounded)
                {
                    bool oldState = _isGrounded;

                    if (HasAuthority)
                    {
                        _isGrounded = value;
                    }
                    else if (isServer && connectionToClient != null)
                    {
                        TargetRpcSetGroundedState(connectionToClient, value);
                    }

                    if (!(HasAuthority && isServer && isClient)) { OnGroundedStateChanged(oldState, value); }
                }
            }
        }

        /// <summary>
        /// Whether the pawn is currently crouching.
        /// </summary>
        public bool IsCrouching
        {
            get => _isCrouching;
            set
            {
                if (value != _isCrouching)
                {
                    bool oldState = _isCrouching;

                    if (HasAuthority)
                    {
                        _isCrouching = value;
                    }
                    else if (isServer && connectionToClient != null)
                    {
                        TargetRpcSetCrouchState(connectionToClient, value);
                    }

                    if (!(HasAuthority && isServer && isClient)) { OnCrouchStateChanged(oldState, value); }
                }
            }
        }

        /// <summary>
        /// Hiding locks count
        /// </summary>
        public int IsHidingLocks
        {
            get => _isHidingLocks;
            // A plain SyncVar write with no authority check, change check or event.
            set => _isHidingLocks = value;
        }

        /// <summary>
        /// Whether the pawn is currently sprinting.
        /// </summary>
        public bool IsSprinting
        {
            get => _isSprinting;
            set
            {
                if (value != _isSprinting)
                {
                    bool oldState = _isSprinting;

                    if (HasAuthority)
                    {
                        _isSprinting = value;
                    }
                    else if (isServer && connectionToClient != null)
                    {
                        TargetRpcSetSprintState(connectionToClient, value);
                    }

                    if (!(HasAuthority && isServer && isClient)) { OnSprintStateChanged(oldState, value); }
                }
            }
        }

        /// <summary>
        /// Whether the pawn is currently moving.
        /// </summary>
        public bool IsMoving
        {
            get => _isMoving;
            set
            {
                if (value != _isMoving)
                {
                    bool oldState = _isMoving;

                    if (HasAuthority)
                    {
                        _isMoving = value;
                    }
                    else if (isServer && connectionToClient != null)
                    {
                        TargetRpcSetIsMovingState(connectionToClient, value);
                    }

                    // Unlike the other setters, this calls the handler unconditionally, even on an
                    // authoritative host. The handler only stores the value, so running it twice
                    // has no effect beyond the write.
                    OnIsMovingStateChanged(oldState, value);
                }
            }
        }

        /// <summary>
        /// Stamina
        /// </summary>
        public float Stamina
        {
            get => _stamina;
            set
            {
                if (value != _stamina)
                {
                    float oldStamina = _stamina;

                    if (HasAuthority)
                    {
                        _stamina = value;
                    }
                    else if (isServer && connectionToClient != null)
                    {
                        TargetRpcSetStamina(connectionToClient, value);
                    }

                    if (!(HasAuthority && isServer && isClient)) { OnStaminaChanged(oldStamina, value); }
                }
            }
        }

        /// <summary>
        /// Max Stamina
        /// </summary>
        public float MaxStamina
        {
            get => _maxStamina;
            set
            {
                if (value != _maxStamina)
                {
                    float oldMaxStamina = _maxStamina;

                    if (HasAuthority)
                    {
                        _maxStamina = value;
                    }
                    else if (isServer && connectionToClient != null)
                    {
                        TargetRpcSetMaxStamina(connectionToClient, value);
                    }

                    if (!(HasAuthority && isServer && isClient)) { OnMaxStaminaChanged(oldMaxStamina, value); }
                }
            }
        }

        /// <summary>
        /// Regen Rate of Stamina
        /// </summary>
        public float StaminaRegenRate
        {
            get => _staminaRegenRate;
            set
            {
                if (value != _staminaRegenRate)
                {
                    float oldRegenRate = _staminaRegenRate;

                    if (HasAuthority)
                    {
                        _staminaRegenRate = value;
                    }
                    else if (isServer && connectionToClient != null)
                    {
                        TargetRpcSetRegenRate(connectionToClient, value);
                    }

                    if (!(HasAuthority && isServer && isClient)) { OnStaminaRegenRateChanged(oldRegenRate, value); }
                }
            }
        }

        public bool IsRagdollMode
        {
            get => _isRagdollMode;
            set
            {
                if (value != _isRagdollMode)
                {
                    bool oldState = _isRagdollMode;

                    if (HasAuthority)
                    {
                        _isRagdollMode = value;
                    }
                    else if (isServer && connectionToClient != null)
                    {
                        TargetRpcSetRagdollMode(connectionToClient, value);
                    }

                    if (!(HasAuthority && isServer && isClient)) { OnRagdollModeChanged(oldState, value); }
                }
            }
        }

        public bool IsViewingTaskList
        {
            get => _isViewingTaskList;
            set
            {
                if (value != _isViewingTaskList)
                {
                    bool oldState = _isViewingTaskList;

                    if (HasAuthority)
                    {
                        _isViewingTaskList = value;
                    }
                    else if (isServer && connectionToClient != null)
                    {
                        TargetRpcSetViewingTaskList(connectionToClient, value);
                    }

                    if (!(HasAuthority && isServer && isClient)) { OnViewingTaskListChanged(oldState, value); }
                }
            }
        }

        /// <summary>
        /// The nearest entity to the pawn.
        /// </summary>
        public NetworkIdentity NearestEntity
        {
            get => _nearestEntity;
            set
            {

                // Converts the reference to its net id, with null becoming 0, and delegates to
                // NearestEntityNetId. The cached _nearestEntity is then refreshed by the handler's
                // lookup rather than taken from the value passed in.
                uint newNetId = value != null ? value.netId : 0;
                NearestEntityNetId = newNetId;
            }
        }

        public uint NearestEntityNetId
        {
            get => _nearestEntityNetId;
            set
            {
                // Early return keeps the same id from re-running the lookup and raising the event
                // again.
                if(value == _nearestEntityNetId)
                {
                    return;
                }

                uint oldNetId = _nearestEntityNetId;

                if (HasAuthority)
                {
                    _nearestEntityNetId = value;
                }
                else if (isServer && connectionToClient != null)
                {
                    TargetRpcSetNearestEntityNetId(connectionToClient, value);
                }

                if (!(HasAuthority && isServer && isClient)) { OnNearestEntityNetIdChanged(oldNetId, value); }
            }
        }

        public Vector3 LedgeLeftHandIKPosition
        {
            get;
            set;
        }

        public Vector3 LedgeRightHandIKPosition
        {
            get; set;
        }

        /// <summary>
        /// Position in world space where the pawn is aiming at.
        /// </summary>
        public Vector3? AimTargetPosition
        {
            // Maps the zero sentinel back to null. A real target exactly at the world origin
            // therefore also reads back as null.
            get => _aimTargetPosition != Vector3.zero ? _aimTargetPosition : null;
            set
            {
                // A null target is stored as Vector3.zero. This setter and AimDirection change
                // nothing without authority, and send no TargetRpc.
                Vector3 val = value ?? Vector3.zero;

                if (HasAuthority && val != _aimTargetPosition)
                {
                    Vector3 oldBoard = _aimTargetPosition;
                    _aimTargetPosition = val;
                    // The check is isServer && isClient alone, because authority is already
                    // established. A host skips the direct call, and any other authoritative
                    // instance runs it.
                    if (!(isServer && isClient)) { OnAimTargetChanged(oldBoard, val); }
                }
            }
        }

        /// <summary>
        /// Direction in world space where the pawn should look at when aiming.
        /// </summary>
         public Vector3 AimDirection
        {
            get => _aimDirection;
            set
            {
                if (HasAuthority && value != _aimDirection)
                {
                    Vector3 oldDirection = _aimDirection;
                    _aimDirection = value;
                    // Same host rule as AimTargetPosition. Non-authoritative callers are ignored
                    // rather than forwarded.
                    if (!(isServer && isClient)) { OnAimDirectionChanged(oldDirection, value); }
                }
            }
        }

        /// <summary>
        /// Current velocity of the pawn.
        /// </summary>
        public Vector3 Velocity
        {
            get => _velocity;
            // Velocity, ApplyingForce, GoalVelocity and DirectionalInput write their SyncVars with
            // no change check, authority check or event.
            set => _velocity = value;
        }

        public float ApplyingForce
        {
            get => _applyingForce;
            set => _applyingForce = value;
        }

        /// <summary>
        /// Desired movement direction (normalized).
        /// </summary>
        public Vector3 GoalVelocity
        {
            // Backed by _movingDirection.
            get => _movingDirection;
            set => _movingDirection = value;
        }

        /// <summary>
        /// Desired movement direction (normalized).
        /// </summary>
        public Vector3 DirectionalInput
        {
            get => _directionalInput;
            set => _directionalInput = value;
        }

        public IdentityRigidbodySync PlatformIdentity
        {
            get => _platformIdentity;
            set
            {
                // HasAuthority && isLocalPlayer reduces to isLocalPlayer, so the server cannot set
                // the platform for an AI pawn. Other callers' writes are dropped silently.
                if (HasAuthority && isLocalPlayer) { _platformIdentity = value; }
            }
        }

        public Vector3 PlatformOffsetPosition
        {
            get => _platformOffsetPosition;
            set
            {
                // Written only with authority and only when changed. It has no event.
                if (HasAuthority && value != _platformOffsetPosition) { _platformOffsetPosition = value; }
            }
        }

        /// <summary>
        /// Triggers a jump event.
        /// </summary>
        public void TriggerJump()
        {
            // Callers without authority do nothing. A local player sends the command and raises
            // the event at once, so local listeners do not wait for the round trip. An AI on the
            // server broadcasts the RPC straight away.
            if (HasAuthority)
            {
                if (isLocalPlayer)
                {
                    CmdTriggerJump();
                    // Raised locally because the server's relay RPC excludes the owner, so this is
                    // the owner's only OnJumpedEvent for this jump.
                    OnJumpedEvent?.Invoke();
                }
                else if (isServer && isAI)
                {
                    // On this path the server itself does not invoke OnJumpedEvent directly; only
                    // the RPC is sent.
                    RpcOnJump();
                }
            }
        }

        /// <summary>
        /// Triggers a land event.
        /// </summary>
        public void TriggerLand()
        {
            // Mirrors TriggerJump: the local player sends a command and raises the event locally,
            // and a server-side AI broadcasts the RPC directly.
            if (HasAuthority)
            {
                if (isLocalPlayer)
                {
                    CmdTriggerLand();
                    OnLandedEvent?.Invoke();
                }
                else if(isServer && isAI)
                {
                    RpcOnLand();
                }
            }
        }

        public void TriggerFireInputPressed()
        {
            // Only the local player can send fire input, so an AI pawn's call does nothing. The
            // resulting event is raised only on the server.
            if (HasAuthority && isLocalPlayer)
            {
                CmdTriggerFireInputPressed();
            }
        }
        #region Commands to server
        [Command]
        private void CmdTriggerJump()
        {
            // Server can notify all clients of a successful jump
            RpcOnJump();
        }

        /// <summary>
        /// includeOwner = false skips the owning client, which already raised OnJumpedEvent in
        /// TriggerJump. Without it the owner would see every jump twice.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        private void RpcOnJump()
        {
            OnJumpedEvent?.Invoke();
        }

        [Command]
        private void CmdTriggerLand()
        {
            // Server can notify all clients of a landing
            RpcOnLand();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcOnLand()
        {
            OnLandedEvent?.Invoke();
        }

        [Command]
        private void CmdTriggerFireInputPressed()
        {
            // Raised on the server only. No RPC follows, so clients never see
            // OnFireInputPressedEvent from this path.
            OnFireInputPressedEvent?.Invoke();
        }

        #endregion
        #region Client RPCs
        [TargetRpc]
        private void TargetRpcSetViewState(NetworkConnectionToClient conn, byte stateId)
        {
            // Runs on the owning client. The old value is that client's current field, which can
            // differ from what the server held before the change.
            OnViewStateChanged(_currentViewStateId, stateId);
        }

        [TargetRpc]
        private void TargetRpcSetRightHandWeight(NetworkConnectionToClient conn, float weight)
        {
            OnRightHandWeightChanged(_rightHandWeight, weight);
        }

        [TargetRpc]
        private void TargetRpcSetLeftHandWeight(NetworkConnectionToClient conn, float weight)
        {
            OnLeftHandWeightChanged(_leftHandWeight, weight);
        }

        [TargetRpc]
        private void TargetRpcSetGroundedState(NetworkConnectionToClient conn, bool newState)
        {
            OnGroundedStateChanged(_isGrounded, newState);
        }

        [TargetRpc]
        private void TargetRpcSetCrouchState(NetworkConnectionToClient conn, bool newState)
        {
            OnCrouchStateChanged(_isCrouching, newState);
        }

        [TargetRpc]
        private void TargetRpcSetSprintState(NetworkConnectionToClient conn, bool newState)
        {
            OnSprintStateChanged(_isSprinting, newState);
        }

        [TargetRpc]
        private void TargetRpcSetIsMovingState(NetworkConnectionToClient conn, bool newState)
        {
            // Stores the value on the owner without raising any event, as OnIsMovingStateChanged
            // does everywhere.
            OnIsMovingStateChanged(_isMoving, newState);
        }

        [TargetRpc]
        private void TargetRpcSetStamina(NetworkConnectionToClient conn, float newStamina)
        {
            OnStaminaChanged(_stamina, newStamina);
        }

        [TargetRpc]
        private void TargetRpcSetMaxStamina(NetworkConnectionToClient conn, float newMaxStamina)
        {
            OnMaxStaminaChanged(_maxStamina, newMaxStamina);
        }

        [TargetRpc]
        private void TargetRpcSetRegenRate(NetworkConnectionToClient conn, float newRegenRate)
        {
            OnStaminaRegenRateChanged(_staminaRegenRate, newRegenRate);
        }

        [TargetRpc]
        private void TargetRpcSetRagdollMode(NetworkConnectionToClient conn, bool newState)
        {
            OnRagdollModeChanged(_isRagdollMode, newState);
        }

        [TargetRpc]
        private void TargetRpcSetViewingTaskList(NetworkConnectionToClient conn, bool newState)
        {
            OnViewingTaskListChanged(_isViewingTaskList, newState);
        }

        [TargetRpc]
        private void TargetRpcSetNearestEntityNetId(NetworkConnectionToClient conn, uint netId)
        {
            // The owner resolves the id against its own GameManager lookup, so the cached
            // NetworkIdentity is the client's own object.
            OnNearestEntityNetIdChanged(_nearestEntityNetId, netId);
        }

        #endregion

        #region Event Handlers
        /// <summary>
        /// Each handler writes the field before raising, so a subscriber that reads the property
        /// inside the callback already sees the new value.
        /// </summary>
        private void OnViewStateChanged(byte oldStateId, byte newStateId)
        {
            _currentViewStateId = newStateId;
            OnViewStateChangedEvent?.Invoke(oldStateId, newStateId);
        }

        private void OnRightHandWeightChanged(float oldWeight, float newWeight)
        {
            _rightHandWeight = newWeight;
            OnRightHandWeightChangedEvent?.Invoke(oldWeight, newWeight);
        }

        private void OnLeftHandWeightChanged(float oldWeight, float newWeight)
        {
            _leftHandWeight = newWeight;
            OnLeftHandWeightChangedEvent?.Invoke(oldWeight, newWeight);
        }

        private void OnGroundedStateChanged(bool oldState, bool newState)
        {
            _isGrounded = newState;
            OnGroundedStateChangedEvent?.Invoke(oldState, newState);
        }

        private void OnCrouchStateChanged(bool oldState, bool newState)
        {
            _isCrouching = newState;
            OnCrouchStateChangedEvent?.Invoke(oldState, newState);
        }

        private void OnSprintStateChanged(bool oldState, bool newState)
        {
            _isSprinting = newState;
            OnSprintStateChangedEvent?.Invoke(oldState, newState);
        }

        private void OnIsMovingStateChanged(bool oldState, bool newState)
        {
            // No event exists for movement state; listeners must poll IsMoving.
            _isMoving = newState;
        }

        private void OnStaminaChanged(float oldStamina, float newStamina)
        {
            _stamina = newStamina;
            OnStaminaChangedEvent?.Invoke(oldStamina, newStamina);
        }

        private void OnMaxStaminaChanged(float oldMaxStamina, float newMaxStamina)
        {
            _maxStamina = newMaxStamina;
            OnMaxStaminaChangedEvent?.Invoke(oldMaxStamina, newMaxStamina);
        }

        private void OnStaminaRegenRateChanged(float oldRegenRate, float newRegenRate)
        {
            _staminaRegenRate = newRegenRate;
            OnStaminaRegenRateChangedEvent?.Invoke(oldRegenRate, newRegenRate);
        }

        private void OnRagdollModeChanged(bool oldState, bool newState)
        {
            _isRagdollMode = newState;
            OnRagdollModeChangedEvent?.Invoke(oldState, newState);
        }

        private void OnViewingTaskListChanged(bool oldState, bool newState)
        {
            _isViewingTaskList = newState;
            OnViewingTaskListChangedEvent?.Invoke(oldState, newState);
        }

        private void OnNearestEntityNetIdChanged(uint oldNetId, uint newNetId)
        {
            _nearestEntityNetId = newNetId;
            // On a failed lookup the cache becomes null while the id is kept. NearestEntity can
            // therefore return null for a nonzero id, for example when the entity has not spawned
            // on this peer yet.
            _nearestEntity = GameManager.TryGetNetworkIdentityByNetId(newNetId, out var identity) ? identity : null;
            OnNearestEntityNetIdChangedEvent?.Invoke(oldNetId, newNetId);
        }

        private void OnAimTargetChanged(Vector3 oldPosition, Vector3 newPosition)
        {
            _aimTargetPosition = newPosition;
            // The Vector3 arguments convert to Vector3?, so "no target" reaches subscribers as a
            // zero vector, unlike the AimTargetPosition getter, which returns null.
            OnAimTargetChangedEvent?.Invoke(oldPosition, newPosition);
        }

        private void OnAimDirectionChanged(Vector3 oldDirection, Vector3 newDirection)
        {
            _aimDirection = newDirection;
            OnAimDirectionChangedEvent?.Invoke(oldDirection, newDirection);
        }
        #endregion

        /// <summary>
        /// True while at least one lock is held. For example, a count of 2 stays hiding after one
        /// release (count 1) and stops at 0.
        /// </summary>
        public bool IsHiding => _isHidingLocks > 0;

        #region Simplified Action Methods

        /// <summary>
        /// Sets the current view state (e.g. IDLE, JUMP, etc).
        /// </summary>
        public void SetViewState(byte stateId)
        {
            // The only public way to change the view state, because the property setter is
            // private.
            CurrentViewStateId = stateId;
        }

        public void SetNearestEntity(NetworkIdentity entity)
        {
            // Goes through the NearestEntity setter, so only the entity's net id is kept and the
            // reference is re-resolved by lookup.
            NearestEntity = entity;
        }

        /// <summary>
        /// Sets the grounded state.
        /// </summary>
        public void SetGroundedState(bool isGrounded)
        {
            IsGrounded = isGrounded;
        }

        /// <summary>
        /// Sets the crouch state.
        /// </summary>
        public void SetCrouchState(bool isCrouching)
        {
            IsCrouching = isCrouching;
        }

        /// <summary>
        /// Sets the sprint state.
        /// </summary>
        public void SetSprintState(bool isSprinting)
        {
            IsSprinting = isSprinting;
        }

        public void SetViewingTaskList(bool isViewingTaskList)
        {
            IsViewingTaskList = isViewingTaskList;
        }

        /// <summary>
        /// Called when the character takes a footstep.
        /// </summary>
        public void OnFootstep(Vector3 position)
        {
            OnFootstepEvent?.Invoke(position);
        }

        /// <summary>
        /// Routes to one of the two hand weight properties. The weight is passed through without
        /// clamping.
        /// </summary>
        public void SetHandWeight(bool isRightHand, float weight)
        {
            if (isRightHand)
            {
                RightHandWeight = weight;
            }
            else
            {
                LeftHandWeight = weight;
            }
        }
        /// <summary>
        /// Sets both target world position and target local position for aim purposes.
        /// An empty target (ex. null target) will set the target to Vector3.zero.
        /// </summary>
        public void SetAimData(Vector3? targetPosition, Vector3 direction)
        {
            // Returns before touching SyncVars when neither a server nor a client is running, so
            // aim data set offline is ignored rather than stored.
            if (!NetworkServer.active && !NetworkClient.active)
            {
                return;
            }
            // Update all aim data in one call to reduce bandwidth
            AimTargetPosition = targetPosition;
            AimDirection = direction;
        }
        #endregion

        #region Network Events
        /// <summary>
        /// Only a pure client's non-AI pawn replays its state here. Server-side pawns either replay
        /// from OnStartServer (AI) or receive their values through setters and hooks.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();

            // Important: Immediately dispatch all current state changes on client
            if (!isServer && !isAI)
            {
                // Use a coroutine to ensure it happens after all initialization
                StartCoroutine(InitialStateNotification());
            }
        }

        /// <summary>
        /// Only AI pawns replay on the server, since they are written by the server.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();

            if (isAI)
            {
                StartCoroutine(InitialStateNotification());
            }
        }

        /// <summary>
        /// Raises the current value of most synced fields once, using default old values. Listeners
        /// that subscribe during the same frame still receive the starting state, even though no
        /// hook fired for it.
        /// </summary>
        private System.Collections.IEnumerator InitialStateNotification()
        {
            // Wait a frame to ensure everything is initialized
            yield return new WaitForEndOfFrame();

            // Force dispatch all initial values
            OnViewStateChanged(0, _currentViewStateId);
            // Old values are fixed defaults, so an event fires even when nothing differs. For
            // example, _isGrounded false raises (false, false), and a weight of 0.5 raises (0,
            // 0.5). Stamina, max stamina, regen rate and IsMoving are not replayed.
            OnRightHandWeightChanged(0, _rightHandWeight);
            OnLeftHandWeightChanged(0, _leftHandWeight);
            OnGroundedStateChanged(false, _isGrounded);
            OnCrouchStateChanged(false, _isCrouching);
            OnSprintStateChanged(false, _isSprinting);
            OnRagdollModeChanged(false, _isRagdollMode);
            OnViewingTaskListChanged(false, _isViewingTaskList);
            // Also resolves the cached NearestEntity from the synced id, which the client
            // otherwise gets only when the id changes.
            OnNearestEntityNetIdChanged(0, _nearestEntityNetId);
            OnAimTargetChanged(Vector3.zero, _aimTargetPosition);
            OnAimDirectionChanged(Vector3.zero, _aimDirection);
        }
        #endregion

        /// <summary>
        /// Names a rigidbody by the net id of its object plus an index, so a platform reference can
        /// cross the network as two numbers instead of a component reference.
        /// </summary>
        public struct IdentityRigidbodySync
        {
            public readonly uint netId;
            public readonly byte rigidbodyIndex;

            public IdentityRigidbodySync(uint netId, byte rigidbodyIndex)
            {
                this.netId = netId;
                this.rigidbodyIndex = rigidbodyIndex;
            }

            /// <summary>
            /// A fresh (0, 0) pair each time it is read.
            /// </summary>
            public static IdentityRigidbodySync None => new IdentityRigidbodySync(0, 0);

            public override string ToString()
            {
                return string.Format("netId: {0}, rigidbodyIndex: {1}", netId, rigidbodyIndex);
            }
        }
    }
}
