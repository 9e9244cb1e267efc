/*
 * Network state machine for the pawn's visual layer, which has no initial state and follows the
 * view state ids. StartMachine creates the hand IK component and forwards state changes to it. It
 * also hooks the PuppetMaster read and write callbacks when a PuppetMaster is present. On copies
 * without authority, it applies the blackboard's current view state id and listens for later
 * changes. IK runs in a fixed order: the read event, full-body IK, the write event, then both
 * look-at solvers. These run either from the PuppetMaster callbacks or inline in UpdateMachine.
 */
using System;
using System.Linq;
using RootMotion.Dynamics;
using RootMotion.FinalIK;
using UnityEngine;

namespace ZALVIFEN
{
	public class PawnViewStateMachine : NetworkStateMachine<ViewState>
	{
		[SerializeField] private Pawn _pawn;
		[SerializeField] private PawnView _view;
		[SerializeField] private ViewHandIKComponent.Settings _handIKSettings;

		/// <summary>
		/// Set once the PuppetMaster callbacks drive IK, and UpdateMachine then skips its own
		/// solver calls so the solvers do not run twice.
		/// </summary>
		private bool _controlledByPuppetMaster = false;

		protected override bool RequiresStateIds => true;

		public event Action OnPuppetReadIK;
		public event Action OnPuppetWriteIK;

		public Pawn Pawn => _pawn;
		public PawnView View => _view;
		public ViewHandIKComponent HandIKComponent { get; private set; }
		public ViewStateMoveJump MoveJumpState { get; private set; }

		protected override void Awake()
		{
			base.Awake();

			MoveJumpState = GetComponentInChildren<ViewStateMoveJump>();
		}

		protected override ViewState GetInitialState()
		{
			// Starts with no state, and copies without authority are moved to the state given by
			// the blackboard id.
			return null;
		}

		public override void StartMachine()
		{
			base.StartMachine();

			HandIKComponent = new ViewHandIKComponent();
			HandIKComponent.Initialize(this, _handIKSettings);

			OnStateChange += OnStateMachineStateChanged;

			if (!_pawn.HasAuthority && _pawn.Blackboard != null)
			{
				_pawn.Blackboard.OnViewStateChangedEvent += OnViewStateChanged;
			}

			InitializePuppetMaster();

			if (!_pawn.HasAuthority)
			{
				// Copies without authority apply the id that was already synced before they were
				// subscribed, because the change event only reports later updates.
				HandleInitialState();
			}
		}

		private void HandleInitialState()
		{
			byte blackboardState = _pawn.Blackboard.CurrentViewStateId;
			// Id 0 means no state and is ignored.
			if (blackboardState == 0) return;

			if (states == null || states.Count == 0)
			{
				Debug.LogWarning($"[PawnViewStateMachine] Attempted state transition to ID {blackboardState} before states were initialized.");
				return;
			}

			ViewState state = GetState(blackboardState);
			if (state != null)
			{
				ForceTransition(state);
			}
			else
			{
				Debug.LogError($"[PawnViewStateMachine] Failed to find state for ID: {blackboardState}");
			}
		}

		private void InitializePuppetMaster()
		{
			if (_view.PuppetMaster == null)
			{
				_controlledByPuppetMaster = false;
				return;
			}

			if (View.NetworkPuppet != null)
				View.NetworkPuppet.Initialize();

			_view.PuppetMaster.OnRead += OnPuppetRead;
			_view.PuppetMaster.OnWrite += OnPuppetWrite;
			_controlledByPuppetMaster = true;
		}

		private void OnDestroy()
		{
			if (_view.PuppetMaster != null)
			{
				_view.PuppetMaster.OnRead -= OnPuppetRead;
				_view.PuppetMaster.OnWrite -= OnPuppetWrite;
			}

			if (!_pawn.HasAuthority && _pawn.Blackboard != null)
			{
				_pawn.Blackboard.OnViewStateChangedEvent -= OnViewStateChanged;
			}

			OnStateChange -= OnStateMachineStateChanged;

			// The hand IK component gets a final exit call with a null target state when the
			// object is destroyed.
			HandIKComponent?.OnExitState(null);
		}

		private void OnStateMachineStateChanged(ViewState previousState, ViewState currentState)
		{
			HandIKComponent?.OnStateTransition(previousState, currentState);
		}

		private void OnPuppetRead()
		{
			OnPuppetReadIK?.Invoke();
			_view.FullBodyBipedIK.GetIKSolver().Update();
		}

		private void OnPuppetWrite()
		{
			OnPuppetWriteIK?.Invoke();
			_view.LookAtIK.GetIKSolver().Update();
			_view.TargetLookAtIK.GetIKSolver().Update();
		}

		private void OnViewStateChanged(byte oldStateId, byte newStateId)
		{
			if (newStateId == 0) return;

			if (states == null || states.Count == 0)
			{
				Debug.LogWarning($"[PawnViewStateMachine] Attempted state transition to ID {newStateId} before states were initialized.");
				return;
			}

			ViewState state = GetState(newStateId);
			// Forces a transition only when the mapped state differs in type from the current one,
			// so a repeated id does not re-enter the state.
			if (state != null && currentState?.GetType() != state.GetType())
			{
				ForceTransition(state);
			}
			else if (state == null)
			{
				Debug.LogError($"[PawnViewStateMachine] Failed to find state for ID: {newStateId}. Available state IDs: {string.Join(", ", states.Keys.Select(t => StateMapping.GetStateId(t)))}");
			}
		}

		public override void UpdateMachine()
		{
			if (!_controlledByPuppetMaster)
			{
				// Without PuppetMaster, the read and write phases run here in the same order its
				// callbacks would use.
				OnPuppetReadIK?.Invoke();
				_view.FullBodyBipedIK.GetIKSolver().Update();

				OnPuppetWriteIK?.Invoke();
				_view.LookAtIK.GetIKSolver().Update();
				_view.TargetLookAtIK.GetIKSolver().Update();
			}

			HandIKComponent?.UpdateComponent();

			base.UpdateMachine();
		}

		public override void LateUpdateMachine()
		{
			// The base machine late-updates before the hand IK component, and the same order holds
			// in fixed update.
			base.LateUpdateMachine();
			HandIKComponent?.LateUpdateComponent();
		}

		public override void FixedUpdateMachine()
		{
			base.FixedUpdateMachine();
			HandIKComponent?.FixedUpdateComponent();
		}

		public override bool Weaved() => true;
	}
}
