/*
 * Registers the states a BombMan uses when a player drives it. Movement runs the player move
 * component. Attack is optional: it throws a bomb and, once the throw time plus the recovery time
 * has passed, returns to movement. The movement state listens to the controlling pawn's fire input
 * only between its entry and exit, and a press enqueues the attack state. The attack state sets a
 * static attacking flag on entry and clears it on exit, and callers read it through IsAttacking.
 */
using UnityEngine;

namespace ZALVIFEN.Npc.BombMan
{
    /// <summary>
    /// Player controlled movement and attack states.
    /// </summary>
    public static class BombManPlayerControlled
    {
        /// <summary>
        /// Static, so every BombMan state machine in the process shares one value. AttackState sets
        /// it on entry and clears it on exit.
        /// </summary>
        private static bool _isAttacking = false;
        public static bool IsAttacking => _isAttacking;

        public static void SetAttacking(bool attacking) { _isAttacking = attacking; }

        /// <summary>
        /// MovementState is always registered. AttackState is registered only when attacks are
        /// enabled and throw settings were supplied.
        /// </summary>
        public static void Build(BombManStateMachine sm, Settings settings, BombThrowStateComponent.BombThrowSettings bombThrowSettings)
        {
            sm.RegisterState(new MovementState(sm, settings)
                .AddComponent(new StateNpcPlayerMoveComponent(sm._npcBehaviour, settings.moveSettings)));

            if (settings.enableAttack && bombThrowSettings != null)
            {
                // The wait component gets the sum of throw time and recovery. For example, 1.2
                // plus 0.8 gives 2.0, after which the machine enqueues MovementState.
                sm.RegisterState(new AttackState()
                    .AddComponent(new BombThrowStateComponent(sm, bombThrowSettings))
                    .AddComponent(new StateWaitComponent(
                        bombThrowSettings.bombThrowTime + bombThrowSettings.recoveryDuration,
                        sm.EnqueueTransition<MovementState>)));
            }
        }

        [System.Serializable]
        public class Settings
        {
            [BoxArea] [Space(5)]
            public StateNpcPlayerMoveComponent.Settings moveSettings;
            [Tooltip("Enable attack capability when player controlled")]
            public bool enableAttack = true;
        }

        public class MovementState : NpcState
        {
            private BombManStateMachine _sm;
            private Settings _settings;
            /// <summary>
            /// Holds the pawn that was actually subscribed to, so ExitState unsubscribes from that
            /// same pawn even if ControllingPawn has changed since entry.
            /// </summary>
            private Pawn _subscribedPawn;

            public MovementState(BombManStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Clears any AI target on entry, so player control starts without a leftover
                // target.
                if (_sm._npcBehaviour.targeting != null)
                    _sm._npcBehaviour.targeting.SetTarget(null);

                if (_settings.enableAttack)
                {
                    _subscribedPawn = _sm._npcBehaviour.ControllingPawn;
                    if (_subscribedPawn?.Blackboard != null)
                    {
                        // Removing the handler before adding it keeps at most one subscription if
                        // EnterState runs twice without an exit. Removing a handler that is not
                        // attached does nothing.
                        _subscribedPawn.Blackboard.OnFireInputPressedEvent -= OnFireInputPressed;
                        _subscribedPawn.Blackboard.OnFireInputPressedEvent += OnFireInputPressed;
                    }
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                if (_subscribedPawn?.Blackboard != null)
                    _subscribedPawn.Blackboard.OnFireInputPressedEvent -= OnFireInputPressed;
                // Dropping the reference makes a second ExitState a no-op for the event.
                _subscribedPawn = null;
            }

            private void OnFireInputPressed()
            {
                // Enqueues AttackState only when attacks are enabled and the machine is not
                // already attacking, so repeated fire presses during a throw do not queue extra
                // attacks.
                if (_settings.enableAttack && !(stateMachine.CurrentState is AttackState))
                    stateMachine.EnqueueTransition<AttackState>();
            }
        }

        public class AttackState : NpcState
        {
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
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
