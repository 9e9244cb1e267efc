/*
 * Builds the goblin's player-controlled states. MovementState carries the player move component
 * and, when attack is enabled, subscribes to the controlling pawn's fire input to enqueue
 * AttackState. The attack component returns to MovementState through the enqueued transition.
 * AttackState toggles a static attacking flag, which is shared by every goblin because it lives on
 * this static class.
 */
using Mirror;
using System;
using UnityEngine;
using FMODUnity;

namespace ZALVIFEN.Npc.Goblin
{
    public static class GoblinPlayerControlled
    {
        /// <summary>
        /// Static, so one value is read and written across every goblin instance.
        /// </summary>
        private static bool _isAttacking;
        
        public static bool IsAttacking => _isAttacking;

        public static void SetAttacking(bool attacking)
        {
            _isAttacking = attacking;
        }

        [Serializable]
        public class Settings
        {
            [Space(5)]
            [BoxArea]
            public StateNpcPlayerMoveComponent.Settings moveSettings;
            
            [Space(5)]
            [BoxArea]
            public StateNpcAttackComponent.Settings attackSettings;
            
            [Tooltip("Enable attack capability when player controlled")]
            public bool enableAttack = true;
        }

        public static void Build(GoblinStateMachine sm, Settings settings)
        {
            // Movement state (player walk/run control)
            sm.RegisterState(new MovementState(sm, settings).AddComponent(new StateNpcPlayerMoveComponent(sm._npcBehaviour, settings.moveSettings)));

            // Attack state (optional)
            if (settings.enableAttack)
            {
                sm.RegisterState(new AttackState().AddComponent(new StateNpcAttackComponent(
                    sm._npcBehaviour, 
                    settings.attackSettings,
                    sm.EnqueueTransition<MovementState>,
                    null
                )));
            }
        }

        public class MovementState : NpcState
        {
            private GoblinStateMachine _sm;
            private Settings _settings;
            
            /// <summary>
            /// Keeps the exact pawn subscribed on entry, so ExitState unsubscribes from that pawn
            /// even if ControllingPawn has changed since.
            /// </summary>
            private Pawn _subscribedPawn;

            public MovementState(GoblinStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }
            
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                // Ensure no target
                if (_sm._npcBehaviour.targeting != null)
                {
                    _sm._npcBehaviour.targeting.SetTarget(null);
                }

                // Subscribe to Fire input
                if (_settings.enableAttack)
                {
                    _subscribedPawn = _sm._npcBehaviour.ControllingPawn;
                    if (_subscribedPawn?.Blackboard != null)
                    {
                        // Removing the handler before adding it keeps a single subscription if
                        // entry happens twice without an exit.
                        _subscribedPawn.Blackboard.OnFireInputPressedEvent -= OnFireInputPressed; // Prevent duplicates
                        _subscribedPawn.Blackboard.OnFireInputPressedEvent += OnFireInputPressed;
                    }
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                
                // Unsubscribe
                if (_subscribedPawn?.Blackboard != null)
                {
                    _subscribedPawn.Blackboard.OnFireInputPressedEvent -= OnFireInputPressed;
                }
                _subscribedPawn = null;
            }

            private void OnFireInputPressed()
            {
                // Guard against double firing
                if (_settings.enableAttack && !(stateMachine.CurrentState is AttackState))
                {
                    stateMachine.EnqueueTransition<AttackState>();
                }
            }
        }

        public class AttackState : NpcState
        {
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                // The flag is true exactly between AttackState entry and exit.
                SetAttacking(true);
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                SetAttacking(false);
            }
        }
    }
}
