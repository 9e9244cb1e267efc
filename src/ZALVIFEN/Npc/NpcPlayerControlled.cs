/*
 * Build, generic over the machine type, registers a MovementState driven by the player-move
 * component. When enableAttack is set it also registers an AttackState whose attack component
 * queues Movement again in both callbacks. MovementState clears the npc's target and, with attacks
 * enabled, subscribes to the controlling pawn's fire input; a press while Movement is current
 * queues the attack. Exit unsubscribes from the same pawn that was recorded on entry.
 */
using System;
using UnityEngine;

namespace ZALVIFEN.Npc
{
    // The player-controlled states any npc machine can take on when a player mind-controls it: the
    // controlling pawn's input drives the npc, and its fire input makes the npc attack. The machine
    // type keeps each machine's states apart.
    public static class NpcPlayerControlled
    {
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

        public static void Build<T>(T sm, Settings settings, NpcBehaviour npcBehaviour) where T : NetworkStateMachine<IState>
        {
            // A null settings falls back to a new Settings with its defaults, where enableAttack
            // is true.
            settings ??= new Settings();

            sm.RegisterState(new MovementState<T>(npcBehaviour, settings)
                .AddComponent(new StateNpcPlayerMoveComponent(npcBehaviour, settings.moveSettings)));

            if (settings.enableAttack)
            {
                sm.RegisterState(new AttackState<T>(npcBehaviour)
                    .AddComponent(new StateNpcAttackComponent(npcBehaviour, settings.attackSettings,
                        sm.EnqueueTransition<MovementState<T>>,
                        sm.EnqueueTransition<MovementState<T>>)));
            }
        }

        public class MovementState<T> : NpcState where T : NetworkStateMachine<IState>
        {
            private readonly Settings _settings;
            private Pawn _subscribedPawn;

            public MovementState(NpcBehaviour npcBehaviour, Settings settings)
            {
                this.npcBehaviour = npcBehaviour;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (npcBehaviour.targeting != null)
                {
                    npcBehaviour.targeting.SetTarget(null);
                }

                // With attacks disabled no AttackState is registered, so the fire input is never
                // subscribed.
                if (_settings.enableAttack)
                {
                    // The pawn is stored so that Exit unsubscribes from it even if ControllingPawn
                    // has changed by then.
                    _subscribedPawn = npcBehaviour.ControllingPawn;
                    if (_subscribedPawn?.Blackboard != null)
                    {
                        // Removing before adding leaves a single subscription if Enter runs twice
                        // for the same pawn.
                        _subscribedPawn.Blackboard.OnFireInputPressedEvent -= OnFireInputPressed;
                        _subscribedPawn.Blackboard.OnFireInputPressedEvent += OnFireInputPressed;
                    }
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
                if (stateMachine.CurrentState is MovementState<T>)
                {
                    stateMachine.EnqueueTransition<AttackState<T>>();
                }
            }
        }

        /// <summary>
        /// The state is empty: all attack behaviour comes from the StateNpcAttackComponent that
        /// Build attaches, and both of that component's callbacks return to Movement.
        /// </summary>
        public class AttackState<T> : NpcState where T : NetworkStateMachine<IState>
        {
            public AttackState(NpcBehaviour npcBehaviour)
            {
                this.npcBehaviour = npcBehaviour;
            }
        }
    }
}
