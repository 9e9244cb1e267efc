/*
 * Lets a caster take over a networked physics prop and steer it. On activation the server records
 * the start time and asks the caster's client to spherecast from its own view. The client sends
 * back a possess command or a fizzle command. The server rechecks the prop, sets isCasting and
 * calls SpawnObject, and OnObjectInitialized binds the spawned MimicProp to the prop and ties the
 * caster pawn to it. While casting, the local client forwards move, jump, camera and exit input
 * through caster-checked commands, and the server writes the prop's rigidbody in FixedUpdate.
 * Timeout, death, extraction or exit input end the spell, and OnSpellDeactivate undoes the caster
 * changes and destroys the spawned object.
 */
using UnityEngine;
using FMODUnity;
using Mirror;

namespace ZALVIFEN
{
    /// <summary>
    /// Spell that allows casters to possess a prop on server.
    /// The caster follows the possessed prop. Requires a MimicProp as the spawned object.
    /// Possessed props can move/jump around and can be stopped by input.
    /// </summary>
    public class MimicPossessionSpell : SpawnableObjectSpell<MimicProp>
    {
        #region Configuration - Possession

        /// <summary>
        /// Measured against lastExitAttemptTime, which is set only when casting starts on the local
        /// client. An interact press sooner than this after the start does nothing, and the press
        /// is not remembered for later.
        /// </summary>
        [Header("Possession")]
        [Tooltip("Minimum duration to allow exit from state")]
        [SerializeField] private float exitMinDuration = 0.5f;

        /// <summary>
        /// Checked in Update against castStartTime. That time is set at activation, not when the
        /// prop is taken, so the client raycast round trip also counts toward this limit.
        /// </summary>
        [Tooltip("Maximum duration before spell automatically ends")]
        [SerializeField] private float maxDuration = 8f;

        #endregion

        #region Configuration - Targeting

        /// <summary>
        /// The server's reach check adds sphereCastRadius to this value, so with the defaults a
        /// prop up to 20 + 0.5 = 20.5 units away passes.
        /// </summary>
        [Header("Targeting Settings")]
        [SerializeField] private float maxPossessDistance = 20f;
        [SerializeField] private float sphereCastRadius = 0.5f;
        [SerializeField] private LayerMask possessableLayer = ~0;
        [SerializeField] private LayerMask wallLayer = ~0;

        #endregion

        #region Configuration - Movement

        [Header("Movement Settings")]
        [SerializeField] private float jumpForce = 8f;
        [SerializeField] private float moveSpeed = 5f;
        /// <summary>
        /// Both movement and jumping need the rigidbody mass to be strictly below this. With the
        /// default, a prop of mass 11 or more can be possessed but never moves under input.
        /// </summary>
        [SerializeField] private float maxMass = 11f;

        #endregion

        #region Parent Spell Configuration

        [Header("Parent Spell")]
        [SerializeField] private Spell parentSpell;

        #endregion

        #region Visual Effects

        [Header("Visual Effects")]
        [SerializeField] private GameObject startVfx;
        /// <summary>
        /// Spawned at the caster's position when possession begins. startVfx is spawned at the prop
        /// instead and is parented to it.
        /// </summary>
        [SerializeField] private GameObject posessVfx;
        [SerializeField] private EventReference posessSfx;
        [SerializeField] private GameObject fizzleVFX;
        [SerializeField] private EventReference fizzleSfx;
        [SerializeField] private EventReference jumpSfx;

        #endregion

        #region State Properties

        public override bool IsInstantCast => true;

        #endregion

        #region Private Fields

        /// <summary>
        /// Set when casting starts, on the local client only, and read by TryExitSpell for the
        /// minimum exit delay.
        /// </summary>
        private float lastExitAttemptTime;
        /// <summary>
        /// Server-side. It feeds the maxDuration timeout.
        /// </summary>
        private float castStartTime;
        /// <summary>
        /// Written on the local client by HandleInputMove and on the server by CmdSetMovementInput.
        /// Only the server's copy drives the prop.
        /// </summary>
        private float currentInputMagnitude = 0f;
        private Vector3 currentMoveDirection = Vector3.zero;
        /// <summary>
        /// Server-side, flattened camera axes received through CmdSetCameraDirection. They stay at
        /// the world axes until the first update arrives.
        /// </summary>
        private Vector3 currentCameraForward = Vector3.forward;
        private Vector3 currentCameraRight = Vector3.right;
        /// <summary>
        /// Set on the server in OnObjectInitialized and on every client in RpcOnPossessBegin, and
        /// cleared in RpcOnPossessEnd.
        /// </summary>
        private Rigidbody cachedRigidbody;
        private float lastJumpTime = 0f;
        /// <summary>
        /// Seconds between accepted jumps on the server. lastJumpTime advances only when a jump is
        /// actually applied.
        /// </summary>
        private float jumpCooldown = 0.5f;
        /// <summary>
        /// Carries the validated prop from CmdPossessTarget to OnObjectInitialized. It is cleared
        /// at deactivation.
        /// </summary>
        private NetworkIdentity targetPropIdentity;
        /// <summary>
        /// True only between activation and the first possess or fizzle command. This makes the
        /// server accept at most one target per activation.
        /// </summary>
        private bool awaitingPossessTarget;

        /// <summary>
        /// The local client's record of the camera axes last sent to the server. It is reset to the
        /// world axes at cast start and stop, so the first physics step usually sends fresh values.
        /// </summary>
        Vector3 lastSentCameraForward = Vector3.forward;
        Vector3 lastSentCameraRight = Vector3.right;
        /// <summary>
        /// Compared against the Euclidean distance between unit vectors. 0.01 is roughly a 0.57
        /// degree turn before a new direction is sent.
        /// </summary>
        float cameraDirectionThreshold = 0.01f;
        
        /// <summary>
        /// Resolved on clients in RpcOnPossessBegin. FollowTarget does nothing while it is null.
        /// </summary>
        private MimicProp mimicProp;

        #endregion

        #region Public Methods Override

        /// <summary>
        /// Both this spell and parentSpell, when one is assigned, must be idle, off cooldown,
        /// initialized and have a caster. The parent also needs at least one charge unless its
        /// charges are infinite. Charges are only checked here, never spent.
        /// </summary>
        public override bool CanCast()
        {
            // check parent spell
            if (parentSpell != null)
            {
                if (parentSpell.IsCasting || parentSpell.IsOnCooldown || !parentSpell.IsInitialized || parentSpell.CasterIdentity == null)
                {
                    return false;
                }
                // check charges only if parent spell doesn't have infinite charges
                if (!parentSpell.HasInfiniteCharges && parentSpell.CurrentCharges < 1)
                {
                    return false;
                }
            }

            // check self INSTANTCAST
            if (isCasting || IsOnCooldown || !isInitialized || CasterIdentity == null)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Runs the shared setup and then defers the choice of target to the caster's client. The
        /// cast effect RPC goes out before any target is known.
        /// </summary>
        public override void OnSpellActivate()
        {
            // Set cast start time and await the target (server only)
            if (isServer)
            {
                castStartTime = Time.time;
                awaitingPossessTarget = true;
            }

            GetSpawnPositionRotation(out var spawnPosition, out var spawnRotation);
            RpcPlayEffect(SpellEffectType.Cast, spawnPosition, spawnRotation);

            // on the server ask the caster's client to find the prop to possess
            if (isServer && casterIdentity != null)
            {
                NetworkConnection target = casterIdentity.connectionToClient;
                // The connection is read into a local before the lambda, so the deferred TargetRpc
                // goes to the connection captured at activation.
                AfterServerUpdate(() => TargetRpcSpellActivate(target));
            }
        }

        /// <summary>
        /// Runs only on the caster's client, so the search uses that client's own look origin and
        /// aim. A miss also clears the parent spell's casting flag before reporting the fizzle.
        /// </summary>
        [TargetRpc]
        private void TargetRpcSpellActivate(NetworkConnection target)
        {
            if (casterPawn == null)
            {
                return;
            }

            // Do client-side raycast from the caster's view
            Vector3 origin = casterPawn.LookOrigin;
            Vector3 direction = casterPawn.Blackboard.AimDirection;

            NetworkIdentity hitNetworkIdentity = FindValidPossessTarget(origin, direction, casterPawn.netIdentity);
            if (hitNetworkIdentity != null)
            {
                CmdPossessTarget(hitNetworkIdentity);
            }
            else
            {
                // no valid target
                if (parentSpell != null)
                {
                    parentSpell.CmdSetCasting(false);
                }

                CmdFizzled();
            }
        }

        /// <summary>
        /// Casts a cascading spherecast to find valid possessable target. assumes only one prop is extremely close and aligned to the caster.
        /// </summary>
        private NetworkIdentity FindValidPossessTarget(Vector3 rayOrigin, Vector3 rayDirection, NetworkIdentity casterIdentity)
        {
            // The search length starts at the full reach and is shortened to the first wall hit.
            // For example, a wall hit at 7 units limits the sphere sweep to 7 units, so props
            // behind it are never found.
            float checkDistance = maxPossessDistance;

            // Check for wall collision and use the closer distance
            RaycastHit wallHit;
            if (Physics.Raycast(rayOrigin, rayDirection, out wallHit, maxPossessDistance, wallLayer, QueryTriggerInteraction.Ignore))
            {
                // Wall is present, limit the maximum distance to the wall hit
                checkDistance = wallHit.distance;
            }

            // Check for possessable props with modified distance
            var sphereHits = Physics.SphereCastAll(rayOrigin, sphereCastRadius, rayDirection, checkDistance, possessableLayer, QueryTriggerInteraction.Ignore);

            // SphereCastAll returns hits in no guaranteed order, hence the sort that follows. Hits
            // that already overlap the sphere at the origin report distance 0 and sort first.
            if (sphereHits.Length == 0)
            {
                return null;
            }

            // Sort by distance - we only want the closest valid target
            System.Array.Sort(sphereHits, (a, b) => a.distance.CompareTo(b.distance));

            // Find the first valid possessable object (there should only be maximum one valid object due to being close line cast and due to restriction of props not overlapping)
            foreach (var hit in sphereHits)
            {
                // Check if it's not an ignore collision object
                if (hit.collider.CompareTag("IgnoreCollision"))
                {
                    continue;
                }

                // Check if it's not ourselves or a child of ourselves
                if (casterPawn != null && hit.collider.transform.IsChildOf(casterPawn.transform))
                {
                    continue;
                }

                // Must have NetworkIdentity directly on the object it hit.
                NetworkIdentity propNetworkIdentity = hit.collider.GetComponent<NetworkIdentity>();
                if (propNetworkIdentity == null)
                {
                    // Check parents only as fallback
                    propNetworkIdentity = hit.collider.GetComponentInParent<NetworkIdentity>();
                    if (propNetworkIdentity == null)
                    {
                        continue;
                    }
                }

                // Check for immovable tag
                TaggableObject taggableObj;
                // Tags are read from the object that has the identity, not from the collider that
                // was hit.
                if (propNetworkIdentity.TryGetComponent(out taggableObj) && taggableObj.HasTag(TagReferences.ImmovableTag))
                {
                    continue;
                }

                // Check if the netIdentity is not ourselves
                if (propNetworkIdentity == casterIdentity)
                {
                    continue;
                }

                // Check if it's not a pawn or npc
                Pawn hitPawn;
                NpcBehaviour hitNpc;
                if (propNetworkIdentity.TryGetComponent(out hitPawn) ||
                    propNetworkIdentity.TryGetComponent(out hitNpc))
                {
                    continue;
                }
                
                // If it has NetworkPhysicsPropDestroy, it's a valid target
                NetworkPhysicsPropDestroy netPropDestroy;
                // The first sorted hit that passes every filter and carries
                // NetworkPhysicsPropDestroy is returned. Any later hits are not examined.
                if (propNetworkIdentity.TryGetComponent(out netPropDestroy))
                {
                    return propNetworkIdentity;
                }
                else
                {
                    // Skip props without required component
                    Debug.Log($"Ignoring object without valid component: {propNetworkIdentity.gameObject.name}");
                    continue;
                }
            }

            return null; // No valid target found
        }


        /// <summary>
        /// Any client may call this because authority is not required, so the sender is checked
        /// against the caster's connection.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdPossessTarget(NetworkIdentity targetProp, NetworkConnectionToClient sender = null)
        {
            if (casterIdentity == null || !IsCasterConnection(sender) || !awaitingPossessTarget)
            {
                return;
            }
            // Cleared before the null and validity checks. A null or rejected prop therefore still
            // uses up this activation's single attempt, and later possess commands are ignored.
            awaitingPossessTarget = false;

            if (targetProp == null)
            {
                Debug.LogWarning("Target prop is null");
                return;
            }

            // The server repeats the component and tag rules here instead of relying on the
            // client's filtering, and adds a reach check.
            if (!IsValidPossessTarget(targetProp))
            {
                return;
            }
            
            targetPropIdentity = targetProp;
            
            // Setting isCasting is what lets Update apply the timeout and death checks.
            isCasting = true;
            
            // Spawn the mimic prop on the server
            SpawnObject();
        }

        /// <summary>
        /// Mirrors the client's component and tag filters but not the wall limit or the
        /// IgnoreCollision tag. It returns false when casterPawn is null.
        /// </summary>
        private bool IsValidPossessTarget(NetworkIdentity targetProp)
        {
            if (casterPawn == null || targetProp == casterIdentity
                || !targetProp.TryGetComponent<NetworkPhysicsPropDestroy>(out _)
                || targetProp.TryGetComponent<Pawn>(out _)
                || targetProp.TryGetComponent<NpcBehaviour>(out _)
                || (targetProp.TryGetComponent<TaggableObject>(out var taggable) && taggable.HasTag(TagReferences.ImmovableTag)))
            {
                return false;
            }

            return IsWithinReach(targetProp, maxPossessDistance + sphereCastRadius);
        }

        /// <summary>
        /// Server-side binding of the spawned MimicProp to the chosen prop. It also sets up the
        /// caster pawn to ride along with the prop.
        /// </summary>
        [Server]
        protected override void OnObjectInitialized(MimicProp spawnable)
        {
            if (targetPropIdentity == null)
            {
                Debug.LogError("Target prop identity is null during initialization");
                return;
            }
            
            // Set recent interactor
            if (targetPropIdentity.TryGetComponent<ValuableObject>(out var valuableObject))
            {
                // Credits the caster as the prop's most recent interactor when the prop is a
                // ValuableObject.
                valuableObject.SetAndPropagateRecentInteractor(casterIdentity.netId);
            }
            
            // Set the prop to the target
            spawnable.SetProp(targetPropIdentity);

            spawnable.onlyDestroyValuableObject = true;
            
            // Cache rigidbody reference
            cachedRigidbody = spawnable.CurrentProp.GetComponent<Rigidbody>();
            
            // Common setup
            casterPawn.NotifyTeleported();
            // Increments lock counts rather than setting flags. OnSpellDeactivate decrements these
            // same two counts.
            casterPawn.Hurtbox.SvIncreaseInvulnerableLocks();
            casterPawn.Blackboard.IsHidingLocks++;
            
            // Collisions are turned off between the caster capsule and every collider under the
            // prop. The caster is kept 0.5 units above the prop, and without this it would collide
            // with it.
            Collider[] colliders = spawnable.CurrentProp.GetComponentsInChildren<Collider>();
            foreach (var collider in colliders)
            {
                Physics.IgnoreCollision(casterPawn.CapsuleCollider, collider, true);
            }
            
            // ignore collision with all the ragdoll bones
            PawnView pawnView = casterIdentity.GetComponent<PawnView>();
            if (pawnView != null)
            {
                // The same collision exclusion is applied to each ragdoll muscle collider against
                // each prop collider.
                foreach (var muscles in pawnView.PuppetMaster.muscles)
                {
                    foreach (var ragdollPart in muscles.colliders)
                    {
                        foreach (var collider in colliders)
                        {
                            Physics.IgnoreCollision(ragdollPart, collider, true);
                        }
                    }
                }
            }
            
            casterPawn.IsPolymorphed = true;
            // Make caster follow the prop
            casterPawn.PolymorphFollower = spawnable.CurrentProp.transform;
            
            // The caster, prop and MimicProp are passed as netIds, and each client looks them up
            // in its own spawned table.
            RpcOnPossessBegin(casterIdentity.netId, spawnable.CurrentProp.netId, spawnable.GetComponent<NetworkIdentity>().netId);
        }

        /// <summary>
        /// Server-side teardown. With finite charges, possession drains all remaining parent
        /// charges, and the parent is deactivated before the base class.
        /// </summary>
        [Server]
        public override void OnSpellDeactivate()
        {
            // Clean up caster
            if (parentSpell != null && !parentSpell.HasInfiniteCharges)
            {
                parentSpell.SetCurrentCharges(0);
            }
            if (parentSpell != null)
            {
                parentSpell.ResetChargeCostUpdateIntervalOverride();
            
                parentSpell.OnSpellDeactivate();
            }
            base.OnSpellDeactivate();

            casterPawn.Hurtbox.SvDecreaseInvulnerableLocks();
            casterPawn.Blackboard.IsHidingLocks--;
            
            // Clean up the spawned prop
            {
                // The prop's invincible flag is cleared before the spawned object's OnSpellEnded
                // runs and the object is network-destroyed.
                if (activeSpawnedObject != null)
                {
                    if (activeSpawnedObject.CurrentProp != null)
                    {
                        var physicsPropDestroy = activeSpawnedObject.CurrentProp.GetComponent<NetworkPhysicsPropDestroy>();
                        if (physicsPropDestroy != null)
                        {
                            physicsPropDestroy.invincible = false;
                        }
                    }
                
                    // Call base cleanup for the spawned object
                    activeSpawnedObject.OnSpellEnded();
                
                    // Destroy the network object
                    NetworkServer.Destroy(activeSpawnedObject.gameObject);
                }
            }
            // The follower is cleared before the end RPC, and the polymorph flag only after it.
            casterPawn.PolymorphFollower = null;
            
            RpcOnPossessEnd(casterIdentity.netId);

            casterPawn.IsPolymorphed = false;
            targetPropIdentity = null;
        }

        /// <summary>
        /// On the server while casting, timeout takes priority. Otherwise the caster being dead or
        /// extracted stops the spell, and the else-if means StopSpell runs at most once per frame.
        /// </summary>
        public override void Update()
        {
            base.Update();

            if (isServer)
            {
                if (isCasting)
                {
                    // Check for max duration timeout
                    if (Time.time - castStartTime >= maxDuration)
                    {
                        StopSpell();
                    }
                    // Check if caster died or entered void
                    else if (casterPawn != null && (casterPawn.IsDead || casterPawn.IsExtracted))
                    {
                        StopSpell();
                    }
                }
            }
        }
        
        #endregion

        #region Physics Methods

        /// <summary>
        /// Runs on every instance. Only the caster's local client sends camera updates, every
        /// instance repositions the caster, and only the server moves the prop.
        /// </summary>
        private void FixedUpdate()
        {
            
            // Update camera direction while casting
            if (isClient && casterIdentity != null && casterIdentity.isLocalPlayer && isCasting)
            {
                // Update camera directions
                UpdateCameraDirection();
            }
            
            FollowTarget();
            
            if (!isServer)
            {
                return;
            }
            
            // Apply movement to the prop
            if (activeSpawnedObject != null && activeSpawnedObject.CurrentProp != null)
            {
                // Nothing is written when there is no input, so the prop then keeps whatever
                // velocity physics gives it.
                if (currentInputMagnitude > 0f && cachedRigidbody != null && cachedRigidbody.mass < maxMass)
                {
                    // Calculate movement relative to camera
                    Vector3 cameraAlignedMove = currentCameraRight * currentMoveDirection.x + 
                                                currentCameraForward * currentMoveDirection.z;
                    
                    // Maintain y velocity, and be specific about exact achieved speed.
                    cameraAlignedMove.Normalize();
                    Vector3 originalVelocity = cachedRigidbody.linearVelocity;
                    Vector3 moveForce = cameraAlignedMove * moveSpeed;
                    // Only horizontal velocity is overwritten. Vertical velocity is kept so
                    // gravity and jump impulses still act.
                    cachedRigidbody.linearVelocity = new Vector3(moveForce.x, originalVelocity.y, moveForce.z);
                }
            }
        }
        
        /// <summary>
        /// Repeats the follow on clients after the frame's Update-stage changes, so the caster
        /// matches the prop's transform before rendering.
        /// </summary>
        private void LateUpdate()
        {
            if (isClient)
            {
                FollowTarget();
            }
        }
        
        /// <summary>
        /// Keeps the caster 0.5 units above the MimicProp's position. It has no effect wherever
        /// RpcOnPossessBegin has not set mimicProp.
        /// </summary>
        private void FollowTarget()
        {
            if (mimicProp != null && casterIdentity != null)
            {
                casterIdentity.transform.position = mimicProp.transform.position + Vector3.up * 0.5f;
            }
        }
        
        #endregion

        #region RPCs
    
        /// <summary>
        /// Each client resolves the three netIds separately. Any identity not yet spawned locally
        /// simply skips its part of the setup.
        /// </summary>
        [ClientRpc]
        private void RpcOnPossessBegin(uint casterNetId, uint propNetId, uint followNetId)
        {
            // get cached rigidbody from the prop
            if (NetworkClient.spawned.TryGetValue(propNetId, out NetworkIdentity propIdentity))
            {
                cachedRigidbody = propIdentity.GetComponent<Rigidbody>();
                // Interpolation is switched on only on the server instance, and RpcOnPossessEnd
                // reverts it there.
                if (cachedRigidbody != null && isServer)
                {
                    cachedRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                }
            
                // Spawn vfx
                if (CasterIdentity != null)
                {
                    VfxManager.Instance.SpawnVfx(posessVfx, CasterIdentity.transform.position, CasterIdentity.transform.rotation, null, 2f);
                }
                VfxManager.Instance.SpawnVfx(startVfx, propIdentity.transform.position, propIdentity.transform.rotation, propIdentity.transform, 2f);
                // Play sound effect (also the VO)
                if (Service.Get<AudioManager>(out var audioManager))
                {
                    audioManager.PlayEvent(posessSfx, propIdentity.transform.position, 1f, true);
                }

                // disable any action mechanics on the prop
                if (propIdentity.TryGetComponent<NetworkPuppetProp>(out var puppetProp))
                {
                    // Adds a handler that answers false to every CanUseAction query on the prop.
                    puppetProp.CanUseAction += (networkIdentity, prop) => false;
                }
            }
            
            // get the follow transform, likely the prop
            if (NetworkClient.spawned.TryGetValue(followNetId, out NetworkIdentity followIdentity))
            {
                 mimicProp = followIdentity.GetComponent<MimicProp>();
            }
            
            // Handle local player camera target switching and nametag height adjustment
            if (NetworkClient.spawned.TryGetValue(casterNetId, out NetworkIdentity casterNetIdentity))
            {
                var pawn = casterNetIdentity.GetComponent<Pawn>();
                if (pawn != null)
                {
                    // lower the name tag by 0.5f + 0.5f (for the pawn y positioning thus -1f
                    pawn.View.NameHeightOffsetModifier = -1f;
                    
                    // Only the client with view authority over the caster pawn moves its camera.
                    // It follows the MimicProp, or the prop itself if the MimicProp isn't spawned
                    // locally.
                    if (pawn.HasViewAuthority && CameraManager.Instance != null)
                    {
                        if (NetworkClient.spawned.TryGetValue(followNetId, out NetworkIdentity followTargetIdentity))
                        {
                            CameraManager.Instance.SetFollowTarget(followTargetIdentity.transform);
                        }
                        else
                        {
                            if (propIdentity != null)
                            {
                                CameraManager.Instance.SetFollowTarget(propIdentity.transform);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clearing mimicProp stops FollowTarget on this instance. The input fields are zeroed so
        /// no leftover movement applies.
        /// </summary>
        [ClientRpc]
        private void RpcOnPossessEnd(uint casterNetId)
        {
            if (cachedRigidbody != null && isServer)
            {
                cachedRigidbody.interpolation = RigidbodyInterpolation.None;
            }
            
            // reset variables
            mimicProp = null;
            cachedRigidbody = null;
            currentInputMagnitude = 0f;
            currentMoveDirection = Vector3.zero;
        }

        /// <summary>
        /// Acts only on the caster's local client. Start subscribes and stop unsubscribes the same
        /// method groups, so the handlers match and are removed. Jump, crouch and use all route to
        /// a jump.
        /// </summary>
        protected override void OnIsCastingChanged(bool oldValue, bool newValue)
        {
            if (casterIdentity == null || !casterIdentity.isLocalPlayer)
            {
                return;
            }
            
            if (newValue)
            {
                // Casting started
                lastExitAttemptTime = Time.time;
                currentInputMagnitude = 0f;
                currentMoveDirection = Vector3.zero;
                lastSentCameraForward = Vector3.forward;
                lastSentCameraRight = Vector3.right;

                // Subscribe to input
                InputProvider inputs = Pawn.LocalInstance.GetComponent<InputProvider>();
                inputs.OnMoveE += HandleInputMove;
                inputs.OnJumpE += HandleInput;
                inputs.OnCrouchE += HandleInput;
                inputs.OnUseE += HandleInput;
                inputs.OnInteractE += HandleInteractInput;

            }
            else
            {
                // Casting stopped
                currentInputMagnitude = 0f;
                currentMoveDirection = Vector3.zero;
                lastSentCameraForward = Vector3.forward;
                lastSentCameraRight = Vector3.right;   

                // Unsubscribe from input
                InputProvider inputs = Pawn.LocalInstance.GetComponent<InputProvider>();
                inputs.OnMoveE -= HandleInputMove;
                inputs.OnJumpE -= HandleInput;
                inputs.OnCrouchE -= HandleInput;
                inputs.OnUseE -= HandleInput;
                inputs.OnInteractE -= HandleInteractInput;
            }
        }
        
        /// <summary>
        /// Update camera direction and send to server if changed significantly
        /// </summary>
        private void UpdateCameraDirection()
        {
            Pawn pawnToUse = casterPawn;
            
            // If casterPawn is null, try to find the local player's pawn
            if (pawnToUse == null && casterIdentity != null)
            {
                pawnToUse = casterIdentity.GetComponent<Pawn>();
            }
            
            if (pawnToUse != null && pawnToUse.PawnCamera != null && pawnToUse.PawnCamera.camTransform != null)
            {
                Vector3 currentCameraDir = pawnToUse.PawnCamera.camTransform.forward;
                Vector3 currentCameraRightDir = pawnToUse.PawnCamera.camTransform.right;
                
                
                // Ignore vertical component
                currentCameraDir.y = 0;
                currentCameraRightDir.y = 0;
                currentCameraDir.Normalize();
                currentCameraRightDir.Normalize();
                
                // Check if camera direction changed significantly
                float forwardDot = Vector3.Distance(currentCameraDir, lastSentCameraForward);
                float rightDot = Vector3.Distance(currentCameraRightDir, lastSentCameraRight);

                if (forwardDot > cameraDirectionThreshold || rightDot > cameraDirectionThreshold)
                {
                    // Camera direction changed significantly, send to server
                    lastSentCameraForward = currentCameraDir;
                    lastSentCameraRight = currentCameraRightDir;
                    CmdSetCameraDirection(currentCameraDir, currentCameraRightDir);
                }
            }
           
        }
        #endregion
        #region Input Handling
        
        /// <summary>
        /// Every move event is sent to the server. A deadzone of 0.1 magnitude is applied both here
        /// and again in CmdSetMovementInput, so an input of magnitude 0.05 becomes zero.
        /// </summary>
        private void HandleInputMove(Vector3 moveInput, InputProvider input)
        {
            currentMoveDirection = moveInput;
            currentInputMagnitude = moveInput.magnitude;
            
            // Ignore small movements to modify behavior
            if (moveInput.magnitude < 0.1f)
            {
                currentInputMagnitude = 0f;
                currentMoveDirection = Vector3.zero;
            }
            
            CmdSetMovementInput(moveInput);
        }

        /// <summary>
        /// Acts on press only. A release, which arrives as false, is ignored.
        /// </summary>
        private void HandleInput(bool inputValue, InputProvider input)
        {
            if (inputValue)
            {
                CmdJump();
            }
        }
        
        private void HandleInteractInput(bool interactInput, bool isHolding, InputProvider input)
        {
            // Try to exit spell if minimum duration has passed
            TryExitSpell();
        }
        
        #endregion

        #region Spell Control
        
        /// <summary>
        /// lastExitAttemptTime is not updated here, so the delay always counts from cast start.
        /// </summary>
        private void TryExitSpell()
        {
            // Check minimum duration
            if (Time.time - lastExitAttemptTime < exitMinDuration)
            {
                return;
            }
            
            // Send command to stop spell
            CmdStopSpell();
        }
        
        /// <summary>
        /// Checks only the sender, not whether the spell is currently casting.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdStopSpell(NetworkConnectionToClient sender = null)
        {
            if (casterIdentity == null || !IsCasterConnection(sender))
            {
                return;
            }
            StopSpell();
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetMovementInput(Vector3 moveInput, NetworkConnectionToClient sender = null)
        {
            if (casterIdentity == null || !IsCasterConnection(sender))
            {
                return;
            }
            currentMoveDirection = moveInput;
            currentInputMagnitude = moveInput.magnitude;
            
            // Ignore small movements to modify behavior
            if (moveInput.magnitude < 0.1f)
            {
                currentInputMagnitude = 0f;
                currentMoveDirection = Vector3.zero;
            }
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetCameraDirection(Vector3 cameraForward, Vector3 cameraRight, NetworkConnectionToClient sender = null)
        {
            if (casterIdentity == null || !IsCasterConnection(sender))
            {
                return;
            }
            currentCameraForward = cameraForward;
            currentCameraRight = cameraRight;
        }
        
        /// <summary>
        /// The cooldown is checked first. A jump refused for mass or a missing prop does not start
        /// the cooldown. There is no ground check, so jumps can repeat in mid-air every 0.5
        /// seconds.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdJump(NetworkConnectionToClient sender = null)
        {
            if (casterIdentity == null || !IsCasterConnection(sender))
            {
                return;
            }

            // Check jump cooldown
            if (Time.time - lastJumpTime < jumpCooldown)
            {
                return;
            }

                if (activeSpawnedObject != null && activeSpawnedObject.CurrentProp != null && cachedRigidbody != null && cachedRigidbody.mass < maxMass)
            {
                // The impulse is scaled by mass, so the velocity change is always jumpForce. For
                // example, mass 2 gives an impulse of 16 and a velocity change of 16 / 2 = 8.
                Vector3 jumpVelocity = Vector3.up * jumpForce * cachedRigidbody.mass;
                cachedRigidbody.AddForce(jumpVelocity, ForceMode.Impulse);
                lastJumpTime = Time.time;
                
                // Play sound effect
                RpcPlayJumpSfx(activeSpawnedObject.CurrentProp.transform.position);
            }
        }

        [ClientRpc]
        private void RpcPlayJumpSfx(Vector3 position)
        {
            // Play sound effect for all clients
            if (Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(jumpSfx, position, 1f, true);
            }
        }
        #endregion
        #region Fizzle Effect

        /// <summary>
        /// Clients without a caster pawn skip the effect. The effect appears one unit along the aim
        /// direction from the look origin.
        /// </summary>
        [ClientRpc]
        private void RpcFizzled()
        {
            // Play fizzle sound and VFX at caster position when target is invalid
            if (casterPawn == null)
            {
                return;
            }
            
            // Calculate position in front of the caster
            Vector3 origin = casterPawn.LookOrigin;
            Vector3 direction = casterPawn.AimDirection;
            Vector3 fizzlePosition = origin + direction.normalized;
            
            // Spawn fizzle VFX
            if (fizzleVFX != null)
            {
                VfxManager.Instance.SpawnVfx(fizzleVFX, fizzlePosition, Quaternion.identity, null, 2f);
            }
            
            // Play fizzle sound
            if (Service.Get<AudioManager>(out var audioManager))
            {
                audioManager.PlayEvent(fizzleSfx, fizzlePosition, 1f, true);
            }
        }
        
        /// <summary>
        /// Uses Mirror's default authority requirement and has no sender check. Clearing
        /// awaitingPossessTarget makes the server ignore any later possess command for this
        /// activation.
        /// </summary>
        [Command]
        private void CmdFizzled()
        {
            awaitingPossessTarget = false;
            RpcFizzled();
        }
        #endregion
    }
}
