/*
 * Base for state components: every hook is an empty virtual method, so subclasses override only
 * what they need and calling base has no effect. IsActive is a plain settable flag.
 */
namespace ZALVIFEN
{
	public abstract class StateComponentBase : IStateComponent
	{
		public bool IsActive { get; set; }

		public virtual void OnEnterState(IState fromState = null)
		{
		}

		public virtual void OnExitState(IState toState = null)
		{
		}

		public virtual void UpdateComponent()
		{
		}

		public virtual void FixedUpdateComponent()
		{
		}

		public virtual void LateUpdateComponent()
		{
		}
	}
}
