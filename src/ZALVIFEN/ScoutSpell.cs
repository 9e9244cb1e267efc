/*
 * Runs a networked scout spell. The server spawns a prop, locks the caster's own input and, on
 * each physics step, sets the prop's velocity and facing from movement, jump, crouch and camera
 * values. The casting client sends those values by command only when they change. Clients receive
 * begin and end RPCs that move the camera onto the prop and back, and that toggle view locks and
 * interaction search. The spell stops when the caster is hit, grabbed or dead, when the maximum
 * duration passes, when the local controller leaves the move-jump state, or when use or interact
 * is pressed after a short grace period. With mind control enabled, touching an NPC swaps the
 * scout for a timed takeover of that NPC, tracked in a map shared by all instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using FMODUnity;
using UnityEngine.Rendering;
using Utils;

namespace ZALVIFEN
{
    public class ScoutSpell : SpawnableObjectSpell<MimicProp>, IMindControlHandler
    {
        [Tooltip("Minimum duration to allow exit from state")]
        [SerializeField] private float exitMinDuration = 0.5f;
        [Tooltip("Maximum duration before spell automatically ends")]
        [SerializeField] private float maxDuration = 30f;
        [Header("Projectile Settings")]
        [SerializeField] private GameObject projectilePrefab;
        [Header("Movement Settings")]
        [SerializeField] private float jumpForce = 8f;
        [SerializeField] private float descendForce = 8f;
        [SerializeField] private float moveSpeed = 5f;
        /// <summary>
        /// The server only drives the prop while its rigidbody mass is below this value, so at 11
        /// or more the prop is left to physics alone.
        /// </summary>
        [SerializeField] private float maxMass = 11f;
        /// <summary>
        /// Neither this offset nor the projectile prefab is read by the methods below.
        /// </summary>
        [SerializeField] private Vector3 projectileSpawnOffset = Vector3.forward * 0.5f;
        [SerializeField] private float fireCooldown = 4f;
        [Header("Mind Control Settings")]
        [Tooltip("If enabled, entering a trigger on a valid NPC will destroy the scout and mind control the target")]
        [SerializeField] private bool enableMindControl = false;
        [SerializeField] private float mindControlDuration = 30f;
        [SerializeField] private GameObject mindControlVFX;
        [SerializeField] private EventReference mindControlSfx;
        [SerializeField] private EventReference mindControlReleaseSfx;
        [Header("Eye Emission")]
        [SerializeField] private Color eyeColor = Color.cyan;
        /// <summary>
        /// The current* fields hold input on both sides: the local client fills them from input
        /// events, and the server overwrites them through the Cmd methods, which are what
        /// FixedUpdate reads.
        /// </summary>
        private Vector3 currentMoveDirection = Vector3.zero;
        private float lastExitAttemptTime;
        private float castStartTime;
        private float lastFireTime;
        private float currentInputMagnitude = 0f;
        private Vector3 currentCameraForward = Vector3.forward;
        private Vector3 currentCameraForwardFull = Vector3.forward;
        private Vector3 currentCameraRight = Vector3.right;
        private float currentJumpInput = 0f;
        private float currentDescendInput = 0f;
        /// <summary>
        /// The previous* values are the last ones sent to the server, so a command goes out only
        /// when an input actually changes.
        /// </summary>
        private Vector3 previousMoveDirection = Vector3.zero;
        private float previousJumpInput = 0f;
        private float previousDescendInput = 0f;
        /// <summary>
        /// Set on the server when the prop spawns; FixedUpdate writes velocity to it every physics
        /// step.
        /// </summary>
        private Rigidbody cachedRigidbody;
        /// <summary>
        /// Kept on the server so OnSpellDeactivate can undo the hit subscription and the input lock
        /// that OnObjectInitialized added to this same pawn.
        /// </summary>
        private Pawn cachedCasterPawn;
        /// <summary>
        /// The last camera vectors sent to the server, compared against the live camera so
        /// unchanged directions are not resent.
        /// </summary>
        private Vector3 lastSentCameraForward = Vector3.forward;
        private Vector3 lastSentCameraRight = Vector3.right;
        /// <summary>
        /// This is a Euclidean distance between unit vectors, which is roughly the angle in
        /// radians: 0.01 is about 0.57 degrees.
        /// </summary>
        private float cameraDirectionThreshold = 0.01f;
        /// <summary>
        /// Static, so it is shared by every ScoutSpell instance: an NPC appears at most once,
        /// whichever spell controls it, and each entry records its owning spell so instances
        /// release only their own.
        /// </summary>
        private static Dictionary<NetworkIdentity, ControlledNpcData> controlledNpcs = new Dictionary<NetworkIdentity, ControlledNpcData>();
        /// <summary>
        /// This is set on the server when a takeover starts, and on the viewing client by the
        /// camera RPC. It is cleared by release, by the end RPC and on the server in
        /// ReleaseControl.
        /// </summary>
        private NetworkIdentity currentMindControlledNpc;
        public override bool IsInstantCast => false;
        
        /// <summary>
        /// Refuses while already casting, on cooldown, uninitialized or without a caster, when
        /// finite charges have run out, or while NPCs grab the caster (any grab lock above zero).
        /// </summary>
        public override bool CanCast()
        {
            if (this.isCasting || this.IsOnCooldown || !this.isInitialized || this.CasterIdentity == null) return false;
            if (!this.HasInfiniteCharges && this.currentCharges < 1) return false;
            if (this.casterPawn != null && this.casterPawn.GrabbedByNpcLocks > 0) return false;
            return true;
        }
        public override void OnSpellActivate()
        {
            base.OnSpellActivate();

            // Only the server records the start time, because only the server's Update checks it
            // against maxDuration.
            if (base.isServer)
                this.castStartTime = Time.time;
        }
        [Server]
        protected override void OnObjectInitialized(MimicProp spawnable)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.ScoutSpell::OnObjectInitialized(ZALVIFEN.MimicProp)' called when server was not active");
                return;
            }
            // The prop is spawned first, so CurrentProp exists for every lookup that follows.
            spawnable.SpawnProp();
            this.cachedRigidbody = spawnable.CurrentProp.GetComponent<Rigidbody>();
            // The scout is told who owns it; if the prop has no Scout component, this step is
            // skipped.
            if (spawnable.CurrentProp.TryGetComponent<Scout>(out var scout)) scout.owner = this.NetworkcasterIdentity;
            if (this.enableMindControl && spawnable.CurrentProp != null)
                spawnable.CurrentProp.gameObject.GetComponent<MindControlOnTrigger>().Initialize(this.NetworkcasterIdentity, this, base.isServer);
            this.cachedCasterPawn = this.NetworkcasterIdentity.GetComponent<Pawn>();
            // Any hit on the caster's hurtbox stops the spell through OnCasterDamaged. This
            // subscription and the input lock below are undone together in OnSpellDeactivate.
            this.cachedCasterPawn.Hurtbox.HitEvent += OnCasterDamaged;
            // InputLock is a counter, so the matching decrement in OnSpellDeactivate restores the
            // earlier value rather than forcing it to zero.
            this.cachedCasterPawn.InputLock += 1;
            // Net ids are sent instead of references, and each client looks them up in its spawned
            // table.
            this.RpcOnScoutBegin(this.NetworkcasterIdentity.netId, spawnable.CurrentProp.netId, spawnable.GetComponent<NetworkIdentity>().netId);
        }
        
        [Server]
        public override void OnSpellDeactivate()
        {
            if (!NetworkServer.active) {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.ScoutSpell::OnSpellDeactivate()' called when server was not active");
                return;
            }
            // With finite charges, a cast uses up every remaining charge, not just one.
            if (!this.HasInfiniteCharges) NetworkcurrentCharges = 0;
            base.OnSpellDeactivate();
            // The null check covers deactivation before OnObjectInitialized ran, so the
            // subscription and the lock are only undone if they were applied.
            if (this.cachedCasterPawn != null) { this.cachedCasterPawn.Hurtbox.HitEvent -= OnCasterDamaged; this.cachedCasterPawn.InputLock -= 1; }
            if (this.activeSpawnedObject != null) { this.activeSpawnedObject.OnSpellEnded(); NetworkServer.Destroy(this.activeSpawnedObject.gameObject); }
            // Releasing a held NPC calls StopSpell again through ReleaseControl.
            if (this.currentMindControlledNpc != null) this.CancelMindControl(this.currentMindControlledNpc);
            // Sent last, so clients restore the camera after the prop has been destroyed on the
            // server.
            this.RpcOnScoutEnd(this.NetworkcasterIdentity.netId);
        }
        [Server]
        private void OnCasterDamaged()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.ScoutSpell::OnCasterDamaged()' called when server was not active");
                return;
            }
            this.StopSpell();
        }
        public override void Update()
        {
            if (base.isServer)
            {
                // When not casting, the server only regenerates charges, if that is enabled.
                if (!this.isCasting)
                {
                    if (this.IsRegenerationEnabled) this.UpdateRegeneratedCharges();
                    return;
                }
                // A grab stops the spell at once; the early return skips the timeout check for
                // that frame.
                if (this.cachedCasterPawn != null && this.cachedCasterPawn.GrabbedByNpcLocks > 0) { this.StopSpell(); return; }
                // For example, with castStartTime 10 and maxDuration 30, this stops at Time.time
                // 40 or later, or as soon as the caster dies.
                if (Time.time - this.castStartTime >= this.maxDuration || (this.cachedCasterPawn != null && this.cachedCasterPawn.IsDead)) this.StopSpell();
            }
            // The eye colour is reapplied every frame on every client while casting, not set once.
            if (base.isClient && this.isCasting && this.casterPawn != null) this.casterPawn.PawnMaterial.SetEyeEmission(this.eyeColor);
        }
        void FixedUpdate()
        {
            if (base.isClient && this.isCasting) UpdateLocalCameraDirection();
            // On the caster's own machine, being in any controller state other than move-jump asks
            // the server to stop. This check runs every physics step, even when not casting.
            if (this.cachedCasterPawn != null && this.cachedCasterPawn.isLocalPlayer && !(this.cachedCasterPawn.ControllerStateMachine.CurrentState is ControllerStateMoveJump)) { this.CmdStopSpell(); return; }
            // Only the server moves the prop, and only while the prop exists, the rigidbody is
            // cached and its mass is under maxMass.
            if (base.isServer && this.activeSpawnedObject != null && this.activeSpawnedObject.CurrentProp != null && this.cachedRigidbody != null && this.cachedRigidbody.mass < this.maxMass) {
                Vector3 horizontalVelocity = Vector3.zero;
                if (this.currentCameraForwardFull != Vector3.zero && this.activeSpawnedObject.CurrentProp != null)
                {
                    // LookRotation uses the full camera forward, so the prop pitches as well as
                    // yaws with the camera.
                    Quaternion targetRotation = Quaternion.LookRotation(this.currentCameraForwardFull);
                    this.activeSpawnedObject.CurrentProp.transform.rotation = targetRotation;
                }
                if (this.currentInputMagnitude > 0f) {
                    // The forward vector here is the full camera forward, so looking up or down
                    // tilts the move direction. For example, with right (1,0,0), forward (0,0,1)
                    // and input (1,0,1), the sum (1,0,1) normalizes to (0.707,0,0.707) and times
                    // moveSpeed 5 gives about (3.54,0,3.54).
                    Vector3 moveDirection = this.currentCameraRight * this.currentMoveDirection.x + this.currentCameraForward * this.currentMoveDirection.z;
                    moveDirection.Normalize();
                    horizontalVelocity = moveDirection * this.moveSpeed;
                }
                // Jump gives +1 and crouch gives -1, so holding both sums to 0 and no vertical
                // push is applied.
                float verticalInput = this.currentJumpInput + this.currentDescendInput;
                Vector3 verticalVelocity = Vector3.zero;
                if (verticalInput > 0f) verticalVelocity = Vector3.up * this.jumpForce;
                else if (verticalInput < 0f) verticalVelocity = Vector3.down * this.descendForce;
                Vector3 finalVelocity = horizontalVelocity + verticalVelocity;
                // Velocity is overwritten every step, not added to, so with no input the prop's
                // motion from the previous step is replaced by zero.
                this.cachedRigidbody.linearVelocity = finalVelocity;
            }
        }
        private void UpdateLocalCameraDirection()
        {
            // Only the caster's own client reads the camera and sends it.
            if (this.casterPawn == null || !this.casterPawn.isLocalPlayer) return;
            if (this.casterPawn.PawnCamera != null && this.casterPawn.PawnCamera.camTransform != null)
            {
                Vector3 currentCameraForward = this.casterPawn.PawnCamera.camTransform.forward;
                Vector3 currentCameraRight = this.casterPawn.PawnCamera.camTransform.right;
                float forwardDistance = Vector3.Distance(currentCameraForward, this.lastSentCameraForward);
                float rightDistance = Vector3.Distance(currentCameraRight, this.lastSentCameraRight);
                // For example, a camera turn of 1 degree gives a distance of about 0.017, which is
                // above 0.01, so it is sent; a turn under about 0.57 degrees is not.
                if (forwardDistance > this.cameraDirectionThreshold || rightDistance > this.cameraDirectionThreshold)
                {
                    this.lastSentCameraForward = currentCameraForward;
                    this.lastSentCameraRight = currentCameraRight;
                    CmdSetCameraDirection(currentCameraForward, currentCameraRight);
                }
            }
        }
        [ClientRpc]
        private void RpcOnScoutBegin(uint casterNetId, uint propNetId, uint followNetId)
        {
            // If the prop id is not found, TryGetValue leaves propIdentity null, and the later
            // checks on propIdentity skip the prop steps.
            if (NetworkClient.spawned.TryGetValue(propNetId, out var propIdentity) && propIdentity.TryGetComponent<NetworkPuppetProp>(out var propPuppeteer))
                propPuppeteer.CanUseAction += (identity, prop) => false;
            if (NetworkClient.spawned.TryGetValue(casterNetId, out var casterIdentity))
            {
                Pawn caster = casterIdentity.GetComponent<Pawn>();
                if (caster != null)
                {
                    // Only the client that views through this caster hands the camera to the prop.
                    if (caster.HasViewAuthority) { caster.PawnCamera.ReleaseCameraTemporary(); if (propIdentity != null && CameraManager.Instance != null) CameraManager.Instance.SetFollowTarget(propIdentity.transform); }
                    // This increments a counter that RpcOnScoutEnd decrements, so overlapping
                    // overrides are balanced.
                    caster.PawnCamera.ViewModeOverrideLocks += 1;
                    caster.PawnCamera.SetOverrideForceViewMode(PawnCamera.ViewMode.FirstPerson);
                    caster.View.SetLookAtIKWeight(0f);
                    if (caster.isLocalPlayer) caster.ControllerStateMachine.VisionComponent.CanFindInteractable = false;
                    if (caster.HasViewAuthority && propIdentity != null) {
                        // The steps below run on the viewing client only: the prop's first child
                        // is hidden, local objects are disabled, and a Volume is turned on.
                        // Passing true to GetComponentInChildren includes inactive objects, so a
                        // disabled Volume is still found.
                        if (propIdentity.transform.childCount > 0) propIdentity.transform.GetChild(0).gameObject.SetActive(false);
                        if (propIdentity.TryGetComponent<LocalObjectDisabler>(out var disabler)) disabler.Disable();
                        Volume volume = propIdentity.GetComponentInChildren<Volume>(true); if (volume != null) volume.gameObject.SetActive(true);
                    }
                }
            }
        }
        [ClientRpc]
        private void RpcOnScoutEnd(uint casterNetId)
        {
            if (NetworkClient.spawned.TryGetValue(casterNetId, out var casterIdentity))
            {
                Pawn caster = casterIdentity.GetComponent<Pawn>();
                if (caster != null)
                {
                    if (caster.HasViewAuthority) caster.PawnCamera.TakeCameraTemporary();
                    caster.PawnCamera.ViewModeOverrideLocks -= 1;
                    // The forced view mode and the look-at IK weight are restored only if the view
                    // state is move-jump at the time this RPC arrives.
                    if (caster.ViewStateMachine.CurrentState is ViewStateMoveJump)
                    {
                        caster.PawnCamera.SetOverrideForceViewMode(null);
                        caster.View.SetLookAtIKWeight(1f);
                    }
                    if (caster.HasViewAuthority && this.activeSpawnedObject != null && this.activeSpawnedObject.transform.childCount > 0) this.activeSpawnedObject.transform.GetChild(0).gameObject.SetActive(false);
                    if (caster.isLocalPlayer) caster.ControllerStateMachine.VisionComponent.CanFindInteractable = true;
                    // This drops the interact handler that RpcSetMindControlCameraTarget may have
                    // added. It runs on every client that finds the caster, whether or not that
                    // handler was added.
                    UnsubscribeFromMindControlInput();
                    currentMindControlledNpc = null;
                }
            }
        }
        protected override void OnCasterIdentityChanged(NetworkIdentity oldCaster, NetworkIdentity newCaster)
        {
            // When the caster changes, the server releases every NPC this instance controls.
            if (base.isServer && oldCaster != null && oldCaster != newCaster) {
                // Keys are collected first because CancelMindControl removes entries, and removing
                // from a Dictionary while iterating it throws.
                List<NetworkIdentity> npcsToRelease = new List<NetworkIdentity>();
                foreach (var kvp in controlledNpcs) if (kvp.Value.owner == this) npcsToRelease.Add(kvp.Key);
                foreach (var npcIdentity in npcsToRelease) this.CancelMindControl(npcIdentity);
            }
            base.OnCasterIdentityChanged(oldCaster, newCaster);
        }
        protected override void OnIsCastingChanged(bool oldValue, bool newValue)
        {
            // Input hooks are managed only on the caster's own client.
            if (this.NetworkcasterIdentity == null || !this.NetworkcasterIdentity.isLocalPlayer) return;
            if (newValue) {
                // This starts the exit grace period: TryExitSpell ignores exit inputs for
                // exitMinDuration after this moment.
                this.lastExitAttemptTime = Time.time;
                // This places the last fire time one full cooldown in the past.
                this.lastFireTime = -this.fireCooldown;
                var casterController = this.NetworkcasterIdentity.GetComponent<InputProvider>();
                this.currentInputMagnitude = 0f;
                this.currentMoveDirection = Vector3.zero;
                this.currentJumpInput = 0f;
                this.currentDescendInput = 0f;
                this.previousMoveDirection = Vector3.zero;
                this.previousJumpInput = 0f;
                this.previousDescendInput = 0f;
                // The current stick value is sent at once, so movement already held when the cast
                // starts takes effect without waiting for a new move event.
                this.CmdSetMovementInput(casterController.Get3DMoveInput());
                this.CmdSetJumpInput(0f);
                this.CmdSetDescendInput(0f);
                // Each handler added here is removed by the matching line in the else branch. If
                // they were not removed, later casts would stack duplicate handlers.
                casterController.OnMoveE += HandleInputMove;
                casterController.OnJumpE += HandleJumpInput;
                casterController.OnCrouchE += HandleCrouchInput;
                casterController.OnUseE += HandleInput;
                casterController.OnInteractE += HandleInteractInput;
            } else {
                this.currentInputMagnitude = 0f;
                this.currentMoveDirection = Vector3.zero;
                this.currentJumpInput = 0f;
                this.currentDescendInput = 0f;
                this.previousMoveDirection = Vector3.zero;
                this.previousJumpInput = 0f;
                this.previousDescendInput = 0f;
                // The server's copy is zeroed as well, so the prop does not keep its last velocity
                // after the cast ends.
                this.CmdSetMovementInput(Vector3.zero);
                this.CmdSetJumpInput(0f);
                this.CmdSetDescendInput(0f);
                InputProvider casterController = this.NetworkcasterIdentity.GetComponent<InputProvider>();
                casterController.OnMoveE -= HandleInputMove;
                casterController.OnJumpE -= HandleJumpInput;
                casterController.OnCrouchE -= HandleCrouchInput;
                casterController.OnUseE -= HandleInput;
                casterController.OnInteractE -= HandleInteractInput;
            }
        }
        private void TryExitSpell()
        {
            // lastExitAttemptTime is only set when the cast starts, so this measures time since
            // the start. For example, with a start at 10 and 0.5 s: a press at 10.3 is ignored,
            // and one at 10.6 sends CmdStopSpell.
            if (Time.time - this.lastExitAttemptTime < this.exitMinDuration) return;
            this.CmdStopSpell();
        }
        private void HandleInputMove(Vector3 moveInput, InputProvider input)
        {
            this.currentMoveDirection = moveInput;
            this.currentInputMagnitude = moveInput.magnitude;
            // This is a dead zone: input below 0.1 in magnitude counts as no input.
            if (moveInput.magnitude < 0.1f) { this.currentInputMagnitude = 0f; this.currentMoveDirection = Vector3.zero; }
            // The change test uses the dead-zoned value, but the raw input is sent; the server
            // applies the same dead zone, so both sides agree. For example, a drift of 0.05 after
            // a previous zero sends nothing.
            if (this.currentMoveDirection != this.previousMoveDirection) { this.CmdSetMovementInput(moveInput); this.previousMoveDirection = this.currentMoveDirection; }
        }
        private void HandleJumpInput(bool inputValue, InputProvider input)
        {
            this.currentJumpInput = inputValue ? 1f : 0f;
            // A command is sent only on press or release, not on every repeated event.
            if (this.currentJumpInput != this.previousJumpInput) { this.CmdSetJumpInput(this.currentJumpInput); this.previousJumpInput = this.currentJumpInput; }
        }
        private void HandleCrouchInput(bool inputValue, InputProvider input)
        {
            this.currentDescendInput = inputValue ? -1f : 0f;
            if (this.currentDescendInput != this.previousDescendInput) { this.CmdSetDescendInput(this.currentDescendInput); this.previousDescendInput = this.currentDescendInput; }
        }
        /// <summary>
        /// Use exits only on press.
        /// </summary>
        private void HandleInput(bool inputValue, InputProvider input) { if (inputValue) this.TryExitSpell(); }
        /// <summary>
        /// Interact exits on any event, whatever its press and hold values.
        /// </summary>
        private void HandleInteractInput(bool interactInput, bool isHolding, InputProvider input) { this.TryExitSpell(); }
        /// <summary>
        /// With requiresAuthority false, Mirror accepts these commands from any client, not only
        /// the owner of this object.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdStopSpell() { this.StopSpell(); }
        [Command(requiresAuthority = false)]
        private void CmdSetMovementInput(Vector3 moveInput) { this.currentMoveDirection = moveInput; this.currentInputMagnitude = moveInput.magnitude; if (moveInput.magnitude < 0.1f) { this.currentInputMagnitude = 0f; this.currentMoveDirection = Vector3.zero; } }
        [Command(requiresAuthority = false)]
        private void CmdSetJumpInput(float jumpInput) { this.currentJumpInput = jumpInput; }
        [Command(requiresAuthority = false)]
        private void CmdSetDescendInput(float descendInput) { this.currentDescendInput = descendInput; }
        [Command(requiresAuthority = false)]
        private void CmdSetCameraDirection(Vector3 cameraForwardFull, Vector3 cameraRight) { this.currentCameraForwardFull = cameraForwardFull; this.currentCameraForward = cameraForwardFull; this.currentCameraRight = cameraRight; }
        [Command(requiresAuthority = false)]
        private void CmdSetRotation(float yRotation) { if (this.activeSpawnedObject != null && this.activeSpawnedObject.CurrentProp != null) this.activeSpawnedObject.CurrentProp.transform.rotation = Quaternion.Euler(0, yRotation, 0); }
        [Server]
        public void OnMindControlTriggered(NetworkIdentity targetIdentity, MindControlOnTrigger trigger)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.ScoutSpell::OnMindControlTriggered(Mirror.NetworkIdentity,ZALVIFEN.MindControlOnTrigger)' called when server was not active");
                return;
            }
            if (targetIdentity == null) return;
            if (!targetIdentity.TryGetComponent<NpcBehaviour>(out var npcBehaviour)) { Debug.LogWarning($"[ScoutSpell] Target {targetIdentity.gameObject.name} is not an NPC"); return; }
            // An NPC held by any instance, as recorded in the shared map, cannot be taken again;
            // touching it ends this spell instead.
            if (controlledNpcs.ContainsKey(targetIdentity)) { Debug.Log($"[ScoutSpell] NPC {targetIdentity.gameObject.name} is already controlled"); this.StopSpell(); return; }
            if (!MindControlOnTrigger.CanControlNpc(npcBehaviour)) { Debug.LogWarning($"[ScoutSpell] NPC {targetIdentity.gameObject.name} cannot be controlled"); this.StopSpell(); return; }
            Debug.Log($"[ScoutSpell] Mind controlling NPC: {targetIdentity.gameObject.name}");
            // The VFX plays before the state machine check, so it also appears when the takeover
            // is refused below.
            this.RpcSpawnMindControlVfx(targetIdentity.transform.position);
            if (npcBehaviour.stateMachine is IPlayerControllableNpc controllable) {
                var controlData = new ControlledNpcData { npc = npcBehaviour, stateMachine = npcBehaviour.stateMachine, controllable = controllable, owner = this };
                this.currentMindControlledNpc = targetIdentity;
                if (this.NetworkcasterIdentity != null) this.RpcSetMindControlCameraTarget(targetIdentity);
                // Unity runs a coroutine up to its first yield inside StartCoroutine, so
                // SetPlayerControlled has already run by the time the entry is stored on the next
                // line.
                Coroutine controlCoroutine = StartCoroutine(ControlNpcCoroutine(targetIdentity, controlData, this.mindControlDuration));
                controlData.controlCoroutine = controlCoroutine;
                // The entry is stored after the coroutine starts. If the coroutine ends during
                // that first run, its CancelMindControl finds no entry yet.
                controlledNpcs[targetIdentity] = controlData;
            } else Debug.LogWarning($"[ScoutSpell] NPC {targetIdentity.gameObject.name} state machine does not implement IPlayerControllableNpc");
            // The scout prop is destroyed whether or not the takeover started, but the spell
            // itself keeps running until release or another stop condition.
            if (this.activeSpawnedObject != null) { this.activeSpawnedObject.OnSpellEnded(); NetworkServer.Destroy(this.activeSpawnedObject.gameObject); }
        }
        [Server]
        private IEnumerator ControlNpcCoroutine(NetworkIdentity npcIdentity, ControlledNpcData controlData, float duration)
        {
            if (controlData.npc == null || controlData.controllable == null) { Debug.LogWarning("[ScoutSpell] NPC or Controllable is null in ControlNpcCoroutine"); yield break; }
            // The caster pawn cached on the server becomes the NPC's controller until
            // ReleaseControl passes null.
            controlData.controllable.SetPlayerControlled(this.cachedCasterPawn);
            Debug.Log($"[ScoutSpell] NPC {npcIdentity.gameObject.name} is now player-controlled - waiting {duration} seconds");
            float elapsed = 0f;
            // The loop waits one frame per pass and adds that frame's deltaTime. With duration 30
            // at 60 frames per second, that is about 1800 passes, unless the NPC is destroyed,
            // stunned or killed first.
            while (elapsed < duration && controlData.npc != null && controlData.stateMachine != null) {
                if (controlData.stateMachine?.CurrentState is NpcStateStunned) { Debug.Log($"[ScoutSpell] NPC {npcIdentity?.gameObject?.name} was stunned, ending mind control"); break; }
                if (controlData.npc == null || controlData.npc.IsKilled) { Debug.Log($"[ScoutSpell] NPC {npcIdentity?.gameObject?.name} was killed, ending mind control"); break; }
                yield return null; elapsed += Time.deltaTime;
            }
            // Every exit from the loop goes through CancelMindControl, which stops this coroutine
            // and removes the map entry.
            this.CancelMindControl(npcIdentity);
        }
        [ServerCallback]
        private void ReleaseControl(NetworkIdentity npcIdentity, ControlledNpcData controlData)
        {
            // ServerCallback already skips this on clients; this check also returns quietly when
            // no server is active.
            if (!NetworkServer.active) return;
            // Control is handed back only if the NPC and its controllable still exist; otherwise
            // there is only a log line.
            if (controlData.npc != null && controlData.controllable != null) { controlData.controllable.SetPlayerControlled(null); Debug.Log($"[ScoutSpell] Released control of NPC {npcIdentity?.gameObject?.name ?? "destroyed"}"); }
            else Debug.Log("[ScoutSpell] NPC was destroyed, releasing control");
            this.currentMindControlledNpc = null;
            // Releasing an NPC always ends the spell as well.
            this.StopSpell();
            if (npcIdentity != null && npcIdentity.transform != null) this.RpcSpawnMindControlReleaseVfx(npcIdentity.transform.position);
        }
        void OnDestroy()
        {
            // On destruction, every NPC owned by this instance is released and removed from the
            // shared map, so no entry outlives its spell. Keys are gathered first because the
            // Dictionary cannot change during the foreach.
            List<NetworkIdentity> npcsToRemove = new List<NetworkIdentity>();
            foreach (var kvp in controlledNpcs) if (kvp.Value.owner == this) { if (kvp.Value.controlCoroutine != null) StopCoroutine(kvp.Value.controlCoroutine); ReleaseControl(kvp.Key, kvp.Value); npcsToRemove.Add(kvp.Key); }
            foreach (var npcIdentity in npcsToRemove) controlledNpcs.Remove(npcIdentity);
        }
        [ClientRpc]
        private void RpcSetMindControlCameraTarget(NetworkIdentity npcIdentity)
        {
            if (this.NetworkcasterIdentity == null || npcIdentity == null) return;
            // Only the client that views through the caster moves its camera to the NPC and
            // listens for cancel input.
            if (!this.casterPawn.HasViewAuthority) return;
            if (!this.NetworkcasterIdentity.TryGetComponent<Pawn>(out var casterPawn)) return;
            if (!npcIdentity.TryGetComponent<NpcBehaviour>(out var npcBehaviour)) return;
            // Third person is forced for the takeover, in place of the first person set at the
            // scout's start.
            if (casterPawn.PawnCamera != null) { casterPawn.PawnCamera.SetOverrideForceViewMode(PawnCamera.ViewMode.ThirdPerson); casterPawn.View.SetLookAtIKWeight(0f); }
            Transform cameraTarget = npcBehaviour.CameraTargetTransform;
            if (CameraManager.Instance != null) CameraManager.Instance.SetFollowTarget(cameraTarget);
            this.currentMindControlledNpc = npcIdentity;
            // This adds the interact handler that lets a press cancel the takeover. RpcOnScoutEnd
            // removes it.
            this.SubscribeToMindControlInput();
        }
        [Command(requiresAuthority = false)]
        private void CmdCancelMindControl(NetworkIdentity npcIdentity) { this.CancelMindControl(npcIdentity); }
        [Server]
        private void CancelMindControl(NetworkIdentity npcIdentity)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.ScoutSpell::CancelMindControl(Mirror.NetworkIdentity)' called when server was not active");
                return;
            }
            if (npcIdentity == null) return;
            // Once the entry is removed, a second call for the same NPC finds nothing. This makes
            // the call repeat-safe when both the coroutine and deactivation cancel.
            if (controlledNpcs.TryGetValue(npcIdentity, out var controlData)) { if (controlData.controlCoroutine != null) StopCoroutine(controlData.controlCoroutine); this.ReleaseControl(npcIdentity, controlData); controlledNpcs.Remove(npcIdentity); Debug.Log($"[ScoutSpell] Mind control cancelled for {npcIdentity.gameObject.name}"); }
        }
        [ClientRpc]
        private void RpcSpawnMindControlVfx(Vector3 position) { if (Service.Get<AudioManager>(out var audioManager)) audioManager.PlayEvent(this.mindControlSfx, position); if (this.mindControlVFX != null) VfxManager.Instance.SpawnVfx(this.mindControlVFX, position, Quaternion.identity, null, 2f); }
        [ClientRpc]
        private void RpcSpawnMindControlReleaseVfx(Vector3 position) { if (Service.Get<AudioManager>(out var audioManager)) audioManager.PlayEvent(this.mindControlReleaseSfx, position); if (this.mindControlVFX != null) VfxManager.Instance.SpawnVfx(this.mindControlVFX, position, Quaternion.identity, null, 1f); }
        /// <summary>
        /// This uses the local player's input, not the caster's, so it only applies where the local
        /// player is the one viewing the takeover.
        /// </summary>
        private void SubscribeToMindControlInput() { if (Pawn.LocalInstance != null) { InputProvider input = Pawn.LocalInstance.GetComponent<InputProvider>(); if (input != null) input.OnInteractE += HandleMindControlInteractInput; } }
        private void UnsubscribeFromMindControlInput() { if (Pawn.LocalInstance != null) { InputProvider input = Pawn.LocalInstance.GetComponent<InputProvider>(); if (input != null) input.OnInteractE -= HandleMindControlInteractInput; } }
        /// <summary>
        /// Only a press cancels, not a release, and only while an NPC is recorded as controlled on
        /// this client.
        /// </summary>
        private void HandleMindControlInteractInput(bool interactInput, bool isHolding, InputProvider input) { if (interactInput && this.currentMindControlledNpc != null) CmdCancelMindControl(this.currentMindControlledNpc); }

        /// <summary>
        /// One record per controlled NPC in the shared map. It holds the NPC, its state machine
        /// seen both as a state source and as a controllable, the running coroutine so it can be
        /// stopped, and the owning spell so each instance releases only its own entries.
        /// </summary>
        private class ControlledNpcData
        {
            public NpcBehaviour npc;
            public NetworkStateMachine<IState> stateMachine;
            public IPlayerControllableNpc controllable;
            public Coroutine controlCoroutine;
            public ScoutSpell owner;
        }
    }
}
