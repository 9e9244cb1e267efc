/*
 * Lets a caster turn another pawn into a controllable prop. The caster's client aims, the server
 * spawns a prop and hides the target, and the target's own input then drives the prop until it
 * exits, dies, extracts or runs out of time. On activation the server sends a TargetRpc to the
 * caster's client, which casts for a pawn and either asks the server to mimic it through
 * CmdMimicTarget or refunds charges and fizzles. The server keeps per-target state in
 * activeTransforms, keyed by the target's netId. RpcOnMimicBegin mirrors a reduced entry on
 * clients so they can pin the target to the prop, and RpcOnMimicEnd removes it. The transformed
 * player's client sends move, jump and interact input plus a flattened camera direction through
 * commands, which the server checks against that player's connection before FixedUpdate turns them
 * into prop velocity.
 */
using FMODUnity;
using Mirror;
using RootMotion.Dynamics;
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Spell that can act under parentSpell: when parentSpell is set, cast checks and charge use go
    /// to the parent instead of this spell's base logic.
    /// </summary>
    public class MimicAllySpell : Spell
    {
        // ===============
        // PARENT SPELL
        // ===============
        [Header("Parent Spell")]
        [SerializeField] private Spell parentSpell;

        // ===============
        // TARGETING SETTINGS
        // ===============
        [Header("Targeting Settings")]
        [SerializeField] private float maxTargetDistance = 20f;
        /// <summary>
        /// Radius of the sphere swept along the aim ray; a wider sphere makes aiming more forgiving
        /// but can also catch pawns beside the aim line.
        /// </summary>
        [SerializeField] private float sphereCastRadius = 0.5f;
        /// <summary>
        /// Both masks default to -1, which selects all layers; wallLayer limits how far the target
        /// sphere cast reaches, and targetLayer filters what it can hit.
        /// </summary>
        [SerializeField] private LayerMask targetLayer = -1;
        [SerializeField] private LayerMask wallLayer = -1;

        // ===============
        // CONFIGURATION
        // ===============
        [Tooltip("Minimum duration to allow exit from state")]
        [SerializeField] private float exitMinDuration = 0.5f;

        /// <summary>
        /// Checked in Update against castStartTime; with 10, a transformation started at time 5
        /// ends on the first server frame where Time.time is at least 15.
        /// </summary>
        [Tooltip("Maximum duration before spell automatically ends")]
        [SerializeField] private float maxDuration = 10f;

        // ===============
        // SPAWNING
        // ===============
        [Header("Spawning")]
        [SerializeField] private MimicProp mimicPropPrefab;

        // ===============
        // VISUAL EFFECTS
        // ===============
        [Header("Visual Effects")]
        [SerializeField] private GameObject mimicVFX;
        /// <summary>
        /// Spawned by RpcFizzled one unit along the caster's aim when no target is accepted.
        /// </summary>
        [SerializeField] private GameObject fizzleVFX;

        // ===============
        // AUDIO
        // ===============
        [Header("Audio")]
        [SerializeField] private EventReference mimicSfx;
        /// <summary>
        /// Played on each client at the target's position when RpcOnMimicEnd finds the target
        /// spawned there.
        /// </summary>
        [SerializeField] private EventReference mimicEndSfx;
        [SerializeField] private EventReference fizzleSfx;

        // ===============
        // MOVEMENT SETTINGS
        // ===============
        [Header("Movement Settings")]
        [SerializeField] private float jumpForce = 3f;
        /// <summary>
        /// Horizontal speed in units per second, written directly into the prop rigidbody's
        /// velocity on each physics step while input is held.
        /// </summary>
        [SerializeField] private float moveSpeed = 3f;
        /// <summary>
        /// Props whose rigidbody mass is not below this value are neither moved nor jumped, so a
        /// mass of 16 or more leaves the prop immobile.
        /// </summary>
        [SerializeField] private float maxMass = 16f;
        [SerializeField] private EventReference jumpSfx;
        /// <summary>
        /// Seconds the server requires between two jumps of the same prop, measured from
        /// TargetTransformData.lastJumpTime.
        /// </summary>
        private float jumpCooldown = 0.5f;
        /// <summary>
        /// Keyed by the target's netId, with at most one entry per target. On the server an entry
        /// holds the full control state; on clients it holds only the target and wrapper used for
        /// following.
        /// </summary>
        private Dictionary<uint, TargetTransformData> activeTransforms = new Dictionary<uint, TargetTransformData>();
        /// <summary>
        /// Set only on the client of the player who was turned into a prop; 0 and null mean there
        /// is no local transformation, and FixedUpdate checks both before sending camera updates.
        /// </summary>
        private uint clientLocalTransformNetId;
        private Pawn clientLocalTransformPawn;
        /// <summary>
        /// Minimum change in the flattened camera vectors before a new direction is sent, so jitter
        /// below 0.01 units produces no command.
        /// </summary>
        private float cameraDirectionThreshold = 0.01f;

        // Store last sent values for caching
        private Vector3 lastSentCameraForward = Vector3.forward;
        /// <summary>
        /// Compared with fresh camera vectors in UpdateCameraDirectionClient; these are shared by
        /// the instance, not stored per target.
        /// </summary>
        private Vector3 lastSentCameraRight = Vector3.right;

        // Cached lists for destroy and update to avoid allocations
        private readonly List<uint> _destroyCleanupList = new List<uint>();
        /// <summary>
        /// Reused by OnDestroy and Update to snapshot keys first, because EndTransformation removes
        /// dictionary entries, and removing entries while enumerating the dictionary would throw.
        /// </summary>
        private readonly List<uint> _expiredTargets = new List<uint>();

        public override bool IsInstantCast => true;

        /// <summary>
        /// When the spell object is destroyed on the server, every active transformation is ended,
        /// so invulnerability and hiding locks are released and props are despawned.
        /// </summary>
        private void OnDestroy()
        {
            // Handle server-side cleanup
            if (isServer && activeTransforms.Count > 0)
            {
                _destroyCleanupList.Clear();
                _destroyCleanupList.AddRange(activeTransforms.Keys);

                foreach (var pawnNetId in _destroyCleanupList)
                {
                    EndTransformation(pawnNetId);
                }
            }
        }

        /// <summary>
        /// Returns false if the parent spell, when set, is casting, cooling down, uninitialised,
        /// without a caster or out of charges; if this spell fails the same state checks; or if an
        /// NPC is holding the caster. Otherwise returns true.
        /// </summary>
        public override bool CanCast()
        {
            // Check parent spell state if it exists
            if (parentSpell != null)
            {
                if (parentSpell.IsCasting || parentSpell.IsOnCooldown || !parentSpell.IsInitialized || parentSpell.CasterIdentity == null)
                {
                    return false;
                }

                // Infinite charges skip the count check, so the charge count matters only for a
                // parent that tracks charges.
                if (!parentSpell.HasInfiniteCharges && parentSpell.CurrentCharges < 1)
                {
                    return false;
                }
            }

            // Check own state requirements
            if (isCasting || IsOnCooldown || !isInitialized || CasterIdentity == null)
            {
                return false;
            }

            // Check caster status
            if (casterPawn != null && casterPawn.GrabbedByNpcLocks > 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Charge handling goes either to the parent or to the base class, never both. Afterwards
        /// only the server continues, and it asks the caster's own client to aim with its
        /// LookOrigin and AimDirection.
        /// </summary>
        public override void OnSpellActivate()
        {
            // Only consume parent spell charges if parent exists and doesn't have infinite charges
            if (parentSpell != null)
            {
                // A parent with infinite charges is left untouched; SetCastData and then StopSpell
                // run on the parent only when it tracks charges.
                if (!parentSpell.HasInfiniteCharges)
                {
                    parentSpell.SetCastData();
                    parentSpell.StopSpell();
                }
            }
            else
            {
                // Only call base spell logic when no parent spell exists
                base.OnSpellActivate();
            }

            // The TargetRpc reaches only the caster's connection; without a caster identity the
            // cast goes no further.
            if (isServer && NetworkcasterIdentity != null)
            {
                TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
            }
        }

        /// <summary>
        /// Runs only on the client that owns the caster's connection.
        /// </summary>
        [TargetRpc]
        private void TargetRpcSpellActivate(NetworkConnection target)
        {
            PerformMimicAlly();
        }

        /// <summary>
        /// Client-side target selection. A pawn that is not already polymorphed triggers
        /// CmdMimicTarget; any other result refunds charges on the parent or on this spell and
        /// broadcasts a fizzle through CmdFizzled.
        /// </summary>
        private void PerformMimicAlly()
        {
            if (casterPawn == null)
            {
                return;
            }

            Vector3 rayOrigin = casterPawn.LookOrigin;
            Vector3 rayDirection = casterPawn.AimDirection;
            NetworkIdentity targetNetworkIdentity = FindValidTarget(rayOrigin, rayDirection, casterPawn.netIdentity);

            bool success = false;
            if (targetNetworkIdentity != null)
            {
                if (targetNetworkIdentity.TryGetComponent(out Pawn targetPawn))
                {
                    // Already polymorphed pawns are rejected here; the server also rejects targets
                    // that already have an entry in activeTransforms.
                    if (!targetPawn.IsPolymorphed)
                    {
                        CmdMimicTarget(targetNetworkIdentity);
                        success = true;
                    }
                }
            }

            if (!success)
            {
                if (parentSpell != null)
                {
                    // Clears the parent's casting flag and restores its charges, so a missed cast
                    // costs nothing.
                    parentSpell.CmdSetCasting(false);
                    parentSpell.CmdSetFullCharges();
                }
                else
                {
                    CmdSetFullCharges();
                }
                CmdFizzled();
            }
        }

        /// <summary>
        /// A raycast against wallLayer shortens the search, then a sphere cast along the same ray
        /// returns the NetworkIdentity of the first targetLayer hit if it is a pawn other than the
        /// caster. Example: a wall 8 units ahead in a 20-unit range limits the sphere cast to 8, so
        /// a pawn at 12 units is not found.
        /// </summary>
        private NetworkIdentity FindValidTarget(Vector3 rayOrigin, Vector3 rayDirection, NetworkIdentity casterIdentity)
        {
            float distance = maxTargetDistance;

            // First check for wall collision to limit the spherecast distance
            if (Physics.Raycast(rayOrigin, rayDirection, out RaycastHit wallHit, maxTargetDistance, wallLayer, QueryTriggerInteraction.Ignore))
            {
                distance = wallHit.distance;
            }

            // Then check for target within the wall distance limit
            if (Physics.SphereCast(rayOrigin, sphereCastRadius, rayDirection, out RaycastHit hit, distance, targetLayer, QueryTriggerInteraction.Ignore))
            {
                // Ignore if the hit object has the "IgnoreCollision" tag
                if (hit.collider.CompareTag("IgnoreCollision"))
                {
                    // Only the first sphere-cast hit is examined, so a tagged collider in front of
                    // a pawn ends the search instead of being skipped.
                    return null;
                }

                NetworkIdentity networkIdentity = hit.collider.GetComponent<NetworkIdentity>();
                if (networkIdentity == null)
                {
                    // Falls back to a parent identity, so hits on child colliders resolve to the
                    // object that owns them.
                    networkIdentity = hit.collider.GetComponentInParent<NetworkIdentity>();
                }

                // Ignore if we hit the caster
                if (networkIdentity != null && networkIdentity == casterIdentity)
                {
                    return null;
                }

                // Ignore if we hit a child object of the caster
                if (networkIdentity != null && casterPawn != null &&
                    networkIdentity.transform.IsChildOf(casterPawn.transform))
                {
                    // Catches identities nested under the caster's transform that are not the
                    // caster identity itself.
                    return null;
                }

                // If we hit a target, return it and ignore any walls
                if (networkIdentity != null && networkIdentity.TryGetComponent(out Pawn _))
                {
                    return networkIdentity;
                }
            }

            return null;
        }

        /// <summary>
        /// Any client may send this, but IsCasterConnection must accept the sender. A netId that is
        /// already active is dropped, so repeated requests for one pawn do nothing.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdMimicTarget(NetworkIdentity targetNetworkIdentity, NetworkConnectionToClient sender = null)
        {
            if (targetNetworkIdentity == null || NetworkcasterIdentity == null || !IsCasterConnection(sender))
            {
                return;
            }

            uint targetNetId = targetNetworkIdentity.netId;
            if (activeTransforms.ContainsKey(targetNetId))
            {
                return;
            }

            // Both time stamps start at the cast time; lastJumpTime of 0 lets the first jump
            // through once Time.time is at least jumpCooldown.
            var transformData = new TargetTransformData
            {
                targetIdentity = targetNetworkIdentity,
                castStartTime = Time.time,
                lastExitAttemptTime = Time.time,
                lastJumpTime = 0f,
                currentMoveDirection = Vector3.zero,
                currentInputMagnitude = 0f,
                currentCameraForward = Vector3.forward,
                currentCameraRight = Vector3.right,
                lastSentCameraForward = Vector3.forward,
                lastSentCameraRight = Vector3.right
            };

            // The wrapper is created at the target's pose and spawned over the network before
            // Initialize and SpawnProp run; its CurrentProp is then snapped to the same pose.
            GameObject spawnedProp =
                Instantiate(mimicPropPrefab.gameObject, targetNetworkIdentity.transform.position, targetNetworkIdentity.transform.rotation);
            NetworkServer.Spawn(spawnedProp);
            transformData.mimicProp = spawnedProp.GetComponent<MimicProp>();
            transformData.mimicProp.Initialize(NetworkcasterIdentity, this);
            transformData.mimicProp.SpawnProp();

            // CurrentProp can be null after SpawnProp; in that case no rigidbody is cached, and
            // FixedUpdate and CmdJump leave the prop alone.
            if (transformData.mimicProp.CurrentProp != null)
            {
                transformData.mimicProp.CurrentProp.transform.position =
                    targetNetworkIdentity.transform.position;
                transformData.mimicProp.CurrentProp.transform.rotation =
                    targetNetworkIdentity.transform.rotation;

                // Cache rigidbody for physics access
                transformData.cachedRigidbody = transformData.mimicProp.CurrentProp.GetComponent<Rigidbody>();
            }

            // Try to get Pawn component for advanced features, but don't require it
            if (targetNetworkIdentity.TryGetComponent(out Pawn targetPawn))
            {
                transformData.targetPawn = targetPawn;

                targetPawn.NotifyTeleported();
                targetPawn.IsPolymorphed = true;

                // Invulnerability and hiding are lock counters rather than flags, so each
                // increment here is matched by one decrement in EndTransformation.
                targetPawn.Hurtbox.SvIncreaseInvulnerableLocks();
                targetPawn.Blackboard.IsHidingLocks++;

                // Collisions are turned off between the pawn's capsule and every prop collider,
                // and below between every puppet bone collider and every prop collider, so the
                // pawn carried on the prop does not collide with it.
                Collider[] propColliders =
                    transformData.mimicProp.CurrentProp.GetComponentsInChildren<Collider>();
                foreach (Collider targetPawnCollider in propColliders)
                {
                    Physics.IgnoreCollision(targetPawn.CapsuleCollider, targetPawnCollider, true);
                }

                // Ignore collisions between prop colliders and puppet bone colliders
                PawnView pawnView = targetPawn.GetComponent<PawnView>();
                if (pawnView != null)
                {
                    foreach (Muscle muscle in pawnView.PuppetMaster.muscles)
                    {
                        foreach (Collider boneCollider in muscle.colliders)
                        {
                            foreach (Collider propCollider in propColliders)
                            {
                                Physics.IgnoreCollision(boneCollider, propCollider, true);
                            }
                        }
                    }
                }

                // The prop's transform stays the pawn's follow target until EndTransformation
                // clears it.
                targetPawn.PolymorphFollower = transformData.mimicProp.CurrentProp.transform;

                // Notify all clients about this ally spell
                RpcOnMimicBegin(
                    targetNetId,
                    transformData.mimicProp.CurrentProp.netId,
                    transformData.mimicProp.GetComponent<NetworkIdentity>().netId);
            }

            // Stored whether or not the target had a Pawn; only pawn targets get the begin RPC.
            activeTransforms[targetNetId] = transformData;
        }

        /// <summary>
        /// Server-side check of whether a netId currently has an active transformation.
        /// </summary>
        [Server]
        public bool IsTransformingPawn(uint pawnNetId)
        {
            return activeTransforms != null && activeTransforms.ContainsKey(pawnNetId);
        }

        /// <summary>
        /// Returns at once for an unknown netId, so repeated calls for one target from Update,
        /// OnDestroy and CmdStopSpell release its locks only once.
        /// </summary>
        [Server]
        public void EndTransformation(uint targetNetId)
        {
            if (!activeTransforms.TryGetValue(targetNetId, out TargetTransformData transformData))
            {
                return;
            }

            // Restore Pawn settings if available
            if (transformData.targetPawn != null)
            {
                // Mirrors the increments made in CmdMimicTarget.
                transformData.targetPawn.Hurtbox.SvDecreaseInvulnerableLocks();
                transformData.targetPawn.Blackboard.IsHidingLocks--;
                transformData.targetPawn.PolymorphFollower = null;
                transformData.targetPawn.IsPolymorphed = false;
            }
            else
            {
                // Re-enable NPC behavior if target was an NPC
                if (transformData.targetIdentity != null &&
                    transformData.targetIdentity.TryGetComponent(out NpcBehaviour npcBehaviour))
                {
                    // Without a Pawn, the target may carry an NpcBehaviour; its toggler is
                    // switched on and SvDisableNavigation is called with true.
                    if (npcBehaviour.npcToggler != null)
                    {
                        npcBehaviour.npcToggler.Toggle(true);
                        npcBehaviour.npcToggler.SvDisableNavigation(true);
                    }
                }
            }

            // Clean up ally object
            if (transformData.mimicProp != null)
            {
                // OnSpellEnded is called on the wrapper before the wrapper is destroyed across the
                // network.
                transformData.mimicProp.OnSpellEnded();
                NetworkServer.Destroy(transformData.mimicProp.gameObject);
            }

            // Only send RPC and restore effects if we have a valid Pawn
            if (transformData.targetPawn != null)
            {
                // Clients drop their entries only through this RPC, and only pawn targets get it,
                // matching RpcOnMimicBegin.
                RpcOnMimicEnd(targetNetId);
            }

            // Removed last so the entry stays readable during the cleanup above.
            activeTransforms.Remove(targetNetId);
        }

        // Server-side: end transformations that expired or lost their target.
        public override void Update()
        {
            // The base update runs on every instance; the expiry scan below runs only on the
            // server.
            base.Update();

            if (isServer)
            {
                _expiredTargets.Clear();

                // Keys are collected first and ended after the loop, because EndTransformation
                // changes activeTransforms.
                foreach (KeyValuePair<uint, TargetTransformData> kvp in activeTransforms)
                {
                    // Check max duration
                    if (Time.time - kvp.Value.castStartTime >= maxDuration)
                    {
                        _expiredTargets.Add(kvp.Key);
                    }
                    else
                    {
                        // Check target validity every frame
                        Pawn targetPawn = kvp.Value.targetPawn;
                        // An entry without a Pawn has a null targetPawn, so it is ended on the
                        // first server Update that is still within maxDuration.
                        if (targetPawn == null || targetPawn.IsDead || targetPawn.IsExtracted)
                        {
                            _expiredTargets.Add(kvp.Key);
                        }
                    }
                }

                // End expired ally spells
                foreach (uint target in _expiredTargets)
                {
                    EndTransformation(target);
                }
            }
        }

        /// <summary>
        /// Runs on every instance: the local target's client may send a camera update, every peer
        /// moves targets onto props, and only the server turns stored input into prop velocity.
        /// </summary>
        private void FixedUpdate()
        {
            // Handle client-side camera direction for local target
            if (clientLocalTransformPawn != null && clientLocalTransformNetId != 0)
            {
                UpdateCameraDirectionClient(clientLocalTransformNetId, clientLocalTransformPawn);
            }

            // Handle client-side positioning during FixedUpdate to match server physics
            FollowTargets();

            // Server-side movement physics
            if (!isServer)
            {
                return;
            }

            foreach (KeyValuePair<uint, TargetTransformData> kvp in activeTransforms)
            {
                TargetTransformData transformData = kvp.Value;

                // Apply movement force based on input
                if (transformData.targetPawn != null &&
                    transformData.mimicProp != null &&
                    transformData.mimicProp.CurrentProp != null &&
                    transformData.currentInputMagnitude > 0f &&
                    transformData.cachedRigidbody != null &&
                    transformData.cachedRigidbody.mass < maxMass)
                {

                    // Calculate movement direction based on cached camera
                    Vector3 cameraForward = transformData.currentCameraForward;
                    Vector3 cameraRight = transformData.currentCameraRight;

                    // Calculate movement relative to ally prop's camera
                    Vector3 movement = cameraRight * transformData.currentMoveDirection.x + cameraForward * transformData.currentMoveDirection.z;

                    // Normalising removes the input's size, so any input past the dead zone moves
                    // at full moveSpeed. Example: input (1,0,1) with forward (0,0,1) and right
                    // (1,0,0) gives (1,0,1), about (0.707,0,0.707) after normalising, and
                    // (2.12,0,2.12) at speed 3.
                    movement.Normalize();

                    // Apply force to cached rigidbody
                    Vector3 currentVelocity = transformData.cachedRigidbody.linearVelocity;
                    // Only x and z are overwritten; keeping the current y lets gravity and jump
                    // impulses act vertically.
                    Vector3 targetVelocity = movement * moveSpeed;
                    transformData.cachedRigidbody.linearVelocity =
                        new Vector3(targetVelocity.x, currentVelocity.y, targetVelocity.z);
                }
            }
        }

        /// <summary>
        /// On clients, targets are snapped to props a second time after the frame's updates, on top
        /// of the FixedUpdate pass.
        /// </summary>
        private void LateUpdate()
        {
            // Handle client-side positioning during LateUpdate to ensure target follows after all physics updates
            if (isClient)
            {
                FollowTargets();
            }
        }

        /// <summary>
        /// Places each target 0.5 units above its MimicProp wrapper's position, so a wrapper at
        /// (2,0,5) puts the target at (2,0.5,5). Server entries are full entries; client entries
        /// come from TryRegisterClientSideActiveTransform.
        /// </summary>
        private void FollowTargets()
        {
            foreach (KeyValuePair<uint, TargetTransformData> kvp in activeTransforms)
            {
                TargetTransformData transformData = kvp.Value;
                if (transformData.mimicProp != null)
                {
                    // Target visual follows ally prop
                    if (transformData.targetIdentity != null)
                    {
                        transformData.targetIdentity.transform.position =
                            transformData.mimicProp.transform.position + (Vector3.up * 0.5f);
                    }
                }
            }
        }

        /// <summary>
        /// Receives the netIds of the target, the physical prop and the wrapper. Each is looked up
        /// in NetworkClient.spawned, so effects, action blocking and camera setup happen only for
        /// objects this client has spawned.
        /// </summary>
        [ClientRpc]
        private void RpcOnMimicBegin(uint targetNetId, uint propNetId, uint followNetId)
        {
            if (NetworkClient.spawned.TryGetValue(targetNetId, out NetworkIdentity targetIdentity))
            {
                if (mimicVFX != null)
                {
                    VfxManager.Instance.SpawnVfx(mimicVFX, targetIdentity.transform.position, Quaternion.identity, null, 2.0f);
                }

                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(mimicSfx, targetIdentity.transform.position);
                }
            }

            if (NetworkClient.spawned.TryGetValue(propNetId, out NetworkIdentity propIdentity) &&
                propIdentity.TryGetComponent(out NetworkPuppetProp targetProp))
            {
                // Subscribes a handler that returns false for any identity and prop, turning down
                // action requests on the mimic prop on this client.
                targetProp.CanUseAction += (identity, prop) =>
                {
                    return false;
                };
            }

            // followNetId is the MimicProp wrapper; TryRegisterClientSideActiveTransform reads it,
            // and the camera prefers to follow it.
            bool foundFollowIdentity = NetworkClient.spawned.TryGetValue(followNetId, out NetworkIdentity followIdentity);

            TryRegisterClientSideActiveTransform(targetNetId, followIdentity, targetIdentity);

            if (targetIdentity != null)
            {
                if (targetIdentity.TryGetComponent(out Pawn targetPawn))
                {
                    targetPawn.View.NameHeightOffsetModifier = -1f;

                    // Set locally owned objects as the target
                    if (targetPawn.HasViewAuthority && CameraManager.Instance != null)
                    {
                        // The camera follows the wrapper when it was found and falls back to the
                        // physical prop otherwise.
                        if (foundFollowIdentity)
                        {
                            CameraManager.Instance.SetFollowTarget(followIdentity.transform);
                        }
                        else if (propIdentity != null)
                        {
                            CameraManager.Instance.SetFollowTarget(propIdentity.transform);
                        }
                    }

                    // Setup camera and input for local target player.
                    if (targetPawn.isLocalPlayer)
                    {
                        // Remembering the local target lets FixedUpdate send camera directions and
                        // lets RpcOnMimicEnd stop them.
                        clientLocalTransformNetId = targetNetId;
                        clientLocalTransformPawn = targetPawn;
                        RegisterInputHandlers(targetNetId, targetPawn);
                    }
                }
            }
        }

        /// <summary>
        /// Returns early when the netId already has an entry, so an existing full entry is not
        /// replaced. Otherwise it stores a reduced entry with only the target and wrapper, which is
        /// what FollowTargets needs.
        /// </summary>
        private void TryRegisterClientSideActiveTransform(uint targetNetId, NetworkIdentity followIdentity, NetworkIdentity targetIdentity)
        {
            if (activeTransforms.ContainsKey(targetNetId))
            {
                return;
            }

            var mimicProp = followIdentity.GetComponent<MimicProp>();
            var transformData = new TargetTransformData
            {
                targetIdentity = targetIdentity,
                mimicProp = mimicProp
            };

            // Store on client for consistency and proper target following.
            activeTransforms[targetNetId] = transformData;
        }

        // Setup player input handling for controlling target ally prop
        private void RegisterInputHandlers(uint targetNetId, Pawn targetPawn)
        {
            // Jump, crouch and use all go to HandleInput, so any of them asks for a jump; move
            // feeds CmdSetMovementInput and interact asks to exit. Each lambda captures
            // targetNetId, so its commands name this transformation.
            InputProvider targetInputProvider = targetPawn.GetComponent<InputProvider>();

            if (targetInputProvider != null)
            {
                targetInputProvider.OnMoveE += (moveInput, input) =>
                    HandleInputMove(targetNetId, moveInput, targetPawn, input);
                targetInputProvider.OnJumpE += (inputValue, input) =>
                    HandleInput(targetNetId, inputValue, input);
                targetInputProvider.OnCrouchE += (inputValue, input) =>
                    HandleInput(targetNetId, inputValue, input);
                targetInputProvider.OnUseE += (inputValue, input) =>
                    HandleInput(targetNetId, inputValue, input);
                targetInputProvider.OnInteractE += (interactInput, isHolding, input) =>
                    HandleInteractInput(targetNetId, interactInput, isHolding, input);
            }
        }

        /// <summary>
        /// The client entry is dropped first, so FollowTargets stops moving the target even when
        /// the target is not spawned here.
        /// </summary>
        [ClientRpc]
        private void RpcOnMimicEnd(uint targetNetId)
        {
            // Clean up client-side data
            activeTransforms.Remove(targetNetId);

            // Play sound effects and reset local target
            if (NetworkClient.spawned.TryGetValue(targetNetId, out NetworkIdentity targetIdentity))
            {
                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(mimicEndSfx, targetIdentity.transform.position);
                }

                if (targetIdentity.TryGetComponent(out Pawn targetPawn))
                {
                    if (targetPawn.isLocalPlayer)
                    {
                        // Clearing both stops FixedUpdate from sending further camera commands
                        // from this client.
                        clientLocalTransformNetId = 0;
                        clientLocalTransformPawn = null;
                    }
                }
            }
        }

        // Client-side: Update cached camera direction and send to server
        private void UpdateCameraDirectionClient(uint targetNetId, Pawn targetPawn)
        {
            if (targetPawn == null || targetPawn.PawnCamera == null || targetPawn.PawnCamera.camTransform == null)
            {
                return;
            }

            // Flattens camera forward and right onto the horizontal plane and sends them only when
            // either has moved more than cameraDirectionThreshold from the last sent pair.
            // Example: looking down at 30°, forward (0,-0.5,0.866) becomes (0,0,1) after zeroing y
            // and normalising.
            Vector3 currentForward = targetPawn.PawnCamera.camTransform.forward;
            Vector3 currentRight = targetPawn.PawnCamera.camTransform.right;

            // Normalize for horizontal movement only
            currentForward.y = 0f;
            currentRight.y = 0f;
            currentForward.Normalize();
            currentRight.Normalize();

            // Check if camera direction has changed significantly
            float forwardDistance = Vector3.Distance(currentForward, lastSentCameraForward);
            float rightDistance = Vector3.Distance(currentRight, lastSentCameraRight);

            if (forwardDistance > cameraDirectionThreshold ||
                rightDistance > cameraDirectionThreshold)
            {
                // The last-sent values change only when a command goes out, so slow drift builds
                // up until it passes the threshold.
                lastSentCameraForward = currentForward;
                lastSentCameraRight = currentRight;

                // Send to server
                CmdSetCameraDirection(targetNetId, currentForward, currentRight);
            }
        }

        // Receives input from pawn before being sent to server.
        private void HandleInputMove(uint targetNetId,
                                     Vector3 moveInput,
                                     Pawn targetPawn,
                                     InputProvider input)
        {
            // Every move event becomes a command; the server applies the dead zone.
            CmdSetMovementInput(targetNetId, moveInput);
        }

        // Receives input from pawn before being sent to server.
        private void HandleInput(uint targetNetId, bool inputValue, InputProvider input)
        {
            // Only presses send a jump; releases are ignored.
            if (inputValue)
            {
                CmdJump(targetNetId);
            }
        }

        // Receives input from pawn before being sent to server.
        private void HandleInteractInput(uint targetNetId, bool interactInput, bool isHolding, InputProvider input)
        {
            // Only an interact press that is not a hold asks to exit.
            if (interactInput && !isHolding)
            {
                TryExitSpell(targetNetId);
            }
        }

        // Client sends to server
        private void TryExitSpell(uint targetNetId)
        {
            CmdStopSpell(targetNetId);
        }

        [Command(requiresAuthority = false)]
        private void CmdStopSpell(uint targetNetId, NetworkConnectionToClient sender = null)
        {
            // IsTargetSender ties the request to the connection that owns the transformed pawn.
            // exitMinDuration counts from lastExitAttemptTime, which CmdMimicTarget sets to the
            // cast time, so with 0.5 an exit sent 0.3 seconds after casting is ignored.
            if (!activeTransforms.TryGetValue(targetNetId, out TargetTransformData transformData) || !IsTargetSender(transformData, sender))
            {
                return;
            }

            // Check minimum duration to exit
            if (Time.time - transformData.lastExitAttemptTime < exitMinDuration)
            {
                return;
            }

            // End the ally spell
            EndTransformation(targetNetId);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetMovementInput(uint targetNetId, Vector3 moveInput, NetworkConnectionToClient sender = null)
        {
            if (!activeTransforms.TryGetValue(targetNetId, out TargetTransformData transformData) || !IsTargetSender(transformData, sender))
            {
                return;
            }

            // The raw vector is stored, but FixedUpdate uses only its x and z.
            transformData.currentMoveDirection = moveInput;
            transformData.currentInputMagnitude = moveInput.magnitude;

            // Inputs shorter than 0.1 are zeroed: (0.05,0,0.05), about 0.071 long, stops the prop,
            // while (0.1,0,0.1), about 0.141 long, moves it at full speed.
            if (moveInput.magnitude < 0.1f)
            {
                transformData.currentInputMagnitude = 0f; // Dead zone for stability
                transformData.currentMoveDirection = Vector3.zero;
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdSetCameraDirection(uint targetNetId, Vector3 cameraForward, Vector3 cameraRight, NetworkConnectionToClient sender = null)
        {
            // The same sender check as the other commands. FixedUpdate normalises the combined
            // movement vector, so only the direction of these axes matters.
            if (!activeTransforms.TryGetValue(targetNetId, out TargetTransformData transformData) || !IsTargetSender(transformData, sender))
            {
                return;
            }

            // Just update the cached camera values for physics to use in FixedUpdate
            transformData.currentCameraForward = cameraForward;
            transformData.currentCameraRight = cameraRight;
        }

        [Command(requiresAuthority = false)]
        private void CmdJump(uint targetNetId, NetworkConnectionToClient sender = null)
        {
            if (!activeTransforms.TryGetValue(targetNetId, out TargetTransformData transformData) || !IsTargetSender(transformData, sender))
            {
                return;
            }

            // Jump cooldown
            if (Time.time - transformData.lastJumpTime < jumpCooldown)
            {
                return;
            }

            // Mass must be below maxMass. The impulse is scaled by mass, so every movable prop
            // gains the same upward speed; for example, jumpForce 3 on a mass-4 body gives an
            // impulse of 12, a velocity change of 3 units per second.
            if (transformData.mimicProp != null &&
                transformData.mimicProp.CurrentProp != null &&
                transformData.cachedRigidbody != null &&
                transformData.cachedRigidbody.mass < maxMass)
            {
                // Apply jump force upward using cached rigidbody
                Vector3 jumpVelocity = Vector3.up * jumpForce * transformData.cachedRigidbody.mass;
                transformData.cachedRigidbody.AddForce(jumpVelocity, ForceMode.Impulse);
                // The cooldown stamp is set only after a jump happens, so a jump turned down on a
                // heavy prop does not start the cooldown.
                transformData.lastJumpTime = Time.time;

                RpcPlayJumpSfx(transformData.mimicProp.CurrentProp.transform.position);
            }
        }

        /// <summary>
        /// A null sender is accepted. Otherwise the sender must be the connection that owns the
        /// target identity, and a target that no longer exists fails.
        /// </summary>
        private bool IsTargetSender(TargetTransformData transformData, NetworkConnectionToClient sender)
        {
            return transformData.targetIdentity != null && (sender == null || transformData.targetIdentity.connectionToClient == sender);
        }

        [ClientRpc]
        private void RpcPlayJumpSfx(Vector3 position)
        {
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(jumpSfx, position);
            }
        }

        /// <summary>
        /// Each client computes the fizzle point from its own copy of the caster's look origin and
        /// aim, one unit along the normalised aim direction.
        /// </summary>
        [ClientRpc]
        private void RpcFizzled()
        {
            if (casterPawn == null)
            {
                return;
            }

            Vector3 rayOrigin = casterPawn.LookOrigin;
            Vector3 rayDirection = casterPawn.AimDirection;

            Vector3 fizzlePosition = rayOrigin + rayDirection.normalized;

            if (fizzleVFX != null)
            {
                VfxManager.Instance.SpawnVfx(fizzleVFX, fizzlePosition, Quaternion.identity, null, 2.0f);
            }

            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(fizzleSfx, fizzlePosition);
            }
        }

        /// <summary>
        /// Relays the fizzle to all clients, because PerformMimicAlly runs only on the caster's
        /// client.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdFizzled()
        {
            RpcFizzled();
        }

        /// <summary>
        /// A class rather than a struct, so an entry taken from activeTransforms can be changed in
        /// place by commands and FixedUpdate without being written back.
        /// </summary>
        private class TargetTransformData
        {
            public NetworkIdentity targetIdentity;
            public Pawn targetPawn;
            public MimicProp mimicProp;
            public Rigidbody cachedRigidbody;
            /// <summary>
            /// Start of the transformation; Update ends it once maxDuration has passed since this
            /// time.
            /// </summary>
            public float castStartTime;
            public float lastExitAttemptTime;
            public float lastJumpTime;
            /// <summary>
            /// Set only by CmdSetMovementInput; a magnitude of 0 turns off movement in FixedUpdate.
            /// </summary>
            public Vector3 currentMoveDirection;
            public float currentInputMagnitude;
            /// <summary>
            /// Horizontal camera axes from the target's client; they stay at world forward and
            /// right until the first update arrives.
            /// </summary>
            public Vector3 currentCameraForward;
            public Vector3 currentCameraRight;
            public Vector3 lastSentCameraForward;
            public Vector3 lastSentCameraRight;
        }
    }
}
