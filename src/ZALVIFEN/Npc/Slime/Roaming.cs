/*
 * Builds the roaming branch of the slime's state machine, where IdleState and WanderState
 * alternate on timers. In either state, a target found by the targeting component queues
 * Alert.SpottedState. Entering either state resets the machine's shared waitRetreatComp. On the
 * server, entering Idle also clears the networked alert flag.
 */
using System;
using BAP.HFSM;
using FMODUnity;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Slime
{
    public static class Roaming
    {
        public static void Build(SlimeStateMachine sm, Settings settings)
        {
            // Idle waits a random time from idleDurationRange and then wanders, unless a target is
            // found first.
            sm.RegisterState(new IdleState(sm)
                .AddComponent(new StateWaitRangeComponent(
                    settings.idleDurationRange,
                    sm.EnqueueTransition<WanderState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(
                    sm._npcBehaviour.targeting,
                    sm.EnqueueTransition<Alert.SpottedState>))
            );

            // Wander goes back to Idle when its maximum time runs out or the wandering component
            // reports through its callback.
            sm.RegisterState(new WanderState(sm)
                .AddComponent(new StateWaitRangeComponent(
                    settings.wanderSettings.maxDurationRange,
                    sm.EnqueueTransition<IdleState>))
                .AddComponent(new StateNpcWanderingComponent(
                    sm._npcBehaviour,
                    settings.wanderSettings,
                    sm.EnqueueTransition<IdleState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(
                    sm._npcBehaviour.targeting,
                    sm.EnqueueTransition<Alert.SpottedState>))
            );
        }
        
        [Serializable]
        public class Settings
        {
            [BoxArea][Space(5)]
            public RangeFloat idleDurationRange = default;
            
            [BoxArea][Space(5)]
            public StateNpcWanderingComponent.Settings wanderSettings = default;
        }
        
        public class IdleState : NpcState
        {
            private SlimeStateMachine _sm        = default;

            public IdleState(SlimeStateMachine sm)
            {
                _sm = sm;
            }

            /// <summary>
            /// The base EnterState runs on every peer. After that, only the server writes
            /// NetworkisAlerted and resets waitRetreatComp here.
            /// </summary>
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                if(!isServer) return;

                _sm.NetworkisAlerted = false;
                _sm.waitRetreatComp.DoReset();
            }
        }
        
        public class WanderState : NpcState
        {
            private SlimeStateMachine _sm = default;

            public WanderState(SlimeStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                // Unlike IdleState, this reset has no isServer check, so it runs on every peer
                // that enters WanderState.
                _sm.waitRetreatComp.DoReset();
            }
        }
    }
}
