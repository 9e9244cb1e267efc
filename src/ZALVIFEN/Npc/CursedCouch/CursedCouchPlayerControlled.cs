/*
 * Builds the player-controlled states for the cursed couch: a movement state driven by player
 * input and, when enableAttack is set, an attack state. MovementState clears the NPC's target on
 * entry and subscribes to the controlling pawn's fire-input event. A press queues AttackState,
 * whose attack component queues MovementState again when it finishes. AttackState raises a static
 * attacking flag on entry and lowers it on exit, and IsAttacking exposes that flag.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;
using Utilities;

namespace ZALVIFEN.Npc.CursedCouch
{
    /// <summary>
    /// Player-controlled behaviour state for the Cursed Couch NPC.
    /// Allows a player to directly control the NPC's movement and actions.
    /// </summary>
    public static class CursedCouchPlayerControlled
    {
        [Serializable]
        public class Settings
        {
            [BoxArea] [Space(5)] 
            public StateNpcPlayerMoveComponent.Settings moveSettings;

            [BoxArea] [Space(5)]
            public StateNpcAttackComponent.Settings attackSettings;

            [Tooltip("Enable attack capability when player controlled")]
            public bool enableAttack = true;
        }

        /// <summary>
        /// Static, so one flag is shared by every state machine that builds these states, and it is
        /// true only while some AttackState is between its enter and exit.
        /// </summary>
        private static bool _isAttacking = false;
        
        public static bool IsAttacking => _isAttacking;

        public static void SetAttacking(bool attacking) => _isAttacking = attacking;

        public static void Build(CursedCouchStateMachine sm, Settings settings)
        {
            sm.RegisterState(
                new MovementState(sm, settings)
                .AddComponent(new StateNpcPlayerMoveComponent(sm._npcBehaviour, settings.moveSettings))
                );

            // Without enableAttack no AttackState is registered, and MovementState neither
            // subscribes to fire input nor queues an attack.
            if (settings.enableAttack)
            {
                sm.RegisterState(
                    new AttackState()
                    .AddComponent(new StateNpcAttackComponent(sm._npcBehaviour, settings.attackSettings,
                        sm.EnqueueTransition<MovementState>  )));
            }
        }

        public class MovementState : NpcState
        {
            private CursedCouchStateMachine _sm;
            private Settings _settings;

            /// <summary>
            /// Remembers which pawn was subscribed so ExitState unsubscribes from that same pawn,
            /// even if the NPC's ControllingPawn has changed since entry.
            /// </summary>
            private Pawn _subscribedPawn;
            
            public MovementState(CursedCouchStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }
            
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                // Clear any targeting
                if (_sm._npcBehaviour.targeting != null)
                    _sm._npcBehaviour.targeting.SetTarget(null);

                // Setup attack input if enabled
                if (_settings.enableAttack)
                {
                    _subscribedPawn = _sm._npcBehaviour.ControllingPawn;
                    if (_subscribedPawn?.Blackboard != null)
                    {
                        // Removing before adding keeps the handler from being attached twice when
                        // the state is re-entered with the same pawn.
                        _subscribedPawn.Blackboard.OnFireInputPressedEvent -= OnFireInputPressed;
                        _subscribedPawn.Blackboard.OnFireInputPressedEvent += OnFireInputPressed;
                    }
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                
                // Cleanup subscriptions
                if (_subscribedPawn?.Blackboard != null)
                {
                    _subscribedPawn.Blackboard.OnFireInputPressedEvent -= OnFireInputPressed;
                }
                _subscribedPawn = null;
            }
            
            private void OnFireInputPressed()
            {
                // Presses made while already in AttackState are ignored instead of queuing another
                // attack.
                if (_settings.enableAttack && stateMachine.CurrentState is not AttackState)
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
                
                // Pairs with the reset in ExitState, so the flag tracks time spent in this state.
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
