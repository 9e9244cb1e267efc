/*
 * Builds the alert phase of the bomb-throwing NPC: a set of states that are mostly empty NpcState
 * shells, whose behaviour comes from the components Build attaches and whose moves come from the
 * EnqueueTransition or ForceTransition callbacks those components hold. Control runs from Spotted
 * to Follow. Follow leads to Attack when close enough and a throw is possible, to StopChase when
 * the chase timer ends, or to Search when the target is lost. Attack leads to RunAway and then
 * back to Follow, and Search ends in SearchEnd and then roaming idle unless the target turns up
 * again. SpottedState and StopChaseState set and clear the machine's shared isAlerted flag on the
 * server.
 */
using System;
using FMODUnity;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.BombMan {
    public static class Alert {
        /// <summary>
        /// Inspector-facing tuning for every alert state, read only by Build; BombManStateMachine
        /// also hands _bombThrowSettings to the player-controlled states.
        /// </summary>
        [System.Serializable]
        public class Settings {
            [Space(5f)]
            [BoxArea]
            public SpottedState.Settings _spottedSettings;
            [Space(5f)]
            [BoxArea]
            public FollowState.Settings _followSettings;
            [Space(5f)]
            [BoxArea]
            public RangeFloat stopFollowDurationRange;
            [Space(5f)]
            [BoxArea]
            public RangeFloat searchStatedurationRange;
            [Space(5f)]
            [BoxArea]
            public SearchEndState.Settings _searchEndSettings;
            [Space(5f)]
            [BoxArea]
            public BombThrowStateComponent.BombThrowSettings _bombThrowSettings;
            /// <summary>
            /// Its maxDurationRange caps RunAwayState, and the whole block drives that state's
            /// wandering movement.
            /// </summary>
            [Space(5f)]
            [BoxArea]
            public StateNpcWanderingComponent.Settings _runAwaySettings;
        }
    
        /// <summary>
        /// Entry state of the alert phase; it marks the NPC as alerted and waits a fixed time
        /// before it starts following.
        /// </summary>
        public class SpottedState : NpcState {
            [System.Serializable]
            public class Settings {
                public float duration;
                /// <summary>
                /// Played through a cooldown component that only fires while the NPC has a target.
                /// </summary>
                public EventReference alertedSfx;
                public float alertedSfxCd;
                public EventReference spottedSfx;
                public float spottedSfxCd;
                public float alertLevelMeterIncrease;
            }

            private BombManStateMachine _sm;
        
            public SpottedState(BombManStateMachine sm) { _sm = sm; }

            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                // isAlerted is a Mirror SyncVar, so it is written only on the server and clients
                // get the value by replication.
                if (isServer) {
                    _sm.isAlerted = true;
                }
            }
        }
    
        /// <summary>
        /// Holds no logic; following, timing and every way out of the chase come from components
        /// added in Build.
        /// </summary>
        public class FollowState : NpcState {

            [System.Serializable]
            public class Settings {
                public RangeFloat chaseDurationRange;
                public StateNpcFollowTargetComponent.Settings followTargetSettings;
                public StateNpcOnTargetDistTriggerComponent.Settings distanceToTargetTransitionSettings;          
            }
        
            public FollowState() { }
        }
    
        public class StopChaseState : NpcState {
            
            [System.Serializable]
            public class Settings {
                public RangeFloat durationRange;
                public string animState;
                public string idleAnimState;
            }

            private BombManStateMachine _sm;
        
            public StopChaseState(BombManStateMachine sm) { _sm = sm; }

            /// <summary>
            /// Leaving the chase clears the alerted flag on the server, so it stays true from
            /// SpottedState up to this point.
            /// </summary>
            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                if (isServer) {
                    _sm.isAlerted = false;
                }
            }
        }
    
        public class AttackState : NpcState {
            public AttackState() { }
        }
    
        public class RunAwayState : NpcState {
            public RunAwayState() { }
        }

        public class SearchState : NpcState {
            public SearchState() { }
        }

        /// <summary>
        /// Plays a looking-around animation for the time of a random wait, then hands back to
        /// roaming idle.
        /// </summary>
        public class SearchEndState : NpcState {
            [System.Serializable]
            public class Settings {
                public RangeFloat durationRange;
                public string animState;
                public string idleAnimState;
            }

            private Settings _settings;
        
            public SearchEndState(NetworkStateMachine<IState> sm, Settings settings) {  _settings = settings; }

            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                // The animation goes out as an RPC, which only the server can send, so clients
                // skip it.
                if (!isServer) return;
                npcBehaviour.RpcPlayAnimation(_settings.animState);
            }

            public override void ExitState(IState fromState) {
                base.ExitState(fromState);
                if (!isServer) return;
                // Runs on every exit, whether the timer ran out or a target or interest event cut
                // the state short, so the NPC never stays stuck in the search animation.
                npcBehaviour.RpcPlayAnimation(_settings.idleAnimState);
            }
        }
    
        /// <summary>
        /// Registers every alert state on sm. It must run after sm.waitRetreatComp is created,
        /// because FollowState adds that instance as it is.
        /// </summary>
        public static void Build(BombManStateMachine sm, Settings settings) {
            // Stays null until AttackState is built below; the FollowState lambda captures the
            // variable and not its value, so it sees the component once it is assigned.
            BombThrowStateComponent bombThrowState = null;
        
            sm.RegisterState(new SpottedState(sm)
                .AddComponent(new StateSfxEventCdOnTargetOnlyComponent(sm._npcBehaviour, sm._npcBehaviour.targeting,
                    settings._spottedSettings.alertedSfx, settings._spottedSettings.alertedSfxCd))
                .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, settings._spottedSettings.spottedSfx, 
                    settings._spottedSettings.spottedSfxCd))
                .AddComponent(new StateNpcActivityAlertLevelComponent(sm._npcBehaviour, 
                    settings._spottedSettings.alertLevelMeterIncrease))
                .AddComponent(new StateWaitComponent(settings._spottedSettings.duration, 
                    sm.EnqueueTransition<FollowState>))
            );
        
            // waitRetreatComp is one instance shared through the state machine; its persistent
            // wait can send the NPC to Caution.RetreatState out of a long chase.
            sm.RegisterState(new FollowState()
                .AddComponent(sm.waitRetreatComp)
                .AddComponent(new StateNpcFollowTargetComponent(sm._npcBehaviour, settings._followSettings.followTargetSettings))
                .AddComponent(new StateWaitRangeComponent(settings._followSettings.chaseDurationRange,
                    sm.EnqueueTransition<StopChaseState>))
                .AddComponent(new StateNpcOnTargetLostComponent(sm._npcBehaviour.targeting,
                    sm.EnqueueTransition<SearchState>))
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting,
                    settings._followSettings.distanceToTargetTransitionSettings,
                    sm.EnqueueTransition<AttackState>, () => bombThrowState.CanThrow && !bombThrowState.IsInCooldown))
            );

            sm.RegisterState(new StopChaseState(sm)
                .AddComponent(new StateWaitRangeComponent(settings.stopFollowDurationRange,
                        sm.EnqueueTransition<Roaming.WanderState>))
            );

            // The state first fires the cast and throw sounds and starts the throw component,
            // whose timer spawns the bomb part way through the state.
            sm.RegisterState(new AttackState()
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._bombThrowSettings.castSfxEvent))
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._bombThrowSettings.throwSfxEvent))
                .AddComponent(bombThrowState = new BombThrowStateComponent(sm, settings._bombThrowSettings))
                .AddComponent(new StateNpcOnInterruptedComponent(sm._npcBehaviour, sm.ForceTransition<RunAwayState>))
                .AddComponent(new StateWaitComponent(settings._bombThrowSettings.bombThrowTime 
                                                     + settings._bombThrowSettings.recoveryDuration, 
                    sm.EnqueueTransition<RunAwayState>))
            );

            // Returns to FollowState either when the random cap runs out or when the wandering
            // component raises its own callback, whichever comes first.
            sm.RegisterState(new RunAwayState()
                .AddComponent(new StateWaitRangeComponent(settings._runAwaySettings.maxDurationRange, 
                    sm.EnqueueTransition<FollowState>))
                .AddComponent(new StateNpcWanderingComponent(sm._npcBehaviour, settings._runAwaySettings, 
                    sm.EnqueueTransition<FollowState>))
            );

            // An interest event enqueues SearchState again, so a new noise restarts the search
            // from the beginning.
            sm.RegisterState(new SearchState()
                .AddComponent(new StateWaitRangeComponent(settings.searchStatedurationRange, 
                    sm.EnqueueTransition<SearchEndState>))
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, 
                    sm.EnqueueTransition<SearchEndState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, 
                    sm.EnqueueTransition<SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, 
                    sm.EnqueueTransition<SearchState>))
            );

            // Finding the target sends the NPC back to SpottedState, so the whole alert cycle
            // starts over.
            sm.RegisterState(new SearchEndState(sm, settings._searchEndSettings)
                .AddComponent(new StateWaitRangeComponent(settings._searchEndSettings.durationRange, 
                    sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, 
                    sm.EnqueueTransition<SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, 
                    sm.EnqueueTransition<SearchState>))
            );
        }
    }
}
