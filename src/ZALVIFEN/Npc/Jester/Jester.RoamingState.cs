/*
 * Builds the Jester's resting loop, which the timeouts of the other branches lead back to.
 * IdleState waits a random time and then enqueues WanderState, which visits nodes with no
 * completion callback, so it leaves only on a found target or an interest event. On server entry,
 * IdleState clears the suspicious and alerted flags, resets the machine's waitRetreatComp and
 * enables _roamingEventPlay. Both states disable _roamingEventPlay on exit.
 */
using System;
using UnityEngine;
using BAP.HFSM;
using FMODUnity;
using Mirror;

namespace ZALVIFEN.Npc.Jester
{
    public static class Roaming
    {
        [Serializable]
        public class Settings
        {
            [BoxArea][Space(5)] public global::Utilities.RangeFloat idleDurationRange;
            [BoxArea][Space(5)] public StateNpcVisitNodesComponent.Settings roamingSettings;
        }

        public class IdleState : NpcState
        {
            private JesterStateMachine _sm;

            public IdleState(JesterStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Only the server clears the flags, enables the roaming event and resets
                // waitRetreatComp here, while WanderState resets waitRetreatComp without a server
                // check.
                if (!isServer) return;
                _sm.NetworkisSuspicious = false;
                _sm.NetworkisAlerted = false;
                _sm.waitRetreatComp.DoReset();
                _sm._roamingEventPlay.enabled = true;
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                // Turning it off on exit runs on every peer and limits the roaming event to the
                // idle state.
                _sm._roamingEventPlay.enabled = false;
            }
        }

        public class WanderState : NpcState
        {
            private JesterStateMachine _sm;

            public WanderState(JesterStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                _sm.waitRetreatComp.DoReset();
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                // Also switches _roamingEventPlay off, keeping it disabled whichever state follows
                // the wander.
                _sm._roamingEventPlay.enabled = false;
            }
        }

        public static void Build(JesterStateMachine sm, Settings settings)
        {
            // After a wait drawn from idleDurationRange the Jester starts wandering, unless a
            // target or interest event arrives first.
            sm.RegisterState(new IdleState(sm)
                .AddComponent(new StateWaitRangeComponent(settings.idleDurationRange, sm.EnqueueTransition<WanderState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<Caution.NoticedState>))
            );

            // The visit-nodes component gets a null callback, so finishing a route enqueues
            // nothing. The shared FindHideableSpotComponent, the same instance Caution.SearchState
            // uses, keeps running during the wander.
            sm.RegisterState(new WanderState(sm)
                .AddComponent(new StateNpcVisitNodesComponent(sm._npcBehaviour, settings.roamingSettings, null))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<Caution.NoticedState>))
                .AddComponent(sm.FindHideableSpotComponent)
            );
        }
    }
}
