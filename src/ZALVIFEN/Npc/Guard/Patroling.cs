/*
 * Registers the two patrol states on a guard state machine and wires their transitions as
 * callbacks. PathPointState holds the path-point component, which is also stored in
 * sm.patrolComponent and is given callbacks to queue MovePointState or the idle state.
 * MovePointState reads that stored component on entry, so Build must run before that state is
 * entered. While moving, it can return to PathPointState, or queue alerted or noticed states on
 * target distance, interest events or aggro.
 */
using System;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Guard
{
    public static class Patroling
    {
        [System.Serializable]
        public class Settings
        {
            [SerializeField]
            [OverrideInstanceField]
            public bool isPatrollingNpc;
            [BoxArea] [Space(5f)] public StateNpcPathPointComponent.Settings pathSettings;
        }
        
        public static void Build(GuardStateMachine sm, Settings settings)
        {
            // The assignment inside the call keeps the component on the machine so MovePointState
            // can read its current waypoint.
            sm.RegisterState(new PathPointState()
                .AddComponent(sm.patrolComponent = new StateNpcPathPointComponent(sm._npcBehaviour, settings.pathSettings, sm.EnqueueTransition<MovePointState>, sm.EnqueueTransition<Idle.IdleState>)));
            
            sm.RegisterState(new MovePointState(sm)
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<PathPointState>, alwaysUpdateInterval: 0.5f))
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting, sm._cautionSettings.targetDistanceToAlert, sm.EnqueueTransition<Alert.AlertedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<Caution.NoticedState>))
                .AddComponent(new StateNpcOnAggroComponent(sm._npcBehaviour, sm.EnqueueTransition<Alert.AlertedState>)));
                
        }
        
        public class PathPointState : NpcState
        {
            
            
        }

        public class MovePointState : NpcState
        {
            private GuardStateMachine _sm;

            public MovePointState(GuardStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState = null)
            {
                // Gives the follow-position component the waypoint as its goal.
                _sm._npcBehaviour.CurrentTargetPosition = _sm.patrolComponent.CurrentWaypointPosition;

                // The waypoint and the direction from the guard's current position toward it are
                // stored as the guard's original position and facing.
                _sm.OriginalGuardPosition = _sm.patrolComponent.CurrentWaypointPosition;
                _sm.OriginalGuardForward =
                    Utility.GetDirectionNormalized(_sm.transform.position, _sm.patrolComponent.CurrentWaypointPosition);
                
                base.EnterState(fromState);
            }
        }
    }
}
