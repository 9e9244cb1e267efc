/*
 * Runs the server-side alert sequence for a squad enemy, from spotting a target to either the
 * squad going back to roaming or the squad being despawned. Build registers the states on a
 * UsEnemyStateMachine and adds components to them; each state hands off by enqueuing the next
 * state's type. SpottedState stops the NPC and picks a puzzle, and after a wait ChaseVoiceState
 * sprints after the target and plays voice calls. Cast and kill run next, then WaitForSquadState
 * or FollowPolymorphedState. Squad-wide data lives on the state machine and is read and written
 * across members: puzzle id, polymorphed pawn, fleeing and combat flags, and cast-target VFX
 * flags.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using FMODUnity;
using Mirror;
using Utilities;

namespace ZALVIFEN.Npc.UsEnemy
{
    /// <summary>
    /// Groups the alert settings, the Build wiring, and the states and components that Build uses.
    /// </summary>
    public static class Alert
    {
        //------------------------------------------------------------------
        // BUILD for US ENEMY
        //------------------------------------------------------------------
        [Serializable]
        public class PuzzleVoiceData   
        {
            /// <summary>
            /// SpottedState stores this key through SetSquadPuzzle. StateVoiceCallComponent later
            /// sends it to clients as selectedPuzzleCommandKey through RpcSetVoiceCallText.
            /// </summary>
            public string commandKey; 
            /// <summary>
            /// Each voice call picks one entry at random. If the array is null or empty, the call
            /// plays no sound, but it can still play the talking animation and send the text.
            /// </summary>
            public EventReference[] voiceCallSfxArray;
        }

        /// <summary>
        /// Each state built by Build holds this same Settings instance, so the states all read one
        /// set of values.
        /// </summary>
        [Serializable]
        public class Settings
        {
            [BoxArea, Space(5)] public SpottedState.Settings _spottedSettings;
            [BoxArea, Space(5)] public StateNpcOnTargetDistTriggerComponent.Settings distanceToTargetTransitionSettings;
            [BoxArea, Space(5)] public StateUsEnemyFollowTargetComponent.Settings targetVoiceFollowSettings;
            [BoxArea, Space(5)] public StateNpcFollowTargetComponent.Settings targetFollowSettings;
            /// <summary>
            /// Seconds that ChaseVoiceState's timer must reach before it decides between casting
            /// and roaming. The timer starts at the spotted duration, not at zero.
            /// </summary>
            [BoxArea, Space(5)] public float voiceRepeatTime = 10f;
            /// <summary>
            /// Passed as min and max to StateVoiceCallComponent, which draws each delay between
            /// voice calls from this range.
            /// </summary>
            [BoxArea, Space(5)] public RangeFloat voiceCallIntervalRange = new(1.5f, 5f);
            [BoxArea, Space(5)] public RangeFloat stopChaseDurationRange;
            [BoxArea, Space(5)] public StateNpcCastKillComponent.Settings _castKillSettings;
            /// <summary>
            /// selectedPuzzleId indexes this array. When it is null or empty, SpottedState picks no
            /// puzzle and selectedPuzzleId stays as it was.
            /// </summary>
            [BoxArea, Space(5)] public PuzzleVoiceData[] puzzleVoiceData; 
            /// <summary>
            /// Distance passed to CanSquadCast when ChaseVoiceState's timer runs out.
            /// </summary>
            [BoxArea, Space(5)] public float castRange = 10f;
            /// <summary>
            /// SpottedState picks one entry at random, so the array must hold at least one entry.
            /// For an empty array, Random.Range(0, 0) returns 0 and the index throws.
            /// </summary>
            [BoxArea, Space(5)] public string[] idleAnimations = { "Idle", "Idle1", "Idle2" };
            /// <summary>
            /// Picked at random for each voice call while the NPC is not moving. The array needs at
            /// least one entry for the same reason as idleAnimations.
            /// </summary>
            [BoxArea, Space(5)] public string[] talkingAnimations = { "Talking", "Talking1", "Talking2" };
            /// <summary>
            /// Spawned for 3 seconds when WaitForSquadStateSolved is entered, and on every squad
            /// member when FollowPolymorphedState despawns the squad. When null, no VFX is spawned.
            /// </summary>
            [BoxArea, Space(5)] public GameObject vfxVoiceSolved;
            [BoxArea, Space(5)] public EventReference successSfx;
            [BoxArea, Space(5)] public GameObject vfxQuestionMark;
        }

        /// <summary>
        /// Registers six states. In each state, components are added in the order written.
        /// Transitions are wired as EnqueueTransition delegates: Spotted goes to ChaseVoice after
        /// the spotted duration, ChaseVoice goes to Cast on aggro, and Cast goes to WaitForSquad
        /// after castDuration. The last three states carry no components and run their own logic.
        /// </summary>
        public static void Build(UsEnemyStateMachine sm, Settings settings)
        {
            // The hit SFX component fires only while there is a target. Both SFX components keep
            // their own cooldowns, so repeated entries do not replay a sound within its cooldown.
            sm.RegisterState(
                 new SpottedState(sm, settings._spottedSettings, settings)
                .AddComponent(new StateSfxEventCdOnTargetOnlyComponent(
                    sm._npcBehaviour,
                    sm._npcBehaviour.targeting,
                    settings._spottedSettings.spottedHitSfx,
                    settings._spottedSettings.spottedHitSfxCd))
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour, 0, false))
                .AddComponent(new StateWaitComponent(settings._spottedSettings.duration, sm.EnqueueTransition<ChaseVoiceState>))
                .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, settings._spottedSettings.spottedSfx, settings._spottedSettings.spottedSfxCd))
            );

            // The NPC leaves this state in one of two ways: the aggro component enqueues
            // CastState, or UpdateState's timer runs the squad cast-or-roam check. The voice call
            // component gets the interval range and a volume of 1.
            sm.RegisterState(
                new ChaseVoiceState(sm, settings)
                    .AddComponent(new StateNpcSprintComponent(sm._npcBehaviour))
                    .AddComponent(new StateUsEnemyFollowTargetComponent(sm._npcBehaviour, settings.targetVoiceFollowSettings))
                    .AddComponent(new StateNpcOnAggroComponent(sm._npcBehaviour, onAggroAction: sm.EnqueueTransition<CastState>))
                    .AddComponent(new StateVoiceCallComponent(sm, settings , settings.voiceCallIntervalRange.min, settings.voiceCallIntervalRange.max, 1f))
            );

            // The kill component's timer and the wait both use castDuration. The damage and
            // polymorph happen in the same cast window that ends with the move to
            // WaitForSquadState.
            sm.RegisterState(
                new CastState(sm)
                    .AddComponent(new StateNpcCastKillComponent(sm._npcBehaviour, settings._castKillSettings, sm))
                    .AddComponent(new StateWaitComponent(settings._castKillSettings.castDuration , sm.EnqueueTransition<WaitForSquadState>))
            );

            sm.RegisterState(
                new WaitForSquadState(sm , settings)
            );

            sm.RegisterState(
                new WaitForSquadStateSolved(sm , settings)
            );

            // Entered through TransitionSquadToFollowPolymorphed after a polymorph. CastState and
            // WaitForSquadState also redirect here when polymorphedPawn is still polymorphed.
            sm.RegisterState(
                new FollowPolymorphedState(sm, settings)
            );

        }

        //------------------------------------------------------------------
        // NON-MONO STATE DEFINITIONS
        //------------------------------------------------------------------

        public class SpottedState : NpcState
        {
            private UsEnemyStateMachine _sm;
            /// <summary>
            /// The server branch of EnterState dereferences this field. Of the four constructors,
            /// only the three-argument one sets it, and that is the one Build uses.
            /// </summary>
            private Alert.Settings _alertSettings;

            [Serializable]
            public class Settings
            {
                /// <summary>
                /// Length of the wait before ChaseVoiceState. It also seeds ChaseVoiceState's
                /// voiceRepeatTimer.
                /// </summary>
                public float duration;
                public EventReference spottedSfx;
                /// <summary>
                /// Cooldown in seconds between plays of spottedSfx.
                /// </summary>
                public float spottedSfxCd;
                public EventReference spottedHitSfx;
                /// <summary>
                /// Cooldown in seconds between plays of spottedHitSfx, which plays only while a
                /// target exists.
                /// </summary>
                public float spottedHitSfxCd;
            }
            private Settings _spottedSettings;

            public SpottedState() { }
            public SpottedState(UsEnemyStateMachine sm) { _sm = sm; }
            public SpottedState(UsEnemyStateMachine sm, Settings spottedSettings)
            {
                _sm = sm;
                _spottedSettings = spottedSettings;
            }
            public SpottedState(UsEnemyStateMachine sm, Settings spottedSettings, Alert.Settings alertSettings)
            {
                _sm = sm;
                _spottedSettings = spottedSettings;
                _alertSettings = alertSettings;
            }

            /// <summary>
            /// On the server, this records the target, picks a puzzle if none is selected, flags
            /// combat, halts the agent and plays an idle animation. Every instance records the
            /// squad center.
            /// </summary>
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);


                // Clients skip this block. They see only the synced flags and the RPC animation.
                if (_sm != null && _sm.isServer)
                {
                    
                    if (_sm._npcBehaviour.targeting.PawnTarget != null)
                    {
                        // Kept as a NetworkIdentity. WaitForSquadStateSolved later passes it to
                        // RememberPlayer on each member.
                        _sm.NetworklastTargetPlayer = _sm._npcBehaviour.targeting.PawnTarget.GetComponent<NetworkIdentity>();
                        
                        // A puzzle is chosen only while selectedPuzzleId is -1, so one choice
                        // holds until something resets it. For example, with three entries
                        // Random.Range(0, 3) yields 0, 1 or 2.
                        if (_sm.selectedPuzzleId == -1 && _alertSettings.puzzleVoiceData != null && _alertSettings.puzzleVoiceData.Length > 0)
                        {
                            int randomPuzzleId = UnityEngine.Random.Range(0, _alertSettings.puzzleVoiceData.Length);
                            string commandKey = _alertSettings.puzzleVoiceData[randomPuzzleId].commandKey;
                            _sm.SetSquadPuzzle(randomPuzzleId, commandKey);
                        }
                    }

                    _sm.NetworkisInCombat = true;

                    // StateNpcCastKillComponent spawns the target VFX only while
                    // hasSpawnedCastTargetVfx is false, so this runs before any cast of the new
                    // engagement.
                    _sm.ResetSquadCastTargetVfx();

                    // Setting the destination to its own position and stopping the agent keeps the
                    // NPC in place for the spotted wait. The IsMoving and IsSprinting flags are
                    // cleared to match.
                    _sm._npcBehaviour.Agent.SetDestination(_sm.transform.position);
                    _sm._npcBehaviour.Agent.isStopped = true;
                    _sm._npcBehaviour.IsMoving = false;
                    _sm._npcBehaviour.IsSprinting = false;

                    // Random.Range with ints excludes the upper bound, so every index is valid.
                    // For example, with three names the index is 0, 1 or 2.
                    string idleAnim = _alertSettings.idleAnimations[UnityEngine.Random.Range(0, _alertSettings.idleAnimations.Length)];
                    _sm._npcBehaviour.RpcPlayAnimation(idleAnim);
                }

                // This line sits outside the server check, so it runs on every instance.
                _sm.previousSquadCenterPosition = _sm.GetConsistentSquadCenter();
            }

            /// <summary>
            /// On the server, when this NPC has lost its target, it adopts the first other squad
            /// member's target that is alive, not hiding and not polymorphed. The order of
            /// SquadUsEnemies decides which target wins, and break stops at the first match.
            /// </summary>
            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                if (_sm._npcBehaviour.targeting.PawnTarget == null && _sm.isServer)
                {
                    foreach (var squadMember in _sm.SquadUsEnemies)
                    {
                        if (squadMember != _sm && squadMember._npcBehaviour != null && squadMember._npcBehaviour.targeting.PawnTarget != null)
                        {
                            var squadTarget = squadMember._npcBehaviour.targeting.PawnTarget;
                            bool isValidTarget = !squadTarget.IsDead && !squadTarget.Blackboard.IsHiding && !squadTarget.IsPolymorphed;

                            if (isValidTarget)
                            {
                                _sm._npcBehaviour.targeting.SetTarget(squadTarget.transform);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Chases the target while the voice calls play and the target's client is told to listen.
        /// After voiceRepeatTime, the NPC either casts with the squad or sends the squad back to
        /// roaming.
        /// </summary>
        public class ChaseVoiceState : NpcState
        {
            protected UsEnemyStateMachine _sm;
            protected Settings _settings;
            /// <summary>
            /// Starts at the spotted duration, not zero. For example, with a duration of 2 and
            /// voiceRepeatTime of 10, the check fires after about 8 seconds in this state.
            /// </summary>
            protected float voiceRepeatTimer = 0f;
            private bool isListeningForVoice = false;
            /// <summary>
            /// Stores the connection that got the start message, so the stop goes to the same
            /// client even if the target changes meanwhile.
            /// </summary>
            private NetworkConnectionToClient listeningConnection;

            public ChaseVoiceState() { }
            public ChaseVoiceState(UsEnemyStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (_sm != null && _sm.isServer)
                {
                    _sm.NetworkisInCombat = true;
                    voiceRepeatTimer = _settings._spottedSettings.duration;
                    // Makes the agent stop at the follow component's minimum distance from the
                    // target.
                    _sm._npcBehaviour.Agent.stoppingDistance = _settings.targetVoiceFollowSettings.minDistance;
                    StartListeningForVoice();
                }
            }

            public override void UpdateState()
            {
                base.UpdateState();
                
                if (_sm.isServer)
                {
                    // The timer advances only on the server, where the transitions are decided.
                    voiceRepeatTimer += Time.deltaTime;
                    
                    if (voiceRepeatTimer >= _settings.voiceRepeatTime)
                    {
                        // If CanSquadCast is true, the whole squad is alerted before this NPC
                        // enqueues its own CastState. Otherwise the squad is sent to roaming
                        // together.
                        bool shouldTransitionToCast = _sm.CanSquadCast(_settings.castRange);
                        
                        if (shouldTransitionToCast)
                        {
                            _sm.AlertSquadToCastState();
                            _sm.EnqueueTransition<CastState>();
                        }
                        else
                        {
                            Debug.Log($"[ChaseVoiceState] No squad member has LOS within cast range ({_settings.castRange}), transitioning to roaming");
                            _sm.TransitionSquadToRoaming();
                        }
                    }
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                
                if (_sm != null && _sm.isServer)
                {
                    StopListeningForVoice();
                }
            }

            /// <summary>
            /// Sends a targeted start message to the target pawn's client. The isListeningForVoice
            /// guard keeps a second call from sending again. When the pawn has no client
            /// connection, nothing is sent and the flag stays false.
            /// </summary>
            private void StartListeningForVoice()
            {
                if (_sm._npcBehaviour.targeting.PawnTarget != null && !isListeningForVoice)
                {
                    var targetPawn = _sm._npcBehaviour.targeting.PawnTarget;
                    var connection = targetPawn.connectionToClient;
                    
                    if (connection != null)
                    {
                        _sm.TargetStartVoiceListening(connection);
                        listeningConnection = connection;
                        isListeningForVoice = true;
                    }
                }
            }

            /// <summary>
            /// Sends the stop only if a start was sent. It then clears both fields so a later entry
            /// can start again.
            /// </summary>
            private void StopListeningForVoice()
            {
                if (isListeningForVoice)
                {
                    var connection = listeningConnection;
                    
                    if (connection != null)
                    {
                        _sm.TargetStopVoiceListening(connection);
                    }
                    listeningConnection = null;
                    isListeningForVoice = false;
                }
            }
        }

        /// <summary>
        /// On the server, this marks the NPC as in combat when the state is entered.
        /// </summary>
        public class AttackState : NpcState
        {
            private UsEnemyStateMachine _sm;
            public AttackState() { }
            public AttackState(UsEnemyStateMachine sm) { _sm = sm; }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (_sm != null && _sm.isServer)
                {
                    _sm.NetworkisInCombat = true;
                }
            }
        }

        /// <summary>
        /// Keeps the caster facing its target while the cast components run. It leaves the cast
        /// early when the squad's polymorphed pawn is still polymorphed.
        /// </summary>
        public class CastState : NpcState
        {
            private UsEnemyStateMachine _sm;
            public CastState() { }
            public CastState(UsEnemyStateMachine sm) { _sm = sm; }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (_sm != null && _sm.isServer)
                {
                    _sm.NetworkisInCombat = true;
                }
            }

            public override void UpdateState()
            {
                base.UpdateState();

                if (_sm != null && _sm.isServer)
                {
                    // Checked every update before facing. The return skips the look-at once the
                    // transition is queued.
                    if (_sm.polymorphedPawn != null && _sm.polymorphedPawn.IsPolymorphed)
                    {
                        Debug.Log($"[CastState] {_sm.name} - Polymorph detected, transitioning to FollowPolymorphedState");
                        _sm.NetworkisFleeing = false;
                        _sm.NetworkisInCombat = true;
                        _sm.EnqueueTransition<FollowPolymorphedState>();
                        return;
                    }

                    // Turns toward the current target every update so the cast faces a moving
                    // target.
                    if (_sm._npcBehaviour.CurrentTarget != null)
                    {
                        _sm._npcBehaviour.SetDirectionLookAt(_sm._npcBehaviour.CurrentTarget.position);
                    }
                }
            }
        }

        /// <summary>
        /// Marks this member as fleeing. Once every member is fleeing, the squad is reset and
        /// returns to roaming after 2 seconds, unless a polymorph is still active.
        /// </summary>
        public class WaitForSquadState : NpcState
        {
            protected UsEnemyStateMachine _sm;
            protected Settings _settings;

            public WaitForSquadState(UsEnemyStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                if (!isServer)
                    return;

                // An active polymorph takes priority over fleeing. Fleeing is cleared and combat
                // kept before the NPC is redirected.
                if (_sm.polymorphedPawn != null && _sm.polymorphedPawn.IsPolymorphed)
                {
                    Debug.Log($"[WaitForSquadState] {_sm.name} - Polymorph active, redirecting to FollowPolymorphedState");
                    _sm.NetworkisFleeing = false;
                    _sm.NetworkisInCombat = true;
                    _sm.EnqueueTransition<FollowPolymorphedState>();
                    return;
                }

                // This flag is set before the squad check, so the member whose entry makes every
                // flag true is the one that starts the delayed reset.
                _sm.NetworkisFleeing = true;

                CheckSquadFleeingStatus();
            }

            /// <summary>
            /// Null members are ignored. Any live member that is not fleeing stops the scan and no
            /// reset is started.
            /// </summary>
            private void CheckSquadFleeingStatus()
            {
                bool allMembersFleeing = true;
                
                foreach (var member in _sm.SquadUsEnemies)
                {
                    if (member != null && !member.isFleeing)
                    {
                        allMembersFleeing = false;
                        break;
                    }
                }

                if (allMembersFleeing)
                {
                    _sm.StartCoroutine(DelayTransition());
                }
            }

            /// <summary>
            /// Runs as a coroutine on _sm. After 2 seconds it clears the flags and target and
            /// enqueues roaming on each live member. It then does the same on _sm itself, whether
            /// or not the list contains it.
            /// </summary>
            private IEnumerator DelayTransition() 
            {
                yield return new WaitForSeconds(2f);
                foreach (var member in _sm.SquadUsEnemies)
                {
                    if (member != null)
                    {
                        member.NetworkisFleeing = false;
                        member.NetworkisInCombat = false;
                        member._npcBehaviour.targeting.SetTarget(null);
                        member.EnqueueTransition<Squad.SquadRoamingState>();
                    }
                }
                
                _sm.NetworkisFleeing = false;
                _sm.NetworkisInCombat = false;
                _sm._npcBehaviour.targeting.SetTarget(null);
                _sm.EnqueueTransition<Squad.SquadRoamingState>();
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                if (!isServer)
                    return;
                
            }
        }

        /// <summary>
        /// Plays the solved VFX, sound and animation, and marks this member as fleeing. Once the
        /// whole squad is fleeing, the squad is either destroyed or sent back to roaming.
        /// </summary>
        public class WaitForSquadStateSolved : NpcState
        {
            protected UsEnemyStateMachine _sm;
            protected Settings _settings;

            public WaitForSquadStateSolved(UsEnemyStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (!_sm.isServer)
                    return;

                // Set before the squad check, in the same way as WaitForSquadState, so the last
                // member to arrive starts DelayTransition.
                _sm.NetworkisFleeing = true;

                if (_settings.vfxVoiceSolved!=null)
                {
                    int vfxId = VfxManager.Instance.GetVfxId(_settings.vfxVoiceSolved);
                    GameManager.Instance.RpcSpawnVfxOnEntity(vfxId, _sm._npcBehaviour.netIdentity.netId, 3f);
                }

                // The sound plays half a unit above the NPC's position through a GameManager RPC,
                // and only when an AudioManager service is found.
                if (!_settings.successSfx.IsNull)
                {
                    if (Service.Get(out AudioManager audioMgr))
                    {
                        int soundId = audioMgr.GetEventId(_settings.successSfx);
                        Vector3 position = _sm.transform.position + Vector3.up * 0.5f;
                        GameManager.Instance.RpcPlaySfxEvent(soundId, position);
                    }
                }

                _sm._npcBehaviour.RpcPlayAnimation("Success"); 

                CheckSquadFleeingStatus();
            }

            private void CheckSquadFleeingStatus()
            {
                bool allMembersFleeing = true;
                
                foreach (var member in _sm.SquadUsEnemies)
                {
                    if (member != null && !member.isFleeing)
                    {
                        allMembersFleeing = false;
                        break;
                    }
                }

                if (allMembersFleeing)
                {
                    _sm.StartCoroutine(DelayTransition());
                }
            }

            /// <summary>
            /// When ShouldDestroySquad is true, the squad is destroyed after 4 seconds. Other
            /// members go first and _sm last, because this coroutine runs on _sm's own object.
            /// Otherwise, after 2 seconds each member remembers the last target player, has its
            /// flags and target cleared and moves to roaming.
            /// </summary>
            private IEnumerator DelayTransition() 
            {
                if (_sm.ShouldDestroySquad())
                {
                    yield return new WaitForSeconds(4f);
                    
                    foreach (var member in _sm.SquadUsEnemies)
                    {
                        if (member != null && member != _sm)
                        {
                            NetworkServer.Destroy(member.gameObject);
                        }
                    }
                    
                    NetworkServer.Destroy(_sm.gameObject);
                    
                    yield break;
                }

                yield return new WaitForSeconds(2f);
                foreach (var member in _sm.SquadUsEnemies)
                {
                    if (member != null)
                    {
                        // NetworklastTargetPlayer is the value SpottedState stored when it saw a
                        // target.
                        if (_sm.NetworklastTargetPlayer != null)
                        {
                            member.RememberPlayer(_sm.NetworklastTargetPlayer);
                        }
                        member.NetworkisFleeing = false;
                        member.NetworkisInCombat = false;
                        member._npcBehaviour.targeting.SetTarget(null);
                        member.EnqueueTransition<Squad.SquadRoamingState>();
                    }
                }
                
                if (_sm.NetworklastTargetPlayer != null)
                {
                    _sm.RememberPlayer(_sm.NetworklastTargetPlayer);
                }
                _sm.NetworkisFleeing = false;
                _sm.NetworkisInCombat = false;
                _sm._npcBehaviour.targeting.SetTarget(null);
                _sm.EnqueueTransition<Squad.SquadRoamingState>();
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                if (!isServer)
                    return;
            }
        }

        /// <summary>
        /// Plays a puzzle voice call on entering the state, then again at random intervals. Each
        /// call broadcasts a sound, a talking animation and the command text to clients.
        /// </summary>
        public class StateVoiceCallComponent : StateComponentBase
        {
            protected float _volume;
            
            protected UsEnemyStateMachine _sm;
            protected Settings _settings;
            protected float _minInterval;
            protected float _maxInterval;
            /// <summary>
            /// An absolute Time.time value, compared against Time.time in UpdateComponent.
            /// </summary>
            protected float _nextCallTime;
            
            public StateVoiceCallComponent(UsEnemyStateMachine stateMachine, Settings settings, float minInterval = 3f, float maxInterval = 6f , float volume = 1f)
            {
                _volume = volume;
                _sm = stateMachine;
                _settings = settings;
                _minInterval = minInterval;
                _maxInterval = maxInterval;
            }

            /// <summary>
            /// The first call plays immediately on entry, and only after that is the next one
            /// scheduled.
            /// </summary>
            public override void OnEnterState(IState fromState = null)
            {
                
                if (!_sm.isServer)
                    return;

                PlayVoiceCall();
                ScheduleNextCall();
            }

            public override void UpdateComponent()
            {
                if (!_sm.isServer)
                    return;

                if (Time.time >= _nextCallTime)
                {
                    PlayVoiceCall();
                    ScheduleNextCall();
                }
            }

            private void PlayVoiceCall()
            {
                // The bounds check covers selectedPuzzleId of -1 when no puzzle was picked. In
                // that case nothing is played, animated or sent.
                if (_sm.selectedPuzzleId >= 0 && _sm.selectedPuzzleId < _settings.puzzleVoiceData.Length)
                {
                    var puzzleData = _settings.puzzleVoiceData[_sm.selectedPuzzleId];

                    if (puzzleData.voiceCallSfxArray != null && puzzleData.voiceCallSfxArray.Length > 0)
                    {
                        int callIndex = UnityEngine.Random.Range(0, puzzleData.voiceCallSfxArray.Length);
                        EventReference voiceCallSfx = puzzleData.voiceCallSfxArray[callIndex];
                        
                        if (Service.Get(out AudioManager audioMgr))
                        {
                            int soundId = audioMgr.GetEventId(voiceCallSfx);
                            Vector3 position = _sm.transform.position + Vector3.up * 0.5f;
                            // The sound is sent at this component's volume, half a unit above the
                            // NPC.
                            GameManager.Instance.RpcPlaySfxEvent(soundId, _volume , position);
                        }
                    }
                    
                    // The talking animation plays only when the NPC is not moving. The same clip
                    // is sent for layers 0 and 1.
                    if (_sm.isServer && _sm._npcBehaviour != null && !_sm._npcBehaviour.IsMoving)
                    {
                        string talkingAnim = _settings.talkingAnimations[UnityEngine.Random.Range(0, _settings.talkingAnimations.Length)];
                        _sm._npcBehaviour.RpcPlayAnimation(talkingAnim , 0);
                        _sm._npcBehaviour.RpcPlayAnimation(talkingAnim , 1);
                    }
                    
                    // This checks that the voiceCallText reference in the cast-kill settings is
                    // set, but the RPC sends the command key rather than that text object.
                    if (_settings._castKillSettings.voiceCallText != null)
                    {
                        _sm.RpcSetVoiceCallText(_sm.selectedPuzzleCommandKey);
                    }
                }
            }

            /// <summary>
            /// For example, with the defaults Build passes, 1.5 and 5, the next call falls 1.5 to 5
            /// seconds after this one.
            /// </summary>
            private void ScheduleNextCall()
            {
                float randomDelay = UnityEngine.Random.Range(_minInterval, _maxInterval);
                _nextCallTime = Time.time + randomDelay;
            }
        }

        /// <summary>
        /// On entry, this starts a cast and broadcasts its animation, sound and VFX. When
        /// castDuration has passed in fixed steps, it damages the target and may polymorph it.
        /// </summary>
        public class StateNpcCastKillComponent : StateComponentBase
        {
            private NpcBehaviour _npcBehaviour;
            private UsEnemyStateMachine _sm;
            
            [Serializable]
            public class Settings
            {
                
                public EventReference castSfxEvent;
                public EventReference killSfxEvent;
                
                [Header("VFX")]
                public GameObject castVfxPrefab;
                public GameObject castTargetVfxPrefab;
                public GameObject killVfxPrefab;
                public GameObject voiceCallVfxPrefab;
                
                [Header("Text")]
                public TextMeshProUGUI voiceCallText;
                public UIFader voiceCallTextFader;
                
                
                [Header("Polymorph Settings")]
                public GameObject polymorphObject;
                
                [Header("Cast Settings")]
                public float castDuration = 3f;
                
                [Header("FX")]
                public string castAnimName = "Cast";
                public float voiceCallTextDuration = 1f;
                
                [Header("Kill Settings")]
                public int killDamage = 1000;
                /// <summary>
                /// Passed both to PolymorphFollower.Initialize and to SetSquadPolymorphedPawn.
                /// </summary>
                public float polymorphDuration = 10f;
            }
            private Settings _settings;

            private float castTimer = 0f;
            /// <summary>
            /// Reset on every entry. Once set, it stops further FixedUpdateComponent work, so
            /// CompleteCast runs at most once per entry.
            /// </summary>
            private bool castCompleted = false;

            public StateNpcCastKillComponent(NpcBehaviour npcBehaviour, Settings settings , UsEnemyStateMachine sm)
            {
                _npcBehaviour = npcBehaviour;
                _settings = settings;
                _sm = sm;
            }

            public bool IsAbleToAttack => true;

            /// <summary>
            /// On the server, this faces the target, resets the timer and broadcasts the cast
            /// animation, sound and VFX. Clients return right after the base call.
            /// </summary>
            public override void OnEnterState(IState fromState = null)
            {
                base.OnEnterState(fromState);

                if (!_npcBehaviour.isServer)
                    return;

                if (_npcBehaviour.targeting != null)
                {
                    _npcBehaviour.SetDirectionLookAt(_npcBehaviour.CurrentTargetPosition);
                }

                castCompleted = false;
                castTimer = 0f;

                _npcBehaviour.RpcPlayAnimation(_settings.castAnimName);

                if (!_settings.castSfxEvent.IsNull)
                {
                    if (Service.Get(out AudioManager audioMgr))
                    {
                        int soundId = audioMgr.GetEventId(_settings.castSfxEvent);
                        Vector3 position = _npcBehaviour.transform.position + Vector3.up * 0.5f;
                        GameManager.Instance.RpcPlaySfxEvent(soundId, position);
                    }
                }

                if (_settings.castVfxPrefab != null)
                {
                    int vfxId = VfxManager.Instance.GetVfxId(_settings.castVfxPrefab);
                    GameManager.Instance.RpcSpawnVfxOnEntity(vfxId, _npcBehaviour.netIdentity.netId, _settings.castDuration);
                }

                // Spawned only once across the squad. Setting the flag on every member stops the
                // other casters from spawning it again until SpottedState calls
                // ResetSquadCastTargetVfx.
                if (_settings.castTargetVfxPrefab != null && !_sm.hasSpawnedCastTargetVfx)
                {
                    if (_npcBehaviour.targeting.PawnTarget != null)
                    {
                        int vfxId = VfxManager.Instance.GetVfxId(_settings.castTargetVfxPrefab);
                        GameManager.Instance.RpcSpawnVfxOnEntity(vfxId, _npcBehaviour.targeting.PawnTarget.netIdentity.netId, _settings.castDuration);
                        
                        _sm.hasSpawnedCastTargetVfx = true;
                        foreach (var squadMember in _sm.SquadUsEnemies)
                        {
                            if (squadMember != null)
                            {
                                squadMember.hasSpawnedCastTargetVfx = true;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Counts fixed steps. For example, with castDuration 3 and a 0.02 fixed step,
            /// CompleteCast runs on about the 150th step.
            /// </summary>
            public override void FixedUpdateComponent()
            {
                base.FixedUpdateComponent();

                if (!_npcBehaviour.isServer)
                    return;

                if (castCompleted)
                    return;

                castTimer += Time.fixedDeltaTime;

                if (castTimer >= _settings.castDuration)
                {
                    CompleteCast();
                    castCompleted = true;
                }
            }

            public override void OnExitState(IState toState = null)
            {
                base.OnExitState(toState);
                
            }

            /// <summary>
            /// Does nothing when there is no target or the target is dead. An already polymorphed
            /// target returns before any damage. Otherwise damage is applied first, and the
            /// polymorph follows only when a polymorph prefab is set.
            /// </summary>
            private void CompleteCast()
            {
                if (_npcBehaviour.targeting.PawnTarget != null && !_npcBehaviour.targeting.PawnTarget.IsDead)
                {
                    Pawn targetPawn = _npcBehaviour.targeting.PawnTarget;
                    
                    if (targetPawn.IsPolymorphed)
                    {
                        Debug.Log("Target pawn is already polymorphed");
                        return;
                    }
                    
                    PawnHurtbox pawnHurtbox = targetPawn.GetComponent<PawnHurtbox>();

                    if (pawnHurtbox != null)
                    {
                        // Named arguments: no knockback or status, hit invulnerability timer on,
                        // no ragdoll or skeleton, and owner net id 0.
                        pawnHurtbox.OnHit(
                            damage: _settings.killDamage,
                            impactForce: 0f,
                            forceDir: default(Vector3),
                            status: null,
                            forceRagdoll: false,
                            doHitInvulnerabilityTimer: true,
                            setSkeletonOnKill: false,
                            ownerNetId: 0
                        );
                    }
                    
                    if (_settings.polymorphObject != null)
                    {
                        PolymorphPlayer(targetPawn);
                    }
                }
            }

            /// <summary>
            /// Spawns the polymorph prefab at the pawn's position and rotation, which needs a
            /// NetworkIdentity on the prefab. It then hands the pawn and duration to its
            /// PolymorphFollower, records the pawn on the squad and moves the squad to
            /// FollowPolymorphedState.
            /// </summary>
            private void PolymorphPlayer(Pawn targetPawn)
            {
                if (targetPawn.IsPolymorphed)
                    return;
                
                GameObject spawnedPolymorph = GameManager.SpawnNetworkPrefab(
                    _settings.polymorphObject.GetComponent<NetworkIdentity>(),
                    targetPawn.transform.position,
                    targetPawn.transform.rotation
                );
                
                if (spawnedPolymorph.TryGetComponent<PolymorphFollower>(out var polymorphFollower))
                {
                    polymorphFollower.Initialize(targetPawn, _settings.polymorphDuration);
                }
                else
                {
                    Debug.LogWarning("[UsEnemyAlertBehaviour] Polymorph object does not have a PolymorphFollower component!");
                }

                // Squad-wide state is set before the transition so that
                // FollowPolymorphedState.EnterState finds polymorphedPawn.
                _sm.SetSquadPolymorphedPawn(targetPawn, _settings.polymorphDuration);
                _sm.TransitionSquadToFollowPolymorphed();
            }
        }

        /// <summary>
        /// Walks each member toward the polymorphed pawn and stops within the minimum follow
        /// distance. When the polymorph ends, the pawn dies or no pawn is set, the squad is
        /// despawned.
        /// </summary>
        public class FollowPolymorphedState : NpcState
        {
            protected UsEnemyStateMachine _sm;
            protected Settings _settings;
            private float _stoppingDistance;

            public FollowPolymorphedState(UsEnemyStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
                
                // A placeholder of 2 that EnterState replaces with
                // targetFollowSettings.minDistance when a pawn is present.
                _stoppingDistance = 2f; 
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                if (!_sm.isServer)
                    return;
                
                // The normal target is cleared so other targeting logic does not compete with
                // following the pawn.
                _sm._npcBehaviour.targeting.SetTarget(null);
                
                if (_sm.polymorphedPawn != null)
                {
                    _stoppingDistance = _settings.targetFollowSettings.minDistance;
                    _sm._npcBehaviour.Agent.stoppingDistance = _stoppingDistance;
                    _sm._npcBehaviour.Agent.isStopped = false;
                    _sm._npcBehaviour.IsMoving = true;
                    _sm._npcBehaviour.IsSprinting = false;
                    _sm._npcBehaviour.RpcPlayAnimation("Walk");
                    _sm._npcBehaviour.Agent.SetDestination(_sm.polymorphedPawn.transform.position);
                    
                    Debug.Log($"[FollowPolymorphedState] {_sm.name} - Following polymorphed player: {_sm.polymorphedPawn.name}");
                }
                else
                {
                    // Without a pawn there is nothing to follow, so the squad is removed at once.
                    Debug.LogWarning($"[FollowPolymorphedState] {_sm.name} - No polymorphed pawn to follow, despawning immediately");
                    DespawnSquad();
                }
            }

            public override void UpdateState()
            {
                base.UpdateState();
                
                if (!_sm.isServer)
                    return;

                // polymorphEndTime is an absolute Time.time value. Any one of the three checks
                // ends the state.
                bool polymorphEnded = Time.time >= _sm.polymorphEndTime;
                bool pawnNotPolymorphed = _sm.polymorphedPawn == null || !_sm.polymorphedPawn.IsPolymorphed;
                bool pawnDied = _sm.polymorphedPawn != null && _sm.polymorphedPawn.IsDead;

                if (polymorphEnded || pawnNotPolymorphed || pawnDied)
                {
                    Debug.Log($"[FollowPolymorphedState] {_sm.name} - Polymorph ended (time: {polymorphEnded}, notPolymorphed: {pawnNotPolymorphed}, died: {pawnDied}), despawning squad");
                    DespawnSquad();
                    return;
                }

                if (_sm.polymorphedPawn != null)
                {
                    Vector3 targetPosition = _sm.polymorphedPawn.transform.position;
                    _sm._npcBehaviour.Agent.SetDestination(targetPosition);
                    
                    // Faces the direction of travel while the agent path is refreshed every
                    // update.
                    _sm._npcBehaviour.SetDirectionFacingNormalized();
                    
                    float distToTarget = Vector3.Distance(_sm.transform.position, _sm.polymorphedPawn.transform.position);
                    // The distance is checked by hand against _stoppingDistance to toggle the
                    // agent. For example, with minDistance 2, a pawn 1.5 units away stops the
                    // agent and one 3 units away resumes it.
                    if (distToTarget <= _stoppingDistance)
                    {
                        _sm._npcBehaviour.Agent.isStopped = true;
                        _sm._npcBehaviour.IsMoving = false;
                    }
                    else
                    {
                        _sm._npcBehaviour.Agent.isStopped = false;
                        _sm._npcBehaviour.IsMoving = true;
                    }
                }
            }

            /// <summary>
            /// Spawns the solved VFX for 3 seconds on each listed member and on _sm, then destroys
            /// the other members and finally _sm. Server only.
            /// </summary>
            private void DespawnSquad()
            {
                if (!_sm.isServer)
                    return;

                if (_settings.vfxVoiceSolved != null)
                {
                    int vfxId = VfxManager.Instance.GetVfxId(_settings.vfxVoiceSolved);
                    foreach (var squadMember in _sm.SquadUsEnemies)
                    {
                        if (squadMember != null)
                        {
                            GameManager.Instance.RpcSpawnVfxOnEntity(vfxId, squadMember._npcBehaviour.netIdentity.netId, 3f);
                        }
                    }
                    GameManager.Instance.RpcSpawnVfxOnEntity(vfxId, _sm._npcBehaviour.netIdentity.netId, 3f);
                }
                
                foreach (var squadMember in _sm.SquadUsEnemies)
                {
                    if (squadMember != null && squadMember != _sm)
                    {
                        NetworkServer.Destroy(squadMember.gameObject);
                    }
                }
                
                NetworkServer.Destroy(_sm.gameObject);
            }

            /// <summary>
            /// Halts the agent and clears IsMoving when the state is left.
            /// </summary>
            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                if (!_sm.isServer)
                    return;
                
                _sm._npcBehaviour.Agent.isStopped = true;
                _sm._npcBehaviour.IsMoving = false;
            }
        }
    }
}
