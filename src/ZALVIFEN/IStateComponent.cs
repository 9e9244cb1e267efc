/*
 * A part of a state that is switched on and off and updated along with it.
 */
namespace ZALVIFEN
{
	public interface IStateComponent
	{
		bool IsActive { get; set; }

		void OnEnterState(IState fromState = null);
		void OnExitState(IState toState = null);

		void UpdateComponent();
		void FixedUpdateComponent();
		void LateUpdateComponent();
	}
}
