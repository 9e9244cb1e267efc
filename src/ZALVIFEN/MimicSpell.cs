/*
 * Lets a caster hide inside a spawned prop and steer it. On the server, the spawned MimicProp
 * creates its prop. The caster is then made invulnerable and hidden, stops colliding with the
 * prop, and is marked polymorphed; clients are told which objects to track and where to point the
 * camera. While casting, the owning client sends movement, jump and flattened camera directions as
 * commands, and the server turns them into rigidbody velocity and impulses. The caster's transform
 * is snapped above the prop every physics and late frame. Input handlers are added when casting
 * turns true and removed when it turns false, and deactivation undoes every lock and destroys the
 * spawned object.
 */
using System;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class MimicSpell : SpawnableObjectSpell<MimicProp>
    {
        /// <summary>
        /// Measured from lastExitAttemptTime, which is set when casting starts on the local caster;
        /// an interact press 0.3 s in is ignored.
        /// </summary>
        [Tooltip("Minimum duration to allow exit from state")] [SerializeField]
        private float exitMinDuration = 0.5f;

        /// <summary>
        /// Checked on the server in Update against castStartTime: a cast begun at 10 s is stopped
        /// at 40 s.
        /// </summary>
        [Tooltip("Maximum duration before spell automatically ends")] [SerializeField]
        private float maxDuration = 30f;

        /// <summary>
        /// Multiplied by the prop's mass and applied as an impulse, so every prop lighter than
        /// maxMass gains the same upward speed of 8 units per second.
        /// </summary>
        [Header("Movement Settings")] [SerializeField]
        private float jumpForce = 8f;

        [SerializeField] private float moveSpeed = 5f;

        /// <summary>
        /// Props with mass of 11 or more get neither movement nor jumps.
        /// </summary>
        [SerializeField] private float maxMass = 11f;

        /// <summary>
        /// Written on the owning client by HandleInputMove and on the server by
        /// CmdSetMovementInput; only the server copy drives the rigidbody.
        /// </summary>
        private Vector3 currentMoveDirection = Vector3.zero;
        /// <summary>
        /// Horizontal unit vectors from the owner's camera, used on the server to turn input axes
        /// into a world direction.
        /// </summary>
        private Vector3 currentCameraForward = Vector3.forward;
        private Vector3 currentCameraRight = Vector3.right;
        private float jumpCooldown = 0.5f;

        /// <summary>
        /// Last directions sent, kept so CmdSetCameraDirection is only sent when the camera turns
        /// past cameraDirectionThreshold.
        /// </summary>
        private Vector3 lastSentCameraForward = Vector3.forward;
        private Vector3 lastSentCameraRight = Vector3.right;
        private float cameraDirectionThreshold = 0.01f;

        [Header("Audio")] [SerializeField] private EventReference jumpSfx;

        private float lastExitAttemptTime;
        private float castStartTime;
        private float currentInputMagnitude;
        /// <summary>
        /// Assigned only in OnObjectInitialized, so it stays null on clients and movement physics
        /// runs only on the server.
        /// </summary>
        private Rigidbody cachedRigidbody;
        private float lastJumpTime;
        private Pawn cachedCasterPawn;

        /// <summary>
        /// Set on clients by RpcOnMimicBegin, so on a dedicated server FollowTarget has nothing to
        /// follow.
        /// </summary>
        private MimicProp mimicProp;

        public override bool IsInstantCast => false;

        /// <summary>
        /// A cast needs at least one charge unless charges are infinite, and cannot start while
        /// already casting or cooling down.
        /// </summary>
        public override bool CanCast()
        {
            if (isCasting || IsOnCooldown || !isInitialized || CasterIdentity == null)
            {
                return false;
            }

            if (!HasInfiniteCharges && currentCharges < 1)
            {
                return false;
            }

            return true;
        }

        public override void OnSpellActivate()
        {
            base.OnSpellActivate();

            if (isServer)
            {
                // Only the server records this, because the timeout in Update runs only there.
                castStartTime = Time.time;
            }
        }

        [Server]
        protected override void OnObjectInitialized(MimicProp spawnable)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.MimicSpell::OnObjectInitialized(ZALVIFEN.MimicProp)' called when server was not active");
                return;
            }

            // Must run before CurrentProp is read below.
            spawnable.SpawnProp();

            cachedRigidbody = spawnable.CurrentProp.GetComponent<Rigidbody>();

            cachedCasterPawn = NetworkcasterIdentity.GetComponent<Pawn>();
            // Both locks are counters that OnSpellDeactivate decrements once each, so overlapping
            // effects can stack.
            cachedCasterPawn.Hurtbox.SvIncreaseInvulnerableLocks();
            cachedCasterPawn.Blackboard.IsHidingLocks++;

            // FollowTarget keeps the caster 0.5 units above the prop, so the caster's capsule and
            // ragdoll colliders would otherwise push against it.
            Collider[] propColliders = spawnable.GetComponentsInChildren<Collider>();
            foreach (Collider propCollider in propColliders)
            {
                Physics.IgnoreCollision(cachedCasterPawn.CapsuleCollider, propCollider, true);
            }

            PawnView casterView = NetworkcasterIdentity.GetComponent<PawnView>();
            if (casterView != null)
            {
                foreach (RootMotion.Dynamics.Muscle muscle in casterView.PuppetMaster.muscles)
                {
                    foreach (Collider muscleCollider in muscle.colliders)
                    {
                        foreach (Collider propCollider in propColliders)
                        {
                            Physics.IgnoreCollision(muscleCollider, propCollider, true);
                        }
                    }
                }
            }

            cachedCasterPawn.NotifyTeleported();

            cachedCasterPawn.IsPolymorphed = true;
            cachedCasterPawn.PolymorphFollower = spawnable.CurrentProp.transform;

            // Net ids are sent because each client resolves its own objects through
            // NetworkClient.spawned.
            RpcOnMimicBegin(
                NetworkcasterIdentity.netId,
                spawnable.CurrentProp.netId,
                spawnable.GetComponent<NetworkIdentity>().netId);
        }

        [Server]
        public override void OnSpellDeactivate()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.MimicSpell::OnSpellDeactivate()' called when server was not active");
                return;
            }

            // With finite charges, one activation uses up every remaining charge.
            if (!HasInfiniteCharges)
            {
                NetworkcurrentCharges = 0;
            }

            base.OnSpellDeactivate();

            // Cleanup depends on cachedCasterPawn, which is cleared at the end, so a second call
            // leaves the lock counters alone.
            if (cachedCasterPawn != null)
            {
                cachedCasterPawn.Hurtbox.SvDecreaseInvulnerableLocks();
                cachedCasterPawn.Blackboard.IsHidingLocks--;

                if (activeSpawnedObject != null)
                {
                    // OnSpellEnded runs before the object is destroyed on the network.
                    activeSpawnedObject.OnSpellEnded();
                    NetworkServer.Destroy(activeSpawnedObject.gameObject);
                }
                
                cachedCasterPawn.PolymorphFollower = null;
                cachedCasterPawn.IsPolymorphed = false;
                cachedCasterPawn = null;
            }
        }

        public override void Update()
        {
            if (isServer)
            {
                // Charges regenerate only while the spell is not casting.
                if (!isCasting)
                {
                    if (IsRegenerationEnabled)
                    {
                        UpdateRegeneratedCharges();
                    }
                    
                    return;
                }

                if (Time.time - castStartTime >= maxDuration || (cachedCasterPawn != null && cachedCasterPawn.IsDead))
                { 
                    StopSpell();
                }
            }
        }

        private void FixedUpdate()
        {
            // Only the local caster's client samples its camera, and only while casting.
            if (isClient && NetworkcasterIdentity != null && NetworkcasterIdentity.isLocalPlayer && isCasting)
            {
                UpdateCameraDirection();
            }
            
            FollowTarget();
            
            if (!isServer)
            {
                return;
            }
            
            // Runs on the server only, and only while input is above the dead zone, so the prop
            // coasts under physics when input is released.
            if (activeSpawnedObject != null && activeSpawnedObject.CurrentProp != null &&
                currentInputMagnitude > 0 &&
                cachedRigidbody != null)
            {
                if (cachedRigidbody.mass < maxMass)
                {

                    // Input x=1, z=1 with forward (0,0,1) and right (1,0,0) gives (1,0,1),
                    // normalised to (0.707,0,0.707) and scaled to 3.54 per axis, so diagonals are
                    // no faster.
                    Vector3 worldMoveDirection = (currentCameraRight * currentMoveDirection.x +
                                                  currentCameraForward * currentMoveDirection.z);

                    worldMoveDirection.Normalize();
                    
                    Vector3 currentVelocity = cachedRigidbody.linearVelocity;

                    Vector3 targetVelocity = worldMoveDirection * moveSpeed;

                    // Only horizontal velocity is replaced; vertical is kept so gravity and jump
                    // impulses still act.
                    cachedRigidbody.linearVelocity = new Vector3(
                        targetVelocity.x,
                        currentVelocity.y,
                        targetVelocity.z
                    );
                }
            }
        }

        /// <summary>
        /// Repeats the snap after the prop has moved this frame, so the caster doesn't lag behind
        /// it on screen.
        /// </summary>
        private void LateUpdate()
        {
            if (isClient)
            {
                FollowTarget();
            }
        }

        private void FollowTarget()
        {
            if (mimicProp != null && NetworkcasterIdentity != null)
            {
                NetworkcasterIdentity.transform.position =
                    mimicProp.transform.position + Vector3.up * .5f;
            }
        }

        /// <summary>
        /// The camera's pitch is removed by zeroing y and renormalising, so looking up or down does
        /// not change ground speed.
        /// </summary>
        private void UpdateCameraDirection()
        {
            Pawn localPawn = Pawn.LocalInstance;

            if (localPawn == null)
            {
                return;
            }

            if (localPawn.PawnCamera != null && localPawn.PawnCamera.camTransform != null)
            {
                Vector3 newCameraForward = localPawn.PawnCamera.camTransform.forward;
                Vector3 newCameraRight = localPawn.PawnCamera.camTransform.right;

                newCameraForward.y = 0;
                newCameraRight.y = 0;
                newCameraForward.Normalize();
                newCameraRight.Normalize();

                // Only update if changed significantly
                float forwardDifference = Vector3.Distance(newCameraForward, lastSentCameraForward);
                float rightDifference = Vector3.Distance(newCameraRight, lastSentCameraRight);

                // Small jitter below 0.01 in either vector sends nothing.
                if (forwardDifference > cameraDirectionThreshold || rightDifference > cameraDirectionThreshold)
                {
                    lastSentCameraForward = newCameraForward;
                    lastSentCameraRight = newCameraRight;
                    CmdSetCameraDirection(newCameraForward, newCameraRight);
                }
            }
        }

        [ClientRpc]
        private void RpcOnMimicBegin(uint casterNetId, uint propNetId, uint followNetId)
        {
            // Each lookup is independent; an id not yet spawned on this client skips only its own
            // step.
            if (NetworkClient.spawned.TryGetValue(propNetId, out NetworkIdentity propIdentity) &&
                propIdentity.TryGetComponent<NetworkPuppetProp>(out var puppetProp))
            {
                // Adds a handler that always returns false to the prop's CanUseAction.
                puppetProp.CanUseAction += (identity, prop) => false;
            }
            if (NetworkClient.spawned.TryGetValue(followNetId, out NetworkIdentity followIdentity))
            {
                mimicProp = followIdentity.GetComponent<MimicProp>();
                
            }

            if (NetworkClient.spawned.TryGetValue(casterNetId, out NetworkIdentity casterIdentity))
            {
                Pawn casterPawn = casterIdentity.GetComponent<Pawn>();
                if (casterPawn != null)
                {
                    casterPawn.View.NameHeightOffsetModifier = -1f;
                    // Only the client with view authority over the caster moves its camera; it
                    // prefers the MimicProp transform and falls back to the prop itself.
                    if (casterPawn.HasViewAuthority && CameraManager.Instance != null)
                    {
                        if (mimicProp != null)
                        {
                            CameraManager.Instance.SetFollowTarget(mimicProp.transform);
                        }
                    
                        else if (propIdentity != null)
                        {
                            CameraManager.Instance.SetFollowTarget(propIdentity.transform);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs only for the local caster. Every subscription made when casting starts must be
        /// removed when it ends, or handlers would pile up across casts.
        /// </summary>
        protected override void OnIsCastingChanged(bool oldValue, bool newValue)
        {
            if (NetworkcasterIdentity == null || !NetworkcasterIdentity.isLocalPlayer)
            {
                return;
            }

            if (newValue)
            {
                lastExitAttemptTime = Time.time;

                currentInputMagnitude = 0f;
                currentMoveDirection = Vector3.zero;

                var input = Pawn.LocalInstance.GetComponent<InputProvider>();
                input.OnMoveE += HandleInputMove;
                input.OnJumpE += HandleInput;
                input.OnCrouchE += HandleInput;
                input.OnUseE += HandleInput;
                input.OnInteractE += HandleInteractInput;

                // Sends the current input right away, so a key already held moves the prop without
                // waiting for a change event.
                CmdSetMovementInput(input.Get3DMoveInput());
            }
            else
            {
                currentInputMagnitude = 0f;
                currentMoveDirection = Vector3.zero;
                CmdSetMovementInput(Vector3.zero);

                var input = Pawn.LocalInstance.GetComponent<InputProvider>();
                input.OnMoveE -= HandleInputMove;
                input.OnJumpE -= HandleInput;
                input.OnCrouchE -= HandleInput;
                input.OnUseE -= HandleInput;
                input.OnInteractE -= HandleInteractInput;
            }
        }

        /// <summary>
        /// Input below 0.1 in magnitude counts as zero; the raw vector is still sent, and the
        /// server applies the same dead zone.
        /// </summary>
        private void HandleInputMove(Vector3 moveInput, InputProvider input)
        {
            currentMoveDirection = moveInput;
            currentInputMagnitude = moveInput.magnitude;

            if (moveInput.magnitude < 0.1f)
            {
                currentInputMagnitude = 0f;
                currentMoveDirection = Vector3.zero;
            }

            CmdSetMovementInput(moveInput);
        }

        /// <summary>
        /// Shared by jump, crouch and use: any press sends CmdJump, and releases are ignored.
        /// </summary>
        private void HandleInput(bool inputValue, InputProvider inputProvider)
        {
            if (inputValue) CmdJump();
        }
        
        /// <summary>
        /// Any interact event tries to exit, whether pressed or held.
        /// </summary>
        private void HandleInteractInput(bool interactInput, bool isHolding, InputProvider input)
        {
            TryExitSpell();
        }
        
        private void TryExitSpell()
        {
            if (Time.time - lastExitAttemptTime < exitMinDuration)
            {
                return;
            }

            CmdStopSpell();
        }

        /// <summary>
        /// Commands are callable by any client, so IsCasterConnection limits the effect to the
        /// caster's own connection.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdStopSpell(NetworkConnectionToClient sender = null)
        {
            if (NetworkcasterIdentity == null || !IsCasterConnection(sender))
            {
                return;
            }

            StopSpell();
        }

        [Command(requiresAuthority = false)]
        private void CmdSetMovementInput(Vector3 moveInput, NetworkConnectionToClient sender = null)
        {
            if (NetworkcasterIdentity == null || !IsCasterConnection(sender))
            {
                return;
            }

            currentMoveDirection = moveInput;
            currentInputMagnitude = moveInput.magnitude;

            // An input of magnitude 0.05 becomes zero, which stops FixedUpdate from driving the
            // prop.
            if (moveInput.magnitude < 0.1f)
            {
                currentInputMagnitude = 0f;
                currentMoveDirection = Vector3.zero;
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdSetCameraDirection(Vector3 cameraForward, Vector3 cameraRight)
        {
            currentCameraForward = cameraForward;
            currentCameraRight = cameraRight;
        }

        [Command(requiresAuthority = false)]
        private void CmdJump(NetworkConnectionToClient sender = null)
        {
            if (NetworkcasterIdentity == null || !IsCasterConnection(sender))
            {
                return;
            }

            // lastJumpTime is only updated when a jump is applied, so rejected presses do not
            // restart the 0.5 s cooldown.
            if (Time.time - lastJumpTime < jumpCooldown)
            {
                return;
            }

            if (activeSpawnedObject != null && activeSpawnedObject.CurrentProp != null &&
                cachedRigidbody != null)
            {
                if (cachedRigidbody.mass < maxMass)
                {
                    // Apply jump force multiplied by mass
                    Vector3 jumpVector = Vector3.up * jumpForce * cachedRigidbody.mass;
                    cachedRigidbody.AddForce(jumpVector, ForceMode.Impulse);
                    lastJumpTime = Time.time;

                    RpcPlayJumpSfx(activeSpawnedObject.CurrentProp.transform.position);
                }
            }
        }

        [ClientRpc]
        private void RpcPlayJumpSfx(Vector3 position)
        {
            // Plays at the position sent by the server, on each client that has an AudioManager.
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(jumpSfx, position, 1f, true, null, true);
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdSetRotation(float yRotation)
        {
            // Sets only yaw, replacing any pitch or roll the prop had.
            if (activeSpawnedObject != null && activeSpawnedObject.CurrentProp != null)
            {
                activeSpawnedObject.CurrentProp.transform.rotation = Quaternion.Euler(0, yRotation, 0);
            }
        }
    }
}
