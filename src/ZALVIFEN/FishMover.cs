/*
 * Runs a networked fish prop that hops around by itself, can be grabbed or ridden by a player
 * pawn, and despawns after a random lifetime. The server picks the mesh skin and lifetime, runs a
 * coroutine that applies random jump impulses while a sphere-cast ground check reports ground, and
 * uses an RPC so clients play the jump animation and sound. Riding goes from Interact (directly or
 * through a client command) to the server's StartDriving, which stores the driver's net id in a
 * SyncVar and broadcasts an RPC. The local driver then enables the fish movement controller and
 * enters the driving state, and LateUpdate on each peer places the driver on top of the fish.
 * Riding can end by key press, controller state change, teleport or destruction, and each of these
 * reaches EndDriving or OnEndDriving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using RootMotion.Dynamics;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Works as an interactable (riding) and as an IGrabable (picking up); grabbing only suspends
    /// jumping and does not block riding checks.
    /// </summary>
    public class FishMover : Interactable, IGrabable<NetworkIdentity>
    {
        /// <summary>
        /// Synced flag that decides whether CanInteract allows riding and which tooltip layout
        /// ShowTooltip shows.
        /// </summary>
        [SerializeField]
        [SyncVar]
        public bool allowRiding = true;
        /// <summary>
        /// Plain accessor that reads and writes the synced field directly.
        /// </summary>
        public bool NetworkallowRiding { get => allowRiding; set => allowRiding = value; }

        [Header("Fish Settings")]
        [SerializeField] private SkinnedMeshRenderer fishSkinnedMeshRenderer;
        /// <summary>
        /// Indexed by the synced fishSkinId, so the array must be the same length and order on
        /// server and clients.
        /// </summary>
        [SerializeField] private Mesh[] fishMeshes;

        [Header("Jump Settings")]
        [SerializeField] private float jumpForceUpMin = 5f;
        [SerializeField] private float jumpForceUpMax = 10f;
        [SerializeField] private float jumpForceForwardMin = 2f;
        [SerializeField] private float jumpForceForwardMax = 8f;
        [SerializeField] private float jumpIntervalMin = 1f;
        [SerializeField] private float jumpIntervalMax = 3f;

        [Header("Rotation")]
        [SerializeField] private float rotationForceMin = 50f;
        [SerializeField] private float rotationForceMax = 150f;

        [Header("Ground Detection")]
        [SerializeField] private LayerMask groundLayer = 1;
        [SerializeField] private float groundCheckDistance = 0.1f;
        [SerializeField] private float groundCheckRadius = 0.1f;
        [SerializeField] private Transform groundCheckPoint;

        [Header("Combat")]
        [SerializeField] private float fishDamage = 10f;
        [SerializeField] private float fishImpactForce = 100f;
        [SerializeField] private float damageVelocityThreshold = 5f;

        [Header("Fish Driver Settings")]
        [SerializeField] private PlayerFishMove fishMoveController;

        [Header("Lifecycle")]
        [SerializeField] private float timeToLiveMin = 28f;
        [SerializeField] private float timeToLiveMax = 31f;

        [Header("Time Remaining Flashing")]
        [SerializeField] private bool doTimeRemainingFlashing = true;
        [Tooltip("Seconds before despawn when emissive flash starts")]
        [SerializeField] private float flashDuration = 5f;
        [SerializeField][ColorUsage(true, true)] private Color flashEmissiveColor;
        [SerializeField] private float flashFlickerRate = .25f;

        [Header("Animation")]
        [SerializeField] private TransformScaleAnimation jumpAnim;
        [SerializeField] private TransformScaleAnimation landAnim;

        [Header("Fx")]
        [SerializeField] private EventReference jumpSfx;
        [SerializeField] private GameObject despawnVFX;

        [Header("Translation Keys")]
        [SerializeField] private string getOnTooltipKey;

        private Rigidbody fishRigidbody;
        private bool isGrounded = true;
        /// <summary>
        /// Reused buffer for ground sphere casts; CheckGroundInDirection grows it when a cast fills
        /// it completely.
        /// </summary>
        private RaycastHit[] cachedGroundHits = new RaycastHit[16];
        /// <summary>
        /// Collected once in Awake so ground hits against the fish's own colliders are ignored.
        /// </summary>
        private Collider[] selfColliders;

        /// <summary>
        /// Set by other code when an NPC is turned into this fish; OnDestroy restores it on the
        /// server.
        /// </summary>
        [NonSerialized] public NpcBehaviour polymorphedNpc;
        /// <summary>
        /// FixedUpdate moves this transform to the fish's position each physics step so it follows
        /// the fish.
        /// </summary>
        [NonSerialized] public Transform polymorphedEntityTransform;

        /// <summary>
        /// Chosen on the server; the hook swaps the mesh on clients when the value arrives.
        /// </summary>
        [SyncVar(hook = nameof(OnFishSkinIdChanged))] private byte fishSkinId;
        public bool IsGrabable { get; set; } = true;
        /// <summary>
        /// Net id of the riding pawn; 0 means nobody is riding, which IsBeingDriven checks.
        /// </summary>
        [SyncVar] private uint currentDriverNetId = 0;
        /// <summary>
        /// Local cache of the pawn for currentDriverNetId, looked up again in LateUpdate when it is
        /// missing or stale.
        /// </summary>
        private Pawn currentDriver;
        [NonSerialized][SyncVar] public bool isGrabbed;
        public byte NetworkfishSkinId { get => fishSkinId; set => fishSkinId = value; }
        public uint NetworkcurrentDriverNetId { get => currentDriverNetId; set => currentDriverNetId = value; }
        public bool NetworkisGrabbed { get => isGrabbed; set => isGrabbed = value; }

        public uint CurrentDriverNetId => currentDriverNetId;
        private bool IsBeingDriven => currentDriverNetId != 0;

        private bool isDestroying;
        private bool isJumping;
        private Coroutine jumpCoroutine;
        private float spawnTime;
        /// <summary>
        /// Synced lifetime in seconds, measured on each peer from that peer's own spawnTime.
        /// </summary>
        [SyncVar] private float timeToLive;
        public float NetworktimeToLive { get => timeToLive; set => timeToLive = value; }

        /// <summary>
        /// Shader property id looked up once and shared by all fish for setting the emission color.
        /// </summary>
        private static readonly int EmissionColorId = Shader.PropertyToID("_Emission");
        /// <summary>
        /// Remembers whether the previous frame was flashing, so emission is reset to black only
        /// once when flashing stops.
        /// </summary>
        private bool isBlinking;

        /// <summary>
        /// Snapshot of the inspector jump values taken in Awake, used by EnableAutoJumping to undo
        /// DisableAutoJumping.
        /// </summary>
        float originalJumpForceUpMin;
        float originalJumpForceUpMax;
        float originalJumpForceForwardMin;
        float originalJumpForceForwardMax;
        float originalRotationForceMin;
        float originalRotationForceMax;
        float originalJumpIntervalMin;
        float originalJumpIntervalMax;

        private string _getOnTooltipStr;

        protected override void Awake()
        {
            base.Awake();
            fishRigidbody = GetComponent<Rigidbody>();
            // Falls back to the fish's own transform so CheckGrounded and the gizmo always have an
            // origin.
            if (groundCheckPoint == null)
            {
                groundCheckPoint = transform;
            }
            selfColliders = GetComponentsInChildren<Collider>();

            // store original jump settings
            originalJumpForceUpMin = jumpForceUpMin;
            originalJumpForceUpMax = jumpForceUpMax;
            originalJumpForceForwardMin = jumpForceForwardMin;
            originalJumpForceForwardMax = jumpForceForwardMax;
            originalRotationForceMin = rotationForceMin;
            originalRotationForceMax = rotationForceMax;
            originalJumpIntervalMin = jumpIntervalMin;
            originalJumpIntervalMax = jumpIntervalMax;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The int overload of Random.Range excludes its upper bound, so the index is 0 to
            // fishMeshes.Length - 1; with three meshes it is 0, 1 or 2.
            NetworkfishSkinId = (byte)UnityEngine.Random.Range(0, fishMeshes.Length);
            // The float overload includes both bounds; with the defaults the fish lives between 28
            // and 31 seconds.
            NetworktimeToLive = UnityEngine.Random.Range(timeToLiveMin, timeToLiveMax);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (Service.Get(out LocalisationManager manager))
            {
                manager.OnLanguageChanged += OnLanguageChanged;
                // Called once right away so the tooltip string is filled even if the language
                // never changes later.
                OnLanguageChanged(manager.CurrentTranslator);
            }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            if (Service.Get(out LocalisationManager manager))
            {
                // Unsubscribes so the manager does not keep calling into a fish that has stopped
                // on this client.
                manager.OnLanguageChanged -= OnLanguageChanged;
            }
        }

        private void OnLanguageChanged(Translator translator)
        {
            _getOnTooltipStr = translator.Translate(getOnTooltipKey);
        }

        private void Start()
        {
            // Each peer records its own spawn time; despawn on the server and flashing on clients
            // are both measured from it.
            spawnTime = Time.time;
            if (isServer)
            {
                // Only the server drives jumps; clients see the motion through the synced physics
                // and the jump RPC.
                StartJumping();
            }
        }

        private void Update()
        {
            if (isClient && doTimeRemainingFlashing)
            {
                ClUpdateBlinking();
            }
        }

        private void ClUpdateBlinking()
        {
            if (isDestroying || fishSkinnedMeshRenderer == null)
            {
                return;
            }

            // Seconds left before the server despawns the fish, based on this client's spawnTime.
            float timeleft = spawnTime + timeToLive - Time.time;
            bool shouldIsBlink = timeleft < flashDuration && timeleft > 0f;
            if (shouldIsBlink)
            {
                float flicker = 0f;
                // Lit during the second half of each flicker period; with rate 0.25, 3.2 seconds
                // left gives remainder 0.2 > 0.125 so lit, while 3.1 gives 0.1 so dark.
                if (timeleft > 0f && (timeleft % flashFlickerRate) > (flashFlickerRate * .5f))
                {
                    flicker = 1f;
                }

                Color emissiveColor = flashEmissiveColor * flicker;
                // Reading materials on a renderer gives per-renderer material instances, so only
                // this fish's emission changes.
                for (int i = 0; i < fishSkinnedMeshRenderer.materials.Length; ++i)
                {
                    fishSkinnedMeshRenderer.materials[i].SetColor(EmissionColorId, emissiveColor);
                }
            }
            else if (isBlinking)
            {
                // Runs only on the frame flashing stops, clearing any lit emission once instead of
                // every frame.
                for (int i = 0; i < fishSkinnedMeshRenderer.materials.Length; ++i)
                {
                    fishSkinnedMeshRenderer.materials[i].SetColor(EmissionColorId, Color.black);
                }
            }
            isBlinking = shouldIsBlink;
        }

        /// <summary>
        /// Make the fish sluggish
        /// </summary>
        public void DisableAutoJumping()
        {
            // Scales the current values, so calling this twice compounds: defaults 5–10 become
            // 0.5–1 after one call and 0.05–0.1 after two.
            jumpForceUpMin *= 0.1f;
            jumpForceUpMax *= 0.1f;
            jumpForceForwardMin = 0;
            jumpForceForwardMax = 0;
            // Rotation forces stay as they are; only upward force, forward force and the interval
            // range change.
            jumpIntervalMin = 1f;
            jumpIntervalMax = 5f;
        }

        /// <summary>
        /// Revert to maximum jumpiness
        /// </summary>
        public void EnableAutoJumping()
        {
            // Restores every jump, rotation and interval value captured in Awake, whatever was
            // changed before.
            jumpForceUpMin = originalJumpForceUpMin;
            jumpForceUpMax = originalJumpForceUpMax;
            jumpForceForwardMin = originalJumpForceForwardMin;
            jumpForceForwardMax = originalJumpForceForwardMax;
            rotationForceMin = originalRotationForceMin;
            rotationForceMax = originalRotationForceMax;
            jumpIntervalMin = originalJumpIntervalMin;
            jumpIntervalMax = originalJumpIntervalMax;
        }

        private void LateUpdate()
        {
            if (isDestroying)
            {
                return;
            }

            if (IsBeingDriven)
            {
                // Resolves the driver from its net id when the cached pawn is missing or belongs
                // to a different id, for example on clients that did not run RpcOnStartDriving.
                if (currentDriver == null || currentDriver.netId != currentDriverNetId)
                {
                    if (NetworkClient.spawned.TryGetValue(currentDriverNetId, out NetworkIdentity driverIdentity))
                    {
                        currentDriver = driverIdentity.GetComponent<Pawn>();
                    }
                }

                if (currentDriver != null)
                {
                    if (isServer)
                    {
                        // destroy ourselves if player is too far away
                        if ((currentDriver.transform.position - transform.position).sqrMagnitude > 10000f)
                        {
                            NetworkServer.Destroy(gameObject);
                        }
                    }

                    // Seat height is 60% of the driver's capsule height times its x scale; a
                    // capsule of height 2 at scale 1 gives 1.2, minus 0.05 puts the pawn 1.15
                    // above the fish.
                    float capsuleHeight = (currentDriver.CapsuleCollider.height * 0.6f) * currentDriver.transform.localScale.x;
                    currentDriver.transform.position = transform.position + Vector3.up * capsuleHeight + Vector3.up * (-0.05f);
                    // Keeps the driver upright and copies only the fish's yaw, so the fish's pitch
                    // and roll from jumping do not tilt the rider.
                    currentDriver.transform.rotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
                }
            }
        }

        private void FixedUpdate()
        {
            // Runs on every peer so isJumping, landing animations and the air rotation loop all
            // see a current ground state.
            CheckGrounded();

            if (polymorphedEntityTransform != null)
            {
                polymorphedEntityTransform.position = transform.position;
            }

            // check lifecycle
            if (isServer && Time.time - spawnTime >= timeToLive)
            {
                NetworkServer.Destroy(gameObject);
            }
        }

        private void CheckGrounded()
        {
            Vector3 origin = groundCheckPoint.position;
            bool wasGrounded = isGrounded;
            isGrounded = CheckGroundInDirection(origin, Vector3.down);
            // Any successful ground check clears isJumping, which lets JumpRoutine start the next
            // jump.
            if (isGrounded && isJumping)
            {
                isJumping = false;
            }
            // Plays the landing animation only on the step the fish goes from airborne to
            // grounded.
            if (!wasGrounded && isGrounded && isClient)
            {
                landAnim.Play();
            }
        }

        private bool CheckGroundInDirection(Vector3 origin, Vector3 direction)
        {
            // Sphere cast from the ground point; only hits within groundCheckDistance on
            // groundLayer count.
            int collisions = Physics.SphereCastNonAlloc(origin, groundCheckRadius, direction, cachedGroundHits, groundCheckDistance, groundLayer);
            // A completely full buffer may have dropped hits, so it is doubled and the cast
            // repeated, at most 10 times; from 16 entries that allows up to 16384.
            for (int i = 0; collisions == cachedGroundHits.Length && i < 10; ++i)
            {
                Array.Resize(ref cachedGroundHits, cachedGroundHits.Length * 2);
                collisions = Physics.SphereCastNonAlloc(origin, groundCheckRadius, direction, cachedGroundHits, groundCheckDistance, groundLayer);
            }
            for (int i = 0; i < collisions; ++i)
            {
                RaycastHit hit = cachedGroundHits[i];
                // Trigger colliders never count as ground, and neither do the fish's own
                // colliders.
                if (!hit.collider.isTrigger)
                {
                    bool isSelf = false;
                    foreach (Collider col in selfColliders)
                    {
                        if (hit.collider == col)
                        {
                            isSelf = true;
                            break;
                        }
                    }
                    if (!isSelf)
                    {
                        // Clears the used entries so the buffer does not keep references to
                        // colliders after the check.
                        Array.Clear(cachedGroundHits, 0, collisions); // cleanup
                        return true;
                    }
                }
            }
            Array.Clear(cachedGroundHits, 0, collisions); // cleanup
            return false;
        }

        private void StartJumping()
        {
            // Stops any previous jump loop so only one JumpRoutine runs at a time.
            if (jumpCoroutine != null)
            {
                StopCoroutine(jumpCoroutine);
            }
            jumpCoroutine = StartCoroutine(JumpRoutine());
        }

        private IEnumerator JumpRoutine()
        {
            // Jumps right away if it can, then jumps again after each random wait between
            // jumpIntervalMin and jumpIntervalMax.
            if (isGrounded && !isJumping)
            {
                PerformJump();
            }
            while (true)
            {
                float waitTime = UnityEngine.Random.Range(jumpIntervalMin, jumpIntervalMax);
                yield return new WaitForSeconds(waitTime);

                // A jump is skipped, not delayed, if the fish is airborne when the wait ends; the
                // next try comes after another random wait.
                if (isGrounded)
                {
                    if (!isJumping)
                    {
                        PerformJump();
                    }
                }
            }
        }

        private void PerformJump()
        {
            if (fishRigidbody == null)
            {
                return;
            }

            // A grabbed fish makes no jumps, so it does not pull against whoever is holding it.
            if (isGrabbed)
            {
                return;
            }

            isJumping = true;

            // Random upward and forward impulses; after DisableAutoJumping the forward range is 0
            // to 0, so the fish hops straight up.
            float upForce = UnityEngine.Random.Range(jumpForceUpMin, jumpForceUpMax);
            Vector3 jumpVector = Vector3.up * upForce;
            float forwardForce = UnityEngine.Random.Range(jumpForceForwardMin, jumpForceForwardMax);
            jumpVector += transform.forward * forwardForce;
            // Impulse mode applies the whole force at once, scaled by the rigidbody's mass.
            fishRigidbody.AddForce(jumpVector, ForceMode.Impulse);

            StartCoroutine(RandomRotationInAir());

            // Called on the server, so every client plays the jump feedback for this fish.
            RpcOnPerformJump();
        }

        [ClientRpc]
        private void RpcOnPerformJump()
        {
            jumpAnim.Play();
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(jumpSfx, transform.position, 1, true, null, true);
            }
        }

        private IEnumerator RandomRotationInAir()
        {
            // Short delay so the fish can leave the ground first; if it is still grounded
            // afterwards the loop below never runs.
            yield return new WaitForSeconds(.1f);
            // Random spin speed with a random sign, so half of jumps turn left and half turn
            // right.
            float rotationAmount = UnityEngine.Random.Range(rotationForceMin, rotationForceMax);
            if (UnityEngine.Random.value < 0.5f)
            {
                rotationAmount = -rotationAmount;
            }
            while (!isGrounded)
            {
                Quaternion currentRotation = fishRigidbody.rotation;
                // Turns by rotationAmount per second scaled by the frame time; 100 with a 0.02
                // step gives 2 degrees each step.
                Quaternion rotationOffset = Quaternion.Euler(0, rotationAmount * Time.deltaTime, 0);
                Quaternion newRotation = currentRotation * rotationOffset;
                fishRigidbody.MoveRotation(newRotation);
                // Steps with the physics loop so MoveRotation lines up with rigidbody updates, and
                // stops once the fish lands.
                yield return new WaitForFixedUpdate();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Set first so LateUpdate, flashing and the teleport handler do nothing while teardown
            // runs.
            isDestroying = true;

            NetworkcurrentDriverNetId = 0;
            if (currentDriver != null)
            {
                uint pawnNetId = currentDriver.netId;
                if (isServer)
                {
                    currentDriver.OnTeleportedEvent -= HandleDriverTeleported;
                }
                if (isClient)
                {
                    // Clients run the end-driving cleanup directly here, so the local rider leaves
                    // the driving state and drops its input subscriptions.
                    OnEndDriving(pawnNetId);
                }
            }

            if (jumpCoroutine != null)
            {
                StopCoroutine(jumpCoroutine);
            }

            if (isServer && polymorphedNpc != null)
            {
                // Clears the polymorph flag on the NPC this fish replaced, on the server only.
                polymorphedNpc.IsPolymorphed = false;
                if (polymorphedNpc.npcToggler != null)
                {
                    // force toggle on to update reference
                    polymorphedNpc.npcToggler.Toggle(true);
                    polymorphedNpc.npcToggler.SvDisableNavigation(true);
                }
            }

            if (isClient && despawnVFX != null)
            {
                VfxManager.Instance.SpawnVfx(despawnVFX, transform.position, Quaternion.identity, null, 2f);
            }
        }

        public void HandleGrab(NetworkIdentity identity)
        {
            // Sends a command that stops the fish's motion on the server, then marks it grabbed so
            // PerformJump skips jumps.
            CmdSetGrabMass();
            NetworkisGrabbed = true;
        }

        [Command(requiresAuthority = false)]
        private void CmdSetGrabMass()
        {
            if (fishRigidbody == null)
            {
                return;
            }
            fishRigidbody.linearVelocity = Vector3.zero;
            fishRigidbody.angularVelocity = Vector3.zero;
        }

        public void ReleaseGrab(NetworkIdentity identity)
        {
            // Clearing the flag lets the next JumpRoutine cycle jump again.
            NetworkisGrabbed = false;
        }

        #region Driving
        /// <summary>
        /// Riding is refused when the identity is null, someone already rides, riding is disabled,
        /// or the identity has no Pawn.
        /// </summary>
        public override bool CanInteract(NetworkIdentity identity)
        {
            if (identity == null)
            {
                return false;
            }

            if (IsBeingDriven)
            {
                return false;
            }

            if (!allowRiding)
            {
                return false;
            }

            if (!identity.TryGetComponent(out Pawn pawn))
            {
                return false;
            }

            return true;
        }

        public override void Interact(NetworkIdentity identity)
        {
            if (!identity.TryGetComponent(out Pawn pawn))
            {
                return;
            }

            // Clients send a command with the pawn's net id; the server starts driving directly.
            if (!NetworkIdentity.isServer)
            {
                CmdStartDriving(pawn.netId);
                return;
            }

            StartDriving(pawn.netId);
        }

        [Command(requiresAuthority = false)]
        private void CmdStartDriving(uint pawnNetId)
        {
            StartDriving(pawnNetId);
        }

        [Server]
        private void StartDriving(uint pawnNetId)
        {
            // The server looks the pawn up again from its net id and rechecks CanInteract, so a
            // stale or duplicate request cannot replace an active driver.
            if (!NetworkServer.spawned.TryGetValue(pawnNetId, out NetworkIdentity identity))
            {
                return;
            }
            Pawn pawn = identity.GetComponent<Pawn>();
            if (pawn == null)
            {
                return;
            }
            if (!CanInteract(identity))
            {
                return;
            }

            NetworkcurrentDriverNetId = pawnNetId;
            currentDriver = pawn;
            // Unsubscribing before subscribing keeps the teleport handler from being added twice
            // to the same pawn.
            pawn.OnTeleportedEvent -= HandleDriverTeleported;
            pawn.OnTeleportedEvent += HandleDriverTeleported;

            // disable collisions between driver and fish
            Collider[] fishColliders = GetComponentsInChildren<Collider>();
            foreach (Collider fishCollider in fishColliders)
            {
                // Turns off collisions between the driver's capsule and each of the fish's
                // colliders so the rider does not push the fish.
                Physics.IgnoreCollision(pawn.CapsuleCollider, fishCollider, true);
            }

            PawnView pawnView = pawn.GetComponent<PawnView>();
            if (pawnView != null)
            {
                // Does the same for every collider of every PuppetMaster muscle on the ragdoll.
                foreach (Muscle muscle in pawnView.PuppetMaster.muscles)
                {
                    foreach (Collider muscleCollider in muscle.colliders)
                    {
                        foreach (Collider fishCollider in fishColliders)
                        {
                            Physics.IgnoreCollision(muscleCollider, fishCollider, true);
                        }
                    }
                }
            }

            // Tells all clients about the new driver, and the driver's own client takes over
            // control.
            RpcOnStartDriving(pawnNetId);
        }

        [ClientRpc]
        private void RpcOnStartDriving(uint pawnNetId)
        {
            if (!NetworkClient.spawned.TryGetValue(pawnNetId, out NetworkIdentity identity))
            {
                return;
            }

            Pawn pawn = identity.GetComponent<Pawn>();
            if (pawn == null)
            {
                return;
            }

            currentDriver = pawn;

            // sync the driving state even if we're not the driver
            NetworkcurrentDriverNetId = pawnNetId;

            if (pawn.isLocalPlayer)
            {
                // Initializes the fish movement controller only when it has no controller, so a
                // second start does not overwrite an active one.
                if (fishMoveController != null && !fishMoveController.HasController)
                {
                    fishMoveController.enabled = true;
                    fishMoveController.Initialize(pawn);
                }
                pawn.ControllerStateMachine.EnqueueTransition<ControllerDrivingState>();
                // The interact key now ends the ride, and any later state change is checked by
                // HandleDriverStateChanged.
                pawn.InputProvider.OnInteractE += HandleStopDriving;
                pawn.ControllerStateMachine.OnStateChange += HandleDriverStateChanged;
            }
        }

        private void HandleStopDriving(bool pressed, bool holding, InputProvider input)
        {
            // Reacts only to a fresh press that is not a hold.
            if (pressed && !holding && currentDriver != null)
            {
                // Clears the local id and controller right away so this client stops steering
                // before the server answers.
                NetworkcurrentDriverNetId = 0;
                if (fishMoveController != null && fishMoveController.HasController && fishMoveController.ControllingPawn == currentDriver)
                {
                    fishMoveController.ClearController();
                    fishMoveController.enabled = false;
                }
                CmdEndDriving(currentDriver.netId);
            }
        }

        private void HandleDriverStateChanged(ControllerState oldState, ControllerState newState)
        {
            if (currentDriver == null)
            {
                return;
            }

            // detect if the pawn is no longer driving
            if (!(newState is ControllerDrivingState))
            {
                Debug.Log("Pawn entered non-driving state, ending driving");
                CmdEndDriving(currentDriver.netId);
            }
        }

        [Server]
        private void HandleDriverTeleported()
        {
            if (isDestroying)
            {
                return;
            }

            // A teleported driver is taken off the fish, because LateUpdate would otherwise pull
            // it back onto the fish.
            if (currentDriver != null)
            {
                EndDriving(currentDriver.netId);
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdEndDriving(uint pawnNetId)
        {
            EndDriving(pawnNetId);
        }

        [Server]
        private void EndDriving(uint pawnNetId)
        {
            // Removes the teleport handler only if the pawn is still spawned; the ride state below
            // is cleared anyway.
            if (NetworkServer.spawned.TryGetValue(pawnNetId, out NetworkIdentity identity) && identity.TryGetComponent(out Pawn pawn))
            {
                pawn.OnTeleportedEvent -= HandleDriverTeleported;
            }

            NetworkcurrentDriverNetId = 0;
            if (fishMoveController != null && currentDriver != null && fishMoveController.HasController && fishMoveController.ControllingPawn == currentDriver)
            {
                fishMoveController.ClearController();
                fishMoveController.enabled = false;
            }
            currentDriver = null;
            // Sends the pawn id, not the cleared currentDriver, so clients can still find the pawn
            // for cleanup.
            RpcOnEndDriving(pawnNetId);
        }

        [ClientRpc]
        private void RpcOnEndDriving(uint pawnNetId)
        {
            OnEndDriving(pawnNetId);
        }

        /// <summary>
        /// Shared by RpcOnEndDriving and the client path of OnDestroy, so it uses pawnNetId because
        /// currentDriver may already be null.
        /// </summary>
        private void OnEndDriving(uint pawnNetId)
        {
            if (fishMoveController != null && currentDriver != null && fishMoveController.HasController && fishMoveController.ControllingPawn == currentDriver)
            {
                fishMoveController.ClearController();
                fishMoveController.enabled = false;
            }
            NetworkcurrentDriverNetId = 0;
            currentDriver = null;

            if (NetworkClient.spawned.TryGetValue(pawnNetId, out NetworkIdentity identity) && identity.TryGetComponent(out Pawn pawn) && pawn.isLocalPlayer)
            {
                // Switches to the default state only while still driving, which avoids an extra
                // transition when a state change triggered the end.
                if (pawn.ControllerStateMachine.CurrentState is ControllerDrivingState)
                {
                    pawn.ControllerStateMachine.TransitionDefaultState();
                }
                // Removes the handlers added in RpcOnStartDriving so the key and state machine no
                // longer call into this fish.
                pawn.InputProvider.OnInteractE -= HandleStopDriving;
                pawn.ControllerStateMachine.OnStateChange -= HandleDriverStateChanged;
            }
        }
        #endregion

        public override void ShowTooltip(NetworkIdentity identity)
        {
            if (allowRiding)
            {
                // With riding allowed the interact prompt uses the translated get-on string and is
                // enabled by CanInteract; the grab prompt depends on IsGrabable.
                uiTooltip.ShowTooltip(_getOnTooltipStr, InputTarget.Interact, CanInteract(identity), false, uiTooltip.DefaultGrabStr, InputTarget.Fire, IsGrabable, false, null, InputTarget.Use, true);
            }
            else
            {
                // With riding disabled only the grab prompt text is given, enabled by IsGrabable.
                uiTooltip.ShowTooltip(uiTooltip.DefaultGrabStr, InputTarget.Fire, IsGrabable, false, null, InputTarget.Fire, true, false, null, InputTarget.Use, true);
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (fishRigidbody == null)
            {
                return;
            }

            Vector3 velocity = fishRigidbody.linearVelocity;
            // Only fast impacts count; at the default threshold of 5, a fish moving at exactly 5
            // does no damage.
            if (velocity.magnitude <= damageVelocityThreshold)
            {
                return;
            }

            if (collision.gameObject.TryGetComponent(out NetworkPhysicsPropDestroy destructable))
            {
                // Damage is cast to int and truncated, so 10.9 would deal 10.
                destructable.ApplyDamage((int)fishDamage);
                if (collision.gameObject.TryGetComponent(out Rigidbody rb))
                {
                    // Pushes the hit body away from the fish, opposite the first contact's normal,
                    // with the set impulse.
                    Vector3 forceDirection = collision.contacts[0].normal * -1;
                    rb.AddForce(forceDirection * fishImpactForce, ForceMode.Impulse);
                }
            }
        }

        private void OnFishSkinIdChanged(byte oldValue, byte newValue)
        {
            // Without meshes the server still assigns index 0, so the hook returns early to avoid
            // indexing an empty array.
            if (fishMeshes.Length == 0)
            {
                return;
            }
            if (fishSkinnedMeshRenderer != null)
            {
                // Sets sharedMesh so the renderer uses the mesh asset itself, shared with other
                // renderers.
                fishSkinnedMeshRenderer.sharedMesh = fishMeshes[newValue];
            }
        }

        private void OnDrawGizmosSelected()
        {
            if (groundCheckPoint != null)
            {
                // Editor-only drawing: green when grounded, red otherwise, with the ray as long as
                // groundCheckDistance.
                Gizmos.color = isGrounded ? Color.green : Color.red;
                Gizmos.DrawRay(groundCheckPoint.position, Vector3.down * groundCheckDistance);
            }
        }
    }
}
