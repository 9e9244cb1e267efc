using System.Collections;
using UnityEngine;
using UnityEngine.AI;
using FMODUnity;
using Mirror;
using RootMotion.FinalIK;

namespace ZALVIFEN
{
    /// <summary>
    /// Networked door whose lock state lives in one SyncVar struct. The server runs timed lock and
    /// unlock sequences, and clients request them by command. While locked, the rigidbody is frozen
    /// at its initial pose.
    /// </summary>
    public class LockableDoor : Interactable, ILockable<NetworkIdentity>, IInteractable<NetworkIdentity>, IGrabable<NetworkIdentity>
    {
        #region Serialized Fields        
        [Header("Lock Transform")]
        [SerializeField] protected Transform lockTransform; // Point where the lock should be when CanLock can return true
        
        [Header("IK Interaction Points")]
        [SerializeField] protected Transform frontSliderIKPoint; // IK point for front slider interaction
        [SerializeField] protected Transform backSliderIKPoint; // IK point for back slider interaction
        [SerializeField] protected Transform frontKeyIKPoint; // IK point for front key cylinder
        [SerializeField] protected Transform backKeyIKPoint; // IK point for back key cylinder
        /// <summary>
        /// Measured from the pawn's root to the IK point, in metres.
        /// </summary>
        [SerializeField] protected float ikDistanceThreshold = 1f; // Maximum distance for IK to be active

        [Header("Lock Settings")]
        [OverrideInstanceField][SerializeField] protected bool lockable = true; // Whether this door can be locked
        [OverrideInstanceField][SerializeField] protected bool startLocked = false; // Spawn locked or not
        [OverrideInstanceField][SerializeField] protected bool needsKey = false; // True = LockAndKey, False = Slider
        /// <summary>
        /// When false, CanLock refuses every lock, including on doors that start unlocked.
        /// </summary>
        [OverrideInstanceField][SerializeField] protected bool allowReLocking = true; // Whether players can re-lock unlocked doors
        
        [Header("Unlock Settings")]
        [SerializeField] protected float unlockTime = 2f; // Time to unlock in seconds

        [SerializeField] protected LockSequenceAnimator lockAndKeySequenceFront;
        [SerializeField] protected LockSequenceAnimator lockAndKeySequenceBack;
        [SerializeField] protected LockSequenceAnimator sliderTypeSequenceFront;
        [SerializeField] protected LockSequenceAnimator sliderTypeSequenceBack;

        [Header("Audio")]
        [SerializeField] private EventReference lockStartSound;
        [SerializeField] private EventReference lockEndSound;

        [Header("Strings")]
        [SerializeField] protected string requiresKeyLocalisationKey = "INTERACTABLE_LOCKABLE_DOOR_REQUIRES_KEY";
        [SerializeField] protected string otherSideLocalisationKey = "INTERACTABLE_LOCKABLE_DOOR_OTHER_SIDE";
        [SerializeField] protected string unlockLocalisationKey = "INTERACTABLE_LOCKABLE_DOOR_UNLOCK";
        [SerializeField] protected string unlockKeyLocalisationKey = "INTERACTABLE_LOCKABLE_DOOR_UNLOCK_KEY";
        [SerializeField] protected string unlockingLocalisationKey = "INTERACTABLE_LOCKABLE_DOOR_UNLOCKING";
        [SerializeField] protected string lockLocalisationKey = "INTERACTABLE_LOCKABLE_DOOR_LOCK";
        [SerializeField] protected string slideLockLocalisationKey = "INTERACTABLE_LOCKABLE_DOOR_SLIDE_LOCK";
        [SerializeField] protected string lockingLocalisationKey = "INTERACTABLE_LOCKABLE_DOOR_LOCKING";
        [SerializeField] protected string grabDoorLocalisationKey = "INTERACTABLE_LOCKABLE_DOOR_GRAB_DOOR";

        [Header("Auto Close")]
        [SerializeField] protected bool enableAutoClose = false; // Whether to automatically close the door when locked
        [SerializeField, Min(0)] protected float autoCloseWaitDuration = 20f; // Time to wait before door starts auto closing
        /// <summary>
        /// Rotations from the initial pose smaller than this are left alone when the timer expires.
        /// </summary>
        [SerializeField, Min(0)] protected float autoCloseRotationThreshold = 10f; // Degrees threshold for auto close activation

        [Header("Door Swing Settings")]
        [SerializeField] protected bool applySwingImpulse = true; // Whether to apply swing force on unlock
        [SerializeField] protected float swingForce = 5f; // Force magnitude for door swing

        [Header("Components")]
        [SerializeField] protected Rigidbody doorRigidbody;
        [SerializeField] protected NavMeshObstacle navMeshObstacle;
        #endregion

        #region Vars
        // Networked sync vars
        [SyncVar(hook = nameof(OnLockStateChanged))]
        protected LockStateData lockState;

        [SyncVar(hook = nameof(OnUnlockProgressChanged))]
        protected float unlockProgress = 0f; // Progress of current lock/unlock sequence

        [SyncVar]
        protected NetworkIdentity currentUnlocker;

        // Door state cache
        protected Vector3 initialPosition;
        protected Quaternion initialRotation;
        protected RigidbodyConstraints initialConstraints;
        protected LockSequenceAnimator currentAnimator;
        
        // Tooltip state
        protected bool isHovered = false;
        protected NetworkIdentity hoveredBy = null;

        // To be set by a game master
        public bool AbleToUnlock { get; set; } = true;
        public bool IsGrabable { get; set; } = true;

        // Door freezing state
        protected bool frozen = false;

        // Cached component references for optimized IK access
        protected Pawn currentPawn;
        protected PawnViewStateMachine currentViewMachine;
        protected PawnPropInteractions currentPropInteractions;

        // Audio
        protected FMOD.Studio.EventInstance currentLoopInstance;

        // Auto close state
        private float lastAutoCloseTime = 0f; // Time when door should start auto closing, 0 means no timer

        // Strings
        private string requiresKeyStr;
        private string otherSideStr;
        private string unlockStr;
        private string unlockKeyStr;
        private string unlockingStr;
        private string lockStr;
        private string slideLockStr;
        private string lockingStr;
        private string grabDoorStr;
        #endregion

        #region Properties
        protected Transform doorTransform => transform;

        // Events
        public event System.Action SvOnUnlockAction;

        public Rigidbody DoorRigidbody => doorRigidbody;
        public bool IsLocked => lockState.isLocked;
        public LockType LockType => lockState.lockType;
        public float UnlockProgress => unlockProgress;
        public Transform LockTransform => lockTransform;
        public bool Frozen => frozen;
        public Vector3 InitialPosition => initialPosition;
        public Quaternion InitialRotation => initialRotation;
        #endregion

        protected override void OnValidate()
        {
            base.OnValidate();

            // Edit mode only, so inspector changes preview the lock visuals.
            if (Application.isPlaying) return;
            UpdateVisualState();
        }

        protected override void Awake()
        {
            base.Awake();

            // Cache initial transform and physics state
            this.initialPosition = this.doorTransform.position;
            this.initialRotation = this.doorTransform.rotation;
            // Awake dereferences doorRigidbody, so it must be assigned. The door must sit in its
            // closed pose at Awake, because locking restores this position and rotation.
            this.initialConstraints = this.doorRigidbody.constraints;
        }

        void Start()
        {
            // Set initial state
            if (isServer)
            {
                // The hook is called explicitly so the server's physics and nav obstacle reflect
                // the initial state as well.
                InitializeLockState();
            }

            if (isClient)
            {
                // Calling the hook with the current value applies visuals, physics and the nav
                // obstacle to this client's copy of the state, whether or not a change arrived.
                OnLockStateChanged(lockState, lockState);
            }
            
            // Localisation
            if (Service.Get<LocalisationManager>(out var localisation))
            {
                localisation.OnLanguageChanged += Localise;
                Localise(localisation.CurrentTranslator);
            }

        }

        /// <summary>
        /// These strings stay null until this runs, and never get set if no LocalisationManager
        /// service is registered.
        /// </summary>
        private void Localise(Translator translator)
        {
            requiresKeyStr = translator.Translate(requiresKeyLocalisationKey);
            otherSideStr = translator.Translate(otherSideLocalisationKey);
            unlockStr = translator.Translate(unlockLocalisationKey);
            unlockKeyStr = translator.Translate(unlockKeyLocalisationKey);
            unlockingStr = translator.Translate(unlockingLocalisationKey);
            lockStr = translator.Translate(lockLocalisationKey);
            slideLockStr = translator.Translate(slideLockLocalisationKey);
            lockingStr = translator.Translate(lockingLocalisationKey);
            grabDoorStr = translator.Translate(grabDoorLocalisationKey);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            // Ensure visual state is correct when client starts
            if (isClient)
            {
                UpdateVisualState();
            }
        }

        protected virtual void Update()
        {

            // Handle IK updates for local player unlocker
            if (currentUnlocker != null)
            {
                bool isLocalPlayer = currentUnlocker.isLocalPlayer;
                // Server should also apply IK for AI pawns since clients don't receive IK calls
                bool isServerWithAIPawn = isServer && (currentPawn?.IsAI ?? false);
                if (isLocalPlayer || isServerWithAIPawn)
                {
                    HandleUnlockerHandIK();
                }
            }
        }

        void FixedUpdate()
        {
            UpdateAutoClose();
        }

        #region Interactable Implementation

        public override void Interact(NetworkIdentity identity)
        {
            if (frozen) return; // Ignore interaction when frozen

            // If this door is not lockable, always allow grabbing
            if (!lockState.isLockable)
            {
                HandleGrab(identity);
                return;
            }
            

            // Check if we can directly grab without starting any sequence
            var canGrabWithoutLocking = false;
            // The same 1 m limit as the distance check in CanLock; keep them equal. With no
            // lockTransform this stays false, so an unlocked door is offered for locking before
            // grabbing.
            if (lockTransform != null && Vector3.Distance(identity.transform.position, lockTransform.position) > 1f)
                canGrabWithoutLocking = true;

            // Handle unlocking
            if (!lockState.isLocked && canGrabWithoutLocking)
            {
                HandleGrab(identity);
                return;
            }
            else if (IsLocked && !lockState.isUnlocking && CanUnlock(identity))
            {
                // On a host both isServer and isClient are true. Unlock runs directly on the
                // server here, while locking below checks isClient first and goes through
                // CmdTryLock, which re-validates before starting.
                if (isServer)
                    StartUnlockSequenceServer(identity);
                else if (isClient)
                    CmdStartUnlockSequence(identity);
            }
            // Handle locking
            else if (!IsLocked && !lockState.isLocking)
            {
                if (CanLock(identity))
                {
                    if (isClient)
                        CmdTryLock(identity);
                    else if (isServer)
                        StartLockSequence(identity);
                }
                else
                {
                    HandleGrab(identity);
                }
            }
        }

        /// <summary>
        /// For lockable doors this reports only whether a lock or unlock could start; grabbing is
        /// not considered.
        /// </summary>
        public override bool CanInteract(NetworkIdentity identity)
        {
            if (frozen) return false; // Cannot interact when frozen
            
            // If not lockable, always allow interaction
            if (!lockState.isLockable) return true;
            
            if (IsLocked)
                return CanUnlock(identity);
            else
                return CanLock(identity);
        }

        public override void OnHover(NetworkIdentity identity)
        {
            isHovered = true;
            hoveredBy = identity;

            // Handle non-lockable doors with simple grab crosshair
            if (!lockState.isLockable)
            {
                UIManager.Instance.uiGame.SetGrabCrosshair();
                UIManager.Instance.uiTooltip.ShowTooltip(grabDoorStr, InputTarget.Fire, interactEnabled: true);
                return;
            }

            if (IsLocked)
            {
                // Locked door hover handling
                HandleLockedHover(identity);
            }
            else
            {
                // Unlocked door hover handling
                HandleUnlockedHover(identity);
            }
        }

        public override void OnUnhover(NetworkIdentity identity)
        {
            isHovered = false;
            hoveredBy = null;

            base.OnUnhover(identity);
        }

        public virtual void HandleGrab(NetworkIdentity identity)
        {
            if (frozen) return; // Ignore grab when frozen

            // Don't grab if we're in lock/unlock sequence
            if (IsLocked || lockState.isLocking) return;

            // Configure physics for grabbing
            ConfigurePhysicsForGrab();
            
            // Prediction is switched on only for the owning client that is not also the server;
            // the server's physics stays as it is.
            if (identity.isOwned && identity.isClientOnly) 
                if (doorRigidbody.TryGetComponent(out CustomPredictedNetworkRigidbody predictedBody))
                    predictedBody.SetPredictionActive();

            // let ownership handle the physics
        }

        public virtual void ReleaseGrab(NetworkIdentity identity)
        {
            if (identity.isOwned && identity.isClientOnly)
                if (doorRigidbody.TryGetComponent(out CustomPredictedNetworkRigidbody predictedBody))
                    predictedBody.SetPredictionInactive();

            if (IsLocked) return;

            CanLock(identity);
            
            // Start auto close timer if door is still unlocked after grab release
            if (isServer)
                TryStartAutoCloseTimer();
        }

        protected virtual void OnCollisionEnter(Collision collision)
        {
            // On pure clients, contact with the local player's pawn turns on prediction for the
            // door for the duration of the contact.
            if (isClientOnly)
                if (collision.gameObject.TryGetComponent(out Pawn pawn) && pawn.isLocalPlayer)
                    if (doorRigidbody.TryGetComponent(out CustomPredictedNetworkRigidbody predictedBody))
                        predictedBody.SetPredictionActive();
            
            // Start auto close timer on collision
            if (isServer)
                TryStartAutoCloseTimer();
        }
        
        protected virtual void OnCollisionExit(Collision collision)
        {
            if (isClientOnly)
                if (collision.gameObject.TryGetComponent(out Pawn pawn) && pawn.isLocalPlayer)
                    if (doorRigidbody.TryGetComponent(out CustomPredictedNetworkRigidbody predictedBody))
                        predictedBody.SetPredictionInactive();
            
            // Start auto close timer on collision
            if (isServer)
                TryStartAutoCloseTimer();
        }
        #endregion
        #region IK Methods
        
        /// <summary>
        /// Handles hand IK positioning for the unlocker's pawn during lock/unlock sequences
        /// </summary>
        protected virtual void HandleUnlockerHandIK()
        {
            if (currentUnlocker == null) return;

            // Update cached references if unlocker has changed
            if (currentPawn == null || currentPawn.netIdentity != currentUnlocker)
                CacheUnlockerComponents(null);

            // Early exit if cached components are not available
            if (currentPawn == null || currentViewMachine?.HandIKComponent == null) return;
            

            // Only handle IK for local player or server
            if (currentPawn.IsAI && !isServer) return;
            // Together with the line above: AI pawns get IK only on the server, and player pawns
            // only where isClient is true, which includes a host.
            if ((currentPawn.IsAI || !isServer) && (currentPawn.IsAI || !isClient)) return;
            

            // Only apply IK if in ViewStateMoveJump state
            if (currentViewMachine.CurrentState is not ViewStateMoveJump) return;
            

            // Handle IK based on current lock state
            if (lockState.isUnlocking || lockState.isLocking)
            {
                SetupHandIKForCurrentSequence(currentUnlocker);
            }
            else
            {
                // Clear hand targets when not unlocking
                ClearHandIKTargets(currentUnlocker);
            }
        }

        /// <summary>
        /// Sets up appropriate hand IK targets based on current lock sequence
        /// </summary>
        protected virtual void SetupHandIKForCurrentSequence(NetworkIdentity identity)
        {
            // At most one hand is targeted, chosen by ChooseGrabHand. Distance is measured from
            // the pawn's root, not the hand. Example: a root 1.3 m from the key point with the
            // default 1 m threshold clears the IK.
            Vector3? leftHandTarget = null;
            Vector3? rightHandTarget = null;

            // Determine which IK points to use based on lock type and approach side
            switch (lockState.lockType)
            {
                case LockType.LockAndKey:
                    var keyIKPoint = GetKeyIKPointForSide(identity);
                    GetIKPositions(identity, keyIKPoint, ref leftHandTarget, ref rightHandTarget);
                    break;

                case LockType.Slider:
                    var sliderIKPoint = GetSliderIKPointForSide(identity);
                    GetIKPositions(identity, sliderIKPoint, ref leftHandTarget, ref rightHandTarget);
                    break;
            }

            // Apply IK targets
            if (leftHandTarget.HasValue || rightHandTarget.HasValue)
            {
                // Check distance threshold for all active hand targets
                float maxDistance = Mathf.Max(
                    leftHandTarget.HasValue ? Vector3.Distance(identity.transform.position, leftHandTarget.Value) : 0f,
                    rightHandTarget.HasValue ? Vector3.Distance(identity.transform.position, rightHandTarget.Value) : 0f
                );

                // Clear IK if distance is too far
                if (maxDistance > ikDistanceThreshold)
                {
                    ClearHandIKTargets(identity);
                    return;
                }

                SetHandIKTargets(identity, leftHandTarget, rightHandTarget);
            }
        }

        /// <summary>
        /// Sets the hand IK target for the hand chosen to reach the given IK point
        /// </summary>
        protected virtual void GetIKPositions(NetworkIdentity identity, Transform ikPoint, ref Vector3? leftHandTarget, ref Vector3? rightHandTarget)
        {
            // if no ikpoint just return
            if (ikPoint == null) return;

            // The hand is chosen from the cached pawn's props and effectors, not from the identity
            // passed in.
            HandPreference handPreference = this.ChooseGrabHand(ikPoint.position);

            switch (handPreference)
            {
                case HandPreference.LeftHand:
                    leftHandTarget = ikPoint.position;
                    break;

                case HandPreference.RightHand:
                    rightHandTarget = ikPoint.position;
                    break;

                case HandPreference.NoHand:
                    break;
            }
        }

        /// <summary>
        /// Gets the appropriate slider IK point based on approach side
        /// </summary>
        protected virtual Transform GetSliderIKPointForSide(NetworkIdentity identity)
        {
            ApproachSide approachSide = GetApproachSide(identity);
            
            return approachSide == ApproachSide.Front ? frontSliderIKPoint : backSliderIKPoint;
        }

        /// <summary>
        /// Gets the appropriate key IK point based on approach side
        /// </summary>
        protected virtual Transform GetKeyIKPointForSide(NetworkIdentity identity)
        {
            ApproachSide approachSide = GetApproachSide(identity);
            
            return approachSide == ApproachSide.Front ? frontKeyIKPoint : backKeyIKPoint;
        }

        /// <summary>
        /// Calculates which side the identity is approaching from
        /// </summary>
        protected virtual ApproachSide GetApproachSide(NetworkIdentity identity)
        {
            // A missing identity is treated as Front.
            if (identity == null) return ApproachSide.Front;
            
            Vector3 directionToPlayer = (doorTransform.position - identity.transform.position);
            Vector3 doorForward = doorTransform.forward;
            
            // directionToPlayer points from the player to the door, so Front is the side opposite
            // transform.forward. Example: door at the origin facing +Z, player at z = -2 gives
            // (0,0,2), a positive dot, so Front. A dot of exactly zero counts as Back.
            return Vector3.Dot(directionToPlayer.normalized, doorForward) > 0 ? ApproachSide.Front : ApproachSide.Back;
        }

        /// <summary>
        /// Sets hand IK targets for the unlocker
        /// </summary>
        protected virtual void SetHandIKTargets(NetworkIdentity identity, Vector3? leftHandTarget, Vector3? rightHandTarget)
        {
            
            if (identity == null) return;

            // If we're on the server and this is an AI pawn, apply IK directly on server
            if (currentPawn != null && currentPawn.netIdentity == identity && currentPawn.IsAI && isServer)
            {
                if (currentViewMachine?.HandIKComponent != null)
                    currentViewMachine.HandIKComponent.SetHandTargetPositions(leftHandTarget, rightHandTarget);
                
                return;
            }
            
            // Otherwise, send RPC if we're on the client side or sending to clients
            if (isServer)
            {
                // Server sends RPC to all clients
                RpcSetHandIKTargets(identity, leftHandTarget, rightHandTarget);
            }
            else if (isClient && currentPawn != null && currentPawn.netIdentity == identity)
            {
                // Client applies directly to local player
                if (currentViewMachine?.HandIKComponent != null)
                    currentViewMachine.HandIKComponent.SetHandTargetPositions(leftHandTarget, rightHandTarget);
            }
        }

        /// <summary>
        /// Clears hand IK targets for the unlocker
        /// </summary>
        protected virtual void ClearHandIKTargets(NetworkIdentity identity)
        {
            if (identity == null) return;

            // If we're on the server and this is an AI pawn, clear IK directly on server
            if (currentPawn != null && currentPawn.netIdentity == identity && currentPawn.IsAI && isServer)
            {
                if (currentViewMachine?.HandIKComponent != null)
                    currentViewMachine.HandIKComponent.ClearHandTargets();
                
                return;
            }
            
            // Otherwise, send RPC if we're on the client side or sending to clients
            if (isServer)
            {
                // Server sends RPC to all clients
                RpcClearHandIKTargets(identity);
            }
            else if (isClient && currentPawn != null && currentPawn.netIdentity == identity)
            {
                // Client applies directly to local player
                if (currentViewMachine?.HandIKComponent != null)
                    currentViewMachine.HandIKComponent.ClearHandTargets();
            }
        }

        /// <summary>
        /// RPC to set hand IK targets for a specific identity
        /// </summary>
        [ClientRpc]
        protected virtual void RpcSetHandIKTargets(NetworkIdentity identity, Vector3? leftHandTarget, Vector3? rightHandTarget)
        {
            if (identity == null) return;

            // Update cached references if unlocker has changed
            if (currentPawn == null || currentPawn.netIdentity != identity)
                CacheUnlockerComponents(identity);

            // Apply IK directly on all clients
            if (currentPawn != null && currentPawn.netIdentity == identity)
            {
                if (currentViewMachine?.HandIKComponent != null)
                    currentViewMachine.HandIKComponent.SetHandTargetPositions(leftHandTarget, rightHandTarget);
            }
        }

        /// <summary>
        /// RPC to clear hand IK targets for a specific identity
        /// </summary>
        [ClientRpc]
        protected virtual void RpcClearHandIKTargets(NetworkIdentity identity)
        {
            if (identity == null) return;

            // Update cached references if unlocker has changed
            if (currentPawn == null || currentPawn.netIdentity != identity)
                CacheUnlockerComponents(identity);

            // Clear IK directly on all clients
            if (currentPawn != null && currentPawn.netIdentity == identity)
            {
                if (currentViewMachine?.HandIKComponent != null)
                    currentViewMachine.HandIKComponent.ClearHandTargets();
            }
        }

        /// <summary>
        /// Determines which hand should be used for grabbing based on current hand states and proximity
        /// Priority: 1. Empty hands (right first), 2. Closest hand to lock position
        /// </summary>
        protected virtual HandPreference ChooseGrabHand(Vector3 lockPosition)
        {
            // With no cached prop interactions, the right hand is used.
            if (currentPropInteractions == null) return HandPreference.RightHand; // Default fallback

            var isLeftHandFree = currentPropInteractions.LeftHandPropMuscle == null || currentPropInteractions.LeftHandPropMuscle.activeProp == null;
            var isRightHandFree = currentPropInteractions.RightHandPropMuscle == null || currentPropInteractions.RightHandPropMuscle.activeProp == null;

            // With both hands holding props, no IK target is set.
            if (!isLeftHandFree && !isRightHandFree)
                return HandPreference.NoHand;

            // Get hand positions from FBIK component
            Vector3 leftHandDistance = new Vector3(10,10,10);
            Vector3 rightHandDistance = new Vector3(10,10,10);
            
            if (currentViewMachine?.HandIKComponent != null)
            {
                FullBodyBipedIK ik = currentViewMachine.View.FullBodyBipedIK;
                if (ik != null)
                {
                    leftHandDistance = ik.solver.leftHandEffector.position;
                    rightHandDistance = ik.solver.rightHandEffector.position;
                }
            }

            // If only one hand is free, prefer the free hand
            if (isLeftHandFree && !isRightHandFree)
                return HandPreference.LeftHand;

            if (isRightHandFree && !isLeftHandFree)
                return HandPreference.RightHand;

            // If both hands are free, choose based on proximity to lock
            float leftDistance = Vector3.Distance(leftHandDistance, lockPosition);
            float rightDistance = Vector3.Distance(rightHandDistance, lockPosition);

            // Ties go to the right hand.
            return leftDistance < rightDistance ? HandPreference.LeftHand : HandPreference.RightHand; // Default to right hand
        }
        #endregion

        #region Lock Methods

        /// <summary>
        /// Command to start unlock sequence on server (preferred method for unlock)
        /// </summary>
        [Command(requiresAuthority = false)]
        protected virtual void CmdStartUnlockSequence(NetworkIdentity identity)
        {
            StartUnlockSequenceServer(identity);
        }
        
        /// <summary>
        /// Server-only method to start unlock sequence
        /// </summary>
        [Server]
        protected virtual void StartUnlockSequenceServer(NetworkIdentity identity)
        {
            // Only a running unlock blocks a restart; a locking sequence does not.
            if (lockState.isUnlocking) return;

            // Set state to unlocking
            SetLockState(lockState.isLocked, true, false, identity);
            currentUnlocker = identity;

            // Start animations on all clients
            RpcStartUnlockVFX(identity);
            
            // Setup hand IK for the unlocker (only if identity is valid)
            if (identity != null)
            {
                SetupHandIKForCurrentSequence(identity); 
            }
            
            // Start server-side unlock timer
            StartCoroutine(UnlockSequenceCoroutine(identity));
        }

        /// <summary>
        /// Server-side unlock sequence coroutine
        /// </summary>
        [Server]
        protected virtual IEnumerator UnlockSequenceCoroutine(NetworkIdentity identity)
        {
            // Progress is published as a percentage from 0 to 100. Example: with unlockTime 2 and
            // deltaTime 0.02, each frame adds 1. With unlockTime of zero or less, the loop is
            // skipped and the sequence completes on the first run.
            float progress = 0f;
            
            while (progress < unlockTime)
            {
                progress += Time.deltaTime;
                unlockProgress = Mathf.Clamp01(progress / unlockTime) * 100f;
                yield return null;
            }

            unlockProgress = 100f;
            CompleteUnlock(identity);
        }

        /// <summary>
        /// RPC to start unlock VFX on all clients
        /// </summary>
        [ClientRpc]
        protected virtual void RpcStartUnlockVFX(NetworkIdentity identity)
        {
            ActivateCurrentAnimator(identity);
            PlayStartSound();

            // With a key door configured as Both, both key animators play.
            foreach (var animator in GetAnimatorsForLockType(identity))
            {
                if (animator != null)
                {
                    animator.Unlock();
                }
            }
        }

        /// <summary>
        /// Called when lock state changes via SyncVar hook
        /// </summary>
        protected virtual void OnLockStateChanged(LockStateData oldValue, LockStateData newValue)
        {
            // Update the networked lock state
            lockState = newValue;
            
            if (isClient)
            {
                UpdateVisualState();
                
                // Refresh tooltip if currently hovering to show updated lock state
                if (isHovered && hoveredBy != null)
                {
                    RefreshTooltip();
                }
            }

            // Handle physics constraints
            ConfigurePhysics(newValue.isLocked);
            
            // Control navigation obstacle based on lock state
            if (navMeshObstacle != null)
                navMeshObstacle.enabled = newValue.isLocked;
        }

        /// <summary>
        /// Called when unlock progress changes via SyncVar hook
        /// </summary>
        protected virtual void OnUnlockProgressChanged(float oldValue, float newValue)
        {
            unlockProgress = newValue;

            // Refresh tooltip if currently hovering to show updated unlock progress
            if (isHovered && hoveredBy != null)
            {
                RefreshTooltip();
            }
        }
        #endregion

        /// <summary>
        /// Attempts to lock the door using the provided identity
        /// </summary>
        public virtual bool TryLock(NetworkIdentity identity)
        {
            if (!CanLock(identity)) return false;

            if (isServer)
            {
                StartLockSequence(identity);
                return true;
            }
            
            if (isClient)
            {
                CmdTryLock(identity);
                return true;
            }

            return false;
        }


        /// <summary>
        /// Attempts to unlock the door using the provided identity
        /// </summary>
        public virtual bool TryUnlock(NetworkIdentity identity)
        {
            if (!CanUnlock(identity)) return false;

            if (isServer) // host pressing E on the door
            {
                StartUnlockSequenceServer(identity);
                return true;
            }
            else if (isClient)
            {
                CmdTryUnlock(identity);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if the door can be locked by the player
        /// </summary>
        public virtual bool CanLock(NetworkIdentity identity)
        {
            // Cannot lock if not lockable
            if (!lockState.isLockable) return false;
            
            // Cannot lock if re-locking is disabled
            if (!allowReLocking) return false;

            // Cannot lock if already locked or in sequence
            if (lockState.isLocked || lockState.isUnlocking || lockState.isLocking) return false;

            // Check approach side if required
            if (lockState.requiresCorrectSide && !IsApproachSideValid(identity)) return false;

            // Check distance to lock transform
            if (lockTransform != null && Vector3.Distance(identity.transform.position, lockTransform.position) > 1f) return false;

            return true;
        }

        /// <summary>
        /// Checks if the door can be unlocked by the player
        /// </summary>
        public virtual bool CanUnlock(NetworkIdentity identity)
        {
            // Cannot unlock if not lockable
            if (!lockState.isLockable) return false;
            
            // Cannot unlock if not locked or in sequence
            if (!lockState.isLocked || lockState.isUnlocking || lockState.isLocking) return false;

            // Check approach side if required
            if (lockState.requiresCorrectSide && !IsApproachSideValid(identity)) return false;

            // Check key requirement for lock and key type
            if (lockState.lockType == LockType.LockAndKey && !HasRequiredKey(identity)) return false;

            return true;
        }

        #region Command Implementations

        [Command(requiresAuthority = false)]
        protected virtual void CmdTryLock(NetworkIdentity identity)
        {
            // Server validation
            if (CanLock(identity) && !lockState.isLocked && !lockState.isUnlocking && !lockState.isLocking)
            {
                StartLockSequence(identity);
            }
            else
            {
                // Debug info for failed lock attempt
                UnityEngine.Debug.Log($"[LockableDoor] Server rejected lock attempt - isLocked: {lockState.isLocked}, isUnlocking: {lockState.isUnlocking}, isLocking: {lockState.isLocking}, requiresCorrectSide: {lockState.requiresCorrectSide}, approachValid: {IsApproachSideValid(identity)}");
            }
        }

        [Command(requiresAuthority = false)]
        protected virtual void CmdTryUnlock(NetworkIdentity identity)
        {
            StartUnlockSequenceServer(identity);
        }

        [Server]
        protected virtual void CompleteUnlock(NetworkIdentity identity)
        {
            // Set final unlocked state
            SetLockState(false, false, false, identity);
            currentUnlocker = null;
            
            // Clear hand IK targets
            if (identity != null)
            { 
                ClearHandIKTargets(identity); 
            }
            
            // Invoke unlock action
            SvOnUnlockAction?.Invoke();
        }

        /// <summary>
        /// [Server Only] Force unlocks the door without requiring an interacting identity.
        /// This method directly sets the lock state and all relevant networked properties.
        /// </summary>
        [Server]
        public virtual void ServerForceUnlock()
        {
            // Only a locked door is affected. The null identity means the swing uses the door's
            // right axis.
            if (!lockState.isLocked)
                return;

            SetLockState(false, false, false, null);
            currentUnlocker = null;
            SvOnUnlockAction?.Invoke();
        }

        [Server]
        protected virtual void CompleteLock(NetworkIdentity identity)
        {
            // Set final locked state
            SetLockState(true, false, false, identity);
            currentUnlocker = null;
            
            // Clear hand IK targets
            if (identity != null)
            { 
                ClearHandIKTargets(identity); 
            }
        }

        [ClientRpc]
        protected virtual void RpcApplySwingImpulse(NetworkIdentity identity)
        {
            // For host players, the server handles the swing impulse
            if (!isServer && applySwingImpulse)
            {
                ApplySwingImpulse(identity);
            }
        }
        
        #endregion

        #region Lock Configuration

        [Server]
        public virtual void InitializeLockConfiguration(bool isLocked, bool needsKey, ApproachSide approachSide = ApproachSide.Both)
        {
            if (!isServer) return;
            
            LockType lockType = needsKey ? LockType.LockAndKey : LockType.Slider;
            ApproachSide actualApproachSide = approachSide;

            // Initialize with proper state - don't rely on SetLockState logic, set directly
            lockState = new LockStateData(
                true,
                isLocked,
                false,
                false,
                needsKey,
                lockType,
                actualApproachSide,
                false,
                lockType == LockType.Slider,
                true
            );
            
            // Force the visual state update
            OnLockStateChanged(lockState, lockState);
        }

        protected virtual void InitializeLockState()
        {
            // Apply startLocked logic only for lockable doors
            bool shouldBeLocked = lockable && startLocked;
            // Doors set up from the inspector use Both with requiresCorrectSide false, so their
            // approach side is never checked.
            lockState = new LockStateData(
                lockable,
                shouldBeLocked,
                false,
                false,
                needsKey,
                needsKey ? LockType.LockAndKey : LockType.Slider,
                ApproachSide.Both,
                false,
                false,
                shouldBeLocked
            );
            OnLockStateChanged(lockState, lockState);
        }

        #endregion

        #region Implementation Methods

        /// <summary>
        /// Updates the networked lock state
        /// </summary>
        protected virtual void SetLockState(bool locked, bool unlocking, bool locking, NetworkIdentity identity)
        {
            // When no flag changes, nothing below runs, so IsGrabable, swing, sound and physics
            // are not reapplied. Callers that need a side effect must actually change a flag.
            if (lockState.isLocked == locked && lockState.isUnlocking == unlocking && lockState.isLocking == locking) return;
            
            // Create new lock state using the struct constructor
            lockState = new LockStateData(
                lockable,
                locked,
                unlocking,
                locking,
                lockState.needsKey,
                lockState.lockType,
                lockState.approachSide,
                lockState.isApproachSideValid,
                lockState.requiresCorrectSide,
                lockState.requiresSpecificAngle
            );
            
            // Set only where SetLockState runs; clients do not update it from the SyncVar hook.
            IsGrabable = !locked;

            // Handle state-specific actions
            if (locked)
            {
                // Stop auto close timer when door gets locked
                StopAutoCloseTimer();
            }
            else if (isServer)
            {
                // The server applies the impulse to its own rigidbody first; the RPC skips the
                // server so a host does not apply it twice.
                if (applySwingImpulse)
                {
                    // Apply swing impulse on the server for the server's own physics
                    ApplySwingImpulse(identity);
                    
                    // Then tell clients to apply it themselves
                    RpcApplySwingImpulse(identity);
                }

                // Any result that is not locked takes this branch, including the start of a lock
                // sequence, where locked stays false and locking is true. Starting to lock
                // therefore also applies the swing impulse and plays the end sound before
                // StartLockSequence freezes the door.
                RpcPlayEndSound();
            }

            ConfigurePhysics(locked, identity);
        }

        /// <summary>
        /// Determines if the identity has the required key (can be overridden by derived classes)
        /// </summary>
        protected virtual bool HasRequiredKey(NetworkIdentity identity)
        {
            // Default implementation - can be overridden by derived classes
            return AbleToUnlock;
        }

        /// <summary>
        /// Checks if the identity is approaching from the correct side
        /// </summary>
        protected virtual bool IsApproachSideValid(NetworkIdentity identity)
        {
            // A missing identity always fails the side check.
            if (identity == null) return false;
            
            // Get door's forward direction
            Vector3 doorForward = doorTransform.forward;
            
            // Get direction from door to identity
            Vector3 directionToPlayer = (doorTransform.position - identity.transform.position);
            
            // Calculate dot product to determine which side the identity is on
            float dotProduct = Vector3.Dot(directionToPlayer.normalized, doorForward);
            
            // Determine approach side: positive = front side, negative = back side
            ApproachSide identitySide = dotProduct > 0 ? ApproachSide.Front : ApproachSide.Back;

            // Slider doors need an exact side match, so a slider configured as Both never passes
            // this check. Key doors accept Both from either side; any other lock type passes.
            if (lockState.lockType == LockType.Slider)
                return identitySide == lockState.approachSide;
            else if (lockState.lockType == LockType.LockAndKey)
                return lockState.approachSide == ApproachSide.Both || identitySide == lockState.approachSide;

            return true;
        }

        /// <summary>
        /// Configures door physics based on lock state
        /// </summary>
        protected virtual void ConfigurePhysics(bool locked, NetworkIdentity identity = null)
        {
            // Locking snaps the door to the pose cached in Awake, so a door moved after Awake
            // jumps back there when locked.
            if (locked)
            {
                // Move to exact initial position and rotation
                doorTransform.position = initialPosition;
                doorTransform.rotation = initialRotation;
                
                // Freeze all constraints and disable physics movement
                doorRigidbody.constraints = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;
                doorRigidbody.isKinematic = true;

                // Both branches re-enable the component, which undoes a disable made by
                // SetDoorFrozen.
                this.enabled = true; // less optimized
            }
            else
            {
                // Restore original physics state
                doorRigidbody.constraints = initialConstraints;
                doorRigidbody.isKinematic = false;

                this.enabled = true;
            }
        }

        /// <summary>
        /// Configures door physics for grabbing when unlocked
        /// </summary>
        protected virtual void ConfigurePhysicsForGrab()
        {
            // Restore original physics state
            doorRigidbody.constraints = initialConstraints;
            doorRigidbody.isKinematic = false;
        }

        /// <summary>
        /// Gets the interaction text based on lock type
        /// </summary>
        protected virtual string GetUnlockInteractionText()
        {
            switch (lockState.lockType)
            {
                case LockType.LockAndKey:
                    return requiresKeyStr;
                case LockType.Slider:
                    return slideLockStr;
                default:
                    return unlockStr;
            }
        }

        /// <summary>
        /// Gets the unlock tooltip text based on lock type and current state
        /// </summary>
        protected virtual string GetUnlockTooltipText(NetworkIdentity identity)
        {
            // When unlocking is blocked only because a sequence is running, the normal interaction
            // text is shown.
            if (!CanUnlock(identity))
            {
                // Can't unlock currently
                if (lockState.requiresCorrectSide && !IsApproachSideValid(identity))
                {
                    return otherSideStr;
                }
                else if (lockState.lockType == LockType.LockAndKey && !HasRequiredKey(identity))
                {
                    return unlockStr; // Return basic unlock text instead of "Requires key"
                }
            }

            // Can attempt to unlock or basic unlock text
            return GetUnlockInteractionText();
        }

        /// <summary>
        /// Gets the appropriate lock sequence animators based on door configuration
        /// </summary>
        protected virtual LockSequenceAnimator[] GetAnimatorsForLockType(NetworkIdentity identity = null)
        {
            switch (lockState.lockType)
            {
                case LockType.LockAndKey:
                    return GetKeyAnimatorsForConfiguredSide();
                case LockType.Slider:
                    // Only one slider animator runs; anything other than Back uses the front one.
                    return new[] { GetSliderAnimatorForConfiguredSide() };
                default:
                    return new LockSequenceAnimator[0];
            }
        }

        /// <summary>
        /// Gets the key animators based on configured approach side (not current player position)
        /// </summary>
        protected virtual LockSequenceAnimator[] GetKeyAnimatorsForConfiguredSide()
        {
            // Use the configured approach side from door setup, not the interacting player's position
            switch (lockState.approachSide)
            {
                case ApproachSide.Front:
                    return new[] { lockAndKeySequenceFront };
                case ApproachSide.Back:
                    return new[] { lockAndKeySequenceBack };
                case ApproachSide.Both:
                    return new[] { lockAndKeySequenceFront, lockAndKeySequenceBack };
                default:
                    return new[] { lockAndKeySequenceFront, lockAndKeySequenceBack };
            }
        }

        /// <summary>
        /// Gets the slider animator based on configured approach side (not current player position)
        /// </summary>
        protected virtual LockSequenceAnimator GetSliderAnimatorForConfiguredSide()
        {
            // Use the configured approach side from door setup, not the interacting player's position
            switch (lockState.approachSide)
            {
                case ApproachSide.Front:
                    return sliderTypeSequenceFront;
                case ApproachSide.Back:
                    return sliderTypeSequenceBack;
                default:
                    return sliderTypeSequenceFront; // Default to front for slider doors
            }
        }

        /// <summary>
        /// Activates the appropriate animators based on current lock type
        /// </summary>
        protected virtual void ActivateCurrentAnimator(NetworkIdentity identity = null)
        {
            var animators = GetAnimatorsForLockType(identity);
            
            // Activate all relevant animators
            foreach (var animator in animators)
            {
                if (animator != null)
                {
                    animator.gameObject.SetActive(true);
                }
            }

            // Set current animator for legacy compatibility (use first one)
            currentAnimator = animators.Length > 0 ? animators[0] : null;
            
            if (isClient)
            {
                UpdateVisualState();
            }
        }

        /// <summary>
        /// Updates visual state based on lock configuration
        /// </summary>
        protected virtual void UpdateVisualState()
        {
            // Set animator visibility based on configuration

            // Handle key type doors (lock and key)
            if (lockAndKeySequenceFront != null)
            {
                // Key visuals also require needsKey, so a LockAndKey state without needsKey hides
                // both.
                var showFrontKey = lockState.lockType == LockType.LockAndKey && lockState.needsKey && (lockState.approachSide == ApproachSide.Front || lockState.approachSide == ApproachSide.Both);
                lockAndKeySequenceFront.gameObject.SetActive(showFrontKey);
            }
            
            if (lockAndKeySequenceBack != null)
            {
                var showBackKey = lockState.lockType == LockType.LockAndKey && lockState.needsKey && (lockState.approachSide == ApproachSide.Back || lockState.approachSide == ApproachSide.Both);
                lockAndKeySequenceBack.gameObject.SetActive(showBackKey);
            }

            // Handle slider doors
            if (sliderTypeSequenceFront != null)
            {
                // Slider visuals show only for Front or Back, so a Both slider shows none here.
                // ActivateCurrentAnimator still activates the front slider.
                var showFrontSlider = lockState.lockType == LockType.Slider && lockState.approachSide == ApproachSide.Front;
                sliderTypeSequenceFront.gameObject.SetActive(showFrontSlider);
            }
            
            if (sliderTypeSequenceBack != null)
            {
                var showBackSlider = lockState.lockType == LockType.Slider && lockState.approachSide == ApproachSide.Back;
                sliderTypeSequenceBack.gameObject.SetActive(showBackSlider);
            }

            // Update animator states based on lock status
            if (gameObject.activeInHierarchy && !lockState.isUnlocking && !lockState.isLocking)
            {
                // Update key animators
                if (lockAndKeySequenceFront != null && lockState.lockType == LockType.LockAndKey)
                {
                    if (lockState.approachSide == ApproachSide.Front || lockState.approachSide == ApproachSide.Both)
                        SetAnimatorState(lockAndKeySequenceFront);
                }
                
                if (lockAndKeySequenceBack != null && lockState.lockType == LockType.LockAndKey)
                {
                    if (lockState.approachSide == ApproachSide.Back || lockState.approachSide == ApproachSide.Both)
                        SetAnimatorState(lockAndKeySequenceBack);
                }

                // Update slider animator - Front and Back are completely different sliders
                if (sliderTypeSequenceFront != null && lockState.lockType == LockType.Slider && lockState.approachSide == ApproachSide.Front)
                {
                    SetAnimatorState(sliderTypeSequenceFront);
                }
                
                if (sliderTypeSequenceBack != null && lockState.lockType == LockType.Slider && lockState.approachSide == ApproachSide.Back)
                {
                    SetAnimatorState(sliderTypeSequenceBack);
                }
            }
        }

        /// <summary>
        /// Applies swing impulse to the door
        /// </summary>
        protected virtual void ApplySwingImpulse(NetworkIdentity identity = null)
        {
            if (doorRigidbody == null) return;
            
            Vector3 swingDirection;
            if (identity != null)
            {
                // Calculate direction based on player position relative to door
                Vector3 directionToPlayer = (doorTransform.position - identity.transform.position).normalized;
                swingDirection = directionToPlayer;
            }
            else
            {
                // With no identity (a forced unlock), the push goes along the door's right axis.
                swingDirection = doorTransform.right;
            }

            // Add force to make door swing open
            doorRigidbody.AddForce(swingDirection * swingForce, ForceMode.Impulse);

            // Add torque for rotational movement
            Vector3 torqueAxis = Vector3.Cross(swingDirection, Vector3.up).normalized;
            doorRigidbody.AddTorque(torqueAxis * swingForce * 0.5f, ForceMode.Impulse);
        }

        /// <summary>
        /// Handles hovering over a locked door
        /// </summary>
        protected virtual void HandleLockedHover(NetworkIdentity identity)
        {
            // Check if currently unlocking
            if (lockState.isUnlocking)
            {
                UIManager.Instance.uiGame.SetNormalCrosshair();
                string unlockingText = unlockingStr;
                UIManager.Instance.uiTooltip.ShowTooltip(unlockingText, InputTarget.Interact, interactEnabled: true);
                return;
            }

            // Check if can unlock with full requirements check (door sides, key requirements)
            if (CanUnlock(identity))
            {
                // Basic hover handling (with highlight)
                base.OnHover(identity);
                
                // Show basic interaction tooltip
                UIManager.Instance.uiTooltip.ShowTooltip(GetUnlockInteractionText(), InputTarget.Interact, interactEnabled: true);
            }
            else
            {
                // Can't unlock - this means wrong side or missing key
                UIManager.Instance.uiGame.SetNormalCrosshair();
                
                // Show tooltip explaining why it can't be used
                string tooltipText = GetUnlockTooltipText(identity);
                UIManager.Instance.uiTooltip.ShowTooltip(tooltipText, InputTarget.Interact, interactEnabled: false);
            }
        }

        /// <summary>
        /// Handles hovering over an unlocked door
        /// </summary>
        protected virtual void HandleUnlockedHover(NetworkIdentity identity)
        {
            // Check if currently locking
            if (lockState.isLocking)
            {
                UIManager.Instance.uiGame.SetNormalCrosshair();
                string lockingText = lockingStr;
                UIManager.Instance.uiTooltip.ShowTooltip(lockingText, InputTarget.Interact, interactEnabled: true);
                return;
            }

            // Check if can lock (basic requirements met - includes canLock/reLockable flags)
            if (CanLock(identity))
            {
                UIManager.Instance.uiGame.SetInteractCrosshair();
                UIManager.Instance.uiTooltip.ShowTooltip(lockStr, InputTarget.Interact, interactEnabled: true);
            }
            else
            {
                // Can open/grab with fire key - ready for grabbing
                UIManager.Instance.uiGame.SetGrabCrosshair();
                UIManager.Instance.uiTooltip.ShowTooltip(grabDoorStr, InputTarget.Fire, interactEnabled: true);
            }
        }

        /// <summary>
        /// Server-side method to start lock sequence
        /// </summary>
        [Server]
        protected virtual void StartLockSequence(NetworkIdentity identity)
        {
            if (lockState.isLocking) return;

            // Set state to locking
            SetLockState(lockState.isLocked, false, true, identity);
            currentUnlocker = identity;

            // The door is frozen and snapped to its initial pose for the whole locking sequence,
            // even though isLocked only becomes true in CompleteLock.
            ConfigurePhysics(true, identity);
            
            // Start animations on all clients
            RpcStartLockVFX(identity);
            // Setup hand IK for the unlocker (only if identity is valid)
            if (identity != null)
            {
                SetupHandIKForCurrentSequence(identity);
            }

            // Start server-side lock timer
            StartCoroutine(LockSequenceCoroutine(identity));
        }

        /// <summary>
        /// Server-side lock sequence coroutine
        /// </summary>
        [Server]
        protected virtual IEnumerator LockSequenceCoroutine(NetworkIdentity identity)
        {
            float progress = 0f;
            
            // Locking reuses unlockTime and unlockProgress, so both sequences share one duration
            // and one progress value.
            while (progress < unlockTime)
            {
                progress += Time.deltaTime;
                unlockProgress = Mathf.Clamp01(progress / unlockTime) * 100f;
                yield return null;
            }

            unlockProgress = 100f;
            CompleteLock(identity);
        }

        /// <summary>
        /// RPC to start lock VFX on all clients
        /// </summary>
        [ClientRpc]
        protected virtual void RpcStartLockVFX(NetworkIdentity identity)
        {
            ActivateCurrentAnimator(identity);
            
            var animators = GetAnimatorsForLockType(identity);

            PlayStartSound();

            foreach (var animator in animators)
            {
                if (animator != null)
                {
                    animator.Lock();
                }
            }
        }

        /// <summary>
        /// Refreshes the current tooltip based on door state and player requirements
        /// </summary>
        protected virtual void RefreshTooltip()
        {
            // Both the hover flag and the hovering identity must be present; OnUnhover clears
            // both.
            if (!isHovered || hoveredBy == null) return;

            if (IsLocked)
            {
                HandleLockedHover(hoveredBy);
            }
            else
            {
                HandleUnlockedHover(hoveredBy);
            }
        }

        /// <summary>
        /// Sets the animator state based on current lock state
        /// </summary>
        protected virtual void SetAnimatorState(LockSequenceAnimator animator)
        {
            if (animator == null) return;

            if (IsLocked)
            {
                animator.SetLockedState();
            }
            else
            {
                animator.SetUnlockedState();
            }
        }

        protected virtual void PlayStartSound()
        {
            // Events that are not assigned are skipped. The sound plays at the lock when there is
            // one, otherwise at the door.
            if (!lockStartSound.IsNull && Service.Get<AudioManager>(out var audioManager))
            {
                // Play at lockTransform position if set, otherwise use door center
                Vector3 soundPosition = lockTransform != null ? lockTransform.position : this.transform.position;
                audioManager.PlayEvent(lockStartSound, soundPosition);
            }
        }

        protected virtual void PlayEndSound()
        {
            if (!lockEndSound.IsNull && Service.Get<AudioManager>(out var audioManager))
            {
                // Play at lockTransform position if set, otherwise use door center
                Vector3 soundPosition = lockTransform != null ? lockTransform.position : this.transform.position;
                audioManager.PlayEvent(lockEndSound, soundPosition);
            }
        }

        [ClientRpc]
        protected virtual void RpcPlayEndSound()
        {
            PlayEndSound();
        }
        #endregion

        #region Caching Methods

        /// <summary>
        /// Caches component references for the current unlocker to optimize IK updates
        /// </summary>
        protected virtual void CacheUnlockerComponents(NetworkIdentity identity = null)
        {
            // An explicit identity takes priority over the synced unlocker.
            var targetIdentity = identity ?? currentUnlocker;

            if (targetIdentity == null)
            {
                ClearCachedComponents();
                return;
            }

            // Get components from the unlocker
            currentPawn = targetIdentity.GetComponent<Pawn>();

            if (currentPawn != null)
            {
                // The view state machine may sit on a child of the pawn.
                currentViewMachine = currentPawn.GetComponentInChildren<PawnViewStateMachine>();
                currentPropInteractions = currentPawn.PropInteractions;
            }
            else
            {
                ClearCachedComponents();
            }
        }

        /// <summary>
        /// Clears all cached component references
        /// </summary>
        protected virtual void ClearCachedComponents()
        {
            currentPawn = null;
            currentViewMachine = null;
            currentPropInteractions = null;
        }

        /// <summary>
        /// Cleanup when the object is destroyed
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            ClearCachedComponents();

            // Localisation
            if (Service.Get<LocalisationManager>(out var localisation))
            {
                localisation.OnLanguageChanged -= Localise;
            }
        }
        #endregion

        #region Door Freezing Methods

        /// <summary>
        /// Sets the door frozen state on the server
        /// </summary>
        [Server]
        public void SetDoorFrozen(bool isFrozen)
        {
            frozen = isFrozen;
            
            // frozen is not a SyncVar; clients need RpcSetDoorFrozen as well. Disabling stops
            // Update and FixedUpdate (IK and auto close), but Unity still sends collision events
            // to disabled components. ConfigurePhysics re-enables the component on any lock state
            // change even while frozen.
            this.enabled = !isFrozen; // less optimized
        }

        [ClientRpc]
        public void RpcSetDoorFrozen(bool isFrozen)
        {
            frozen = isFrozen;
            
            this.enabled = !isFrozen; // less optimized
        }
        #endregion

        #region Auto Close Methods

        /// <summary>
        /// Starts auto close timer if auto close is enabled and the door is unlocked
        /// </summary>
        private void TryStartAutoCloseTimer()
        {
            if (!enableAutoClose) return;

            if (isServer && !IsLocked)
            {
                // Each call pushes the deadline back. Example: with a 20 s wait, touching the door
                // at t = 100 sets the deadline to 120.
                lastAutoCloseTime = Time.time + autoCloseWaitDuration;
            }
        }

        /// <summary>
        /// Stops the auto close timer
        /// </summary>
        private void StopAutoCloseTimer()
        {
            if (!enableAutoClose) return;

            if (isServer)
            {
                lastAutoCloseTime = 0f;
            }
        }

        /// <summary>
        /// Updates the auto close timer and applies torque when countdown completes
        /// </summary>
        private void UpdateAutoClose()
        {
            if (!enableAutoClose) return;

            // Zero is the "no timer" sentinel. While the door is locked or frozen, an expired
            // deadline is kept rather than cleared.
            if (isServer && lastAutoCloseTime != 0f && Time.time >= lastAutoCloseTime)
            {
                // Timer has expired, check conditions and apply torque
                if (!IsLocked && !frozen)
                {
                    // Reset timer
                    lastAutoCloseTime = 0f;
                    
                    // Calculate differential quaternion from current rotation to initial rotation
                    Quaternion differential = initialRotation * Quaternion.Inverse(doorTransform.rotation);
                    
                    // Convert quaternion to angle-axis representation
                    differential.ToAngleAxis(out float angle, out Vector3 axis);
                    
                    // Normalize angle to -180 to 180 degrees for shortest path
                    if (angle > 180f)
                    {
                        angle -= 360f;
                    }
                    
                    // Apply torque if rotation difference is above threshold
                    if (Mathf.Abs(angle) > autoCloseRotationThreshold)
                    {
                        // The impulse magnitude equals the angle in degrees. Example: a door 90
                        // degrees open gets an impulse of 90 along the axis. The effect depends on
                        // the rigidbody's mass and inertia.
                        doorRigidbody.AddTorque(axis.normalized * angle, ForceMode.Impulse);
                    }
                }
            }
        }
        #endregion
    }
}
