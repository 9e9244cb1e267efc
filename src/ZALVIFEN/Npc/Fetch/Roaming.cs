/*
 * Builds the roaming branch of the fetch NPC's state machine: an idle state that waits a random
 * time, then a wander state that visits nodes. Both jump to Alert's spotted state when a target is
 * found. Idle is where the alert and caution branches return, so entering it clears the suspicious
 * and alerted flags. Leaving either state resets the shared hit count and the retreat wait
 * component.
 */
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Fetch
{
    public static class Roaming
    {
        public static void Build(FetchStateMachine sm, Settings settings)
        {
            sm.RegisterState(new IdleState(sm)
                .AddComponent(new StateWaitRangeComponent(settings.idleDurationRange, sm.EnqueueTransition<WanderState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
            );

            // The node-visiting component gets no transition callback, so wander leaves only when
            // a target is found.
            sm.RegisterState(new WanderState(sm)
                .AddComponent(new StateNpcVisitNodesComponent(sm._npcBehaviour, settings.roamingSettings))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
            );
        }

        [System.Serializable]
        public class Settings
        {
            [BoxArea][Space(5)] public RangeFloat idleDurationRange;
            [BoxArea][Space(5)] public StateNpcVisitNodesComponent.Settings roamingSettings;
        }

        public class IdleState : NpcState
        {
            private FetchStateMachine _sm;

            public IdleState(FetchStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if(!isServer) return;

                // Clears both flags set by Caution's noticed and Alert's spotted states, on the
                // server only.
                _sm.NetworkisSuspicious = false;
                _sm.NetworkisAlerted = false;

            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                // Unlike EnterState, this runs without an isServer check. Resetting the count here
                // lets follow and attack start counting hits toward fleeing from zero.
                _sm.hitCount = 0;
                _sm.waitRetreatComp.DoReset();
            }


        }
        public class WanderState : NpcState
        {
            private FetchStateMachine _sm;
            public WanderState(FetchStateMachine sm)
            {
                _sm = sm;
            }
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                // The same reset as IdleState.ExitState, so whichever roaming state the NPC
                // leaves, the next alert starts fresh.
                _sm.hitCount = 0;
                _sm.waitRetreatComp.DoReset();
            }
        }
    }
}
