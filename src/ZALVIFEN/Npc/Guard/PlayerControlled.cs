/*
 * Builds states for a guard driven by a player's pawn. MovementState moves the guard from player
 * input and listens on the controlling pawn's blackboard for fire presses, which enqueue
 * AttackState. AttackState runs the attack component and returns to movement when its attacks are
 * exhausted. A static counter shared by all AttackState instances feeds a static IsAttacking flag,
 * which is true while any player-controlled guard is attacking.
 */
using Mirror;
using UnityEngine;
using FMODUnity;
using Utilities;

namespace ZALVIFEN.Npc.Guard
{
    public static class PlayerControlled
    {
        /// <summary>
        /// Static, so one value is shared by every guard and state machine in the process.
        /// </summary>
        private static bool _isAttacking;

        public static bool IsAttacking
        {
            get => _isAttacking;
        }

        public static void SetAttacking(bool attacking)
        {
            _isAttacking = attacking;
        }

        [System.Serializable]
        public class Settings
        {
            [BoxArea] [Space(5f)]
            public StateNpcPlayerMoveComponent.Settings moveSettings;
            [BoxArea] [Space(5f)]
            public StateNpcAttackComponent.Settings attackSettings;
        }
        
        public static void Build(GuardStateMachine sm, Settings settings)
        {
            sm.RegisterState(new MovementState(sm, settings)
                .AddComponent(new StateNpcPlayerMoveComponent(sm._npcBehaviour, settings.moveSettings)));

            sm.RegisterState(new AttackState()
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings.attackSettings.attackSfxEvent))
                .AddComponent(new StateNpcAttackComponent(sm._npcBehaviour, settings.attackSettings,
                    exhaustComplete: sm.EnqueueTransition<MovementState>)));
        }

        public class MovementState : NpcState
        {
            private GuardStateMachine _sm;
            private Settings _settings;
            private Pawn _subscribedPawn;

            public MovementState(GuardStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                // The pawn is stored at entry so that ExitState unsubscribes from the same pawn
                // even if ControllingPawn changes meanwhile.
                _subscribedPawn = _sm._npcBehaviour.ControllingPawn;

                if (_subscribedPawn?.Blackboard != null)
                {
                    // Removing before adding keeps the handler from being attached twice if the
                    // state is entered again without a matching exit.
                    _subscribedPawn.Blackboard.OnFireInputPressedEvent -= OnFireInputPressed;
                    _subscribedPawn.Blackboard.OnFireInputPressedEvent += OnFireInputPressed;
                }
            }
            
            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                if (_subscribedPawn?.Blackboard != null)
                {
                    _subscribedPawn.Blackboard.OnFireInputPressedEvent -= OnFireInputPressed;
                }

                _subscribedPawn = null;
            }

            private void OnFireInputPressed()
            {
                // Ignores fire presses while already attacking, so repeated presses do not queue
                // extra attack transitions.
                if (stateMachine.CurrentState is not AttackState)
                {
                    stateMachine.EnqueueTransition<AttackState>();
                }
            }
        }

        public class AttackState : NpcState
        {
            /// <summary>
            /// Counts entered but not yet exited AttackStates across all instances. For example,
            /// two guards attacking give a count of 2. When one exits the count drops to 1 and
            /// IsAttacking stays true; when the second exits it drops to 0 and IsAttacking becomes
            /// false.
            /// </summary>
            private static int _attackingCount;

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                SetAttacking(++_attackingCount > 0);
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                SetAttacking(--_attackingCount > 0);
            }
        }
    }
}
