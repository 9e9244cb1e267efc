/*
 * Builds the server-driven behaviour of a fairy NPC as five states plugged into a
 * FairyStateMachine. Build registers each state with its own slice of the Settings object, and
 * attaches VFX and SFX components to the spawn, broken-wings and destroy states. The states share
 * data through the state machine: timers, wing and pickup flags, the caster identity, the collider
 * and the rigidbody. Most logic runs only when isServer is true, and clients are reached through
 * Rpc calls and Network-prefixed fields. Spawn hands off to Follow or BrokenWings, StationaryLight
 * returns to Follow when the caster is far away, and Destroy despawns the object.
 */
using Mirror;
using System;
using UnityEngine;

namespace ZALVIFEN.Npc.Fairy
{
    public static class FairyFollow
    {
        /// <summary>
        /// Registers one instance of each state on the given machine. Each state keeps a reference
        /// to its own nested settings object, not a copy. Spawn, BrokenWings and Destroy each get a
        /// VFX component built from that state's prefab, plus an SFX component bound to the start,
        /// impact or end event of spellData. Follow and StationaryLight get no extra components.
        /// </summary>
        public static void Build(FairyStateMachine sm, Settings settings, SpellData spellData)
        {
            // Add states to the state machine
            sm.RegisterState(new SpawnState(sm, settings.spawnSettings)
                                       .AddComponent(new StateVfxSpawnComponent(sm, settings.spawnSettings.spawnVfx))
                                       .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, spellData.startEvent)));
            sm.RegisterState(new FollowState(sm, settings.followSettings));
            sm.RegisterState(new StationaryLightState(sm, settings.stationaryLightSettings));
            sm.RegisterState(new BrokenWingsState(sm, settings.brokenWingsSettings)
                                            .AddComponent(new StateVfxSpawnComponent(sm, settings.brokenWingsSettings.wingBreakVfx))
                                            .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, spellData.impactEvent)));
            sm.RegisterState(new DestroyState(sm, settings.destroySettings)
                                      .AddComponent(new StateVfxSpawnComponent(sm, settings.destroySettings.destroyVfx))
                                      .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, spellData.endEvent)));
        }

        /// <summary>
        /// Serializable container so the inspector can edit every state's settings on one object.
        /// BoxArea and Space only group and space these fields in the inspector.
        /// </summary>
        [Serializable]
        public class Settings
        {
            [BoxArea, Space(5)]public SpawnState.Settings spawnSettings;
            [BoxArea, Space(5)]public FollowState.Settings followSettings;
            [BoxArea, Space(5)]public StationaryLightState.Settings stationaryLightSettings;
            [BoxArea, Space(5)]public BrokenWingsState.Settings brokenWingsSettings;
            [BoxArea, Space(5)]public DestroyState.Settings destroySettings;

        }

        /// <summary>
        /// Entry state. On the server it resets the shared lifetime and wing flags and launches the
        /// rigidbody with an impulse. It waits spawnDuration seconds and then queues the next
        /// state.
        /// </summary>
        public class SpawnState : NpcState
        {
            FairyStateMachine _stateMachine;
            Settings _settings;
            
            public SpawnState(FairyStateMachine sm, Settings settings)
            {
                this._stateMachine = sm;
                this._settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                if (isServer)
                {
                    // lifetimeTimer is shared through the state machine, so it must be zeroed here
                    // or UpdateState would count from a value left by an earlier run.
                    _stateMachine.NetworkisActive = true;
                    _stateMachine.lifetimeTimer = 0f;
                    _stateMachine.NetworkwingsBroken = false;
                    
                    // Initialize the object as pickupable only if wings are broken
                    _stateMachine.NetworkhasCollidedOnce = _stateMachine.wingsBroken;
                    // Pickup status and hasCollidedOnce both follow wingsBroken as read at this
                    // point, after the synced flag has been written just above.
                    _stateMachine.SetPickupable(_stateMachine.wingsBroken);

                    // ForceMode.Impulse applies the whole launch in one step. With spawnForce 10
                    // the fairy gets an upward velocity change of 10 divided by its mass, plus a
                    // random spin whose size grows with spawnTorque.
                    Rigidbody rb = _stateMachine.GetComponent<Rigidbody>();
                    rb.AddForce(Vector3.up * _settings.spawnForce, ForceMode.Impulse);
                    rb.AddTorque(UnityEngine.Random.insideUnitSphere * _settings.spawnTorque, ForceMode.Impulse);
                }
            }

            public override void UpdateState()
            {
                base.UpdateState();

                if (isServer)
                {
                    _stateMachine.lifetimeTimer += Time.deltaTime;
                    // The timer grows by the frame delta, so with spawnDuration 1 the hand-off
                    // happens on the first frame after one second. The condition stays true on
                    // later frames until the queued transition is taken, so the enqueue can
                    // repeat.
                    if (_stateMachine.lifetimeTimer >= _settings.spawnDuration)
                    {
                        // Transition to follow, or to broken wings
                        if (!_stateMachine.wingsBroken)
                        {
                            _stateMachine.EnqueueTransition<FollowState>();
                            return;
                        }
                        
                        // Reached only when wingsBroken is set, because the non-broken branch
                        // returns first.
                        _stateMachine.EnqueueTransition<BrokenWingsState>();
                    }
                    
                    return;
                }

            }

            #region Classes

            [Serializable]
            public class Settings
            {
                public GameObject spawnVfx;
                public float wingBreakChance = 0.3f;
                public float spawnDuration = 1f;
                public float spawnForce = 10f;
                public float spawnTorque = 10f;
            }

            #endregion 
        }

        /// <summary>
        /// Physics-driven companion behaviour. Every fixed step the server teleports or unsticks
        /// the fairy, then adds spring forces toward a point beside the caster and toward a hover
        /// height. It also adds short upward flap pulses and turns the fairy to face the caster's
        /// aim.
        /// </summary>
        public class FollowState : NpcState
        {
            FairyStateMachine _stateMachine;
            Settings _settings;

            /// <summary>
            /// Time.time at which the next flap starts. EnterState sets it to the current time, so
            /// the first flap fires on the first fixed step.
            /// </summary>
            float nextFlapTime;
            Rigidbody rb;
            float flapForceEndTime;
            bool isFlapForceActive;
            /// <summary>
            /// Smoothed facing direction, kept between steps so that rotation eases toward the
            /// target instead of snapping.
            /// </summary>
            Vector3 currentLookDirection;
            /// <summary>
            /// Holds the squared distance to the caster from the previous fixed step. It is
            /// compared against squared values in UpdateStuckDetection.
            /// </summary>
            float lastDistanceToPlayer = float.MaxValue;
            float stuckTimer = 0f;
            /// <summary>
            /// Mirrors whether fairyCollider is currently a trigger, so ExitState and the stuck
            /// check know whether to restore it.
            /// </summary>
            bool isCollisionDisabled = false;
            
            public FollowState(FairyStateMachine sm, Settings settings)
            {
                this._stateMachine = sm;
                this._settings = settings;
            }
        
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (isClient && _stateMachine.fairyLight != null)
                {
                    _stateMachine.fairyLight.enabled = true;
                }

                if (isServer)
                {
                    rb = _stateMachine.GetComponent<Rigidbody>();
                    // Per-entry stuck tracking is reset here. Otherwise a timer carried over from
                    // an earlier follow session could switch off collision right away.
                    nextFlapTime = Time.time;
                    lastDistanceToPlayer = float.MaxValue;
                    stuckTimer = 0f;
                    isCollisionDisabled = false;
                    return;
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                if (isServer)
                {
                    // Restores a solid collider when leaving mid-unstick, so the next state
                    // doesn't inherit a trigger collider.
                    if (isCollisionDisabled)
                    {
                        EnableCollision();
                    }
                    return;
                }
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();
                
                if (!isServer)
                {
                    return;
                }

                // Every helper below reads the caster's transform and rb, so the whole step is
                // skipped until both exist.
                if (_stateMachine.NetworkcasterIdentity == null || rb == null)
                {
                    return;
                }

                Vector3 playerPos = _stateMachine.NetworkcasterIdentity.transform.position;
                Vector3 fairyPos = _stateMachine.transform.position;
                
                // Calculate distance to player
                float sqrDistanceToPlayer = (playerPos - fairyPos).sqrMagnitude;
                
                // Compares squared distances to avoid a square root. With teleportDistance 15 the
                // fairy snaps to the caster once it is more than 15 units away, that is, a squared
                // distance over 225.
                if (sqrDistanceToPlayer > (_settings.teleportDistance * _settings.teleportDistance))
                {
                    // The fairy lands exactly on the caster's position, and the follow spring then
                    // pushes it out to a side slot over the next steps.
                    _stateMachine.transform.position = playerPos;
                    
                    // Reset velocity after teleport to prevent momentum carryover
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    
                    // A zero distance means the first stuck check after the teleport sees an
                    // increase and counts as not improving. That only matters if the fairy is
                    // still beyond stuckDetectionDistance.
                    lastDistanceToPlayer = 0f;
                    stuckTimer = 0f;
                    EnableCollision();
                }
                else
                {
                    UpdateStuckDetection(sqrDistanceToPlayer);
                }
                
                // The step order matters: the position correction above runs before the follow,
                // height and flap forces, and the rotation is applied last.
                UpdatePhysicsFollow();
                UpdateHeightMaintenance();
                UpdateFlight();
                UpdateFlapping();
                UpdateFairyDirection();
            }

            /// <summary>
            /// Picks one of two slots beside a point ahead of the caster and pulls the fairy toward
            /// it with a clamped spring. With defaults the point is 2 units along the flat aim and
            /// 1 unit up, and the slots sit 1 unit to either side of it.
            /// </summary>
            void UpdatePhysicsFollow()
            {
                Vector3 targetPos = _stateMachine.NetworkcasterIdentity.transform.position;
                Vector3 currentPos = _stateMachine.transform.position;
                
                // Get player's aim direction for more predictable positioning
                Pawn player = _stateMachine.NetworkcasterIdentity.GetComponent<Pawn>();
                // Without a Pawn there is no aim, so the target is simply the caster's position
                // raised by followLocalOffset.y.
                if (player == null)
                {
                    // Fallback to simple follow
                    Vector3 idealFollowPos = targetPos + new Vector3(0, _settings.followLocalOffset.y, 0);
                    Vector3 followForce = CalculateSpringForce(currentPos, idealFollowPos, rb.linearVelocity, 
                        _settings.followSpringStrength, _settings.followSpringDamper);
                    
                    followForce = Vector3.ClampMagnitude(followForce, _settings.maxFollowForce);
                    rb.AddForce(followForce, ForceMode.Force);
                    return;
                }

                // Calculate positions on left and right sides
                Vector3 aimDirection = player.AimDirection;
                // Dropping y keeps the slots level even when the caster aims up or down.
                // Normalizing a near-zero vector yields zero in Unity, which the magnitude check
                // below catches.
                Vector3 flatAimDirection = new Vector3(aimDirection.x, 0f, aimDirection.z).normalized;
                
                // Fallback to player's forward if no aim input
                if (flatAimDirection.magnitude < 0.1f)
                {
                    flatAimDirection = player.transform.forward;
                }
                
                // Calculate right direction relative to aim
                Vector3 rightDirection = Vector3.Cross(Vector3.up, flatAimDirection).normalized;
                // Cross(up, forward) gives the horizontal right-hand direction. For aim (0,0,1) it
                // is (1,0,0), so with defaults the slots are at player plus (±1, 1, 2).
                Vector3 basePosition = targetPos + flatAimDirection * _settings.forwardDistance + new Vector3(0, _settings.followLocalOffset.y, 0);

                Vector3 leftPosition = basePosition + rightDirection * _settings.sideOffset;
                Vector3 rightPosition = basePosition + (-rightDirection) * _settings.sideOffset;
        
                // Decide which side's closer
                float distanceToLeft = Vector3.Distance(currentPos, leftPosition);
                float distanceToRight = Vector3.Distance(currentPos, rightPosition);
                
                // Choosing the nearer slot keeps the fairy on the side it already occupies. It
                // only switches sides when the other slot becomes closer, for example as the
                // caster turns.
                Vector3 chosenPosition = distanceToLeft < distanceToRight ? leftPosition : rightPosition;
        
                // Apply spring force to move fairy to that position
                Vector3 finalFollowForce = CalculateSpringForce(currentPos, chosenPosition, rb.linearVelocity, 
                    _settings.followSpringStrength, _settings.followSpringDamper);
                
                // The clamp caps the pull. With strength 50 and a 1-unit gap at rest, the raw
                // force of 50 is cut to maxFollowForce 10.
                finalFollowForce = Vector3.ClampMagnitude(finalFollowForce, _settings.maxFollowForce);
                rb.AddForce(finalFollowForce, ForceMode.Force);
            }

            /// <summary>
            /// Damped spring: the pull is proportional to the gap, minus a drag proportional to
            /// velocity. For a target 1 unit up, velocity (0,2,0), strength 50 and damper 5, the
            /// result is (0,50,0) minus (0,10,0), which is (0,40,0).
            /// </summary>
            Vector3 CalculateSpringForce(Vector3 currentPos, Vector3 targetPos, Vector3 currentVel, float strength, float damper)
            {
                Vector3 displacement = (targetPos - currentPos) * strength;
                Vector3 damping = -currentVel * damper;
                return displacement + damping;
            }
            
            /// <summary>
            /// Keeps the fairy hovering over ground found by a downward ray on terrainLayer. If
            /// nothing is hit within raycastDistance (6 by default), no height force is added at
            /// all.
            /// </summary>
            void UpdateHeightMaintenance()
            {
                Vector3 fairyPos = _stateMachine.transform.position;
                
                // Cast ray downward to find ground
                if (Physics.Raycast(fairyPos, Vector3.down, out RaycastHit hit, _settings.raycastDistance, _settings.terrainLayer))
                {
                    // The ideal height is clamped to between 0 and maxHeightAboveGround. A
                    // 0.1-unit dead zone then avoids adding tiny corrective forces around the
                    // target.
                    float currentHeightAboveGround = fairyPos.y - hit.point.y;
                    float targetHeightAboveGround = _settings.idealHeightAboveGround;
                    
                    // Clamp target height to respect maximum height
                    targetHeightAboveGround = Mathf.Clamp(targetHeightAboveGround, 0, _settings.maxHeightAboveGround);
                    
                    if (Mathf.Abs(targetHeightAboveGround - currentHeightAboveGround) > 0.1f)
                    {
                        // Only y changes in this target, but the damping term uses the full
                        // rigidbody velocity, so it also slows horizontal motion.
                        Vector3 targetPos = new Vector3(fairyPos.x, hit.point.y + targetHeightAboveGround, fairyPos.z);
                        
                        Vector3 heightForce = CalculateSpringForce(fairyPos, targetPos, rb.linearVelocity, 
                            _settings.heightSpringStrength, _settings.heightSpringDamper);
                        
                        // Clamp height spring force magnitude
                        heightForce = Vector3.ClampMagnitude(heightForce, _settings.maxHeightForce);
                        // For example, at 1.5 units above ground with target 2 and no velocity,
                        // the spring gives 0.5 × 40 = 20 upward, which is clamped to
                        // maxHeightForce 8.
                        rb.AddForce(heightForce, ForceMode.Force);
                    }
                }
            }
            
            /// <summary>
            /// Adds flapUpwardForce on each fixed step inside the window opened by UpdateFlapping.
            /// The flag is cleared on the first step after the window ends.
            /// </summary>
            void UpdateFlight()
            {
                // Apply upward force while a flap is active
                if (isFlapForceActive && Time.time < flapForceEndTime)
                {
                    Vector3 upwardForce = Vector3.up * _settings.flapUpwardForce;
                    rb.AddForce(upwardForce, ForceMode.Force);
                }
                else if (isFlapForceActive && Time.time >= flapForceEndTime)
                {
                    isFlapForceActive = false;
                }
            }

            /// <summary>
            /// Each flap plays the animation on clients, optionally plays a sound, opens a lift
            /// window of flapForceDuration seconds, and schedules the next flap after a random
            /// interval.
            /// </summary>
            void UpdateFlapping()
            {
                if (_stateMachine.NetworkcasterIdentity == null)
                {
                    Debug.LogError("EnchantedFairy: No NetworkcasterIdentity set, cannot handle flapping!");
                    return;
                }

                // Random flapping with natural timing variation
                if (Time.time >= nextFlapTime)
                {
                    if (_stateMachine._npcBehaviour != null)
                    {
                        _stateMachine._npcBehaviour.RpcPlayAnimation(_settings.flapAnimationName);
                    }

                    // No flapping sound is sent when the wings are broken or when the spell data
                    // has no custom event assigned.
                    if (!_stateMachine.wingsBroken && !_stateMachine.spellData.customEvent.IsNull)
                    {
                        _stateMachine.RpcPlayFlappingSound();
                    }

                    isFlapForceActive = true;
                    flapForceEndTime = Time.time + _settings.flapForceDuration;
                    // Random.Range for floats includes both ends, so with defaults flaps come
                    // every 0.3 to 1.2 seconds, and each lifts for 0.3 seconds.
                    nextFlapTime = Time.time + UnityEngine.Random.Range(_settings.minFlapInterval, _settings.maxFlapInterval);
                }
            }

            public override void LateUpdateState()
            {
                base.LateUpdateState();
            }

            /// <summary>
            /// Turns the fairy toward the caster's flat aim direction, falling back to the caster's
            /// forward direction or to the direction toward the caster. It is called from
            /// FixedUpdateState, where Time.deltaTime equals the fixed step.
            /// </summary>
            void UpdateFairyDirection()
            {
                if (_stateMachine.NetworkcasterIdentity == null)
                {
                    return;
                }

                // Get player's aim direction for fairy rotation
                Pawn player = _stateMachine.NetworkcasterIdentity.GetComponent<Pawn>();
                Vector3 targetDirection;
                
                if (player != null)
                {
                    // Use player's aim direction
                    targetDirection = player.AimDirection;
                    targetDirection.y = 0f;
                    if (targetDirection.magnitude < 0.01f)
                    {
                        // Fallback to player's forward direction
                        targetDirection = player.transform.forward;
                        targetDirection.y = 0f;
                    }
                }
                else
                {
                    // Fallback to direction towards player
                    targetDirection = (_stateMachine.NetworkcasterIdentity.transform.position - _stateMachine.transform.position).normalized;
                    targetDirection.y = 0f;
                }
                
                if (targetDirection.magnitude > 0.01f)
                {
                    // Use cached Vector3 instead of Quaternion for better performance
                    currentLookDirection = Vector3.Slerp(currentLookDirection, targetDirection, 
                        Time.deltaTime * _settings.lookDirectionLerpSpeed);
                    // With lookDirectionLerpSpeed 5 and a 0.02-second fixed step, each step moves
                    // the facing one tenth of the way toward the target. Below 0.01 magnitude the
                    // rotation is left unchanged.
                    _stateMachine.transform.rotation = Quaternion.LookRotation(currentLookDirection);
                }
            }

            /// <summary>
            /// Counts time spent beyond stuckDetectionDistance without closing in. After
            /// stuckDetectionTime it turns the collider into a trigger so the fairy can pass
            /// through whatever blocks it, and it restores the collider once the fairy is close
            /// again.
            /// </summary>
            void UpdateStuckDetection(float sqrDistanceToPlayer)
            {
                // Check if fairy is significantly behind the player
                if (sqrDistanceToPlayer > (_settings.stuckDetectionDistance * _settings.stuckDetectionDistance))
                {
                    // Check if distance hasn't been improving over time
                    bool notImproving = sqrDistanceToPlayer >= lastDistanceToPlayer - 0.1f;
                    
                    // The 0.1 tolerance applies to squared distances. With the default 8-unit
                    // radius (64 squared), moving from 100 to 99.95 still counts as not improving.
                    if (notImproving)
                    {
                        // Counted in fixed steps, so with the default 2 seconds and a 0.02-second
                        // step, collision switches off after 100 consecutive non-improving steps.
                        stuckTimer += Time.fixedDeltaTime;
                        
                        // If stuck for too long, disable collision
                        if (stuckTimer >= _settings.stuckDetectionTime && !isCollisionDisabled)
                        {
                            DisableCollision();
                        }
                    }
                    else
                    {
                        // Fairy is making progress, reset timer
                        stuckTimer = 0f;
                    }
                }
                else
                {
                    // Fairy is close enough, reset everything
                    stuckTimer = 0f;
                    if (isCollisionDisabled)
                    {
                        EnableCollision();
                    }
                }
                
                // Always recorded, even when within range, so the next comparison is against the
                // step just before it.
                lastDistanceToPlayer = sqrDistanceToPlayer;
            }
            
            /// <summary>
            /// A trigger collider still reports overlaps but no longer blocks physics movement,
            /// which lets the fairy's forces carry it through obstacles.
            /// </summary>
            void DisableCollision()
            {
                isCollisionDisabled = true;
                _stateMachine.fairyCollider.isTrigger = true;
            }
            
            void EnableCollision()
            {
                isCollisionDisabled = false;
                _stateMachine.fairyCollider.isTrigger = false;
            }

            #region Classes

            /// <summary>
            /// Tunable values for following, hovering, flapping, teleporting and stuck handling,
            /// edited per fairy in the inspector.
            /// </summary>
            [Serializable]
            public class Settings
            {
                [Header("Physics Follow Settings")]
                public float followSpringStrength = 50f;
                public float followSpringDamper = 5f;
                public Vector3 followLocalOffset = new Vector3(0, 1f, 1f);
                public float forwardDistance = 2f;
                public float sideOffset = 1f;
                public float maxFollowForce = 10f;
                public float targetReachedDistance = 0.5f;
                public float lookDirectionLerpSpeed = 5f;
                
                [Header("Height Maintenance Settings")]
                public float idealHeightAboveGround = 2f;
                public float maxHeightAboveGround = 4f;
                public float heightSpringStrength = 40f;
                public float heightSpringDamper = 5f;
                public float maxHeightForce = 8f;
                /// <summary>
                /// The mask value 1 selects only the first layer, index 0.
                /// </summary>
                public LayerMask terrainLayer = 1; // Default layer
                public float raycastDistance = 6f; // Max distance to cast for ground
      
                [Header("Flight Settings")]
                public float flapUpwardForce = 8f;
                public float flapForceDuration = 0.3f;
                public float minFlapInterval = 0.3f;
                public float maxFlapInterval = 1.2f;
                
                [Header("Animation Settings")]
                public string flapAnimationName = "Flap";
                
                [Header("Teleport Settings")]
                public float teleportDistance = 15f;
                
                [Header("Stuck Detection Settings")]
                [Tooltip("Distance from player to consider the fairy as potentially stuck")]
                public float stuckDetectionDistance = 8f;
                [Tooltip("Time in seconds the fairy must be stuck before disabling collision")]
                public float stuckDetectionTime = 2f;
            }

            #endregion
        }

        /// <summary>
        /// Parks the fairy as a fixed light source. It freezes the rigidbody, fades lights in
        /// through an RPC, and returns to Follow if the caster moves more than 15 units away.
        /// </summary>
        public class StationaryLightState : NpcState
        {
            FairyStateMachine _stateMachine;
            Settings _settings;
            
            /// <summary>
            /// Counts time spent in this state. It is reset in EnterState, and the shared
            /// pointLightActiveTimer on the machine tracks the same span.
            /// </summary>
            float pointLightTimer = 0;
            Rigidbody rb;

            public StationaryLightState(FairyStateMachine sm, Settings settings)
            {
                this._stateMachine = sm;
                this._settings = settings;
            }
            
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                if (isServer)
                {
                    rb = _stateMachine.GetComponent<Rigidbody>();
                    pointLightTimer = 0;
                    _stateMachine.pointLightActiveTimer = 0;
                    
                    // Freeze the fairy in place
                    if (rb != null)
                    {
                        // Velocities are cleared before switching to kinematic, so no leftover
                        // motion remains if physics is re-enabled later.
                        rb.linearVelocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                        rb.isKinematic = true;
                        rb.useGravity = false;
                    }
                    
                    // Start light transition for stationary mode
                    _stateMachine.RpcStartLightTransition(true, _settings.spotlightTargetIntensity, _settings.pointLightTargetIntensity);
                }
            }
            
            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                
                if (isServer)
                {
                    // The shared timer is zeroed on both entry and exit, so other code reading it
                    // sees 0 whenever the fairy is not stationary.
                    _stateMachine.pointLightActiveTimer = 0;
                    
                    // Start light transition back to follow mode
                    _stateMachine.RpcStartLightTransition(false, 0, 0);
                    
                    // Re-enable physics
                    if (rb != null)
                    {
                        // Gravity is turned on unconditionally here, whatever its setting was
                        // before this state was entered.
                        rb.isKinematic = false;
                        rb.useGravity = true;
                    }
                }
            }
            
            /// <summary>
            /// On the server it advances both light timers on each fixed step and checks the caster
            /// distance against a fixed 15-unit radius. That radius does not depend on
            /// FollowState's teleportDistance setting.
            /// </summary>
            public override void FixedUpdateState()
            {
                base.FixedUpdateState();
                
                if (!isServer)
                {
                    return;
                }
                
                pointLightTimer += Time.fixedDeltaTime;
                _stateMachine.pointLightActiveTimer += Time.fixedDeltaTime;

                // Check distance to player and transition if too far away
                if (_stateMachine.NetworkcasterIdentity != null)
                {
                    Vector3 playerPos = _stateMachine.NetworkcasterIdentity.transform.position;
                    Vector3 fairyPos = _stateMachine.transform.position;
                    float squaredDistanceToPlayer = (playerPos - fairyPos).sqrMagnitude;
                    
                    if (squaredDistanceToPlayer > 225f) // 15f squared
                    {
                        Vector3 previousPosition = fairyPos;
                        // The destination is 1 unit above the caster and 1 unit along the caster's
                        // forward direction. The VFX RPC is sent before the move so that both
                        // endpoints are still known.
                        Vector3 teleportDestination = playerPos + Vector3.up + _stateMachine.NetworkcasterIdentity.transform.forward;
                        
                        _stateMachine.RpcTeleportVfx(previousPosition, teleportDestination);

                        _stateMachine.transform.position = teleportDestination;
                        
                        // Reset velocity when teleporting
                        if (rb != null)
                        {
                            rb.linearVelocity = Vector3.zero;
                            rb.angularVelocity = Vector3.zero;
                        }

                        // The return right after queueing Follow stops any further work in this
                        // step once the teleport is done.
                        _stateMachine.EnqueueTransition<FollowState>();
                        return;
                    }
                }
                
            }

            #region Classes

            /// <summary>
            /// Target intensities are passed to RpcStartLightTransition on entry. Exit always fades
            /// toward 0 for both lights.
            /// </summary>
            [Serializable]
            public class Settings
            {
                public float spotlightTargetIntensity = 0f;
                [Header("Light Fade Settings")]
                public float lightFadeSpeed = 2f;
                public float pointLightTargetIntensity = 1f;
            }

            #endregion
        }

        /// <summary>
        /// Terminal-looking state for a fairy that has lost its wings. It has no update logic and
        /// stays in place until something else queues a transition.
        /// </summary>
        public class BrokenWingsState : NpcState
        {
            FairyStateMachine _stateMachine;
            Settings _settings;
            
            public BrokenWingsState(FairyStateMachine sm, Settings settings)
            {
                this._stateMachine = sm;
                this._settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                if (isServer)
                {
                    // Wing loss switches on velocity-driven sound, stops the NPC from turning
                    // toward its movement, syncs the broken flag and makes the fairy pickupable.
                    _stateMachine.velocitySfx.enabled = true;
                    _stateMachine._npcBehaviour.rotateTowardsDirection = false;
                    _stateMachine.NetworkwingsBroken = true;
                    _stateMachine.SetPickupable(true);
                }
            }

            #region Classes

            [Serializable]
            public class Settings
            {
                public GameObject wingBreakVfx;
            }

            #endregion

        }

        /// <summary>
        /// Removes the fairy from the network. If a player is holding it, it is dropped first and
        /// the despawn is deferred by one update.
        /// </summary>
        public class DestroyState : NpcState
        {
            FairyStateMachine _stateMachine;
            Settings _settings;
            
            /// <summary>
            /// Set only when a drop was started on entry. It makes the next UpdateState perform the
            /// destroy.
            /// </summary>
            bool _hasInitiatedDrop;
            
            public DestroyState(FairyStateMachine sm, Settings settings)
            {
                this._stateMachine = sm;
                this._settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                if (isServer)
                {
                    // All three checks are needed: the prop may be absent, disabled, or present
                    // but not held, and only a held prop needs an explicit drop.
                    if (_stateMachine.networkPuppetProp != null && _stateMachine.networkPuppetProp.enabled && _stateMachine.networkPuppetProp.CurrentState.state == PropState.BeingHeld)
                    {
                        _hasInitiatedDrop = true;
                        _stateMachine.networkPuppetProp.ServerHandleDrop(false, Vector3.zero);
                        // The prop component is disabled after the drop so it doesn't act on the
                        // object during the frame before it is destroyed.
                        _stateMachine.networkPuppetProp.enabled = false;
                    }
                    
                    // When nothing was held, the despawn happens right away during entry.
                    if (!_hasInitiatedDrop)
                    {
                        NetworkServer.Destroy(_stateMachine.gameObject);
                    }
                }
            }
            
            public override void UpdateState()
            {
                base.UpdateState();
                
                // The flag is cleared before the destroy, so the destroy call is issued only once.
                if (isServer && _hasInitiatedDrop)
                {
                    _hasInitiatedDrop = false;
                    NetworkServer.Destroy(_stateMachine.gameObject);
                }
            }

            #region Classes

            /// <summary>
            /// Holds the VFX prefab that Build attaches to this state.
            /// </summary>
            [Serializable]
            public class Settings
            {
                public GameObject destroyVfx;
            }

            #endregion 
        }
    }
}
