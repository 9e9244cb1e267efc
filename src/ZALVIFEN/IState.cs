/*
 * Contract for a machine state: initialised with its machine, entered and exited with the
 * neighbouring state, updated in each frame phase, and asked about transitions.
 */
using UnityEngine;

namespace ZALVIFEN
{
	public interface IState
	{
		bool IsEnabled { get; }

		bool Initialize<T>(T stateMachine) where T : MonoBehaviour;

		void EnterState(IState fromState);
		void ExitState(IState toState);

		void PreUpdateState();
		void UpdateState();
		void PostUpdateState();
		void FixedUpdateState();
		void LateUpdateState();

		void CheckExitTransition();
		bool CheckEnterTransition(IState fromState);
	}
}
