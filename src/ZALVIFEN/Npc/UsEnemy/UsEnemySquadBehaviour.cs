/*
 * Builds the squad member's calm states. StartingIdle waits briefly and then roams. Roaming picks
 * a point around the squad centre and returns to Idle on arrival or when its time runs out. Idle
 * waits and roams again. SquadMove walks to the machine's squadRetreatPosition and returns to
 * roaming on arrival or when its time runs out. Idle and roaming send any target found to
 * OnTargetFound. The server clears combat flags on entry to the idle states and to roaming.
 */
using System;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.UsEnemy
{
    // The squad's calm states: a squad waits for its members after spawning, then roams together
    // around its centre, idling between moves. Spotting a player it has not yet been tricked by
    // alerts the whole squad; SquadMoveState walks the squad to the position it was sent to.
    public static class Squad
    {
        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Short first wait, so squad members do not all start roaming at the same moment after
            /// spawning.
            /// </summary>
            [BoxArea, Space(5)] public RangeFloat startingIdleDurationRange = new(0.5f, 1.5f);
            [BoxArea, Space(5)] public RangeFloat idleDurationRange = new(2f, 5f);
            [BoxArea, Space(5)] public StateNpcWanderingComponent.Settings roamSettings;
            [BoxArea, Space(5)] public RangeFloat moveMaxDurationRange = new(6f, 10f);
            /// <summary>
            /// Stop distance for SquadMoveState only. Roaming passes none and keeps the follow
            /// component's default.
            /// </summary>
            [BoxArea, Space(5)] public float moveStopDistance = 1f;
        }

        public static void Build(UsEnemyStateMachine sm, Settings settings)
        {
            sm.RegisterState(
                new StartingIdleState(sm)
                    .AddComponent(new StateWaitRangeComponent(settings.startingIdleDurationRange, sm.EnqueueTransition<SquadRoamingState>))
            );

            sm.RegisterState(
                new IdleState(sm)
                    .AddComponent(new StateWaitRangeComponent(settings.idleDurationRange, sm.EnqueueTransition<SquadRoamingState>))
                    .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, () => OnTargetFound(sm)))
            );

            // Roaming hands roamSettings.minAngleFromTarget to the follow component, while
            // SquadMoveState passes 0f.
            sm.RegisterState(
                new SquadRoamingState(sm, settings)
                    .AddComponent(new StateWaitRangeComponent(settings.roamSettings.maxDurationRange, sm.EnqueueTransition<IdleState>))
                    .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<IdleState>,
                        settings.roamSettings.minAngleFromTarget))
                    .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, () => OnTargetFound(sm)))
            );

            sm.RegisterState(
                new SquadMoveState(sm)
                    .AddComponent(new StateWaitRangeComponent(settings.moveMaxDurationRange, sm.EnqueueTransition<SquadRoamingState>))
                    .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<SquadRoamingState>,
                        0f, settings.moveStopDistance))
            );
        }

        /// <summary>
        /// Either drops a target the machine refuses, or alerts the squad and enqueues spotted.
        /// </summary>
        private static void OnTargetFound(UsEnemyStateMachine sm)
        {
            NpcTargeting targeting = sm._npcBehaviour.targeting;
            // A pawn whose identity the machine will not target is cleared. The method then
            // returns without a transition, so the member carries on idling or roaming.
            if (targeting.PawnTarget != null && !sm.CanTargetPlayer(targeting.PawnTarget.netIdentity))
            {
                targeting.SetTarget(null);
                return;
            }

            // A found target that is not a pawn still alerts the squad. Without any Target, the
            // member goes to spotted alone.
            if (targeting.Target != null)
            {
                sm.AlertSquadToPlayer(targeting.Target.position);
            }

            sm.EnqueueTransition<Alert.SpottedState>();
        }

        public class StartingIdleState : NpcState
        {
            private readonly UsEnemyStateMachine _sm;

            public StartingIdleState(UsEnemyStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer) return;

                // Only the starting idle also clears fleeing; the later IdleState leaves that flag
                // as it is.
                _sm.NetworkisInCombat = false;
                _sm.NetworkisFleeing = false;
            }
        }

        public class IdleState : NpcState
        {
            private readonly UsEnemyStateMachine _sm;

            public IdleState(UsEnemyStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer) return;

                _sm.NetworkisInCombat = false;
                // Stops the walking and sprinting flags so the member stands still while idle.
                _sm._npcBehaviour.IsMoving = false;
                _sm._npcBehaviour.IsSprinting = false;
            }
        }

        public class SquadRoamingState : NpcState
        {
            private readonly UsEnemyStateMachine _sm;
            private readonly Settings _settings;

            public SquadRoamingState(UsEnemyStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                // Unlike the idle states, this server work runs before base.EnterState, so the new
                // target position is already set when the base entry runs.
                if (_sm.isServer)
                {
                    _sm.NetworkisInCombat = false;

                    // Every member picks its point around the same squad centre, so the squad stays together.
                    Vector3 squadCenter = _sm.GetConsistentSquadCenter();
                    // Stored on the machine as the centre this roam was picked around.
                    _sm.previousSquadCenterPosition = squadCenter;
                    // Picks a NavMesh point at a distance between minWanderRadius and wanderRadius
                    // from the shared centre.
                    _sm._npcBehaviour.CurrentTargetPosition = Utility.GetRandomNavMeshPointInRadiusRange(
                        squadCenter, _settings.roamSettings.minWanderRadius, _settings.roamSettings.wanderRadius);
                }

                base.EnterState(fromState);
            }
        }

        public class SquadMoveState : NpcState
        {
            private readonly UsEnemyStateMachine _sm;

            public SquadMoveState(UsEnemyStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                if (_sm.isServer)
                {
                    // squadRetreatPosition is read from the machine at entry time, so it has to be
                    // set before the transition to this state.
                    _sm._npcBehaviour.CurrentTargetPosition = _sm.squadRetreatPosition;
                }

                base.EnterState(fromState);
            }
        }
    }
}
