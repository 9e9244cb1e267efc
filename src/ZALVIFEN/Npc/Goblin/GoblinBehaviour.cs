using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using Utilities;
using RootMotion.Dynamics;
using FMODUnity;

namespace ZALVIFEN.Npc.Goblin
{
    public static class GoblinBehaviour
    {
        /// <summary>
        /// Shared by the stalk, flee, rob and retreat sounds. Each sound compares against its own
        /// timestamp on the state machine, so the limit applies per goblin and per sound.
        /// </summary>
        private const float SFX_COOLDOWN = 0.5f; // Cooldown between sound triggers (in seconds)
        /// <summary>
        /// Wires every goblin state into the machine. Each state keeps the given Settings
        /// reference, so edits to that instance apply without rebuilding.
        /// </summary>
        public static void Build(GoblinStateMachine sm, Settings settings)
        {
            // Create a function that returns true if cooldown has passed
            System.Func<bool> isStalkCooldownReady = () => Time.time >= sm.lastStalkingCooldownEndTime;

            // Register state first
            var roamingState = new RoamingState(sm, settings);
            
            // Create components for visit nodes and distance trigger with cooldown check
            var visitNodesComp = new StateNpcVisitNodesComponent(sm._npcBehaviour, settings.roamingSettings, null);
            
            // Both roaming triggers queue StalkingState behind the same cooldown guard. The guard
            // reads lastStalkingCooldownEndTime on every call rather than once at build time, so
            // the end time FleeingState writes on entry takes effect at once. Until Time.time
            // reaches it, neither the distance trigger nor the aggro trigger can start stalking.
            var distTriggerComp = new StateNpcOnTargetDistTriggerComponent(
                sm._npcBehaviour.targeting,
                settings.targetDistSettings,   
                () => sm.EnqueueTransition<StalkingState>(),
                isStalkCooldownReady  // Add cooldown check
            );
            
            // No callback is given, so the interest component acts with no action of its own in
            // this setup.
            var interestEventComp = new StateNpcOnInterestEventComponent(sm._npcBehaviour, (System.Action)null);
            
            // Add on-aggro component to handle OnTargetLost event
            var aggroComp = new StateNpcOnAggroComponent(
                sm._npcBehaviour,
                () => sm.EnqueueTransition<StalkingState>(),
                isStalkCooldownReady  // Add cooldown check
            );
            
            // Roaming is the only state given components. The other states carry their logic in
            // their own update methods.
            sm.RegisterState(roamingState
                .AddComponent(visitNodesComp)
                .AddComponent(distTriggerComp)
                .AddComponent(interestEventComp)
                .AddComponent(aggroComp)
            );
            
            // Register other states
            sm.RegisterState(new StalkingState(sm, settings));
            sm.RegisterState(new SurroundState(sm, settings));
            sm.RegisterState(new FleeingState(sm, settings));
            sm.RegisterState(new RobbingState(sm, settings));
            sm.RegisterState(new RetreatState(sm, settings));
        }

        /// <summary>
        /// Serialized so the inspector can edit it. One instance is shared by every state built in
        /// Build.
        /// </summary>
        [Serializable]
        public class Settings
        {
            [Header("Roaming State")]
            [BoxArea] [Space(5f)]
            public StateNpcVisitNodesComponent.Settings roamingSettings;
            [BoxArea] [Space(5f)]
            public StateNpcOnTargetDistTriggerComponent.Settings targetDistSettings;

            /// <summary>
            /// stalkingDuration is drawn between its min and max on each entry into stalking.
            /// </summary>
            [Header("Stalking State")]
            [BoxArea] [Space(5f)]
            public RangeFloat stalkingDuration;
            [BoxArea] [Space(5f)]
            public EventReference stalkingSfx; // FMOD event reference for stalking sound effect
            [BoxArea] [Space(5f)]
            public EventReference fleeSfx;
            [BoxArea] [Space(5f)]
            public EventReference robbingSfx;
            /// <summary>
            /// Shared by the robbing attack and the retreat attack: animation, hitbox, cast delay,
            /// lifetime, damage, push and cooldown.
            /// </summary>
            [BoxArea] [Space(5f)]
            public StateNpcAttackComponent.Settings attackSettings;
            /// <summary>
            /// Spawned where the goblin despawns; skipped when unset.
            /// </summary>
            [BoxArea] [Space(5f)]
            public GameObject destroyVfx;
            [BoxArea] [Space(5f)]
            public EventReference retreatSfx;
            [BoxArea] [Space(5f)]
            public float stalkingMoveSpeed = 2f;
            /// <summary>
            /// Seconds between look checks while stalking normally, hiding or approaching.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float stalkingDetectionCheckInterval = 0.5f;
            /// <summary>
            /// The distance held while stalking, and the starting hide distance on each entry.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float stalkingDistance = 5f; // Distance to maintain from player during stalking
            /// <summary>
            /// Keep this below stalkingDistance - 0.5. At or above that value, the back-off branch
            /// of normal stalking is never reached, because the flee check runs first.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float stalkingTooCloseDistance = 3f; // Distance threshold to trigger flee when too close

            /// <summary>
            /// stalkHideDuration: seconds spent hiding before each approach attempt, restarted
            /// whenever the goblin settles into a new spot.
            /// </summary>
            [Header("Stalking - Advanced Hiding")]
            [BoxArea] [Space(5f)]
            public float stalkHideDuration = 8f; // How long to hide from player's view
            /// <summary>
            /// The length of the cover raycasts, and the upper bound for the random fallback
            /// distance.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float stalkHideSearchRadius = 12f; // Radius to search for hiding spots
            /// <summary>
            /// The floor for every approach position and for the closed-in hiding distance.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float stalkHideMinDistance = 4f; // Minimum distance to keep when hiding (prevent closing in)
            /// <summary>
            /// Subtracted from the current distance when an approach starts. Example: 12 away with
            /// the defaults aims for 7.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float stalkHideApproachDistance = 5f; // How much closer to get when approaching after hide
            /// <summary>
            /// The minimum distance from the player for a hiding spot. Hiding must also end at
            /// least 2 units farther than the goblin stands.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float stalkHideAwayDistance = 12f; // Minimum distance to go away from player when hiding

            /// <summary>
            /// surroundDuration: seconds from entry, Agro lock included, before the goblin moves on
            /// to robbing.
            /// </summary>
            [Header("Surround State")]
            [BoxArea] [Space(5f)]
            public float surroundDuration = 5f;
            /// <summary>
            /// The radius of the ring. Also sets the GetKnife range, at this value plus 1, and the
            /// back-away target.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float surroundRadius = 4f;
            /// <summary>
            /// Used both to test whether enough goblins are near the target and to gather the group
            /// in SetupSurroundGroup.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float surroundCheckRadius = 11f;
            [BoxArea] [Space(5f)]
            public float surroundMoveSpeed = 2.5f;
            /// <summary>
            /// Passed to CanStartSurrounding as the group size needed before stalking turns into
            /// surrounding.
            /// </summary>
            [BoxArea] [Space(5f)]
            public int minGoblinsForSurround = 2;
            /// <summary>
            /// Keep this below surroundRadius, since backing away aims for the ring at
            /// surroundRadius.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float surroundBackAwayDistance = 1.5f; // Minimum distance to maintain from player when surrounding

            [Header("Social Behavior")]
            [BoxArea] [Space(5f)]
            public float fleeDetectionRadius = 10f;
            [BoxArea] [Space(5f)]
            public float fleeCheckInterval = 0.5f;

            /// <summary>
            /// fleeSpeed is written to the agent's speed on flee entry.
            /// </summary>
            [Header("Fleeing State")]
            [BoxArea] [Space(5f)]
            public float fleeSpeed = 5.5f;
            /// <summary>
            /// Used for the flee node, the retreat node and the blocked-phase path check alike.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float minFleeNodeDistance = 5f; // Minimum distance for flee target nodes
            /// <summary>
            /// Arrival at the flee node is not accepted before this, and the blocked timeout also
            /// waits for it.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float minFleeDuration = 1f; // Minimum time to flee before flee nodes appear
            /// <summary>
            /// FleeingState adds this to the time of flee entry and writes the result as the
            /// roaming stalk cooldown end. With the default of 1, a goblin that starts fleeing at t
            /// = 20 cannot be sent into stalking by the roaming triggers before t = 21.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float stalkingCooldownAfterFlee = 1f; // Stalking cooldown: NPC cannot re-enter stalking for this duration after fleeing
            
            /// <summary>
            /// robbingRushSpeed is written to the agent's speed on robbing entry.
            /// </summary>
            [Header("Robbing State")]
            [BoxArea] [Space(5f)]
            public float robbingRushSpeed = 5f;
            /// <summary>
            /// The radius around this goblin within which stalking or roaming goblins join a
            /// robbery.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float robbingGroupUpDistance = 3f;
            
            /// <summary>
            /// retreatSpeed is written to the Speed property, while fleeing and robbing write the
            /// agent's speed.
            /// </summary>
            [Header("Retreat State")]
            [BoxArea] [Space(5f)]
            public float retreatSpeed = 5.5f;
        }

        // =============================================================
        //  ROAMING
        // =============================================================
        public class RoamingState : NpcState
        {
            private GoblinStateMachine _sm;
            private Settings _settings;

            public RoamingState(GoblinStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // State work runs only on the server; clients follow through the RPCs it sends.
                if (!isServer) return;

                _sm._npcBehaviour.Agent.isStopped = false;

                // Ensure movement animations work immediately after clear
                _sm._npcBehaviour.IsMoving = true;
                _sm._npcBehaviour.IsSprinting = false;

                // Re-enable targeting in Roaming state
                _sm._npcBehaviour.targeting.SetEnabled(true);
                
                // Clear all animation bool flags
                _sm._npcBehaviour.RpcSetAnimationBool("Flee", false);
                _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                _sm._npcBehaviour.RpcSetAnimationBool("Stalk", false);
                _sm._npcBehaviour.RpcSetAnimationBool("Knife", false);
                
                // Deactivate knife
                _sm.RpcDeactivateKnife();
                
                // -1 marks the goblin as outside any surround group. The knife and Knife layer are
                // cleared on this entry because SurroundState keeps the knife when it leaves for
                // RobbingState or RetreatState.
                _sm.surroundIndex = -1;
            }

            public override void UpdateState()
            {
                base.UpdateState();
                if (!isServer) return;
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
            }
        }

        // =============================================================
        //  STALKING
        // =============================================================
        public class StalkingState : NpcState
        {
            private GoblinStateMachine _sm;
            private Settings _settings;
            private float _stateStartTime;
            private float _lastDetectionCheck;
            private float _duration;
            private bool _movingToItem;
            private PawnPropInteractions _targetPropInteractions;
            private float _lastMovementCheckTime;
            private Vector3 _lastPosition;
            private bool _wasMovingLastFrame;
            private bool _isReversing; // Track if agent is in reverse state
            private bool _shouldSkipAgentDirection; // Skip SetDirectionFacing when in idle state with player nearby
            private float _reversingStoppedTime = -1f; // Time when reversing animation stopped (to allow smooth turn)
            
            // Hide-and-approach stalking phases
            private enum StalkingPhase
            {
                Normal,           // Normal stalking behavior
                SeekingHide,      // Moving to hiding spot
                Hiding,           // Currently hiding (out of player's view)
                Approaching,      // Moving toward player after hide period
                Blocked           // Blocked path, backing away
            }
            
            private StalkingPhase _currentPhase;
            private Vector3 _hidePosition;
            private float _hideStartTime;
            private float _targetHideDistance; // Distance to maintain from player while hiding
            private float _blockedStartTime; // Time when path became blocked
            private float _lastPathCheckTime; // Last time we checked if path cleared
            private const float BLOCKED_TIMEOUT = 45f; // Flee after 45 seconds if still blocked
            private const float PATH_CHECK_INTERVAL = 2f; // Check if path cleared every 2 seconds
            private bool _isBackingAway; // Track if goblin is actually backing away
            private bool _isPlayingShockAnimation; // Track if playing Shock animation before flee
            private float _shockAnimationEndTime;
            private Type _pendingTransitionState; // State to transition to after Shock animation
            private GoblinTargeting _goblinTargeting; // Cached targeting reference for target switching

            public StalkingState(GoblinStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
                // Null when targeting is not a GoblinTargeting. The closer-target switch checks
                // for that before calling.
                _goblinTargeting = _sm._npcBehaviour.targeting as GoblinTargeting;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (!isServer) return;

                _stateStartTime = Time.time;
                _lastDetectionCheck = Time.time;
                _lastMovementCheckTime = Time.time;
                _lastPosition = _sm.transform.position;
                _wasMovingLastFrame = false;
                _isReversing = false;
                _shouldSkipAgentDirection = false;
                _reversingStoppedTime = -1f;
                // Drawn once on entry, so every stalk lasts its own random length between the min
                // and max of stalkingDuration.
                _duration = UnityEngine.Random.Range(_settings.stalkingDuration.min, _settings.stalkingDuration.max);
                _movingToItem = false;
                _targetPropInteractions = null;
                
                // Initialize hide-and-approach phase
                _currentPhase = StalkingPhase.Normal;
                _hidePosition = Vector3.zero;
                _hideStartTime = 0f;
                _targetHideDistance = _settings.stalkingDistance;
                _blockedStartTime = 0f;
                _lastPathCheckTime = 0f;
                _isBackingAway = false;
                _isPlayingShockAnimation = false;
                _shockAnimationEndTime = 0f;
                _pendingTransitionState = null;

                _sm._npcBehaviour.Agent.speed = npcBehaviour.Speed;
                
                // Set movement flags immediately
                _sm._npcBehaviour.IsMoving = true;
                _sm._npcBehaviour.IsSprinting = false;
                
                // Set stalk animation - check if moving for initial state
                _sm._npcBehaviour.RpcSetAnimationBool("Stalk", true);
                // Play initial animation based on movement state (Idle or Move)
                if (_sm._npcBehaviour.Agent.velocity.magnitude > 0.1f)
                {
                    // The opening clip is picked from current speed, so a goblin arriving in
                    // motion does not start in the idle pose.
                    _sm._npcBehaviour.RpcPlayAnimation("StalkMove");
                }
                else
                {
                    _sm._npcBehaviour.RpcPlayAnimation("IdleStalk");
                }
                
                // Subscribe to item drops of the target pawn
                if (_sm._npcBehaviour.targeting.Target != null)
                {
                    Pawn targetPawn = _sm._npcBehaviour.targeting.Target.GetComponent<Pawn>();
                    if (targetPawn != null && targetPawn.TryGetComponent<PawnPropInteractions>(out var propInteractions))
                    {
                        _targetPropInteractions = propInteractions;
                        _targetPropInteractions.OnPawnItemDropped += OnPawnItemDropped;
                    }
                }

                // Play global stalking sound effect (full volume, positional FMOD audio), with cooldown
                AudioManager am;
                if (!_settings.stalkingSfx.IsNull && Service.Get<AudioManager>(out am))
                {
                    // The timestamp lives on the state machine, so leaving and re-entering
                    // stalking within 0.5 seconds does not replay the sound.
                    if (Time.time - _sm.lastStalkingSfxTime >= SFX_COOLDOWN)
                    {
                        int stalkingEventId = am.GetEventId(_settings.stalkingSfx);
                        _sm._npcBehaviour.RpcPlaySfxEvent(stalkingEventId, 1f, _sm.transform.position);
                        _sm.lastStalkingSfxTime = Time.time;
                    }
                }
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();
                if (!isServer) return;
                
                // Continuously face player during stalking state - this runs regardless of movement state
                if (_sm._npcBehaviour.targeting.Target != null && !_isPlayingShockAnimation)
                {
                    // Skipped during the shock lock so the direction fixed by SetDirectionLookAt
                    // in OnSpotted holds while the clip plays.
                    Vector3 directionToPlayer = (_sm._npcBehaviour.targeting.Target.position - _sm.transform.position);
                    directionToPlayer.y = 0;
                    if (directionToPlayer.magnitude > 0.1f)
                    {
                        directionToPlayer.Normalize();
                        _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer);
                    }
                }
            }

            private void OnSpotted(Type transitionState)
            {
                // Lock in and face the player when spotted
                if (!_isPlayingShockAnimation)
                {
                    // Only the first sighting counts. While the lock is set, later calls are
                    // ignored, so the 1.92 second timer and the pending state cannot be restarted
                    // or replaced.
                    _isPlayingShockAnimation = true;
                    _shockAnimationEndTime = Time.time + 1.92f; // Wait 1.92 seconds for animation to fully complete
                    _pendingTransitionState = transitionState;
                    
                    // Stop movement and face player
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.IsSprinting = false;
                    
                    // Lock in direction to face player
                    _sm._npcBehaviour.SetDirectionLookAt(_sm._npcBehaviour.targeting.Target.position);
                    
                    // Play Shock animation (will only play once due to lock)
                    _sm._npcBehaviour.RpcPlayAnimation("Shock");
                }
            }

            public override void UpdateState()
            {
                base.UpdateState();
                if (!isServer) return;

                // Handle Shock animation before transitioning to flee/retreat
                if (_isPlayingShockAnimation)
                {
                    // Keep still during shock animation
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.IsSprinting = false;
                    
                    // Check if animation has finished
                    if (Time.time >= _shockAnimationEndTime)
                    {
                        _isPlayingShockAnimation = false;
                        // Now transition to the pending state
                        if (_pendingTransitionState == typeof(FleeingState))
                        {
                            // Only FleeingState and RetreatState are passed to OnSpotted in this
                            // class, so these two branches cover every pending value set there.
                            _sm.EnqueueTransition<FleeingState>();
                            return;
                        }
                        else if (_pendingTransitionState == typeof(RetreatState))
                        {
                            _sm.EnqueueTransition<RetreatState>();
                            return;
                        }
                    }
                    // Returning here also skips the target, distance and surround checks. A
                    // spotted goblin stays locked for the full 1.92 seconds even if the target
                    // leaves.
                    return; // Don't process other logic while playing Shock animation
                }

                // Check if target is still valid
                if (_sm._npcBehaviour.targeting.Target == null)
                {
                    _sm.EnqueueTransition<RoamingState>();
                    return;
                }

                Vector3 targetPos = _sm._npcBehaviour.targeting.Target.position;
                float distanceToTarget = _sm._npcBehaviour.targeting.DistanceToTarget;

                // Loss of visual check (too far) - go back to roaming
                if (distanceToTarget > _goblinTargeting.TargetLoseRange)
                {
                    _sm.EnqueueTransition<RoamingState>();
                    return;
                }

                // Check if navmesh path is completely blocked (path status, not simple raycast)
                bool pathBlocked = false;
                // Only PathInvalid ends stalking here; a partial path keeps the goblin stalking,
                // unlike IsPathBlocked, which also counts PathPartial. A path still pending right
                // after SetDestination is not read as invalid.
                if (!_sm._npcBehaviour.Agent.pathPending && _sm._npcBehaviour.Agent.hasPath &&
                    _sm._npcBehaviour.Agent.pathStatus == NavMeshPathStatus.PathInvalid)
                {
                    // Path is completely blocked - can't find any valid route
                    pathBlocked = true;
                }
                
                if (pathBlocked)
                {
                    _sm.EnqueueTransition<RoamingState>();
                    return;
                }

                // Try switching target to a closer player when current target is too far
                if (_goblinTargeting != null && _goblinTargeting.TrySwitchToCloserTarget(30f))
                {
                    // Both values are refreshed after a switch, so the surround, flee and phase
                    // checks below use the new target.
                    targetPos = _sm._npcBehaviour.targeting.Target.position;
                    distanceToTarget = _sm._npcBehaviour.targeting.DistanceToTarget;
                }

                // Check for surround trigger
                if (_sm.CanStartSurrounding(targetPos, _settings.surroundCheckRadius, _settings.minGoblinsForSurround))
                {
                    _sm.EnqueueTransition<SurroundState>();
                    return;
                }

                // Check if too close to player - flee to maintain safe distance
                if (distanceToTarget <= _settings.stalkingTooCloseDistance)
                {
                    // This is reached only when the surround test above did not fire. A goblin
                    // with enough others near the target therefore surrounds instead of fleeing,
                    // even inside stalkingTooCloseDistance.
                    _sm.EnqueueTransition<FleeingState>();
                    return;
                }

                // Check if we exited reversing state and need to allow smooth turn
                bool allowTurnAfterReverse = _reversingStoppedTime > 0f;

                // Hide-and-approach phase behavior
                switch (_currentPhase)
                {
                    case StalkingPhase.SeekingHide:
                        UpdateSeekingHidePhase(targetPos, distanceToTarget);
                        return;
                        
                    case StalkingPhase.Hiding:
                        UpdateHidingPhase(targetPos, distanceToTarget);
                        return;
                        
                    case StalkingPhase.Approaching:
                        UpdateApproachingPhase(targetPos, distanceToTarget);
                        return;
                        
                    case StalkingPhase.Blocked:
                        UpdateBlockedPhase(targetPos, distanceToTarget);
                        return;
                        
                    case StalkingPhase.Normal:
                    default:
                        // Normal stalking behavior
                        // If already targeting an item, move to it
                        if (_movingToItem && _sm.targetDroppedItem != null)
                        {
                            // =============================================================
                            // CHECK IF ITEM WAS DELETED/VANISHED
                            // =============================================================
                            // We MUST check isPickedUp, otherwise we drive to a dead item.
                            if (_sm.targetDroppedItem.TryGetComponent<PuppetMasterProp>(out PuppetMasterProp prop) && prop.isPickedUp)
                            {
                                _sm.targetDroppedItem = null;
                                _movingToItem = false;
                            }
                            else
                            {
                                // Item still exists, proceed normally
                                _sm._npcBehaviour.Agent.SetDestination(_sm.targetDroppedItem.transform.position);
                                _sm._npcBehaviour.Agent.isStopped = false;

                                // =============================================================
                                // DRIVING BEHAVIOR (Face towards item when grabbing)
                                // =============================================================
                                
                                // Detect if goblin is moving or stationary
                                bool isMoving = _sm._npcBehaviour.Agent.velocity.magnitude > 0.1f || 
                                              (_sm._npcBehaviour.Agent.hasPath && _sm._npcBehaviour.Agent.remainingDistance > 0.5f);
                                
                                if (!isMoving)
                                {
                                    // STATIONARY: Turn towards target
                                    _sm._npcBehaviour.Agent.isStopped = true;
                                    _sm._npcBehaviour.IsMoving = false;
                                    _sm._npcBehaviour.IsSprinting = false;
                                    _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                                    _sm._npcBehaviour.RpcPlayAnimation("IdleStalk");

                                    // Force direction towards target
                                    Vector3 directionToItem = targetPos - _sm.transform.position;
                                    // targetPos is the player's position here, so a stationary
                                    // goblin going for an item faces the player, not the item.
                                    directionToItem.y = 0;
                                    if (directionToItem.magnitude > 0.1f)
                                    {
                                        directionToItem.Normalize();
                                        _sm._npcBehaviour.SetTargetDirection3D(directionToItem);
                                    }
                                }
                                else
                                {
                                    // --- DRIVING / MOVING LOGIC ---
                            
                                    Vector3 velocity = _sm._npcBehaviour.Agent.velocity.normalized;
                                    Vector3 forward = _sm.transform.forward;
                                    // For unit vectors the dot product is the cosine of the angle
                                    // between them. The -0.3 threshold below is about 107 degrees
                                    // between travel and facing.
                                    float dot = Vector3.Dot(velocity, forward);

                                    // Reverse if velocity is strongly opposite (> ~110 degrees)
                                    if (dot < -0.3f) 
                                    {
                                        _sm._npcBehaviour.IsMoving = true;
                                        _sm._npcBehaviour.IsSprinting = false;
                                        _sm._npcBehaviour.RpcSetAnimationBool("Reverse", true);
                                        if (!_isReversing)
                                        {
                                            _sm._npcBehaviour.RpcPlayAnimation("StalkReverse");
                                        }
                                        _isReversing = true;

                                        // Rotate sharply towards target while reversing
                                        Vector3 directionToItem = targetPos - _sm.transform.position;
                                        directionToItem.y = 0;
                                        if (directionToItem.magnitude > 0.1f)
                                        {
                                            directionToItem.Normalize();
                                            float angle = Vector3.Angle(_sm.transform.forward, directionToItem);
                                            // Turns only when more than 5 degrees off, so the
                                            // goblin does not make constant tiny corrections.
                                            if (angle > 5f)
                                            {
                                                _sm._npcBehaviour.SetTargetDirection3D(directionToItem);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Normal forward movement
                                        _sm._npcBehaviour.IsMoving = true;
                                        _sm._npcBehaviour.IsSprinting = false;
                                        _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                                        if (_isReversing)
                                        {
                                            _isReversing = false;
                                        }
                                        // Face direction of travel
                                        _sm._npcBehaviour.SetDirectionFacing();
                                    }
                                }

                                // CHECK PICKUP
                                if (_sm.IsWithinPickupRange(_sm.targetDroppedItem))
                                {
                                    // The item is not picked up here. targetDroppedItem stays set
                                    // on the state machine, and RetreatState walks to it and picks
                                    // it up.
                                    _sm.EnqueueTransition<RetreatState>();
                                    return;
                                }
                                return; // Don't do stalking follow logic while going for item
                            }
                        }

                        // Check if player is looking at me
                        if (Time.time - _lastDetectionCheck >= _settings.stalkingDetectionCheckInterval)
                        {
                            // Look checks are throttled to stalkingDetectionCheckInterval. The
                            // same timer is used by the Hiding and Approaching phases, so a phase
                            // change does not reset it.
                            _lastDetectionCheck = Time.time;
                            
                            if (_sm.IsPlayerLookingAtMe())
                            {
                                // Player spotted me - flee
                                OnSpotted(typeof(FleeingState));
                                return;
                            }
                        }

                        // Maintain stalking distance: if too far, move closer; if too close, move away; otherwise hold still
                        Vector3 desiredPosition = targetPos;
                        bool shouldMove = false;

                        // There is a dead band between stalkingDistance - 0.5 and
                        // stalkingDistance. With the default of 5, the goblin closes in beyond 5,
                        // backs off below 4.5 and holds still in between. At 3 or less it has
                        // already been sent to flee above.
                        if (distanceToTarget > _settings.stalkingDistance)
                        {
                            // Too far - move closer
                            desiredPosition = targetPos;
                            shouldMove = true;
                        }
                        else if (distanceToTarget < _settings.stalkingDistance - 0.5f)
                        {
                            // Too close - move to stalking distance away from the player
                            desiredPosition = targetPos + (_sm.transform.position - targetPos).normalized * _settings.stalkingDistance;
                            shouldMove = true;
                        }
                        else
                        {
                            // At good distance - stay still but face player with idle animation
                            _sm._npcBehaviour.Agent.isStopped = true;
                            _sm._npcBehaviour.IsMoving = false;
                            _sm._npcBehaviour.IsSprinting = false;
                            _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                            if (_isReversing)
                            {
                                _isReversing = false;
                            }
                            // Switch to idle animation - IdleStalk is the idle animation name
                            if (_wasMovingLastFrame)
                            {
                                _sm._npcBehaviour.RpcPlayAnimation("IdleStalk");
                                _wasMovingLastFrame = false;
                            }
                            // When reversing stops, reset path to prevent forward movement resuming
                            if (_isReversing)
                            {
                                _reversingStoppedTime = Time.time; // Record time reversing stopped
                                _sm._npcBehaviour.Agent.ResetPath();
                                _sm._npcBehaviour.Agent.isStopped = true; // Ensure agent is stopped
                            }
                            _isReversing = false;
                            _shouldSkipAgentDirection = true; // Skip SetDirectionFacing to prevent rotation bugs
                            // Face player - set target direction directly
                            Vector3 directionToPlayer = (targetPos - _sm.transform.position);
                            directionToPlayer.y = 0;
                            if (directionToPlayer.magnitude > 0.1f)
                            {
                                directionToPlayer.Normalize();
                                _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer);
                            }
                        }

                if (shouldMove)
                {
                    // Clear skip flag when we start moving - allow agent direction setting again
                    _shouldSkipAgentDirection = false;
                    
                    // Find navmesh point near desired position
                    Vector3 navMeshPosition = Utilities.Utility.FindPointNavMesh(desiredPosition, 3f);
                    _sm._npcBehaviour.Agent.SetDestination(navMeshPosition);
                    _sm._npcBehaviour.Agent.isStopped = false;
                    
                    // CONTINUOUS DIRECTION CHECK: Check periodically if we're actually moving or blocked
                    if (Time.time - _lastMovementCheckTime >= 0.2f) // Check every 0.2 seconds
                    {
                        // Movement is sampled every 0.2 seconds. Moving more than 0.05 units since
                        // the last sample, or a velocity above 0.1, counts as moving.
                        bool actuallyMoving = Vector3.Distance(_sm.transform.position, _lastPosition) > 0.05f ||
                                            _sm._npcBehaviour.Agent.velocity.magnitude > 0.1f;
                        
                        // Not moving while the path still has more than 0.5 units left means the
                        // goblin is blocked. An agent that simply arrived has little or no
                        // remaining distance and is not treated this way.
                        if (!actuallyMoving && _sm._npcBehaviour.Agent.hasPath && _sm._npcBehaviour.Agent.remainingDistance > 0.5f)
                        {
                            // Blocked but has a direction - use idle and set direction
                            bool wasReversing = _isReversing;
                            _sm._npcBehaviour.Agent.isStopped = true;
                            _sm._npcBehaviour.IsMoving = false;
                            _sm._npcBehaviour.IsSprinting = false;
                            _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                            if (_isReversing)
                            {
                                _isReversing = false;
                            }
                            _sm._npcBehaviour.RpcPlayAnimation("IdleStalk");
                            _wasMovingLastFrame = false;
                            
                            // When reversing stops, reset path to prevent forward movement resuming
                            if (_isReversing)
                            {
                                _isReversing = false;
                            }
                            // wasReversing was captured before the flag was cleared above. The
                            // path is reset and the stop time recorded only when a reverse
                            // actually ended here.
                            if (wasReversing)
                            {
                                _reversingStoppedTime = Time.time; // Record time reversing stopped
                                _sm._npcBehaviour.Agent.ResetPath();
                            }
                            
                            _shouldSkipAgentDirection = true; // Skip SetDirectionFacing to prevent rotation bugs
                            
                            // Face player
                            Vector3 directionToPlayer = (targetPos - _sm.transform.position);
                            directionToPlayer.y = 0;
                            if (directionToPlayer.magnitude > 0.1f)
                            {
                                directionToPlayer.Normalize();
                                _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer);
                            }
                        }
                        else if (actuallyMoving)
                        {
                            _shouldSkipAgentDirection = false;
                            // Moving normally - check if reversing or forward
                            Vector3 agentVelocity = _sm._npcBehaviour.Agent.velocity.normalized;
                            // If velocity is too small (braking), use direction to destination to avoid false "reverse" detection
                            if (agentVelocity.magnitude < 0.1f)
                            {
                                // While braking, the normalized velocity can collapse toward zero
                                // and make the dot test meaningless. The direction to the goal is
                                // used instead, so a slowing goblin is not mistaken for one
                                // reversing.
                                agentVelocity = (desiredPosition - _sm.transform.position).normalized;
                            }
                            Vector3 forward = _sm.transform.forward;
                            float dot = Vector3.Dot(agentVelocity, forward);
                            
                            // Reverse if velocity is strongly opposite (> ~110 degrees)
                            if (dot < -0.3f) 
                            {
                                // Reversing - keep facing player while reversing
                                _sm._npcBehaviour.IsMoving = true;
                                _sm._npcBehaviour.IsSprinting = false;
                                _sm._npcBehaviour.RpcSetAnimationBool("Reverse", true);
                                if (!_isReversing)
                                {
                                    _sm._npcBehaviour.RpcPlayAnimation("StalkReverse");
                                }
                                _wasMovingLastFrame = true;
                                _isReversing = true;
                                _reversingStoppedTime = -1f; // Clear reversing stopped time when reversing
                                
                                // Keep facing player while reversing
                                Vector3 directionToPlayer = (targetPos - _sm.transform.position);
                                directionToPlayer.y = 0;
                                if (directionToPlayer.magnitude > 0.1f)
                                {
                                    directionToPlayer.Normalize();
                                    _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer);
                                }
                            }
                            else
                            {
                                // Normal forward movement
                                _sm._npcBehaviour.IsMoving = true;
                                _sm._npcBehaviour.IsSprinting = false;
                                _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                                _wasMovingLastFrame = true;
                                if (_isReversing)
                                {
                                    _isReversing = false;
                                }
                                
                                // Smoothly rotate to face player while moving forward
                                Vector3 directionToPlayer = (targetPos - _sm.transform.position);
                                directionToPlayer.y = 0;
                                if (directionToPlayer.magnitude > 0.1f)
                                {
                                    directionToPlayer.Normalize();
                                    // Only update if we're not already facing the right direction
                                    float angle = Vector3.Angle(_sm.transform.forward, directionToPlayer);
                                    if (angle > 5f) // Only adjust if angle difference is significant
                                    {
                                        _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer);
                                    }
                                }
                            }
                        }
                        
                        _lastPosition = _sm.transform.position;
                        _lastMovementCheckTime = Time.time;
                    }
                    else
                    {
                        // Not checking movement this frame - maintain state
                        if (_wasMovingLastFrame)
                        {
                            _sm._npcBehaviour.IsMoving = true;
                            _sm._npcBehaviour.IsSprinting = false;
                            
                            if (_isReversing || allowTurnAfterReverse)
                            {
                                // Keep facing player while reversing or just exited
                                Vector3 directionToPlayer = (targetPos - _sm.transform.position);
                                directionToPlayer.y = 0;
                                if (directionToPlayer.magnitude > 0.1f)
                                {
                                    directionToPlayer.Normalize();
                                    _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer);
                                }
                            }
                            else
                            {
                                // Smoothly rotate to face player while moving forward
                                Vector3 directionToPlayer = (targetPos - _sm.transform.position);
                                directionToPlayer.y = 0;
                                if (directionToPlayer.magnitude > 0.1f)
                                {
                                    directionToPlayer.Normalize();
                                    float angle = Vector3.Angle(_sm.transform.forward, directionToPlayer);
                                    if (angle > 5f)
                                    {
                                        _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer);
                                    }
                                }
                            }
                        }
                    }

                    // Set direction only when not reversing and not skipping (e.g., when in idle state and player is close)
                    if (!_isReversing && !_shouldSkipAgentDirection && !allowTurnAfterReverse)
                    {
                        // Normal direction setting for movement
                        _sm._npcBehaviour.SetDirectionFacing();
                    }
                    else if (_isReversing || allowTurnAfterReverse)
                    {
                        // Keep facing player while reversing or just exited
                        Vector3 lookTowardsPlayer = (targetPos - _sm.transform.position);
                        lookTowardsPlayer.y = 0;
                        if (lookTowardsPlayer.magnitude > 0.1f)
                        {
                            lookTowardsPlayer.Normalize();
                            _sm._npcBehaviour.SetTargetDirection3D(lookTowardsPlayer);
                        }
                    }
                    // If shouldSkip is true, FixedUpdateState will handle setting the direction
                }

                // Check if stalking duration expired
                if (Time.time - _stateStartTime >= _duration)
                {
                    _sm.EnqueueTransition<RoamingState>();
                }
                    
                    // Set target direction towards the player
                    if (_sm._npcBehaviour.targeting.Target != null)
                    {
                        Vector3 directionToPlayer = (_sm._npcBehaviour.targeting.Target.position - _sm.transform.position);
                        directionToPlayer.y = 0;
                        if (directionToPlayer.magnitude > 0.1f)
                        {
                            directionToPlayer.Normalize();
                            _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer);
                        }
                    }
                    return; // Exit early for normal stalking
                }
            }

            // =============================================================
            //  EVENT HANDLERS
            // =============================================================
            
            private void OnPawnItemDropped(GameObject droppedItem)
            {
                if (!isServer) return;
                if (_sm._npcBehaviour.targeting.Target == null) return;
                // Only the first drop is taken while no item is being chased. Later drops are
                // ignored until _movingToItem clears.
                if (_movingToItem) return;
                if (droppedItem == null) return;

                Vector3 targetPos = _sm._npcBehaviour.targeting.Target.position;
                
                // RULE: Do NOT move towards item if gas is already adjacent
                if (_sm.HasNearbyGoblinWithCollectedItem(targetPos))
                {
                    // Transition to retreat state
                    _sm.EnqueueTransition<RetreatState>();
                    return;
                }
                
                // targetDroppedItem lives on the state machine, not on this state, so it survives
                // the transition and is what RetreatState goes after.
                _sm.targetDroppedItem = droppedItem;
                _movingToItem = true;
            }
            
            // =============================================================
            //  ADVANCED HIDE-AND-APPROACH HELPER METHODS
            // =============================================================
            
            /// <summary>
            /// Updates behavior when in SeekingHide phase - moving to hiding spot
            /// </summary>
            private void UpdateSeekingHidePhase(Vector3 targetPos, float distanceToTarget)
            {
                // Check if too close to player - need to flee
                if (distanceToTarget <= _settings.stalkingTooCloseDistance)
                {
                    _sm.EnqueueTransition<FleeingState>();
                    return;
                }
                
                // Check if path to hide spot is blocked
                if (IsPathBlocked(_hidePosition))
                {
                    // Path is blocked - enter blocked phase
                    EnterBlockedPhase(targetPos);
                    return;
                }
                
                // Check if reached hide position
                float distanceToHide = Vector3.Distance(_sm.transform.position, _hidePosition);
                // Close enough means within 1 unit in a straight line, or within 1 unit of
                // remaining path once the path is ready.
                if (distanceToHide <= 1.0f || (_sm._npcBehaviour.Agent.hasPath && !_sm._npcBehaviour.Agent.pathPending && 
                    _sm._npcBehaviour.Agent.remainingDistance <= 1.0f))
                {
                    // Reached hiding spot - start hiding
                    _currentPhase = StalkingPhase.Hiding;
                    _hideStartTime = Time.time;
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.IsSprinting = false;
                    _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                    _sm._npcBehaviour.RpcPlayAnimation("IdleStalk");
                }
                else
                {
                    // Still moving to hide spot
                    _sm._npcBehaviour.Agent.SetDestination(_hidePosition);
                    _sm._npcBehaviour.Agent.isStopped = false;
                    _sm._npcBehaviour.IsMoving = true;
                    _sm._npcBehaviour.IsSprinting = false;
                    
                    // Check if moving away (reversing)
                    Vector3 agentVelocity = _sm._npcBehaviour.Agent.velocity.normalized;
                    Vector3 directionToPlayer = (targetPos - _sm.transform.position).normalized;
                    // The dot product is taken against the player direction, not against facing.
                    // Below -0.3 the goblin is moving away from the player, plays the reverse clip
                    // and keeps facing the player.
                    if (Vector3.Dot(agentVelocity, directionToPlayer) < -0.3f)
                    {
                        _sm._npcBehaviour.RpcSetAnimationBool("Reverse", true);
                        // Keep facing player while reversing
                        Vector3 toPlayer = (targetPos - _sm.transform.position);
                        toPlayer.y = 0;
                        if (toPlayer.magnitude > 0.1f)
                        {
                            _sm._npcBehaviour.SetTargetDirection3D(toPlayer.normalized);
                        }
                    }
                    else
                    {
                        _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                        _sm._npcBehaviour.SetDirectionFacing();
                    }
                }
            }
            
            /// <summary>
            /// Updates behavior when in Hiding phase - actively stalking while hidden
            /// </summary>
            private void UpdateHidingPhase(Vector3 targetPos, float distanceToTarget)
            {
                // Check if too close - need to flee
                if (distanceToTarget <= _settings.stalkingTooCloseDistance)
                {
                    _sm.EnqueueTransition<FleeingState>();
                    return;
                }
                
                // While hiding, stay at hide position but continuously face player
                _sm._npcBehaviour.Agent.isStopped = true;
                _sm._npcBehaviour.IsMoving = false;
                _sm._npcBehaviour.IsSprinting = false;
                
                // Continuously face player (stalking behavior - watching them)
                Vector3 directionToPlayer = (targetPos - _sm.transform.position);
                directionToPlayer.y = 0;
                if (directionToPlayer.magnitude > 0.1f)
                {
                    _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer.normalized);
                }
                
                // Check if player is looking at us while hiding
                if (Time.time - _lastDetectionCheck >= _settings.stalkingDetectionCheckInterval)
                {
                    _lastDetectionCheck = Time.time;
                    if (_sm.IsPlayerLookingAtMe())
                    {
                        // Being spotted while hiding or approaching leads to RetreatState after
                        // the shock clip, not FleeingState as in Normal.
                        OnSpotted(typeof(RetreatState));
                        return;
                    }
                }
                
                // Check if hide duration expired
                if (Time.time - _hideStartTime >= _settings.stalkHideDuration)
                {
                    // Hide duration expired - approach player
                    _targetHideDistance = Mathf.Max(_settings.stalkHideMinDistance, distanceToTarget - _settings.stalkHideApproachDistance);
                    _currentPhase = StalkingPhase.Approaching;
                }
            }
            
            /// <summary>
            /// Updates behavior when in Approaching phase - moving closer after hide
            /// </summary>
            private void UpdateApproachingPhase(Vector3 targetPos, float distanceToTarget)
            {
                // Check if too close to player - need to flee
                if (distanceToTarget <= _settings.stalkingTooCloseDistance)
                {
                    _sm.EnqueueTransition<FleeingState>();
                    return;
                }
                
                // Check for surround trigger
                if (_sm.CanStartSurrounding(targetPos, _settings.surroundCheckRadius, _settings.minGoblinsForSurround))
                {
                    _sm.EnqueueTransition<SurroundState>();
                    return;
                }
                
                // Check if player spotted us while approaching
                if (Time.time - _lastDetectionCheck >= _settings.stalkingDetectionCheckInterval)
                {
                    _lastDetectionCheck = Time.time;
                    if (_sm.IsPlayerLookingAtMe())
                    {
                        OnSpotted(typeof(RetreatState));
                        return;
                    }
                }
                
                // Find approach position to get closer to player
                Vector3 approachPos;
                if (TryFindApproachPosition(targetPos, _targetHideDistance, out approachPos))
                {
                    float distanceToApproach = Vector3.Distance(_sm.transform.position, approachPos);
                    if (distanceToApproach <= 1.0f)
                    {
                        // Reached approach position - enter hiding again
                        _hidePosition = approachPos;
                        // Within 1 unit, the approach spot becomes the new hiding spot, and the
                        // hide-and-approach cycle repeats from there.
                        _currentPhase = StalkingPhase.Hiding;
                        _hideStartTime = Time.time;
                        _sm._npcBehaviour.Agent.isStopped = true;
                        _sm._npcBehaviour.IsMoving = false;
                        _sm._npcBehaviour.RpcPlayAnimation("IdleStalk");
                    }
                    else
                    {
                        // Moving to approach position
                        _sm._npcBehaviour.Agent.SetDestination(approachPos);
                        _sm._npcBehaviour.Agent.isStopped = false;
                        _sm._npcBehaviour.IsMoving = true;
                        _sm._npcBehaviour.IsSprinting = false;
                        _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                        _sm._npcBehaviour.SetDirectionFacing();
                    }
                }
                else
                {
                    // Can't find approach position - stay in hiding phase and retry next cycle
                    _currentPhase = StalkingPhase.Hiding;
                    _hideStartTime = Time.time;
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.RpcPlayAnimation("IdleStalk");
                }
            }
            
            /// <summary>
            /// Finds a hiding position away from player (for seeking hide spot)
            /// </summary>
            private bool TryFindHidePosition(Vector3 playerPos, out Vector3 hidePos)
            {
                hidePos = Vector3.zero;
                LayerMask obstacleLayer = _sm._npcBehaviour.targeting.ObstacleLayer;
                Vector3 goblinPos = _sm.transform.position;
                Vector3 awayFromPlayerDirection = (goblinPos - playerPos).normalized;
                
                // Try to find a position that's:
                // 1. At least stalkHideAwayDistance from player
                // 2. In a direction away from player
                // 3. Hidden from the player's view
                
                float currentDistance = Vector3.Distance(goblinPos, playerPos);
                // Hiding must take the goblin at least 2 units farther from the player than it
                // stands now, and never closer than stalkHideAwayDistance. Example with the
                // default 12: standing 6 away needs 12, standing 15 away needs 17.
                float minAwayDistance = Mathf.Max(_settings.stalkHideAwayDistance, currentDistance + 2f);
                
                // Try raycasts in directions away from player first (prefer cover)
                float[] angleOffsets = { 0f, 15f, -15f, 30f, -30f, 45f, -45f };
                
                // Angles are tried straight away first, then fan out in 15 degree steps
                // alternating sides up to 45 degrees. The first match is therefore the most direct
                // retreat.
                foreach (float angleOffset in angleOffsets)
                {
                    Vector3 candidateDirection = Quaternion.Euler(0, angleOffset, 0) * awayFromPlayerDirection;
                    
                    // First try raycast hit for cover
                    if (Physics.Raycast(goblinPos + Vector3.up * 0.5f, candidateDirection, out RaycastHit hit, 
                        _settings.stalkHideSearchRadius, obstacleLayer, QueryTriggerInteraction.Ignore))
                    {
                        Vector3 candidateHidePoint = hit.point;
                        // The candidate is 1.5 units out from the hit surface along its normal, on
                        // the goblin's side of the obstacle, then snapped to the mesh within 3
                        // units.
                        Vector3 hitNormal = hit.normal;
                        
                        // Calculate point in front of the obstacle
                        Vector3 navMeshPoint = candidateHidePoint + hitNormal * 1.5f;
                        
                        // Find navmesh point
                        if (NavMesh.SamplePosition(navMeshPoint, out NavMeshHit navMeshHit, 3f, NavMesh.AllAreas))
                        {
                            Vector3 finalHidePos = navMeshHit.position;
                            
                            // Verify it's far enough from player
                            float distFromPlayer = Vector3.Distance(finalHidePos, playerPos);
                            if (distFromPlayer >= minAwayDistance && distFromPlayer > currentDistance)
                            {
                                // Verify it's actually hidden from player's view
                                if (IsPositionHiddenFromPlayer(finalHidePos, playerPos, obstacleLayer))
                                {
                                    hidePos = finalHidePos;
                                    return true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // No obstacle hit - try direct navmesh sampling
                        Vector3 directPoint = goblinPos + candidateDirection * _settings.stalkHideAwayDistance;
                        
                        if (NavMesh.SamplePosition(directPoint, out NavMeshHit directNavMeshHit, 5f, NavMesh.AllAreas))
                        {
                            Vector3 finalHidePos = directNavMeshHit.position;
                            float distFromPlayer = Vector3.Distance(finalHidePos, playerPos);
                            
                            if (distFromPlayer >= minAwayDistance && distFromPlayer > currentDistance)
                            {
                                if (IsPositionHiddenFromPlayer(finalHidePos, playerPos, obstacleLayer))
                                {
                                    hidePos = finalHidePos;
                                    return true;
                                }
                            }
                        }
                    }
                }
                
                // Fallback: try random positions in away direction
                for (int i = 0; i < 10; i++)
                {
                    // Randomize direction slightly from away direction
                    float randomAngle = UnityEngine.Random.Range(-60f, 60f);
                    Vector3 randomDirection = Quaternion.Euler(0, randomAngle, 0) * awayFromPlayerDirection;
                    // The distance is drawn between stalkHideAwayDistance and
                    // stalkHideSearchRadius, both 12 with the defaults. The direction is drawn
                    // within 60 degrees either side of straight away.
                    float randomDistance = UnityEngine.Random.Range(_settings.stalkHideAwayDistance, _settings.stalkHideSearchRadius);
                    
                    Vector3 candidatePoint = goblinPos + randomDirection * randomDistance;
                    
                    if (NavMesh.SamplePosition(candidatePoint, out NavMeshHit navMeshHit, 5f, NavMesh.AllAreas))
                    {
                        Vector3 finalHidePos = navMeshHit.position;
                        float distFromPlayer = Vector3.Distance(finalHidePos, playerPos);
                        
                        // The random fallback checks stalkHideAwayDistance, not minAwayDistance.
                        // It accepts spots less far than the fan above requires, as long as they
                        // are farther from the player than the goblin stands now.
                        if (distFromPlayer >= _settings.stalkHideAwayDistance && distFromPlayer > currentDistance)
                        {
                            if (IsPositionHiddenFromPlayer(finalHidePos, playerPos, obstacleLayer))
                            {
                                hidePos = finalHidePos;
                                return true;
                            }
                        }
                    }
                }
                
                return false;
            }
            
            /// <summary>
            /// Finds a position to approach the player after hiding (closer but still safe distance)
            /// Checks progress toward player and tries multiple positions
            /// </summary>
            private bool TryFindApproachPosition(Vector3 playerPos, float targetDistance, out Vector3 approachPos)
            {
                approachPos = Vector3.zero;
                LayerMask obstacleLayer = _sm._npcBehaviour.targeting.ObstacleLayer;
                Vector3 goblinPos = _sm.transform.position;
                float currentDistance = Vector3.Distance(goblinPos, playerPos);
                
                // If already very close, don't bother
                if (currentDistance <= _settings.stalkHideMinDistance + 0.5f)
                {
                    // Within 0.5 of stalkHideMinDistance there is no room left to close in, so no
                    // search is made.
                    return false;
                }
                
                Vector3 toPlayerDirection = (playerPos - goblinPos).normalized;
                
                // Strategy: Find a position that is closer to player than current position
                // while maintaining minimum distance and being hidden
                
                float bestDistanceToPlayer = currentDistance;
                Vector3 bestPosition = Vector3.zero;
                bool foundBetterPosition = false;
                
                // Try multiple approach directions (not just straight toward player)
                float[] angleOffsets = { 0f, 15f, -15f, 30f, -30f, 45f, -45f, 60f, -60f, 75f, -75f, 90f, -90f };
                
                // Try multiple distances - from minimum to current, in steps
                float minSearchDistance = _settings.stalkHideMinDistance;
                float maxSearchDistance = currentDistance - 1f; // Must be at least 1 unit closer
                
                // Candidates must end up at least 1 unit closer than the goblin is now. If that
                // falls below stalkHideMinDistance there is no valid band, and the search gives
                // up.
                if (maxSearchDistance < minSearchDistance)
                {
                    return false; // Can't approach without violating minimum distance
                }
                
                // Try different distances, starting from closest (minimum) and working outwards
                float distanceStep = (maxSearchDistance - minSearchDistance) / 5f;
                
                // Rings run in five equal steps from the minimum up to the maximum. Example: a
                // minimum of 4 at 12 away gives a maximum of 11 and a step of 1.4, so rings at 4,
                // 5.4, 6.8, 8.2, 9.6 and, rounding permitting, 11.
                for (float searchDistance = minSearchDistance; searchDistance <= maxSearchDistance; searchDistance += distanceStep)
                {
                    // Try different angles at this distance
                    foreach (float angleOffset in angleOffsets)
                    {
                        // Candidates sit around the player on the goblin's side, up to 90 degrees
                        // either way of the player-to-goblin line.
                        Vector3 candidateDirection = Quaternion.Euler(0, angleOffset, 0) * -toPlayerDirection;
                        Vector3 candidatePoint = playerPos + candidateDirection * searchDistance;
                        
                        // Find navmesh point
                        if (NavMesh.SamplePosition(candidatePoint, out NavMeshHit navMeshHit, 3f, NavMesh.AllAreas))
                        {
                            Vector3 candidatePosition = navMeshHit.position;
                            float candidateDistanceToPlayer = Vector3.Distance(candidatePosition, playerPos);
                            
                            // Check if this position is closer to player than current position
                            // AND maintains minimum distance AND is hidden from player
                            if (candidateDistanceToPlayer < bestDistanceToPlayer && 
                                candidateDistanceToPlayer >= _settings.stalkHideMinDistance &&
                                IsPositionHiddenFromPlayer(candidatePosition, playerPos, obstacleLayer))
                            {
                                // A candidate must beat the best so far, which starts at the
                                // goblin's current distance. It must also keep
                                // stalkHideMinDistance after snapping to the mesh and be out of
                                // the player's sight.
                                bestDistanceToPlayer = candidateDistanceToPlayer;
                                bestPosition = candidatePosition;
                                foundBetterPosition = true;
                            }
                        }
                    }
                    
                    // If we found a good position, use it (prefer closer ones)
                    if (foundBetterPosition)
                    {
                        // The search ends at the first ring that yields any candidate. Rings start
                        // nearest the player, so the chosen spot is the closest hidden one the
                        // ring grid reaches.
                        approachPos = bestPosition;
                        return true;
                    }
                }
                
                return false; // Couldn't find a position closer to player
            }
            
            /// <summary>
            /// Checks if a position is hidden from player's view (obstacles blocking line of sight)
            /// </summary>
            private bool IsPositionHiddenFromPlayer(Vector3 position, Vector3 playerPos, LayerMask obstacleLayer)
            {
                // Raycast from player to position - if obstacle blocks it, we're hidden
                Vector3 playerEyePos = playerPos + Vector3.up * 1f; // Approximate player eye height
                // The sight line runs from 1 unit above the player's position to 0.5 above the
                // candidate. Only the obstacle layer blocks it, and triggers are ignored.
                Vector3 goblinCenter = position + Vector3.up * 0.5f;
                Vector3 directionToGoblin = (goblinCenter - playerEyePos).normalized;
                float distance = Vector3.Distance(playerEyePos, goblinCenter);
                
                if (Physics.Raycast(playerEyePos, directionToGoblin, out RaycastHit hit, distance, obstacleLayer, QueryTriggerInteraction.Ignore))
                {
                    // Obstacle blocks player's view - we're hidden
                    // Check if hit point is clearly before the goblin
                    if (Vector3.Distance(playerEyePos, hit.point) < distance - 0.5f)
                    {
                        // The hit has to land more than 0.5 units short of the goblin, so geometry
                        // at the goblin's own position does not count as cover. Example: 10 units
                        // apart, a hit at 9.6 is not hidden and a hit at 9.4 is.
                        return true;
                    }
                }
                
                return false;
            }
            
            /// <summary>
            /// Enters blocked phase - handles blocked path by backing away
            /// </summary>
            private void EnterBlockedPhase(Vector3 targetPos)
            {
                _currentPhase = StalkingPhase.Blocked;
                _blockedStartTime = Time.time;
                _lastPathCheckTime = Time.time;
                _isBackingAway = true; // Set backing away flag
                
                // Start backing away - move away from player
                Vector3 awayDirection = (_sm.transform.position - targetPos).normalized;
                // The retreat point is 5 units straight away from the player, snapped to the mesh
                // within 5. With no mesh there, the goblin stands still instead.
                Vector3 awayPosition = _sm.transform.position + awayDirection * 5f;
                
                if (NavMesh.SamplePosition(awayPosition, out NavMeshHit navMeshHit, 5f, NavMesh.AllAreas))
                {
                    _sm._npcBehaviour.Agent.SetDestination(navMeshHit.position);
                    _sm._npcBehaviour.Agent.isStopped = false;
                    _sm._npcBehaviour.IsMoving = true;
                    _sm._npcBehaviour.IsSprinting = false;
                    _sm._npcBehaviour.RpcSetAnimationBool("Reverse", true); // Back away while facing
                }
                else
                {
                    // No navmesh to back away - stay idle
                    _isBackingAway = false;
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.Speed = 0f; // Ensure speed is zero
                    _sm._npcBehaviour.Agent.velocity = Vector3.zero; // Clear velocity to prevent sliding
                    _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                    _sm._npcBehaviour.RpcPlayAnimation("IdleStalk");
                }
            }
            
            /// <summary>
            /// Updates behavior when in Blocked phase - periodically checks for a path and flees
            /// </summary>
            private void UpdateBlockedPhase(Vector3 targetPos, float distanceToTarget)
            {
                // Check if player got too close - must flee to maintain safe distance
                if (distanceToTarget <= _settings.stalkingTooCloseDistance)
                {
                    _sm.EnqueueTransition<FleeingState>();
                    return;
                }
                
                // Always face player while in blocked state
                Vector3 directionToPlayer = (targetPos - _sm.transform.position);
                directionToPlayer.y = 0;
                if (directionToPlayer.magnitude > 0.1f)
                {
                    _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer.normalized);
                }
                
                // Continue backing away if still moving away - stop when destination reached or path blocked
                if (_isBackingAway)
                {
                    // Stop backing away if:
                    // 1. Velocity is zero (navmesh boundary reached)
                    // 2. No path exists anymore (completely blocked)
                    // 3. Destination reached (no remaining path)
                    bool shouldStopBackingAway = 
                        _sm._npcBehaviour.Agent.velocity.magnitude < 0.1f ||
                        !_sm._npcBehaviour.Agent.hasPath ||
                        (_sm._npcBehaviour.Agent.hasPath && _sm._npcBehaviour.Agent.remainingDistance < 0.5f);
                    
                    // Backing away stops when there is almost no velocity, no path, or under 0.5
                    // units of path left.
                    if (shouldStopBackingAway)
                    {
                        _isBackingAway = false;
                        _sm._npcBehaviour.Agent.isStopped = true;
                        _sm._npcBehaviour.Agent.velocity = Vector3.zero; // Clear velocity to prevent sliding
                        _sm._npcBehaviour.IsMoving = false;
                        _sm._npcBehaviour.Speed = 0f;
                        _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                        _sm._npcBehaviour.RpcPlayAnimation("IdleStalk");
                    }
                }
                else
                {
                    // Not backing away - stay completely still
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.Agent.velocity = Vector3.zero; // Clear velocity to prevent sliding
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.Speed = 0f;
                }
                
                // Check if we should exit blocked phase (timeout)
                if (Time.time - _blockedStartTime >= BLOCKED_TIMEOUT)
                {
                    // Still blocked after timeout - flee to find new route
                    _sm.EnqueueTransition<FleeingState>();
                    // 45 seconds after entering Blocked, the goblin flees whether or not a route
                    // has appeared.
                    return;
                }
                
                // Periodically check if a route has cleared
                if (Time.time - _lastPathCheckTime >= PATH_CHECK_INTERVAL)
                {
                    // Every 2 seconds, a complete path to a far node also ends the wait early with
                    // a flee. A partial path does not.
                    _lastPathCheckTime = Time.time;
                    
                    // Try to find a far away node to flee to
                    Vector3 directionToFarNode = _sm.FindFarAwayNode(_settings.minFleeNodeDistance);
                    
                    // Try calculating path - simple check
                    NavMeshPath testPath = new NavMeshPath();
                    if (_sm._npcBehaviour.Agent.CalculatePath(directionToFarNode, testPath))
                    {
                        if (testPath.status == NavMeshPathStatus.PathComplete)
                        {
                            // Path cleared - flee along it
                            _sm.EnqueueTransition<FleeingState>();
                            return;
                        }
                    }
                }
            }
            
            /// <summary>
            /// Checks if path to destination is blocked
            /// Only returns true if navmesh path is missing, invalid or partial
            /// </summary>
            private bool IsPathBlocked(Vector3 destination)
            {
                // Check path status - this is the reliable way to detect navmesh blocking
                if (_sm._npcBehaviour.Agent.pathPending)
                {
                    // Path still calculating - assume not blocked yet
                    return false;
                }
                
                // This is reached only once the path has finished computing. At that point, no
                // path at all means there is no route.
                if (!_sm._npcBehaviour.Agent.hasPath)
                {
                    // No path exists - blocked
                    return true;
                }
                
                // PathInvalid means no valid route, PathPartial cannot reach the destination
                if (_sm._npcBehaviour.Agent.pathStatus == NavMeshPathStatus.PathInvalid ||
                    _sm._npcBehaviour.Agent.pathStatus == NavMeshPathStatus.PathPartial)
                {
                    // Navmesh is blocked - no valid path found
                    return true;
                }
                
                // Path exists and is complete - not blocked
                return false;
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                if (!isServer) return;
                // Cleanup event subscription
                if (_targetPropInteractions != null)
                {
                    // Unsubscribing stops drops by the old target from calling into a state that
                    // is no longer active.
                    _targetPropInteractions.OnPawnItemDropped -= OnPawnItemDropped;
                    _targetPropInteractions = null;
                }

                _sm._npcBehaviour.Agent.speed = npcBehaviour.Speed;
                _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                _sm._npcBehaviour.RpcSetAnimationBool("Stalk", false);
                _isReversing = false;
            }
        }

        // =============================================================
        //  SURROUND
        // =============================================================
        public class SurroundState : NpcState
        {
            private GoblinStateMachine _sm;
            private Settings _settings;
            private float _stateStartTime;
            private Vector3 _surroundPosition;
            private PawnPropInteractions _targetPropInteractions;
            private bool _movingToItem;
            private bool _hasValidSurroundPosition;
            private Vector3 _lastPlayerPosition;
            private bool _hasPlayedGetKnife;
            /// <summary>
            /// -999 puts the last gesture far in the past, so the 5 second cooldown check passes at
            /// once.
            /// </summary>
            private float _lastItemGestureTime = -999f; // Track last ItemGesture play time (cooldown 5s per goblin)
            private float _itemGestureScheduledTime = -999f; // Time when ItemGesture should play (randomized 0-1.5s from check)
            private const float ITEM_GESTURE_COOLDOWN = 5f; // Cooldown between ItemGesture plays
            private const float ITEM_GESTURE_DELAY_MAX = 1.5f; // Max random delay before playing ItemGesture (0-1.5 seconds)
            private float _itemGestureMovementLockEndTime = -999f; // Time when ItemGesture movement lock ends (random 3-5s)
            private const float ITEM_GESTURE_MOVEMENT_LOCK_MIN = 3f; // Min movement lock duration after ItemGesture
            private const float ITEM_GESTURE_MOVEMENT_LOCK_MAX = 5f; // Max movement lock duration after ItemGesture
            private bool _isPlayingAnimation; // Track if playing Agro or GetKnife animation
            private float _animationEndTime; // Time when current animation should end
            private const float AGRO_ANIM_DURATION = 2f; // Duration for Agro animation
            private const float GET_KNIFE_ANIM_DURATION = 2f; // Duration for GetKnife animation
            private bool _wasMovingLastFrame; // Track if goblin was moving in the last frame
            private bool _isReversing; // Track if agent is in reverse state
            private bool _hasPlayedReverseAnimation; // Track if KnifeReverse animation has been played for this reverse session
            private bool _isAtSurroundPosition; // Track if goblin is standing at surround position
            private Vector3 _lastDestinationPosition; // Track last destination to prevent repeated SetDestination calls
            private float _lastDestinationUpdateTime = -999f; // Cooldown for destination updates
            private const float DESTINATION_UPDATE_COOLDOWN = 0.5f; // Minimum time between SetDestination calls
            private const float DESTINATION_UPDATE_DISTANCE = 0.5f; // Minimum distance change before updating destination
            private Vector3 _oscillationCheckPosition; // Position at last oscillation check
            private float _oscillationDetectionTime = -999f; // Time of last oscillation check
            private const float OSCILLATION_CHECK_INTERVAL = 1f; // Check for oscillation every 1 second
            private const float OSCILLATION_THRESHOLD = 0.3f; // If position changed less than this in check interval, might be oscillating
            private Vector3 _backAwayStartPosition; // Position when back away started (for stuck detection)
            private float _backAwayStartTime = -1f; // Time when back away started (-1 = not backing away)
            private const float BACK_AWAY_STUCK_TIMEOUT = 5f; // Flee if stuck backing away for this long
            private const float BACK_AWAY_MIN_MOVEMENT = 1f; // Minimum movement required during back away (if less, might be stuck)
            private GoblinTargeting _goblinTargeting; // Cached targeting reference for target switching

            public SurroundState(GoblinStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
                _goblinTargeting = _sm._npcBehaviour.targeting as GoblinTargeting;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (!isServer) return;

                _stateStartTime = Time.time;
                _movingToItem = false;
                _hasValidSurroundPosition = true;
                _hasPlayedGetKnife = false;
                _lastItemGestureTime = -999f; // Reset ItemGesture cooldown when entering SurroundState
                _itemGestureScheduledTime = -999f; // Reset scheduled time
                _itemGestureMovementLockEndTime = -999f; // Reset movement lock
                
                // Start with Agro animation - the goblin stands still until it finishes
                _isPlayingAnimation = true;
                // Agro holds the goblin in place for 2 seconds before any surround logic runs.
                _animationEndTime = Time.time + AGRO_ANIM_DURATION;
                _wasMovingLastFrame = false;
                _isReversing = false;
                _hasPlayedReverseAnimation = false;
                _isAtSurroundPosition = false;
                _lastDestinationUpdateTime = -999f;
                _lastDestinationPosition = Vector3.zero;
                _oscillationDetectionTime = Time.time;
                _oscillationCheckPosition = _sm.transform.position;
                _backAwayStartTime = -1f;
                _backAwayStartPosition = Vector3.zero;

                _sm._npcBehaviour.Agent.speed = _settings.surroundMoveSpeed;
                // A stopping distance of zero drives the agent right onto its spot. Arrival is
                // judged by the thresholds in MoveToSurroundPosition.
                _sm._npcBehaviour.Agent.stoppingDistance = 0f;
                _sm._npcBehaviour.Agent.isStopped = true; // Start stopped during animation
                _sm._npcBehaviour.IsMoving = false;
                _sm._npcBehaviour.IsSprinting = false;
                
                // Play Agro animation immediately
                _sm._npcBehaviour.RpcPlayAnimation("Agro");
                
                // KNIFE ANIMATION LAYER: enable Knife layer at start of SurroundState
                _sm._npcBehaviour.RpcSetAnimationBool("Knife", true);

                // Capture player-prop detection for switch behavior
                if (_sm._npcBehaviour.targeting.Target != null)
                {
                    Pawn targetPawn = _sm._npcBehaviour.targeting.Target.GetComponent<Pawn>();
                    if (targetPawn != null && targetPawn.TryGetComponent<PawnPropInteractions>(out var propInteractions))
                    {
                        _targetPropInteractions = propInteractions;
                        _targetPropInteractions.OnPawnItemDropped += OnPawnItemDropped;
                    }

                    _lastPlayerPosition = _sm._npcBehaviour.targeting.Target.position;
                }

                // Setup surround group: assign indices
                if (_sm.surroundIndex < 0)
                {
                    // Only a goblin that is not yet in a group builds one. Goblins pulled in by
                    // SetupSurroundGroup already carry an index of 1 or more when their own
                    // SurroundState starts, so they skip this and keep the numbering. RoamingState
                    // entry and SurroundState exit reset the index to -1, so the next entry builds
                    // a fresh group.
                    _sm.isFirstGoblin = true;
                    SetupSurroundGroup();
                }

                CalculateSurroundPosition();
                
                // With no free spot, the goblin heads straight for the player until a later
                // recalculation finds one.
                if (_hasValidSurroundPosition)
                {
                    _sm._npcBehaviour.Agent.SetDestination(_surroundPosition);
                }
                else if (_sm._npcBehaviour.targeting.Target != null)
                {
                    // Fallback: move directly to player
                    _sm._npcBehaviour.Agent.SetDestination(_sm._npcBehaviour.targeting.Target.position);
                }
                
                _sm._npcBehaviour.Agent.isStopped = false;
            }

            /// <summary>
            /// Sets up the surround group: first goblin (surroundIndex 0), then other goblins attach to group
            /// </summary>
            private void SetupSurroundGroup()
            {
                if (_sm._npcBehaviour.targeting.Target == null) return;

                Vector3 playerPos = _sm._npcBehaviour.targeting.Target.position;
                List<GoblinStateMachine> nearbyGoblins = new List<GoblinStateMachine>();

                // Find all nearby goblins
                if (NpcManager.Instance != null)
                {
                    List<GoblinStateMachine> allGoblins = NpcManager.Instance.GetGoblins(NpcActionQueue.GoblinQueueGroup.NoGoblinsInformed);
                    foreach (var goblin in allGoblins)
                    {
                        if (goblin == null || goblin == _sm) continue;
                        
                        // Check if goblin is within surround radius
                        float distToPlayer = Vector3.Distance(goblin.transform.position, playerPos);
                        if (distToPlayer <= _settings.surroundCheckRadius)
                        {
                            nearbyGoblins.Add(goblin);
                        }
                    }
                }

                // First goblin gets index 0 (this goblin)
                _sm.surroundIndex = 0;
                int nextIndex = 1;

                // Assign indices to other goblins and attach them to this surround group
                List<GoblinStateMachine> surroundGroup = new List<GoblinStateMachine> { _sm };
                foreach (var goblin in nearbyGoblins)
                {
                    if (goblin == null || goblin == _sm) continue;
                    
                    goblin.surroundIndex = nextIndex;
                    goblin.isFirstGoblin = false; // Not the first goblin
                    nextIndex++;
                    surroundGroup.Add(goblin);
                    
                    // If goblin is not already in surround state, change their target + state to match first goblin's target
                    if (!(goblin.CurrentState is SurroundState))
                    {
                        // Goblins already in SurroundState are renumbered but keep their current
                        // target and state. All others are given this goblin's target, have
                        // targeting switched back on and are queued into SurroundState.
                        goblin._npcBehaviour.targeting.SetTarget(_sm._npcBehaviour.targeting.Target);
                        goblin._npcBehaviour.targeting.SetEnabled(true);
                        goblin.EnqueueTransition<SurroundState>();
                    }
                }

                // Store total count in each goblin for position calculation
                int totalCount = surroundGroup.Count;
                // Every member, this goblin included, gets the same total so all of them use the
                // same angle step. Example: three members are spread 360 / 3 = 120 degrees apart.
                foreach (var goblin in surroundGroup)
                {
                    goblin.surroundTotalCount = totalCount;
                }
            }

            /// <summary>
            /// Calculates surround position based on goblin's index and total count
            /// </summary>
            private void CalculateSurroundPosition()
            {
                if (_sm._npcBehaviour.targeting.Target == null) return;

                Vector3 playerPos = _sm._npcBehaviour.targeting.Target.position;
                _lastPlayerPosition = playerPos; // Update tracked position

                // surroundIndex is -1 outside a group, so it is clamped to 0. The total has a
                // floor of 2, so a goblin with a count of 0 or 1 still gets a 180 degree step
                // instead of a full-circle or infinite one.
                int currentIndex = Mathf.Max(0, _sm.surroundIndex);
                int totalCount = Mathf.Max(2, _sm.surroundTotalCount);

                // Update gameObject name for debugging
                _sm.gameObject.name = $"GoblinNPC_{currentIndex}_of_{totalCount}";

                // Find occupied positions to avoid (from nearby goblins already in surround state)
                List<Vector3> occupiedPositions = new List<Vector3>();
                if (NpcManager.Instance != null)
                {
                    List<GoblinStateMachine> allGoblins = NpcManager.Instance.GetGoblins(NpcActionQueue.GoblinQueueGroup.NoGoblinsInformed);
                    foreach (var goblin in allGoblins)
                    {
                        if (goblin == null || goblin == _sm) continue;
                        
                        // A surroundPosition of Vector3.zero means no spot, because it is written
                        // as zero on failure and on exit. Only goblins that are surrounding and
                        // hold a real spot reserve space.
                        if (goblin.CurrentState is SurroundState && goblin.surroundPosition != Vector3.zero)
                        {
                            occupiedPositions.Add(goblin.surroundPosition);
                        }
                    }
                }

                // Calculate angle for this index (evenly distributed around player)
                float angleStep = 360f / totalCount;
                // Example: with 4 goblins the step is 90 degrees, and index 2 starts probing at
                // 180 degrees.
                float targetAngle = angleStep * currentIndex;
                
                // Try to find a free spot around the player
                LayerMask obstacleLayer = _sm._npcBehaviour.targeting.ObstacleLayer;
                Vector3 playerPosBase = playerPos + Vector3.up * 0.5f;
                Vector3 goblinPos = _sm.transform.position;
                Vector3 bestPosition = Vector3.zero;
                float bestDistToGoblin = float.MaxValue;
                bool foundPosition = false;

                // Try multiple angles around the ideal position
                for (int angleOffset = 0; angleOffset < 10; angleOffset++)
                {
                    // Ten probes 36 degrees apart cover the whole circle. The index only shifts
                    // where the probe grid starts; the spot chosen is the free, unobstructed probe
                    // closest to this goblin. Example: index 1 of 3 starts at 120 degrees and
                    // probes 120, 156, 192 and so on, up to 444 (84) degrees.
                    float testAngle = targetAngle + (angleOffset * 36f); // 36 degree increments
                    float angleRad = testAngle * Mathf.Deg2Rad;
                    
                    Vector3 testOffset = new Vector3(
                        Mathf.Cos(angleRad) * _settings.surroundRadius,
                        0,
                        Mathf.Sin(angleRad) * _settings.surroundRadius
                    );
                    
                    Vector3 testPosition = playerPos + testOffset;
                    // A probe counts only if nothing on the obstacle layer lies between the
                    // player, lifted 0.5, and the full ring radius in that direction. Trigger
                    // colliders are ignored.
                    Vector3 directionToOffset = (testPosition - playerPos).normalized;
                    
                    // Check if path to this position is clear
                    if (!Physics.Raycast(playerPosBase, directionToOffset, _settings.surroundRadius, obstacleLayer, QueryTriggerInteraction.Ignore))
                    {
                        // Find navmesh point
                        Vector3 navMeshPos = Utilities.Utility.FindPointNavMeshExpandingSphere(testPosition);
                        
                        // Check if position is available (not occupied by another goblin)
                        bool isOccupied = false;
                        foreach (var occupied in occupiedPositions)
                        {
                            // A candidate within 1 unit of another goblin's reserved spot is
                            // treated as taken.
                            if (Vector3.Distance(navMeshPos, occupied) < 1f)
                            {
                                isOccupied = true;
                                break;
                            }
                        }
                        
                        if (!isOccupied)
                        {
                            // Calculate distance from goblin to this position
                            float distToGoblin = Vector3.Distance(goblinPos, navMeshPos);
                            
                            // Prefer positions closer to goblin
                            if (distToGoblin < bestDistToGoblin)
                            {
                                bestDistToGoblin = distToGoblin;
                                bestPosition = navMeshPos;
                                foundPosition = true;
                            }
                        }
                    }
                }
                
                // If found a free spot, use it
                if (foundPosition)
                {
                    _surroundPosition = bestPosition;
                    _sm.surroundPosition = bestPosition;
                    _hasValidSurroundPosition = true;
                }
                else
                {
                    // No valid position found - mark as invalid
                    _sm.surroundPosition = Vector3.zero;
                    _hasValidSurroundPosition = false;
                }
            }

            public override void UpdateState()
            {
                base.UpdateState();
                if (!isServer) return;

                // Handle animation timing first - don't do anything else during animation
                if (_isPlayingAnimation)
                {
                    // While locked, the goblin is held still every frame. When the lock ends, this
                    // same frame continues into the normal logic.
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.Agent.velocity = Vector3.zero;
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.IsSprinting = false;
                    
                    // Check if animation has finished (Agro plays once, GetKnife plays once)
                    if (Time.time >= _animationEndTime)
                    {
                        // Animation finished - allow goblin to move and do other actions
                        _isPlayingAnimation = false;
                        _sm._npcBehaviour.Agent.isStopped = false;
                        _sm._npcBehaviour.IsMoving = true;
                        // Now continue with normal SurroundState behavior (calculate positions, move, etc.)
                    }
                    else
                    {
                        // Still playing animation - keep facing player
                        if (_sm._npcBehaviour.targeting.Target != null)
                        {
                            FacePlayer(_sm._npcBehaviour.targeting.Target.position);
                        }
                        return; // Don't do anything else while animation is playing
                    }
                }

                // Check if target is still valid
                if (_sm._npcBehaviour.targeting.Target == null)
                {
                    _sm.EnqueueTransition<RoamingState>();
                    return;
                }

                Vector3 targetPos = _sm._npcBehaviour.targeting.Target.position;
                float distanceToTarget = Vector3.Distance(_sm.transform.position, targetPos);

                // Loss of visual check (too far) - go back to roaming
                if (distanceToTarget > _goblinTargeting.TargetLoseRange)
                {
                    _sm.EnqueueTransition<RoamingState>();
                    return;
                }

                // Check if navmesh path is completely blocked (path status, not simple raycast)
                bool pathBlocked = false;
                if (!_sm._npcBehaviour.Agent.pathPending && _sm._npcBehaviour.Agent.hasPath &&
                    _sm._npcBehaviour.Agent.pathStatus == NavMeshPathStatus.PathInvalid)
                {
                    // Path is completely blocked - can't find any valid route
                    pathBlocked = true;
                }
                
                if (pathBlocked)
                {
                    _sm.EnqueueTransition<RoamingState>();
                    return;
                }

                // Try switching target to a closer player when current target is too far
                if (_goblinTargeting != null && _goblinTargeting.TrySwitchToCloserTarget(30f))
                {
                    targetPos = _sm._npcBehaviour.targeting.Target.position;
                    distanceToTarget = _sm._npcBehaviour.targeting.DistanceToTarget;

                    // Refresh player-prop subscription for the new target and reposition around it
                    if (_targetPropInteractions != null)
                    {
                        // The old subscription is removed before subscribing to the new target, so
                        // drops by the previous target no longer reach this state.
                        _targetPropInteractions.OnPawnItemDropped -= OnPawnItemDropped;
                        _targetPropInteractions = null;
                    }
                    Pawn newPawn = _sm._npcBehaviour.targeting.Target.GetComponent<Pawn>();
                    if (newPawn != null && newPawn.TryGetComponent<PawnPropInteractions>(out var newProp))
                    {
                        _targetPropInteractions = newProp;
                        _targetPropInteractions.OnPawnItemDropped += OnPawnItemDropped;
                    }
                    // Immediately recalculate surround position
                    CalculateSurroundPosition();
                }

                // Check if player moved away from tracked position
                if (Vector3.Distance(targetPos, _lastPlayerPosition) > 0.5f && Time.time - _lastDestinationUpdateTime >= DESTINATION_UPDATE_COOLDOWN)
                {
                    // Player moved - recalculate surround position
                    CalculateSurroundPosition();
                    // This stamp is shared with MoveToSurroundPosition, so a recalculation
                    // triggered by player movement also delays the next SetDestination there.
                    // Recalculation needs the player to have moved over 0.5 units and the 0.5
                    // second cooldown to have passed.
                    _lastDestinationUpdateTime = Time.time;
                }
                
                // STRICT GAS RULE: If gas is held by another goblin, IMMEDIATELY transition out
                if (_sm.HasNearbyGoblinWithCollectedItem(targetPos))
                {
                    // Checked before the timeout and item handling. A goblin already holding an
                    // item near the target sends this one to RetreatState even when it was about
                    // to rob or grab a drop.
                    _sm.EnqueueTransition<RetreatState>();
                    return;
                }
                
                // Timeout - after surround duration always try to rob
                if (Time.time - _stateStartTime >= _settings.surroundDuration)
                {
                    // surroundDuration always leads to RobbingState. With the default of 5, that
                    // is 5 seconds after entry, and those 5 seconds include the 2 second Agro
                    // lock.
                    _sm.EnqueueTransition<RobbingState>();
                    return;
                }

                // If already targeting an item, move to it (fast)
                if (_movingToItem && _sm.targetDroppedItem != null)
                {
                    HandleItemPickup(targetPos);
                    return;
                }

                // Back away if too close to player
                if (distanceToTarget < _settings.surroundBackAwayDistance)
                {
                    // Checked before moving to a spot, so coming closer than
                    // surroundBackAwayDistance, 1.5 by default, overrides holding position.
                    BackAwayFromPlayer(targetPos);
                    return;
                }
                
                // Reset back away start time when not backing away (normal surrounding behavior)
                _backAwayStartTime = -1f;

                // Normal surround behavior: maintain circular position around player
                if (_hasValidSurroundPosition)
                {
                    MoveToSurroundPosition(targetPos, distanceToTarget);
                }
                else
                {
                    // Fallback: follow player at distance
                    FollowPlayerAtDistance(targetPos, distanceToTarget);
                }
                
                // Play GetKnife once when goblin is close to the player (within surround radius + 1)
                if (!_hasPlayedGetKnife && distanceToTarget <= _settings.surroundRadius + 1f)
                {
                    // Played once per entry, on first coming within surroundRadius + 1 of the
                    // player, which is 5 with the defaults.
                    _sm._npcBehaviour.RpcPlayAnimation("GetKnife");
                    _sm.RpcActivateKnife();
                    _hasPlayedGetKnife = true;
                    _sm.hasKnife = true;
                    
                    // GetKnife plays for AGRO_ANIM_DURATION (2 seconds) so goblin can't move during it
                    _isPlayingAnimation = true;
                    _animationEndTime = Time.time + AGRO_ANIM_DURATION;
                    _sm._npcBehaviour.Agent.isStopped = true; // Stop movement during animation
                    _sm._npcBehaviour.IsMoving = false;
                    return; // Don't do anything else while get knife animation is playing
                }
                
                // Continuous facing towards player
                if (_sm._npcBehaviour.targeting.Target != null)
                {
                    Vector3 directionToPlayer = (_sm._npcBehaviour.targeting.Target.position - _sm.transform.position);
                    directionToPlayer.y = 0;
                    if (directionToPlayer.magnitude > 0.1f)
                    {
                        directionToPlayer.Normalize();
                        _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer);
                    }
                }
            }

            /// <summary>
            /// isPickedUp is checked first, so the goblin drops a target another pawn has already
            /// taken.
            /// </summary>
            private void HandleItemPickup(Vector3 targetPos)
            {
                // Item already picked up by someone else - stop going for it
                if (_sm.targetDroppedItem.TryGetComponent<PuppetMasterProp>(out PuppetMasterProp prop) && prop.isPickedUp)
                {
                    _sm.targetDroppedItem = null;
                    _movingToItem = false;
                    return;
                }

                // STRICT GAS RULE: Do NOT move towards item if gas is already adjacent
                if (_sm.HasNearbyGoblinWithCollectedItem(targetPos))
                {
                    // Gas already adjacent; cancel item movement and retreat
                    _sm.targetDroppedItem = null;
                    _movingToItem = false;
                    _sm.EnqueueTransition<RetreatState>();
                    return;
                }

                Vector3 itemPos = _sm.targetDroppedItem.transform.position;

                // Pick up item when in range
                if (Vector3.Distance(_sm.transform.position, itemPos) <= _sm.itemPickupDistance)
                {
                    // Got the item! Carry it away
                    _sm.collectedItem = _sm.targetDroppedItem;
                    // Unlike StalkingState, this state picks up the item itself before handing
                    // over to RetreatState.
                    _sm.RpcPickupItem(_sm.collectedItem);
                    _sm.targetDroppedItem = null;
                    _movingToItem = false;
                    _sm.gotItemFromPlayer = true;
                    _sm.EnqueueTransition<RetreatState>();
                    return;
                }

                // Move towards item (fast when holding knife)
                _sm._npcBehaviour.Agent.SetDestination(itemPos);
                _sm._npcBehaviour.Agent.isStopped = false;
                _sm._npcBehaviour.IsMoving = true;
                _sm._npcBehaviour.IsSprinting = true;
                _sm._npcBehaviour.SetDirectionFacing();
                // Reset gesture cooldown when transitioning to moving state
                if (!_wasMovingLastFrame)
                {
                    // Starting to move clears the gesture timers, so the next stop does not wait
                    // out the old 5 second cooldown.
                    _lastItemGestureTime = -999f;
                    _itemGestureScheduledTime = -999f;
                    _itemGestureMovementLockEndTime = -999f;
                }
                _wasMovingLastFrame = true;
            }

            private void BackAwayFromPlayer(Vector3 targetPos)
            {
                // Track back away start time for stuck detection
                if (_backAwayStartTime < 0f)
                {
                    _backAwayStartTime = Time.time;
                    _backAwayStartPosition = _sm.transform.position;
                }
                
                // Check if stuck backing away for too long without movement
                if (Time.time - _backAwayStartTime >= BACK_AWAY_STUCK_TIMEOUT)
                {
                    // After 5 seconds of backing away, moving less than 1 unit counts as stuck,
                    // and the goblin flees. Otherwise a new window starts from here. Example: 0.6
                    // units in 5 seconds flees; 2 units starts another 5 second window.
                    float distanceMoved = Vector3.Distance(_sm.transform.position, _backAwayStartPosition);
                    if (distanceMoved < BACK_AWAY_MIN_MOVEMENT)
                    {
                        // Stuck - flee to reset
                        _sm.EnqueueTransition<FleeingState>();
                        return;
                    }
                    else
                    {
                        // Still moving but slowly - reset timer and position
                        _backAwayStartTime = Time.time;
                        _backAwayStartPosition = _sm.transform.position;
                    }
                }
                // While ItemGesture movement lock is active, stay still while facing
                if (Time.time < _itemGestureMovementLockEndTime)
                {
                    // The gesture lock also overrides backing away, so a goblin can stand inside
                    // surroundBackAwayDistance for up to 5 seconds.
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.IsMoving = false;
                    _wasMovingLastFrame = false;
                    
                    // Face player while gesture plays
                    Vector3 directionToPlayer = targetPos - _sm.transform.position;
                    directionToPlayer.y = 0;
                    if (directionToPlayer.magnitude > 0.1f)
                    {
                        _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer.normalized);
                    }
                    return; // Don't move during gesture
                }
                
                // Normal back away behavior
                Vector3 awayDirection = (_sm.transform.position - targetPos).normalized;
                // The goblin backs off to the ring at surroundRadius on the line from the player
                // through itself, then the point is snapped to the mesh.
                Vector3 backAwayPosition = targetPos + awayDirection * _settings.surroundRadius;
                
                // Find navmesh point
                backAwayPosition = Utilities.Utility.FindPointNavMeshExpandingSphere(backAwayPosition);
                
                _sm._npcBehaviour.Agent.SetDestination(backAwayPosition);
                _sm._npcBehaviour.Agent.isStopped = false;
                _sm._npcBehaviour.IsMoving = true;
                _sm._npcBehaviour.IsSprinting = false;
                
                // When back away starts, force KnifeReverse animation
                // Only play if not already reversing (prevent animation spam)
                if (!_isReversing)
                {
                    // Agent is moving away, so it's in reverse state
                    _sm._npcBehaviour.RpcSetAnimationBool("Reverse", true);
                    // Only play animation once when reverse starts, not every frame
                    if (!_hasPlayedReverseAnimation)
                    {
                        _sm._npcBehaviour.RpcPlayAnimation("KnifeReverse");
                        _hasPlayedReverseAnimation = true;
                    }
                    // Starting to back away clears the gesture cooldown and lock. The next stop
                    // can gesture again after only the random delay.
                    _lastItemGestureTime = -999f; // Clear cooldown when starting to back away
                    _itemGestureMovementLockEndTime = -999f; // Clear movement lock
                    _isReversing = true;
                }
                _wasMovingLastFrame = true;
                
                // Always face player while backing away
                Vector3 directionToPlayerBack = targetPos - _sm.transform.position;
                directionToPlayerBack.y = 0;
                if (directionToPlayerBack.magnitude > 0.1f)
                {
                    _sm._npcBehaviour.SetTargetDirection3D(directionToPlayerBack.normalized);
                }
            }

            /// <summary>
            /// Moves goblin to its assigned surround position around the player
            /// </summary>
            private void MoveToSurroundPosition(Vector3 targetPos, float distanceToPlayer)
            {
                Vector3 goblinPos = _sm.transform.position;
                float distanceToSurroundPos = Vector3.Distance(goblinPos, _surroundPosition);
                
                // Check if agent is in reverse state (moving away from player)
                bool isReversing = false;
                Vector3 agentVelocity = _sm._npcBehaviour.Agent.velocity.normalized;
                Vector3 forward = _sm.transform.forward;
                float dot = Vector3.Dot(agentVelocity, forward);
                // Speed above 0.1 is also required, so jitter while standing is not read as
                // reversing.
                if (dot < -0.3f && _sm._npcBehaviour.Agent.velocity.magnitude > 0.1f)
                {
                    isReversing = true;
                }

                // Check if goblin is already at surround position or close to it
                // Use hysteresis to prevent oscillation at boundaries
                float positionThreshold = _isAtSurroundPosition ? 1.0f : 0.5f; // Larger threshold when already at position
                // Hysteresis: arriving needs to be within 0.5 and staying needs only 1.0, so small
                // drift at the spot does not flip the goblin between standing and moving every
                // frame. Being on the ring also counts, not just being at the spot: with radius 4,
                // standing 3.6 from the player counts as arrived even far from the assigned spot.
                bool isAtPosition = distanceToSurroundPos < positionThreshold || 
                                   Mathf.Abs(distanceToPlayer - _settings.surroundRadius) < positionThreshold;
                bool isAlmostStopped = _sm._npcBehaviour.Agent.velocity.magnitude < 0.3f;
                
                if (isAtPosition && isAlmostStopped)
                {
                    // Clear reverse animation if goblin is back at position
                    if (_isReversing && !isReversing)
                    {
                        // Cleared only once the agent is no longer going backwards, so a goblin
                        // backing onto its spot keeps the reverse clip until it stops.
                        _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                        _isReversing = false;
                        _hasPlayedReverseAnimation = false;
                    }
                    
                    // Check if ItemGesture movement lock is active
                    if (Time.time < _itemGestureMovementLockEndTime)
                    {
                        _sm._npcBehaviour.Agent.isStopped = true;
                        _sm._npcBehaviour.IsMoving = false;
                        _wasMovingLastFrame = false;
                        _isAtSurroundPosition = true;
                    }
                    // Detect when goblin transitions from moving to stopped (arrived at surround position)
                    else if (!_isAtSurroundPosition)
                    {
                        // Just arrived at surround position - stop movement
                        _sm._npcBehaviour.Agent.isStopped = true;
                        _sm._npcBehaviour.IsMoving = false;
                        _wasMovingLastFrame = false;
                        _isAtSurroundPosition = true;
                    }
                    
                    // Periodically trigger ItemGesture if standing still and has knife
                    // Check cooldown (5s) and randomization (0-1.5s delay)
                    if (_sm._npcBehaviour.Agent.isStopped && !_sm._npcBehaviour.IsMoving && 
                        !_isReversing && !_isPlayingAnimation && 
                        _sm._npcBehaviour.Agent.velocity.magnitude < 0.1f &&
                        _sm.hasKnife && // Must have knife
                        Time.time - _lastItemGestureTime >= ITEM_GESTURE_COOLDOWN) // Cooldown of 5 seconds
                    {
                        // Check if we've scheduled ItemGesture to play
                        if (_itemGestureScheduledTime < 0f)
                        {
                            // Schedule ItemGesture to play after random delay (0-1.5 seconds)
                            float randomDelay = UnityEngine.Random.Range(0f, ITEM_GESTURE_DELAY_MAX);
                            // A scheduled time below zero means nothing is scheduled; the -999
                            // resets rely on this. Scheduling needs all of: stopped, not
                            // reversing, no Agro or GetKnife lock, near-zero velocity, knife out,
                            // and 5 seconds since the last gesture.
                            _itemGestureScheduledTime = Time.time + randomDelay;
                        }
                        
                        // Check if scheduled time has passed
                        if (Time.time >= _itemGestureScheduledTime)
                        {
                            // Play ItemGesture animation
                            _sm._npcBehaviour.RpcPlayAnimation("ItemGesture");
                            _lastItemGestureTime = Time.time;
                            _itemGestureScheduledTime = -999f; // Reset scheduled time
                            
                            // Set random movement lock duration (3-5 seconds)
                            float movementLockDuration = UnityEngine.Random.Range(ITEM_GESTURE_MOVEMENT_LOCK_MIN, ITEM_GESTURE_MOVEMENT_LOCK_MAX);
                            // The lock lasts 3 to 5 seconds, and the goblin will not move during
                            // it even if it drifts off its spot.
                            _itemGestureMovementLockEndTime = Time.time + movementLockDuration;
                        }
                    }
                    else
                    {
                        // Not stopped or doesn't have knife - cancel scheduled ItemGesture
                        _itemGestureScheduledTime = -999f;
                    }
                    
                    // Face player while standing at surround position
                    FacePlayer(targetPos);
                    return; // Don't do anything else - just stand still and keep facing player
                }
                else
                {
                    // Goblin is NOT at position - actively move to it
                    // Reset "at position" flag if goblin left the area
                    if (_isAtSurroundPosition)
                    {
                        _isAtSurroundPosition = false;
                    }
                    
                    // Check for oscillation - if position not changing despite velocity, force recalculation
                    if (Time.time - _oscillationDetectionTime >= OSCILLATION_CHECK_INTERVAL)
                    {
                        Vector3 checkPos = _sm.transform.position;
                        float positionChange = Vector3.Distance(checkPos, _oscillationCheckPosition);
                        
                        // A goblin that has moved under 0.3 units in the last second while its
                        // velocity still reads above 0.1 is treated as circling without progress.
                        // Its path is dropped, its spot is recomputed and this frame's movement is
                        // skipped.
                        if (positionChange < OSCILLATION_THRESHOLD && _sm._npcBehaviour.Agent.velocity.magnitude > 0.1f)
                        {
                            // Likely oscillating - goblin is moving but not making progress
                            // Force stop and recalculate position
                            _sm._npcBehaviour.Agent.isStopped = true;
                            _sm._npcBehaviour.Agent.ResetPath();
                            CalculateSurroundPosition(); // Recalculate to find better position
                            _oscillationDetectionTime = Time.time;
                            _oscillationCheckPosition = _sm.transform.position;
                            _lastDestinationUpdateTime = Time.time;
                            return; // Skip this frame's movement
                        }
                        else
                        {
                            _oscillationDetectionTime = Time.time;
                            _oscillationCheckPosition = _sm.transform.position;
                        }
                    }
                    
                    // Only update destination if surround position moved significantly or cooldown expired
                    bool needsUpdate = Vector3.Distance(_surroundPosition, _lastDestinationPosition) > DESTINATION_UPDATE_DISTANCE ||
                                      (Time.time - _lastDestinationUpdateTime) >= DESTINATION_UPDATE_COOLDOWN;
                    
                    // SetDestination runs at most once per 0.5 seconds, unless the target spot has
                    // shifted more than 0.5 units from the last destination given.
                    if (needsUpdate)
                    {
                        // Use target-relative direction (where we want to face player) 
                        // instead of agent velocity (which changes as we turn)
                        Vector3 goblinToSurround = _surroundPosition - goblinPos;
                        goblinToSurround.y = 0;
                        
                        // Target direction = direction from goblin to target (where we want to face)
                        Vector3 targetDirection = targetPos - goblinPos;
                        targetDirection.y = 0;
                        
                        if (targetDirection.magnitude > 0.1f)
                        {
                            targetDirection.Normalize();
                        }
                        else
                        {
                            targetDirection = _sm.transform.forward;
                        }
                        
                        // Right vector is perpendicular to target direction (using global up)
                        Vector3 cross = Vector3.Cross(targetDirection, Vector3.up);
                        // This vector is perpendicular to the facing direction in the horizontal
                        // plane. The sign of the projection below picks which side of it the spot
                        // lies on.
                        Vector3 right = cross.normalized;
                        
                        // Calculate projection of goblin-to-surround onto right direction
                        // positive = need to move right, negative = need to move left
                        float projectionOntoRight = Vector3.Dot(goblinToSurround.normalized, right);
                        
                        // If significant lateral movement needed, use 45-degree angle
                        if (Mathf.Abs(projectionOntoRight) > 0.707f) // cos(45 deg) = 0.707
                        {
                            // Strafe at a fixed 45-degree angle: forward and laterally
                            // Direction: sign of lateral correction (right or left)
                            float lateralSign = Mathf.Sign(projectionOntoRight);
                            
                            // 45-degree components: lateral (signed) and forward
                            float sin45 = lateralSign * 0.707f; // Component along right (lateral component, signed)
                            // A sideways share above 0.707 means the spot lies more than 45
                            // degrees off the line toward the player. The goblin is then sent
                            // along a fixed diagonal made of equal parts toward the player and
                            // sideways. With sin45 at plus or minus 0.707, cos45 comes out at
                            // about 0.707 either way.
                            float cos45 = Mathf.Sqrt(1f - sin45 * sin45); // Component along target forward (forward component)
                            
                            Vector3 strafeDirection = (targetDirection * cos45) + (right * sin45);
                            strafeDirection.Normalize();
                            
                            float moveDistance = goblinToSurround.magnitude;
                            
                            // The diagonal is taken for the full distance to the spot, not aimed
                            // at the spot itself. Example: a spot 4 units purely to the side gives
                            // a destination about 2.83 toward the player and 2.83 sideways.
                            Vector3 desiredPosition = goblinPos + (strafeDirection * moveDistance);
                            
                            _sm._npcBehaviour.Agent.SetDestination(desiredPosition);
                            _lastDestinationPosition = desiredPosition;
                        }
                        else
                        {
                            // Normal direct movement to surround position
                            _sm._npcBehaviour.Agent.SetDestination(_surroundPosition);
                            _lastDestinationPosition = _surroundPosition;
                        }
                        
                        _lastDestinationUpdateTime = Time.time;
                    }
                    
                    // While ItemGesture movement lock is active, stop movement and stand still
                    if (Time.time < _itemGestureMovementLockEndTime)
                    {
                        _sm._npcBehaviour.Agent.isStopped = true;
                        _sm._npcBehaviour.IsMoving = false;
                        _wasMovingLastFrame = false;
                        return; // Don't move during gesture
                    }
                    
                    // Normal movement logic when goblin is not at position and ItemGesture is not playing
                    _sm._npcBehaviour.Agent.isStopped = false;
                    _sm._npcBehaviour.IsMoving = true;
                    _sm._npcBehaviour.IsSprinting = false;

                    if (isReversing)
                    {
                        // When goblin starts reversing, force KnifeReverse animation
                        // Only play animation once when reverse starts, not every frame
                        if (!_isReversing)
                        {
                            _sm._npcBehaviour.RpcSetAnimationBool("Reverse", true);
                            // Play reverse animation immediately when reverse starts (only once)
                            if (!_hasPlayedReverseAnimation)
                            {
                                _sm._npcBehaviour.RpcPlayAnimation("KnifeReverse");
                                _hasPlayedReverseAnimation = true;
                            }
                            _isReversing = true;
                        }
                        // Keep facing player while reversing
                        Vector3 directionToPlayer = (targetPos - _sm.transform.position);
                        directionToPlayer.y = 0;
                        if (directionToPlayer.magnitude > 0.1f)
                        {
                            directionToPlayer.Normalize();
                            _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer);
                        }
                        _wasMovingLastFrame = true;
                    }
                    else
                    {
                        // Clear reverse animation when not reversing
                        if (_isReversing)
                        {
                            // Only clear if agent is actually moving forward (to allow reverse when needed)
                            if (_sm._npcBehaviour.Agent.velocity.magnitude > 0.1f)
                            {
                                // Reverse is cleared only when the agent moves forward again, not
                                // while it is stopped, so a pause mid-reverse does not flicker the
                                // animation.
                                _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                                _isReversing = false;
                                _hasPlayedReverseAnimation = false;
                            }
                        }
                        
                        // Normal forward movement
                        _sm._npcBehaviour.SetDirectionFacing();
                        // Reset gesture cooldown when transitioning to moving state
                        if (!_wasMovingLastFrame)
                        {
                            _lastItemGestureTime = -999f;
                            _itemGestureScheduledTime = -999f;
                            _itemGestureMovementLockEndTime = -999f;
                        }
                        _wasMovingLastFrame = true;
                    }
                }
            }

            /// <summary>
            /// Used when no free ring spot exists. Holds a band of surroundRadius plus or minus 0.5
            /// by moving straight toward or away from the player. Example with the default 4:
            /// closes in beyond 4.5, backs off below 3.5, stands still between.
            /// </summary>
            private void FollowPlayerAtDistance(Vector3 targetPos, float distanceToPlayer)
            {
                // Calculate desired direction to maintain distance
                if (distanceToPlayer > _settings.surroundRadius + 0.5f)
                {
                    // Too far - move closer
                    // While ItemGesture movement lock is active, stay still while facing
                    if (Time.time < _itemGestureMovementLockEndTime)
                    {
                        _sm._npcBehaviour.Agent.isStopped = true;
                        _sm._npcBehaviour.IsMoving = false;
                        _wasMovingLastFrame = false;
                        // Keep facing player during ItemGesture
                        FacePlayer(targetPos);
                        return;
                    }
                    
                    _sm._npcBehaviour.Agent.SetDestination(targetPos);
                    _sm._npcBehaviour.Agent.isStopped = false;
                    _sm._npcBehaviour.IsMoving = true;
                    
                    // Check if agent is reversing (velocity opposite to facing)
                    Vector3 agentVelocity = _sm._npcBehaviour.Agent.velocity.normalized;
                    Vector3 forward = _sm.transform.forward;
                    float dot = Vector3.Dot(agentVelocity, forward);
                    
                    // Reverse if velocity is strongly opposite (> ~110 degrees)
                    if (dot < -0.3f)
                    {
                        // Reversing - force KnifeReverse animation
                        // Only play animation once when reverse starts, not every frame
                        if (!_isReversing)
                        {
                            _sm._npcBehaviour.RpcSetAnimationBool("Reverse", true);
                            // Play reverse animation immediately when reverse starts (only once)
                            if (!_hasPlayedReverseAnimation)
                            {
                                _sm._npcBehaviour.RpcPlayAnimation("KnifeReverse");
                                _hasPlayedReverseAnimation = true;
                            }
                            _isReversing = true;
                        }
                        // Keep facing player while reversing
                        Vector3 directionToPlayer = (targetPos - _sm.transform.position);
                        directionToPlayer.y = 0;
                        if (directionToPlayer.magnitude > 0.1f)
                        {
                            directionToPlayer.Normalize();
                            _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer);
                        }
                        _wasMovingLastFrame = true;
                    }
                    else
                    {
                        // Clear reverse animation when not reversing
                        if (_isReversing)
                        {
                            // Only clear if agent is actually moving forward
                            if (_sm._npcBehaviour.Agent.velocity.magnitude > 0.1f)
                            {
                                _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                                _isReversing = false;
                                _hasPlayedReverseAnimation = false;
                            }
                        }
                        
                        // Normal forward movement - keep facing player while walking
                        FacePlayer(targetPos);
                        // Reset gesture cooldown when transitioning to moving state
                        if (!_wasMovingLastFrame)
                        {
                            _lastItemGestureTime = -999f;
                            _itemGestureScheduledTime = -999f;
                            _itemGestureMovementLockEndTime = -999f;
                        }
                        _wasMovingLastFrame = true;
                    }
                }
                else if (distanceToPlayer < _settings.surroundRadius - 0.5f)
                {
                    // Too close - back away
                    BackAwayFromPlayer(targetPos);
                    // Reset gesture cooldown/movement lock when transitioning to moving state
                    if (!_wasMovingLastFrame)
                    {
                        _lastItemGestureTime = -999f;
                        _itemGestureScheduledTime = -999f;
                        _itemGestureMovementLockEndTime = -999f;
                    }
                    _wasMovingLastFrame = true;
                }
                else
                {
                    // At good distance - stand still
                    if (Time.time < _itemGestureMovementLockEndTime)
                    {
                        _sm._npcBehaviour.Agent.isStopped = true;
                        _sm._npcBehaviour.IsMoving = false;
                        _wasMovingLastFrame = false;
                    }
                    else
                    {
                        _sm._npcBehaviour.Agent.isStopped = true;
                        _sm._npcBehaviour.IsMoving = false;
                    }
                    _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                    _isReversing = false;
                    _hasPlayedReverseAnimation = false;
                    _wasMovingLastFrame = false;
                    
                    // Trigger gesture when goblin is stopped with randomization (0-1.5s) and cooldown (5s)
                    if (_sm._npcBehaviour.Agent.isStopped && !_sm._npcBehaviour.IsMoving && 
                        !_isReversing && !_isPlayingAnimation && _sm._npcBehaviour.Agent.velocity.magnitude < 0.1f &&
                        _sm.hasKnife && // Must have knife
                        Time.time - _lastItemGestureTime >= ITEM_GESTURE_COOLDOWN) // Cooldown of 5 seconds
                    {
                        // Check if we've scheduled ItemGesture to play
                        if (_itemGestureScheduledTime < 0f)
                        {
                            // Schedule ItemGesture to play after random delay (0-1.5 seconds)
                            float randomDelay = UnityEngine.Random.Range(0f, ITEM_GESTURE_DELAY_MAX);
                            _itemGestureScheduledTime = Time.time + randomDelay;
                        }
                        
                        // Check if scheduled time has passed
                        if (Time.time >= _itemGestureScheduledTime)
                        {
                            // Play ItemGesture animation
                            _sm._npcBehaviour.RpcPlayAnimation("ItemGesture");
                            _lastItemGestureTime = Time.time;
                            _itemGestureScheduledTime = -999f; // Reset scheduled time
                            
                            // Set random movement lock duration (3-5 seconds)
                            float movementLockDuration = UnityEngine.Random.Range(ITEM_GESTURE_MOVEMENT_LOCK_MIN, ITEM_GESTURE_MOVEMENT_LOCK_MAX);
                            _itemGestureMovementLockEndTime = Time.time + movementLockDuration;
                        }
                    }
                    else
                    {
                        // Not stopped or doesn't have knife - cancel scheduled ItemGesture
                        _itemGestureScheduledTime = -999f;
                    }
                    
                    // Keep facing player when at good distance
                    FacePlayer(targetPos);
                }
            }

            /// <summary>
            /// Update facing direction towards player.
            /// </summary>
            private void FacePlayer(Vector3 targetPos)
            {
                Vector3 directionToPlayer = targetPos - _sm.transform.position;
                directionToPlayer.y = 0;
                if (directionToPlayer.magnitude > 0.1f)
                {
                    _sm._npcBehaviour.SetTargetDirection3D(directionToPlayer.normalized);
                }
            }

            // =============================================================
            //  HELPER METHODS
            // =============================================================

            private void OnPawnItemDropped(GameObject droppedItem)
            {
                if (!isServer) return;
                if (_sm._npcBehaviour.targeting.Target == null) return;
                if (_movingToItem) return;
                if (droppedItem == null) return;

                Vector3 targetPos = _sm._npcBehaviour.targeting.Target.position;
                
                // RULE: Do NOT move towards item if gas is already adjacent
                if (_sm.HasNearbyGoblinWithCollectedItem(targetPos))
                {
                    // Transition to retreat state (strict rule: no item movement)
                    _sm.EnqueueTransition<RetreatState>();
                    return;
                }
                
                _sm.targetDroppedItem = droppedItem;
                _movingToItem = true;
            }
            
            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                if (!isServer) return;
                
                // Always reset surround position and index when leaving SurroundState
                _sm.surroundPosition = Vector3.zero;
                _sm.surroundIndex = -1;
                
                // Cleanup event subscription
                if (_targetPropInteractions != null)
                {
                    _targetPropInteractions.OnPawnItemDropped -= OnPawnItemDropped;
                    _targetPropInteractions = null;
                }

                _sm._npcBehaviour.Agent.speed = npcBehaviour.Speed;
                _sm._npcBehaviour.Agent.stoppingDistance = 0f;
                _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                
                // KNIFE ANIMATION LAYER: Disable Knife Layer when exiting state
                _sm._npcBehaviour.RpcSetAnimationBool("Knife", false);
                // Only deactivate knife if not going to Robbing or Retreat (which keep it)
                if (!(toState is RobbingState) && !(toState is RetreatState))
                {
                    // Leaving for RobbingState or RetreatState keeps the knife model shown. Only
                    // the Knife animation layer is turned off for those two.
                    _sm.RpcDeactivateKnife();
                }
            }
        }

        // =============================================================
        //  FLEEING
        // =============================================================
        public class FleeingState : NpcState
        {
            private GoblinStateMachine _sm;
            private Settings _settings;
            private Vector3 _fleeTargetPosition;
            private bool _hasReachedTarget;
            private float _fleeStartTime;
            private bool _isBlocked; // Track if path is blocked (dead-end)
            private float _blockedStartTime; // Time when blocked state started
            private float _lastPathCheckTime; // Time of last path check
            private const float BLOCKED_TIMEOUT = 45f; // Return to roaming after 45 seconds of continuous blockage
            private const float PATH_CHECK_INTERVAL = 2f; // Check for valid path every 2 seconds

            public FleeingState(GoblinStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (!isServer) return;

                _fleeStartTime = Time.time;

                // Find flee target using minimum distance rule
                _fleeTargetPosition = _sm.FindFarAwayNode(_settings.minFleeNodeDistance);
                _hasReachedTarget = false;
                _isBlocked = false;
                _blockedStartTime = 0f;
                _lastPathCheckTime = 0f;
                
                // Set stalking cooldown: NPC cannot re-enter stalking for a while after fleeing
                _sm.lastStalkingCooldownEndTime = Time.time + _settings.stalkingCooldownAfterFlee;

                // The target is cleared and targeting switched off, so no player is picked up
                // mid-flee. ExitState turns targeting back on but does not restore the old target.
                _sm._npcBehaviour.targeting.SetTarget(null); // Stop targeting player for now
                _sm._npcBehaviour.targeting.SetEnabled(false); // Disable targeting while fleeing

                _sm._npcBehaviour.Agent.speed = _settings.fleeSpeed;
                _sm._npcBehaviour.Agent.SetDestination(_fleeTargetPosition);
                _sm._npcBehaviour.Agent.isStopped = false;
                _sm._npcBehaviour.IsMoving = true;
                _sm._npcBehaviour.IsSprinting = true;
                _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                _sm._npcBehaviour.RpcSetAnimationBool("Stalk", false); // Clear stalk animation
                _sm._npcBehaviour.RpcSetAnimationBool("Knife", false); // Clear knife layer
                
                // FLEE ANIMATION LAYER
                _sm._npcBehaviour.RpcSetAnimationBool("Flee", true);
                
                // Play Flee animation
                _sm._npcBehaviour.RpcPlayAnimation("Flee");
                
                // LOOK LAYER - During flee, goblin looks slightly downward
                if (_sm._npcBehaviour.lookTargetIK != null)
                {
                    // Offsets the IK look target; ExitState clears it back to zero.
                    _sm._npcBehaviour.lookTargetIK.RpcSetLookOffset(new Vector3(0f, -1f, -0.1f));
                }
                
                // Play global flee sound effect (full volume, positional FMOD audio), with cooldown
                AudioManager am;
                if (!_settings.fleeSfx.IsNull && Service.Get<AudioManager>(out am))
                {
                    if (Time.time - _sm.lastFleeSfxTime >= SFX_COOLDOWN)
                    {
                        int fleeEventId = am.GetEventId(_settings.fleeSfx);
                        _sm._npcBehaviour.RpcPlaySfxEvent(fleeEventId, 1f, _sm.transform.position);
                        _sm.lastFleeSfxTime = Time.time;
                    }
                }
            }

            public override void UpdateState()
            {
                base.UpdateState();
                if (!isServer) return;

                // Handle blocked state - stand still and wait for a path
                if (_isBlocked)
                {
                    UpdateBlockedState();
                    return;
                }

                // Path is considered blocked if there is no path, or it is invalid or partial
                bool pathInvalid = !_sm._npcBehaviour.Agent.pathPending &&
                                   (!_sm._npcBehaviour.Agent.hasPath || _sm._npcBehaviour.Agent.pathStatus == NavMeshPathStatus.PathInvalid || _sm._npcBehaviour.Agent.pathStatus == NavMeshPathStatus.PathPartial);

                // pathPending is tested first because right after SetDestination the agent has no
                // path yet. Without that test, the first frame would already enter the blocked
                // state. Partial paths count as blocked here, so a flee node that can only be half
                // reached stops the goblin.
                if (pathInvalid)
                {
                    EnterBlockedState();
                    return;
                }

                // Face flee direction
                _sm._npcBehaviour.SetDirectionFacing();

                // Check if we've reached the flee target
                // Only consider reached once minimum flee duration has passed
                bool minimumDurationPassed = (Time.time - _fleeStartTime) >= _settings.minFleeDuration;
                
                // Arrival is accepted only after minFleeDuration. The goblin must be within
                // stoppingDistance + 1 of the node, or have 2 units or less of path left. Example:
                // with stoppingDistance 0 and the defaults, stopping 0.8 from the node counts once
                // 1 second has passed.
                if (!_hasReachedTarget && minimumDurationPassed && 
                    (Vector3.Distance(_sm.transform.position, _fleeTargetPosition) <= _sm._npcBehaviour.Agent.stoppingDistance + 1f ||
                     (_sm._npcBehaviour.Agent.hasPath && !_sm._npcBehaviour.Agent.pathPending && _sm._npcBehaviour.Agent.remainingDistance <= 2f)))
                {
                    // Reached flee target, transition to roaming
                    _hasReachedTarget = true;
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.IsSprinting = false;
                    _sm.EnqueueTransition<RoamingState>();
                    return;
                }
            }

            private void EnterBlockedState()
            {
                _isBlocked = true;
                _blockedStartTime = Time.time;
                _lastPathCheckTime = Time.time;
                
                // Stop moving
                _sm._npcBehaviour.Agent.ResetPath();
                // The path is reset and velocity and Speed zeroed, so both the agent and the
                // animation stop instead of running in place.
                _sm._npcBehaviour.Agent.velocity = Vector3.zero;
                _sm._npcBehaviour.Agent.isStopped = true;
                _sm._npcBehaviour.IsMoving = false;
                _sm._npcBehaviour.IsSprinting = false;
                _sm._npcBehaviour.Speed = 0f;
                
                // Idle while blocked (no running) by playing Idle animation
                _sm._npcBehaviour.RpcPlayAnimation("Idle");
            }

            private void UpdateBlockedState()
            {
                // Ensure agent is stopped (prevent running in place)
                _sm._npcBehaviour.Agent.velocity = Vector3.zero;
                _sm._npcBehaviour.Agent.isStopped = true;
                _sm._npcBehaviour.IsMoving = false;
                _sm._npcBehaviour.IsSprinting = false;
                _sm._npcBehaviour.Speed = 0f;

                // Check if we've been blocked long enough and minimum flee duration has passed
                bool minimumFleeDurationPassed = (Time.time - _fleeStartTime) >= _settings.minFleeDuration;
                bool blockedTimeoutReached = (Time.time - _blockedStartTime) >= BLOCKED_TIMEOUT;
                
                // Both must hold: minFleeDuration since the flee began and 45 seconds since
                // blocking began. Only then does the goblin give up and roam.
                if (minimumFleeDurationPassed && blockedTimeoutReached)
                {
                    // Been blocked for too long, return to roaming
                    _sm.EnqueueTransition<RoamingState>();
                    return;
                }

                // Periodically check if valid path is now available
                if ((Time.time - _lastPathCheckTime) >= PATH_CHECK_INTERVAL)
                {
                    _lastPathCheckTime = Time.time;
                    
                    // Try to find a new flee target
                    _fleeTargetPosition = _sm.FindFarAwayNode(_settings.minFleeNodeDistance);
                    
                    // Check if we can path to the new target
                    NavMeshPath testPath = new NavMeshPath();
                    // A new far node is picked on each check. Fleeing resumes only toward one with
                    // a complete path.
                    if (_sm._npcBehaviour.Agent.CalculatePath(_fleeTargetPosition, testPath))
                    {
                        if (testPath.status == NavMeshPathStatus.PathComplete)
                        {
                            // Valid path found! Resume fleeing
                            _isBlocked = false;
                            _sm._npcBehaviour.Agent.SetDestination(_fleeTargetPosition);
                            _sm._npcBehaviour.Agent.isStopped = false;
                            _sm._npcBehaviour.IsMoving = true;
                            _sm._npcBehaviour.IsSprinting = true;
                        }
                    }
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                if (!isServer) return;

                // Reset look offset
                if (_sm._npcBehaviour.lookTargetIK != null)
                {
                    _sm._npcBehaviour.lookTargetIK.RpcSetLookOffset(Vector3.zero);
                }

                _sm._npcBehaviour.Speed = npcBehaviour.Speed;
                _sm._npcBehaviour.RpcSetAnimationBool("Flee", false);
                _sm._npcBehaviour.targeting.SetEnabled(true); // Re-enable targeting
            }
        }

        // =============================================================
        //  ROBBING
        // =============================================================
        public class RobbingState : NpcState
        {
            private GoblinStateMachine _sm;
            private Settings _settings;
            private bool _hasAttacked;
            private float _attackCooldownEnd;
            private PawnPropInteractions _targetPropInteractions;
            private bool _movingToItem;
            private bool _isPlayingGetKnife;
            private float _getKnifeEndTime;
            private const float GET_KNIFE_ANIM_DURATION = 2f;
            private float _stateStartTime;
            private const float ROBBING_TIMEOUT = 10f; // Maximum time to spend in robbing state
            private const float ROBBING_MAX_DISTANCE = 30f; // Maximum distance from player before giving up

            public RobbingState(GoblinStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (!isServer) return;

                _hasAttacked = false;
                _attackCooldownEnd = 0f;
                _targetPropInteractions = null;
                _movingToItem = false;
                _isPlayingGetKnife = false;
                _getKnifeEndTime = 0f;
                _stateStartTime = Time.time;

                _sm._npcBehaviour.Agent.speed = _settings.robbingRushSpeed;

                // Play GetKnife if not already equipped
                if (!_sm.hasKnife)
                {
                    // A goblin coming from SurroundState usually has its knife out already.
                    // Otherwise it stands still for 2 seconds while GetKnife plays.
                    _sm._npcBehaviour.RpcPlayAnimation("GetKnife");
                    _sm.RpcActivateKnife();
                    _sm.hasKnife = true;
                    _isPlayingGetKnife = true;
                    _getKnifeEndTime = Time.time + GET_KNIFE_ANIM_DURATION;
                    _sm._npcBehaviour.Agent.isStopped = true; // Stop movement during animation
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.IsSprinting = false;
                }
                else
                {
                    // Already has knife - can move immediately
                    _sm._npcBehaviour.Agent.isStopped = false;
                    _sm._npcBehaviour.IsMoving = true;
                    _sm._npcBehaviour.IsSprinting = true;
                }

                // Subscribe to item drops of the target pawn
                if (_sm._npcBehaviour.targeting.Target != null)
                {
                    Pawn targetPawn = _sm._npcBehaviour.targeting.Target.GetComponent<Pawn>();
                    if (targetPawn != null && targetPawn.TryGetComponent<PawnPropInteractions>(out var propInteractions))
                    {
                        _targetPropInteractions = propInteractions;
                        _targetPropInteractions.OnPawnItemDropped += OnPawnItemDropped;
                    }

                    // Nearby goblins join the robbery
                    AlertNearbyGoblins(_sm._npcBehaviour.targeting.Target);
                }
                // Play global robbing sound effect (full volume, positional FMOD audio), with cooldown
                AudioManager am;
                if (!_settings.robbingSfx.IsNull && Service.Get<AudioManager>(out am))
                {
                    if (Time.time - _sm.lastRobbingSfxTime >= SFX_COOLDOWN)
                    {
                        int robbingEventId = am.GetEventId(_settings.robbingSfx);
                        _sm._npcBehaviour.RpcPlaySfxEvent(robbingEventId, 1f, _sm.transform.position);
                        _sm.lastRobbingSfxTime = Time.time;
                    }
                }
            }

            public override void UpdateState()
            {
                base.UpdateState();
                if (!isServer) return;

                // Handle GetKnife animation timing first - don't do anything else during animation
                if (_isPlayingGetKnife)
                {
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.Agent.velocity = Vector3.zero;
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.IsSprinting = false;
                    
                    // Check if GetKnife animation has finished
                    if (Time.time >= _getKnifeEndTime)
                    {
                        // Animation finished - allow goblin to move
                        _isPlayingGetKnife = false;
                        _sm._npcBehaviour.Agent.isStopped = false;
                        _sm._npcBehaviour.IsMoving = true;
                        _sm._npcBehaviour.IsSprinting = true;
                    }
                    else
                    {
                        // Still playing animation - keep facing player
                        if (_sm._npcBehaviour.targeting.Target != null)
                        {
                            Vector3 toPlayer = _sm._npcBehaviour.targeting.Target.position - _sm.transform.position;
                            toPlayer.y = 0;
                            if (toPlayer.magnitude > 0.1f)
                            {
                                _sm._npcBehaviour.SetTargetDirection3D(toPlayer.normalized);
                            }
                        }
                        return; // Don't do anything else while GetKnife animation is playing
                    }
                }

                // Timeout - if stuck in robbing for too long, transition to retreat
                if (Time.time - _stateStartTime >= ROBBING_TIMEOUT)
                {
                    // Checked before the target test. After 10 seconds the goblin retreats even
                    // while chasing or waiting out a cooldown.
                    _sm.EnqueueTransition<RetreatState>();
                    return;
                }

                // Check if target still exists
                if (_sm._npcBehaviour.targeting.Target == null)
                {
                    _sm.EnqueueTransition<RetreatState>();
                    return;
                }

                // Track current target position (chase player if they move)
                Vector3 targetPos = _sm._npcBehaviour.targeting.Target.position;
                float distanceToTarget = _sm._npcBehaviour.targeting.DistanceToTarget;

                // Give up if target is too far away (player escaped)
                if (distanceToTarget > ROBBING_MAX_DISTANCE)
                {
                    _sm.EnqueueTransition<RetreatState>();
                    return;
                }
                
                // STRICT GAS RULE: If gas is held by another goblin, IMMEDIATELY transition out
                if (_sm.HasNearbyGoblinWithCollectedItem(targetPos))
                {
                    _sm.EnqueueTransition<RetreatState>();
                    return;
                }

                // Check for item movement first
                if (_movingToItem && _sm.targetDroppedItem != null)
                {
                    // STRICT GAS RULE: Do NOT move towards item if gas is already adjacent
                    if (_sm.HasNearbyGoblinWithCollectedItem(targetPos))
                    {
                        _sm.targetDroppedItem = null;
                        _movingToItem = false;
                        _sm.EnqueueTransition<RetreatState>();
                        return;
                    }

                    Vector3 itemPos = _sm.targetDroppedItem.transform.position;

                    // Pick up item when in range
                    if (Vector3.Distance(_sm.transform.position, itemPos) <= _sm.itemPickupDistance)
                    {
                        // Got the item! Proceed to retreat
                        _sm.collectedItem = _sm.targetDroppedItem;
                        _sm.RpcPickupItem(_sm.collectedItem);
                        _sm.targetDroppedItem = null;
                        _movingToItem = false;
                        _sm.gotItemFromPlayer = true; // Mark that we stole from player
                        _sm.EnqueueTransition<RetreatState>();
                        return;
                    }

                    // Continue moving towards item
                    _sm._npcBehaviour.Agent.SetDestination(itemPos);
                    _sm._npcBehaviour.Agent.isStopped = false;
                    _sm._npcBehaviour.IsMoving = true;
                    _sm._npcBehaviour.IsSprinting = true;
                    _sm._npcBehaviour.SetDirectionFacing();
                    return;
                }


                // Attack when in range, otherwise rush towards target
                if (!_hasAttacked && distanceToTarget <= 2.0f)
                {
                    // In attack range - stop and attack
                    _sm._npcBehaviour.Agent.isStopped = true;
                    // One attack per entry: within 2 units the goblin stops and swings once. After
                    // attackCooldown, the check at the end hands over to RetreatState.
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.IsSprinting = false;
                    PerformAttack();
                    _hasAttacked = true;
                    _attackCooldownEnd = Time.time + _settings.attackSettings.attackCooldown;
                }
                else if (!_hasAttacked)
                {
                    // Rush (sprint) towards player
                    _sm._npcBehaviour.Agent.SetDestination(targetPos);
                    _sm._npcBehaviour.Agent.isStopped = false;
                    _sm._npcBehaviour.IsMoving = true;
                    _sm._npcBehaviour.IsSprinting = true;
                    _sm._npcBehaviour.SetDirectionFacing();
                }
                else
                {
                    // Already attacked, waiting for cooldown/transition
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.IsSprinting = false;
                }

                // After attacking, transition to retreat
                if (_hasAttacked && Time.time >= _attackCooldownEnd)
                {
                    _sm.EnqueueTransition<RetreatState>();
                    return;
                }

            }

            private void OnPawnItemDropped(GameObject droppedItem)
            {
                if (!isServer) return;
                if (_sm._npcBehaviour.targeting.Target == null) return;
                if (_movingToItem) return;
                if (droppedItem == null) return;

                Vector3 targetPos = _sm._npcBehaviour.targeting.Target.position;
                
                // RULE: Do NOT move towards item if gas is already adjacent
                if (_sm.HasNearbyGoblinWithCollectedItem(targetPos))
                {
                    _sm.EnqueueTransition<RetreatState>();
                    return;
                }
                
                // If item was dropped during attack, move towards it
                _sm.targetDroppedItem = droppedItem;
                _movingToItem = true;
            }

            private void AlertNearbyGoblins(Transform target)
            {
                // Check for other goblins in stalking or roaming state that are nearby, and transition them to robbing too
                List<GoblinStateMachine> nearbyGoblins = _sm.GetNearbySquadMembers(_sm.transform.position, _settings.robbingGroupUpDistance);
                
                // The radius is robbingGroupUpDistance around this goblin, not around the player.
                foreach (var goblin in nearbyGoblins)
                {
                    if (goblin == null) continue;
                    if (goblin == _sm) continue;

                    // Only goblins in StalkingState or RoamingState are recruited, and they take
                    // this goblin's target. Goblins that are surrounding, fleeing, robbing or
                    // retreating are left alone.
                    if (goblin.CurrentState is StalkingState || goblin.CurrentState is RoamingState)
                    {
                        goblin._npcBehaviour.targeting.SetTarget(target);
                        goblin.EnqueueTransition<RobbingState>();
                    }
                }
            }

            private void PerformAttack()
            {
                _sm._npcBehaviour.SetDirectionLookAt(_sm._npcBehaviour.targeting.Target.position);
                _sm._npcBehaviour.RpcPlayAnimation(_settings.attackSettings.attackAnimName);
                
                // Spawn hitbox delayed
                _sm.StartCoroutine(SpawnHitboxDelayed());
            }

            /// <summary>
            /// The coroutine runs on the state machine's object, not on this state. The hitbox
            /// still spawns after hitboxCastTime even if the state has changed in the meantime.
            /// </summary>
            private IEnumerator SpawnHitboxDelayed()
            {
                yield return new WaitForSeconds(_settings.attackSettings.hitboxCastTime);
                if (_settings.attackSettings.hitbox != null)
                {
                    // The spawn point falls back to the goblin itself when no firing point is set.
                    Transform firePoint = (_settings.attackSettings.firingPoint != null) ? _settings.attackSettings.firingPoint : _sm.transform;
                    GameObject hitboxObj = GameObject.Instantiate(_settings.attackSettings.hitbox, firePoint.position, firePoint.rotation);
                    HitboxHit hitbox = hitboxObj.GetComponent<HitboxHit>();
                    if (hitbox != null)
                    {
                        hitbox.doTtl = true;
                        hitbox.ttl = _settings.attackSettings.ttl;
                        hitbox.Networkdamage = _settings.attackSettings.damage;
                        hitbox.NetworkpushForce = _settings.attackSettings.pushForce;
                        hitbox.owner = _sm.netIdentity;
                    }
                    // Damage, push force, lifetime and owner are all set before
                    // NetworkServer.Spawn, so the spawned object carries them from the start.
                    NetworkServer.Spawn(hitboxObj);
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                if (!isServer) return;

                // Cleanup event subscription
                if (_targetPropInteractions != null)
                {
                    _targetPropInteractions.OnPawnItemDropped -= OnPawnItemDropped;
                    _targetPropInteractions = null;
                }

                // Mark target as attacked
                if (_sm._npcBehaviour.targeting.Target != null)
                {
                    // Any exit with a live target records that target, whether or not a blow
                    // landed. RetreatState skips recorded players.
                    _sm.attackedPlayers.Add(_sm._npcBehaviour.targeting.Target);
                }

                _sm._npcBehaviour.Agent.speed = npcBehaviour.Speed;
                
                // KNIFE ANIMATION LAYER: Disable Knife Layer when leaving robbing
                _sm._npcBehaviour.RpcSetAnimationBool("Knife", false);
            }
        }

        // =============================================================
        //  RETREAT
        // =============================================================
        public class RetreatState : NpcState
        {
            private GoblinStateMachine _sm;
            private Settings _settings;
            private Vector3 _retreatPosition;
            private bool _hasPickedUpItem;
            private bool _hasReachedRetreatPosition;
            private bool _hasAttackedPlayer;
            private float _attackCooldownEnd;

            public RetreatState(GoblinStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (!isServer) return;

                _hasPickedUpItem = false;
                _hasReachedRetreatPosition = false;
                _hasAttackedPlayer = false;
                _attackCooldownEnd = 0f;
                
                // Find retreat position using minimum distance rule
                _retreatPosition = _sm.FindFarAwayNode(_settings.minFleeNodeDistance);

                // Targeting is off for the whole retreat. The retreat attack scans the player list
                // directly instead.
                _sm._npcBehaviour.targeting.SetTarget(null); // Stop targeting player
                _sm._npcBehaviour.targeting.SetEnabled(false); // Disable targeting while retreating
                _sm._npcBehaviour.Agent.isStopped = false;
                _sm._npcBehaviour.IsMoving = true;
                _sm._npcBehaviour.IsSprinting = true;
                _sm._npcBehaviour.Speed = _settings.retreatSpeed;
                _sm._npcBehaviour.Agent.SetDestination(_retreatPosition);
                _sm._npcBehaviour.RpcSetAnimationBool("Flee", false);
                _sm._npcBehaviour.RpcSetAnimationBool("Reverse", false);
                _sm._npcBehaviour.RpcSetAnimationBool("Stalk", false);
                
                // The knife is shown on every retreat, whether or not it was out before.
                _sm.RpcActivateKnife();
                _sm._npcBehaviour.RpcPlayAnimation("Retreat");
                
                // Play global retreat sound effect (full volume, positional FMOD audio)
                AudioManager am;
                if (!_settings.retreatSfx.IsNull && Service.Get<AudioManager>(out am))
                {
                    if (Time.time - _sm.lastRetreatSfxTime >= SFX_COOLDOWN)
                    {
                        int retreatEventId = am.GetEventId(_settings.retreatSfx);
                        _sm._npcBehaviour.RpcPlaySfxEvent(retreatEventId, 1f, _sm.transform.position);
                        _sm.lastRetreatSfxTime = Time.time;
                    }
                }
            }

            /// <summary>
            /// Performs a retreat attack on a nearby player.
            /// </summary>
            private void PerformRetreatAttack(Transform target)
            {
                _sm._npcBehaviour.SetDirectionLookAt(target.position);
                _sm._npcBehaviour.RpcPlayAnimation(_settings.attackSettings.attackAnimName);
                _sm.StartCoroutine(SpawnRetreatHitboxDelayed());
            }

            private IEnumerator SpawnRetreatHitboxDelayed()
            {
                yield return new WaitForSeconds(_settings.attackSettings.hitboxCastTime);
                if (_settings.attackSettings.hitbox != null)
                {
                    Transform firePoint = (_settings.attackSettings.firingPoint != null) ? _settings.attackSettings.firingPoint : _sm.transform;
                    GameObject hitboxObj = GameObject.Instantiate(_settings.attackSettings.hitbox, firePoint.position, firePoint.rotation);
                    HitboxHit hitbox = hitboxObj.GetComponent<HitboxHit>();
                    if (hitbox != null)
                    {
                        hitbox.doTtl = true;
                        hitbox.ttl = _settings.attackSettings.ttl;
                        hitbox.Networkdamage = _settings.attackSettings.damage;
                        hitbox.NetworkpushForce = _settings.attackSettings.pushForce;
                        hitbox.owner = _sm.netIdentity;
                    }
                    NetworkServer.Spawn(hitboxObj);
                }
            }

            public override void UpdateState()
            {
                base.UpdateState();
                if (!isServer) return;

                // RETREAT ATTACK: Check if any player is within 2 units - attack them before retreating
                // Track attacked players to prevent repeated attacks on the same player
                if (!_hasAttackedPlayer && GameManager.Instance != null && GameManager.Instance.playersByPlayerId != null)
                {
                    // At most one retreat attack per entry, aimed at the nearest living,
                    // non-hiding player within 2 units whom this goblin has not attacked before.
                    Vector3 goblinPos = _sm.transform.position;
                    Transform nearestPlayer = null;
                    float nearestDistance = float.MaxValue;
                    
                    foreach (var kvp in GameManager.Instance.playersByPlayerId)
                    {
                        var pawn = kvp.Value;
                        if (pawn == null) continue;
                        if (pawn.IsDead) continue;
                        if (pawn.Blackboard.IsHiding) continue; // Hidden players are safe
                        if (_sm.attackedPlayers.Contains(pawn.transform)) continue; // Skip if already attacked
                        
                        float distanceToPlayer = Vector3.Distance(goblinPos, pawn.transform.position);
                        if (distanceToPlayer <= 2.0f && distanceToPlayer < nearestDistance)
                        {
                            // Player is within attack range
                            nearestPlayer = pawn.transform;
                            nearestDistance = distanceToPlayer;
                        }
                    }
                    
                    if (nearestPlayer != null)
                    {
                        // Player close - attack them before retreating!
                        _sm._npcBehaviour.Agent.isStopped = true;
                        _sm._npcBehaviour.IsMoving = false;
                        _sm._npcBehaviour.IsSprinting = false;
                        
                        // Attack the player with knife
                        PerformRetreatAttack(nearestPlayer);
                        _hasAttackedPlayer = true;
                        _attackCooldownEnd = Time.time + _settings.attackSettings.attackCooldown;
                        
                        // Track attacked player to prevent repeated attacks
                        _sm.attackedPlayers.Add(nearestPlayer);
                    }
                }

                // Check if we've picked up the item
                if (!_hasPickedUpItem && _sm.targetDroppedItem != null)
                {
                    Vector3 itemPos = _sm.targetDroppedItem.transform.position;
                    
                    // If another goblin with a collected item is near the item, do NOT move to it
                    if (_sm.HasNearbyGoblinWithCollectedItem(itemPos))
                    {
                        // When another goblin holding an item is near this item, the item is given
                        // up and the goblin heads for its retreat point.
                        _sm.targetDroppedItem = null;
                        // Setting the flag keeps this block from running again, so the goblin does
                        // not turn back for the item.
                        _hasPickedUpItem = true; // Treat as if we picked it up (cancel item movement)
                        _sm._npcBehaviour.Agent.SetDestination(_retreatPosition);
                        _sm._npcBehaviour.Agent.isStopped = false;
                        _sm._npcBehaviour.IsMoving = true;
                        _sm._npcBehaviour.IsSprinting = true;
                    }
                    else if (Vector3.Distance(_sm.transform.position, itemPos) <= _sm.itemPickupDistance)
                    {
                        _sm.collectedItem = _sm.targetDroppedItem;
                        _sm.RpcPickupItem(_sm.collectedItem);
                        _hasPickedUpItem = true;
                        _sm.targetDroppedItem = null;
                        _sm.gotItemFromPlayer = true; // Mark that we stole from player
                        _sm._npcBehaviour.Agent.SetDestination(_retreatPosition);
                        _sm._npcBehaviour.Agent.isStopped = false;
                        _sm._npcBehaviour.IsMoving = true;
                        _sm._npcBehaviour.IsSprinting = true;
                    }
                    else
                    {
                        // Move towards item while retreating
                        _sm._npcBehaviour.Agent.SetDestination(itemPos);
                        _sm._npcBehaviour.SetDirectionFacing();
                        return;
                    }
                }

                // Check if we've reached retreat position
                if (!_hasReachedRetreatPosition)
                {
                    // Only continue if attack cooldown is over (or no attack happened)
                    if (!_hasAttackedPlayer || Time.time >= _attackCooldownEnd)
                    {
                        // If attack cooldown ended, resume movement
                        if (_hasAttackedPlayer && Time.time >= _attackCooldownEnd)
                        {
                            _sm._npcBehaviour.Agent.isStopped = false;
                            _sm._npcBehaviour.IsMoving = true;
                            _sm._npcBehaviour.IsSprinting = true;
                        }
                        
                        // This is reached only once any attack cooldown has ended, so the goblin
                        // stays stopped and arrival is not checked while the swing plays out.
                        _sm._npcBehaviour.SetDirectionFacing();
                        
                        // Arrival is loose: within stoppingDistance + 2 of the node, or 3 units or
                        // less of path left. Arriving despawns the goblin.
                        if (Vector3.Distance(_sm.transform.position, _retreatPosition) <= _sm._npcBehaviour.Agent.stoppingDistance + 2f ||
                            (_sm._npcBehaviour.Agent.hasPath && !_sm._npcBehaviour.Agent.pathPending && 
                             _sm._npcBehaviour.Agent.remainingDistance <= 3f))
                        {
                            _hasReachedRetreatPosition = true;
                            
                            // Play despawn VFX
                            if (_settings.destroyVfx != null)
                            {
                                int vfxId = VfxManager.Instance.GetVfxId(_settings.destroyVfx);
                                GameManager.Instance.RpcSpawnVfx(vfxId, _sm.transform.position);
                            }

                            // Despawn goblin
                            DespawnGoblin();
                            return;
                        }
                    }
                }
            }

            private void DespawnGoblin()
            {
                // Destroy collected item if any
                if (_sm.collectedItem != null)
                {
                    // The carried item is destroyed first, while it can still be reached through
                    // this goblin's reference.
                    NetworkServer.Destroy(_sm.collectedItem);
                    _sm.collectedItem = null;
                }

                // Destroy the goblin NPC
                NetworkServer.Destroy(_sm.gameObject);
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                if (!isServer) return;

                _sm._npcBehaviour.Speed = npcBehaviour.Speed;
                _sm._npcBehaviour.targeting.SetEnabled(true);
            }
        }
    }
}
