/*
 * Builds the guard's idle state. It escalates to Alert.AlertedState on target distance, vandalism
 * or aggro, and goes to Caution.NoticedState on noise. On each entry it clears the alert flags and
 * faces the guard's original direction. During fixed updates it hands off to patrolling once if
 * the guard is a patroller with an unfinished patrol. Leaving the state resets the retreat-wait
 * component shared with SearchState.
 */
using UnityEngine.AI;
using System;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Guard
{
    public static class Idle
    {
        [Serializable]
        public class Settings
        {
            [BoxArea] [Space(5f)]
            public StateNpcOnTargetDistTriggerComponent.Settings targetDistanceToAlert;
        }

        public static void Build(GuardStateMachine sm, Settings settings)
        {
            sm.RegisterState(new IdleState(sm)
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting, settings.targetDistanceToAlert, sm.EnqueueTransition<Alert.AlertedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, InterestEventType.Noise, sm.EnqueueTransition<Caution.NoticedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, InterestEventType.Vandalized, sm.EnqueueTransition<Alert.AlertedState>))
                .AddComponent(new StateNpcOnAggroComponent(sm._npcBehaviour, sm.EnqueueTransition<Alert.AlertedState>)));
        }

        public class IdleState : NpcState
        {

            private GuardStateMachine _sm;
            /// <summary>
            /// Makes sure the patrol hand-off is enqueued at most once per entry; EnterState resets
            /// it.
            /// </summary>
            private bool checkedPatrol;
            
            public IdleState(GuardStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Cleared on every peer, with no server check unlike the alert states.
                _sm.NetworkisAlerted = false;
                _sm.NetworkisSuspicious = false;
                checkedPatrol = false;
                _sm._npcBehaviour.SetDirectionLookAt(_sm.OriginalGuardForward);
            }

            /// <summary>
            /// Runs each fixed tick until a hand-off happens. For a non-patrolling guard, or one
            /// whose patrol component is missing or finished, the check fails every tick and
            /// nothing is enqueued. For a patroller with an unfinished patrol, PathPointState is
            /// enqueued on the first tick and the check stops.
            /// </summary>
            public override void FixedUpdateState()
            {
                base.FixedUpdateState();
                
                if (!checkedPatrol)
                {
                    if (_sm._patrolSettings.isPatrollingNpc)
                    {
                        if (_sm.patrolComponent != null && !_sm.patrolComponent.IsFinished)
                        {
                            checkedPatrol = true;
                            _sm.EnqueueTransition<Patroling.PathPointState>();
                            return;
                        }
                    }
                }
            }

            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);

                // SearchState also uses this component, so leaving Idle resets it before any later
                // search.
                _sm.waitRetreatComp.DoReset();
            }
        }
    }
}
