/*
 * Shared base for components that run inside a controller state: it binds to a ControllerState,
 * reaches the pawn controller's rigidbody, input provider and blackboard through that state, and
 * supplies empty lifecycle hooks for subclasses to override. Physics goes through the Apply
 * helpers, which push the body only while the component is active and only on the side allowed to
 * move the pawn: the server for AI pawns, or whichever side holds authority. Initialize must
 * succeed before any accessor is used, since each one reads State.
 */
using UnityEngine;
using Mirror;

namespace ZALVIFEN
{
    public abstract class BaseControllerComponent : StateComponentBase
    {
        /// <summary>
        /// Set only by Initialize; while it is null, every accessor below throws on use.
        /// </summary>
        protected ControllerState State { get; private set; }
        protected Rigidbody Rigidbody => State.Controller.Rigidbody;
        protected InputProvider InputProvider => State.Controller.InputProvider;
        protected PawnControllerStateMachine Controller => State.Controller;
        protected PawnBlackboard Blackboard => Controller?.Pawn?.Blackboard;

        /// <summary>
        /// Accepts only a ControllerState; any other type logs an error and returns false, leaving
        /// State as it was.
        /// </summary>
        protected bool Initialize(IState state)
        {
            if (state is ControllerState controllerState)
            {
                State = controllerState;
                return true;
            }

            Debug.LogError(
                $"BaseControllerComponent: State is not of type ControllerState. Type: {state.GetType()}");
            return false;
        }

        /// <summary>
        /// Hooks do nothing by default, so a subclass overrides only the ones it needs.
        /// </summary>
        public override void OnEnterState(IState fromState = null) { }
        public override void OnExitState(IState toState = null) { }
        public override void UpdateComponent() { }
        public override void FixedUpdateComponent() { }
        public override void LateUpdateComponent() { }

        protected void ApplyForce(Vector3 force)
        {
            // An inactive component never pushes the body.
            if (!IsActive) return;

            // Server-run AI pawns are pushed on the server; any other pawn is pushed only where it
            // has authority, and a side with neither gets no force.
            if (NetworkServer.active && Controller.Pawn.IsAI)
            {
                Rigidbody.AddForce(force);
            }
            else if (Controller.Pawn.HasAuthority)
            {
                if (NetworkServer.active) Rigidbody.AddForce(force);
                else Rigidbody.AddForce(force);
            }
        }

        protected void ApplyForceAtPosition(Vector3 force, Vector3 position)
        {
            if (!IsActive) return;

            if (NetworkServer.active && Controller.Pawn.IsAI)
            {
                Rigidbody.AddForceAtPosition(force, position);
            }
            else if (Controller.Pawn.HasAuthority)
            {
                if (NetworkServer.active) Rigidbody.AddForceAtPosition(force, position);
                else Rigidbody.AddForceAtPosition(force, position);
            }
        }

        protected void ApplyImpulse(Vector3 force)
        {
            if (!IsActive) return;

            if (NetworkServer.active && Controller.Pawn.IsAI)
            {
                Rigidbody.AddForce(force, ForceMode.Impulse);
            }
            else if (Controller.Pawn.HasAuthority)
            {
                if (NetworkServer.active) Rigidbody.AddForce(force, ForceMode.Impulse);
                else Rigidbody.AddForce(force, ForceMode.Impulse);
            }
        }

        protected void ApplyTorque(Vector3 torque)
        {
            if (!IsActive) return;

            if (NetworkServer.active && Controller.Pawn.IsAI)
            {
                Rigidbody.AddTorque(torque);
            }
            else if (Controller.Pawn.HasAuthority)
            {
                if (NetworkServer.active) Rigidbody.AddTorque(torque);
                else Rigidbody.AddTorque(torque);
            }
        }
    }
}
