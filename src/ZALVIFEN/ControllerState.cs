/*
 * Base class for controller states that ties each state to a PawnControllerStateMachine and
 * exposes that machine's pawn, view, rigidbody and input.
 */
using UnityEngine;

namespace ZALVIFEN
{
	public abstract class ControllerState : BehaviourState
	{
		protected PawnControllerStateMachine controller;

		public PawnControllerStateMachine Controller => controller;
		public Pawn Pawn => controller != null ? controller.Pawn : null;
		public PawnView View => controller != null ? controller.View : null;
		public Rigidbody Rigidbody => controller != null ? controller.Rigidbody : null;
		public InputProvider InputProvider => controller != null ? controller.InputProvider : null;

		public override bool Initialize<T>(T stateMachine)
		{
			// Any other machine type logs an error and fails initialization, and with no
			// controller set every accessor returns null.
			controller = stateMachine as PawnControllerStateMachine;
			if (controller == null)
			{
				Debug.LogError($"[{GetType().Name}] Controller states need a PawnControllerStateMachine, got {stateMachine.GetType().Name}");
				return false;
			}

			return base.Initialize(stateMachine);
		}
	}
}
