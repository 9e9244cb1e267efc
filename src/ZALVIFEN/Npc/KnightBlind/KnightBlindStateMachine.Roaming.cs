/*
 * Builds the knight's calm states. IdleState waits a random time, then starts WanderState, which
 * visits nodes. In both states, spotting a target moves to Alert.AlertedState and an interest
 * event moves to Caution.NoticedState. Leaving either state resets the shared waitRetreatComp that
 * Escalated.SearchState also holds.
 */
using System;
using Mirror;
using UnityEngine;
using Object = System.Object;

namespace ZALVIFEN.Npc.KnightBlind {
    public static class Roaming {
        public static void Build(KnightBlindStateMachine sm, Settings settings) {
            sm.RegisterState(new IdleState(sm)
                .AddComponent(new StateWaitRangeComponent(settings.idleDurationRange, sm.EnqueueTransition<WanderState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.AlertedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<Caution.NoticedState>))
            );
            
            sm.RegisterState(new WanderState(sm)
                .AddComponent(new StateNpcVisitNodesComponent(sm._npcBehaviour, settings.roamingSettings))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.AlertedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<Caution.NoticedState>))
            );
        }
        
        [Serializable]
        public class Settings {
            [BoxArea]
            [Space(5)]
            public global::Utilities.RangeFloat idleDurationRange;

            [BoxArea]
            [Space(5)]
            public StateNpcVisitNodesComponent.Settings roamingSettings;
        }
        
        public class IdleState : NpcState {
            private KnightBlindStateMachine _sm;
            
            public IdleState(KnightBlindStateMachine sm) {
                _sm = sm;
            }
            
            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                // Reaching idle ends the alerted status; the write is guarded so that only the
                // server changes the flag.
                if (isServer) {
                    _sm.NetworkisAlerted = false;
                }
            }
            
            public override void ExitState(IState fromState) {
                base.ExitState(fromState);
                // Resets waitRetreatComp whenever idling ends, whatever the next state is;
                // WanderState does the same on exit.
                _sm.waitRetreatComp.DoReset();
            }
        }
        
        private class WanderState : NpcState {
            private KnightBlindStateMachine _sm;
            
            public WanderState(KnightBlindStateMachine sm) {
                _sm = sm;
            }
            
            public override void ExitState(IState fromState) {
                base.ExitState(fromState);
                _sm.waitRetreatComp.DoReset();
            }
        }
    }
}
