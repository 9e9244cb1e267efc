/*
 * Builds the knight's escalated pursuit states. EscalatedState marks the knight escalated, faces
 * the target, plays a sighting sound on a cooldown and raises the alert meter, then starts
 * ChaseState after a delay. Chasing sprints toward the target and attacks when the distance
 * trigger fires and the attack is ready, or when the follow component calls back. After an attack
 * the knight searches, and a target sighting or interest event sends it back to the chase. When
 * the search runs out, SearchEndState waits, clears the escalated flag and hands control to
 * Alert.SearchState.
 */
using System;
using Mirror;
using UnityEngine;
using Object = System.Object;

namespace ZALVIFEN.Npc.KnightBlind {
    public static class Escalated {
        public static void Build(KnightBlindStateMachine sm, Settings settings) {
            // Declared before the states so that ChaseState's readiness check can close over it;
            // the lambda reads the variable when called, after the assignment in the AttackState
            // registration, so it sees the attack component rather than null.
            StateNpcAttackComponent attackState = null;
            
            sm.RegisterState(new EscalatedState(sm)
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour, 0.0f, false))
                .AddComponent(new StateWaitComponent(settings._spottedSettings.duration, sm.EnqueueTransition<ChaseState>))
                .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, settings._spottedSettings.spottedSfx, settings._spottedSettings.spottedSfxCd))
                .AddComponent(new StateNpcActivityAlertLevelComponent(sm._npcBehaviour, settings._spottedSettings.alertLevelMeterIncrease))
            );
            
            sm.RegisterState(new ChaseState()
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting, settings.distanceToTargetTransitionSettings, sm.EnqueueTransition<AttackState>, () => attackState.IsAbleToAttack))
                .AddComponent(new StateNpcSprintComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<AttackState>, minAngleFromTarget: 45, stopDistance: 0.5f))
            );

            sm.RegisterState(new AttackState()
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._attackSettings.attackSfxEvent))
                .AddComponent(attackState = new StateNpcAttackComponent(sm._npcBehaviour, settings._attackSettings, sm.EnqueueTransition<SearchState>))
            );
            
            sm.RegisterState(new SearchState()
                .AddComponent(sm.waitRetreatComp)
                .AddComponent(new StateNpcSprintComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<SearchEndState>, minAngleFromTarget: 45, stopDistance: 0.5f))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<ChaseState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<ChaseState>))
                .AddComponent(new StateWaitRangeComponent(settings.searchStateDurationRange, sm.EnqueueTransition<SearchEndState>))
            );
            
            sm.RegisterState(new SearchEndState()
                .AddComponent(new StateWaitRangeComponent(settings._searchEndSettings.durationRange, () => {
                    // Escalation is cleared only in this timeout callback, so a target or interest
                    // event that sends the knight back to ChaseState first keeps it escalated.
                    sm.NetworkisEscalated = false; /* de-escalate */
                    sm.EnqueueTransition<Alert.SearchState>();
                }))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<ChaseState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<ChaseState>))
            );
        }
        
        [Serializable]
        public class Settings {
            [BoxArea]
            [Space(5)]
            public EscalatedState.Settings _spottedSettings;

            [BoxArea]
            [Space(5)]
            public StateNpcOnTargetDistTriggerComponent.Settings distanceToTargetTransitionSettings;

            [BoxArea]
            [Space(5)]
            public StateNpcAttackComponent.Settings _attackSettings;
            
            [BoxArea]
            [Space(5)]
            public global::Utilities.RangeFloat searchStateDurationRange;
            
            [BoxArea]
            [Space(5)]
            public SearchEndState.Settings _searchEndSettings;
        }
        
        public class EscalatedState : NpcState {
            private KnightBlindStateMachine sm;

            public EscalatedState(KnightBlindStateMachine sm) {
                this.sm = sm;
                
            }
            
            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                // Nothing in these states clears the flag before SearchEndState's timeout, so it
                // stays set through chase, attack and search.
                sm.NetworkisEscalated = true;
            }
            
            [Serializable]
            public class Settings {
                public float duration;
                public FMODUnity.EventReference spottedSfx;
                public float spottedSfxCd;
                public float alertLevelMeterIncrease;
            }
        }

        public class ChaseState : NpcState {
            
        }

        public class SearchState : NpcState {
            
        }
        
        public class SearchEndState : NpcState {
            
            [Serializable]
            public class Settings {
                public global::Utilities.RangeFloat durationRange;
                public string animState;
                public string idleAnimState;
            }
        }

        public class AttackState : NpcState {
            
        }
    }
}
