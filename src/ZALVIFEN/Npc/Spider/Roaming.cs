/*
 * Builds the spider's calm loop. Idle waits a random time and then wanders. Wander returns to idle
 * when its random time limit runs out or the wandering component reports back. Both states enqueue
 * Alert.SpottedState as soon as targeting finds a target. IdleState is also the machine's initial
 * state and where an alert ends, so on the server it clears the alerted flag and resets the
 * retreat timer.
 */
using System;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Spider
{
    public static class Roaming
    {
        public static void Build(SpiderStateMachine sm, Settings settings)
        {
            sm.RegisterState(new IdleState(sm)
                .AddComponent(new StateWaitRangeComponent(settings.idleDurationRange, sm.EnqueueTransition<WanderState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
            );

            sm.RegisterState(new WanderState()
                .AddComponent(new StateWaitRangeComponent(settings.wanderSettings.maxDurationRange, sm.EnqueueTransition<IdleState>))
                .AddComponent(new StateNpcWanderingComponent(sm._npcBehaviour, settings.wanderSettings, sm.EnqueueTransition<IdleState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
            );
        }

        [Serializable]
        public class Settings
        {
            [BoxArea][Space(5)]
            public RangeFloat idleDurationRange;

            [BoxArea][Space(5)]
            public StateNpcWanderingComponent.Settings wanderSettings;
        }

        public class IdleState : NpcState
        {
            private SpiderStateMachine _sm;

            public IdleState(SpiderStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Clients run the entry too, but the synced flag and the timer are changed only by
                // the server.
                if (!isServer) return;

                _sm.NetworkisAlerted = false;
                // ChaseState holds this same instance, so resetting it here makes the next chase
                // start its retreat timing afresh.
                _sm.waitRetreatComp.DoReset();
            }
        }

        public class WanderState : NpcState
        {
        }
    }
}
