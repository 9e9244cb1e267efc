/*
 * Base for pawn view states that binds to a PawnViewStateMachine and reaches the pawn, view,
 * network animator and rigidbody through it. Each of these is null when any link before it is
 * missing.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public abstract class ViewState : BehaviourState
    {
        protected PawnViewStateMachine stateMachine;

        public PawnViewStateMachine StateMachine => stateMachine;
        public Pawn Pawn => stateMachine != null ? stateMachine.Pawn : null;
        public PawnView View => stateMachine != null ? stateMachine.View : null;
        public NetworkAnimator NetworkAnimator => View != null ? View.NetworkAnimator : null;
        public Rigidbody Rigidbody => Pawn != null ? Pawn.Rigidbody : null;

        public override bool Initialize<T>(T machine)
        {
            // Any other machine type logs an error and fails initialization before the base class
            // runs.
            stateMachine = machine as PawnViewStateMachine;
            if (stateMachine == null)
            {
                Debug.LogError($"[{GetType().Name}] View states need a PawnViewStateMachine, got {machine.GetType().Name}");
                return false;
            }

            return base.Initialize(machine);
        }
    }
}
