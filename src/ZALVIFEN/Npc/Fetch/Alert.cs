/*
 * Builds the alert branch of a fetch NPC's state machine. Build registers five states: spotted,
 * follow, attack, search and search end. Each state is assembled from reusable components whose
 * callbacks queue or force a transition to another state by type. Control runs spotted → follow →
 * attack → Caution's flee; a lost target sends follow into search, which either goes back to
 * spotted when a target is found or ends in search end and then Roaming's idle. The states share
 * the FetchStateMachine's networked flags, hitCount and hitboxObj, and write them behind isServer
 * checks.
 */
using FMODUnity;
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Fetch
{
    public static class Alert
    {
        /// <summary>
        /// Each EnqueueTransition&lt;T&gt; or ForceTransition&lt;T&gt; method group is handed to a
        /// component as its callback, so a transition happens only when that component invokes it,
        /// for example when a timer runs out or the target is lost.
        /// </summary>
        public static void Build(FetchStateMachine sm, Settings settings)
        {
            // The wait component is the only transition source in spotted, queuing FollowState
            // after settings duration; the other components play the alerted and spotted sounds
            // under their cooldowns and raise the alert meter.
            sm.RegisterState(new SpottedState(sm)
                .AddComponent(new StateSfxEventCdOnTargetOnlyComponent(sm._npcBehaviour, sm._npcBehaviour.targeting, settings._spottedSettings.alertedSfx, settings._spottedSettings.alertedSfxCd))
                .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, settings._spottedSettings.spottedSfx, settings._spottedSettings.spottedSfxCd))
                .AddComponent(new StateNpcActivityAlertLevelComponent(sm._npcBehaviour, settings._spottedSettings.alertLevelMeterIncrease))
                .AddComponent(new StateWaitComponent(settings._spottedSettings.duration, sm.EnqueueTransition<FollowState>))
            );

            // sm.waitRetreatComp is one instance owned by the machine and reused here rather than
            // created per build; Roaming's idle and wander exits call its DoReset. Follow has
            // three exits: a random wait to AttackState, target lost to SearchState, and enough
            // hits to Caution.FleeState.
            sm.RegisterState(new FollowState(sm, settings._followSettings)
                .AddComponent(sm.waitRetreatComp)
                .AddComponent(new StateNpcFollowTargetComponent(sm._npcBehaviour, settings._followSettings.followTargetSettings))
                .AddComponent(new StateWaitRangeComponent(settings._followSettings.durationRangeUntilAttack, sm.EnqueueTransition<AttackState>))
                .AddComponent(new StateNpcOnTargetLostComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<SearchState>))
                .AddComponent(new StateNpcOnHitComponent(sm, settings._followSettings.onHitSettings, sm.EnqueueTransition<Caution.FleeState>))
            );

            // The interrupt component uses ForceTransition, not EnqueueTransition. The wait lasts
            // attackDuration plus recoveryDuration: with the defaults, 5 + 0.5 = 5.5 seconds. The
            // hitbox is given ttl attackDuration, so it is meant to expire about 0.5 s before the
            // state moves on to flee.
            sm.RegisterState(new AttackState(sm)
                .AddComponent(new StateNpcPullAggroComponent(sm._npcBehaviour, settings._attackSettings._pullAggroSettings))
                .AddComponent(new StateNpcOnHitComponent(sm, settings._attackSettings._onHitSettings, sm.EnqueueTransition<Caution.FleeState>))
                .AddComponent(new ScreamStateComponent(sm, settings._attackSettings._screamSettings))
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcOnInterruptedComponent(sm._npcBehaviour, sm.ForceTransition<Caution.FleeState>))
                .AddComponent(new StateWaitComponent(settings._attackSettings._screamSettings.attackDuration + settings._attackSettings._screamSettings.recoveryDuration, sm.EnqueueTransition<Caution.FleeState>))
            );

            // Both the timer and the follow-position callback lead to SearchEndState, a found
            // target returns to SpottedState, and an interest event queues SearchState again.
            sm.RegisterState(new SearchState()
                .AddComponent(new StateWaitRangeComponent(settings.searchStateDurationRange, sm.EnqueueTransition<SearchEndState>))
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<SearchEndState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<SearchState>))
            );

            // When the random duration runs out, the NPC leaves the alert branch for
            // Roaming.IdleState; a found target or an interest event still pulls it back into
            // spotted or search.
            sm.RegisterState(new SearchEndState(sm, settings._searchEndSettings)
                .AddComponent(new StateWaitRangeComponent(settings._searchEndSettings.durationRange, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<SearchState>))
            );
        }

        /// <summary>
        /// Inspector data passed to Build; searchStateDurationRange feeds SearchState's timer
        /// directly because SearchState has no settings class of its own.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            [BoxArea][Space(5)] public SpottedState.Settings _spottedSettings;
            [BoxArea][Space(5)] public FollowState.Settings _followSettings;
            [BoxArea][Space(5)] public RangeFloat searchStateDurationRange;
            [BoxArea][Space(5)] public SearchEndState.Settings _searchEndSettings;
            [BoxArea][Space(5)] public AttackState.Settings _attackSettings;
        }

        public class SpottedState : NpcState
        {
            private FetchStateMachine _sm;
            public SpottedState(FetchStateMachine sm)
            {
                _sm = sm;
            }
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                // Only the server writes the alerted flag; Roaming's IdleState clears it again on
                // entry.
                if(isServer){
                    _sm.NetworkisAlerted = true;
                }
            }

            /// <summary>
            /// alertedSfxCd and spottedSfxCd are the cooldowns handed to the two sound components
            /// in Build, and duration is the spotted wait before following.
            /// </summary>
            [System.Serializable]
            public class Settings
            {
                public float duration;

                public EventReference alertedSfx;
                public float alertedSfxCd;
                public EventReference spottedSfx;
                public float spottedSfxCd;

                public float alertLevelMeterIncrease;
            }
        }

        public class FollowState : NpcState
        {
            private FetchStateMachine _sm;
            private Settings _settings;

            /// <summary>
            /// Time.time at which the next reveal fires; zero marks that no reveal has been
            /// scheduled since entering the state.
            /// </summary>
            private float _nextRevealTime;

            public FollowState(FetchStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Enabled on entry and disabled in ExitState, so the follow event player is active
                // only while in this state.
                _sm._followEventPlay.enabled = true;
                // Resetting to zero lets the first server tick schedule a reveal without playing
                // one immediately.
                _nextRevealTime = 0;
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();

                // Reveal timing and playback run on the server only.
                if (!isServer) return;

                // Example: entering at Time.time 10 with a range of 2 to 4 seconds, the first tick
                // sees 10 >= 0, skips the reveal because the time is still zero, and schedules,
                // say, 13; at 13 it plays a reveal and draws the next gap.
                if (Time.time >= _nextRevealTime) {
                    if(_nextRevealTime != 0) _sm.PlayRevealEvent();
                    _nextRevealTime = Time.time + Random.Range(_settings.revealDurationRange.min, _settings.revealDurationRange.max);
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                _sm._followEventPlay.enabled = false;
            }

            [System.Serializable]
            public class Settings
            {
                public StateNpcFollowTargetComponent.Settings followTargetSettings;
                public StateNpcOnHitComponent.Settings onHitSettings;
                public RangeFloat durationRangeUntilAttack;

                /// <summary>
                /// Minimum and maximum seconds between reveals; a fresh value is drawn after each
                /// reveal.
                /// </summary>
                public RangeFloat revealDurationRange;
            }
        }

        public class StopChaseState : NpcState
        {
            private FetchStateMachine _sm;
            public StopChaseState(FetchStateMachine sm) {
                _sm = sm;
            }
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if(isServer){
                    // Clears the same flag that SpottedState sets, on the server only.
                    _sm.NetworkisAlerted = false;
                }
            }

            [System.Serializable]
            public class Settings
            {
                public RangeFloat durationRange;
                public string animState;
                public string idleAnimState;
            }
        }

        // ATTACK: charges player, if hit, flees
        public class AttackState : NpcState
        {
            private FetchStateMachine _sm;


            public AttackState(FetchStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (isServer)
                {
                    // The attacking flag is set for the whole stay in this state; ExitState clears
                    // it, so the two calls always pair up.
                    _sm.NetworkisAttacking = true;
                }


            }
            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                if (isServer)
                {
                    _sm.NetworkisAttacking = false;
                }

            }

            [System.Serializable]
            public class Settings
            {
                /// <summary>
                /// _screamSettings also sets the state's total wait in Build: attack plus recovery
                /// duration.
                /// </summary>
                public ScreamStateComponent.Settings _screamSettings;
                public StateNpcPullAggroComponent.Settings _pullAggroSettings;
                public StateNpcOnHitComponent.Settings _onHitSettings;
            }
        }

        // SEARCH: loses line of sight (didn't find player)
        public class SearchState : NpcState
        {
            /// <summary>
            /// Has no behaviour of its own; everything comes from the components added in Build.
            /// </summary>
            public SearchState() { }
        }

        public class SearchEndState : NpcState
        {
            private Settings _settings;

            public SearchEndState(NetworkStateMachine<IState> sm, Settings settings) {
                _settings = settings;
            }
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if(isServer){
                    // Plays the search-end animation on entry; ExitState switches to idleAnimState
                    // so the animation does not carry over into the next state.
                    npcBehaviour.RpcPlayAnimation(_settings.animState);
                }
            }
            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);
                if(isServer){
                    npcBehaviour.RpcPlayAnimation(_settings.idleAnimState);
                }
            }

            [System.Serializable]
            public class Settings
            {
                public RangeFloat durationRange;
                public string animState;
                public string idleAnimState;
            }
        }

        public class ScreamStateComponent : StateComponentBase
        {
            private FetchStateMachine _stateMachine;
            private Settings _settings;
            /// <summary>
            /// Time.time after which the component no longer spawns replacement hitboxes.
            /// </summary>
            private float _attackEndTime;

            public ScreamStateComponent(FetchStateMachine stateMachine, Settings settings)
            {
                _stateMachine = stateMachine;
                _settings = settings;
            }

            public override void OnEnterState(IState fromState = null)
            {
                base.OnEnterState(fromState);

                // Animation, timing and the hitbox are handled only on the server, where
                // NetworkServer calls are valid.
                if(!_stateMachine.isServer) return;

                _stateMachine._npcBehaviour.RpcPlayAnimation(_settings.animationStateName);
                // Example: entering at Time.time 20 with attackDuration 5 gives an end time of 25.
                _attackEndTime = Time.time + _settings.attackDuration;
                SpawnHitbox();
            }

            public override void OnExitState(IState toState = null)
            {
                base.OnExitState(toState);
                if(!_stateMachine.isServer) return;

                // Unity's overloaded null comparison treats a destroyed object as null, so a
                // hitbox that is already gone is not destroyed again.
                if(_stateMachine.hitboxObj != null)
                {
                    NetworkServer.Destroy(_stateMachine.hitboxObj);
                }
            }

            public override void FixedUpdateComponent()
            {
                base.FixedUpdateComponent();

                if(!_stateMachine.isServer) return;

                // onTarget is derived only from IsShrunk. Shrinking cancels the hitbox, and
                // growing back can bring it back.
                bool onTarget = !_stateMachine._npcBehaviour.IsShrunk;

                // Cancel
                if(!onTarget && _stateMachine.hitboxObj != null) {
                    // The field is nulled after destroying so that the spawn branch below can
                    // create a new hitbox on a later tick.
                    NetworkServer.Destroy(_stateMachine.hitboxObj);
                    _stateMachine.hitboxObj = null;
                    return;
                }

                // Spawn
                if(onTarget && _stateMachine.hitboxObj == null && Time.time < _attackEndTime) {
                    SpawnHitbox();
                }

            }

            private void SpawnHitbox()
            {
                // The prefab must carry HitboxDps and FollowTransform; neither GetComponent result
                // is checked. FollowTransform keeps the hitbox on the NPC after it spawns at the
                // NPC's position.
                GameObject newHitbox = Object.Instantiate(_settings.hitboxPrefab, _stateMachine.transform.position, Quaternion.identity);
                HitboxDps dpsComp = newHitbox.GetComponent<HitboxDps>();
                dpsComp.doTtl = true;
                dpsComp.ttl = _settings.attackDuration;
                dpsComp.owner = _stateMachine.netIdentity;
                newHitbox.GetComponent<FollowTransform>().Target = _stateMachine._npcBehaviour.transform;
                // The hitbox is stored in hitboxObj before NetworkServer.Spawn replicates it, so
                // cancel and exit can find it and destroy it.
                _stateMachine.hitboxObj = newHitbox;
                NetworkServer.Spawn(newHitbox);
            }

            [System.Serializable]
            public class Settings
            {
                [Header("Bomb Settings")]
                public GameObject hitboxPrefab;
                [Header("Animation")]
                public string animationStateName;
                [Header("Audio")]
                public EventReference castSfxEvent;
                [Header("Settings")]
                public float attackDuration = 5;
                public float recoveryDuration = 0.5f;
            }
        }

        public class StateNpcOnHitComponent : StateComponentBase
        {
            private FetchStateMachine _sm;
            private Settings _settings;
            private System.Action _transitionAction;

            public StateNpcOnHitComponent(FetchStateMachine sm, Settings settings, System.Action transitionAction)
            {
                _sm = sm;
                _settings = settings;
                _transitionAction = transitionAction;
            }

            public override void OnEnterState(IState fromState = null)
            {
                base.OnEnterState(fromState);

                if(!_sm.isServer) return;

                // Removing first keeps a re-entered state from adding the handler twice; removing
                // a handler that is not attached does nothing in C#.
                _sm._npcBehaviour.OnHitAction -= OnNpcHit;
                _sm._npcBehaviour.OnHitAction += OnNpcHit;
            }

            private void OnNpcHit(int damage, Vector3 forceDir, NetworkIdentity source = null) {

                // hitCount lives on the machine, so hits taken in follow and in attack add to one
                // counter. Example with 3: two hits while following, then one during the attack,
                // reach 3; the counter resets and flee is queued.
                _sm.hitCount++;
                if(_sm.hitCount >= _settings.hitCountToTransition){
                    _sm.hitCount = 0;
                    // Called before the callback so that earlier queued transitions are cleared
                    // ahead of the flee transition.
                    _sm.ClearTransitions();
                    _transitionAction?.Invoke();
                }
            }

            public override void OnExitState(IState toState = null)
            {
                base.OnExitState(toState);

                if(!_sm.isServer) return;

                // Unsubscribing on exit stops hits in other states from counting through this
                // component.
                _sm._npcBehaviour.OnHitAction -= OnNpcHit;
            }

            [System.Serializable]
            public class Settings {
                /// <summary>
                /// A value of 0 or 1 makes the first hit trigger the transition, since the count is
                /// already 1 when compared.
                /// </summary>
                [Min(0)] public int hitCountToTransition = 3;
            }
        }
    }
}
