/*
 * Forwards its machine's enter, exit and per-frame calls to a list of state components. Entering
 * marks every component active and exiting marks every one inactive; the update, fixed and late
 * passes reach only active ones. Subclasses override the hooks, the transition checks and
 * Initialize, which by default accept everything. The enabled flag is only stored and reported
 * here.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
	// A state that lives on a GameObject under its machine, so it can hold serialized settings.
	public abstract class BehaviourState : MonoBehaviour, IState
	{
		protected List<IStateComponent> stateComponents = new List<IStateComponent>();
		private bool _isEnabled = true;

		public bool IsEnabled => _isEnabled;

		public IReadOnlyList<IStateComponent> Components => stateComponents.AsReadOnly();

		protected virtual void Awake()
		{
		}

		public virtual bool Initialize<T>(T stateMachine) where T : MonoBehaviour
		{
			return true;
		}

		public BehaviourState AddComponent(IStateComponent component)
		{
			if (component == null)
				return this;

			// A duplicate gets a warning instead of a second entry, so each component is called
			// once per pass. Returning this lets adds be chained.
			if (stateComponents.Contains(component))
				Debug.LogWarning("Component already added: " + component.GetType().Name);
			else
				stateComponents.Add(component);

			return this;
		}

		public virtual void EnterState(IState fromState)
		{
			foreach (IStateComponent component in stateComponents)
			{
				component.IsActive = true;
				component.OnEnterState(fromState);
			}
		}

		public virtual void ExitState(IState toState)
		{
			foreach (IStateComponent component in stateComponents)
			{
				// Only components still active get OnExitState, but every one ends inactive.
				if (component.IsActive)
					component.OnExitState(toState);

				component.IsActive = false;
			}
		}

		public virtual void PreUpdateState()
		{
		}

		public virtual void UpdateState()
		{
			foreach (IStateComponent component in stateComponents)
			{
				if (component.IsActive)
					component.UpdateComponent();
			}
		}

		public virtual void PostUpdateState()
		{
		}

		public virtual void FixedUpdateState()
		{
			foreach (IStateComponent component in stateComponents)
			{
				if (component.IsActive)
					component.FixedUpdateComponent();
			}
		}

		public virtual void LateUpdateState()
		{
			foreach (IStateComponent component in stateComponents)
			{
				if (component.IsActive)
					component.LateUpdateComponent();
			}
		}

		public virtual void CheckExitTransition()
		{
		}

		public virtual bool CheckEnterTransition(IState fromState)
		{
			return true;
		}

		protected virtual void OnDestroy()
		{
			// Destruction counts as an exit to no state: components still active get OnExitState
			// with null before the list is emptied.
			foreach (IStateComponent component in stateComponents)
			{
				if (component.IsActive)
					component.OnExitState(null);
			}

			stateComponents.Clear();
		}

		public virtual void Enable()
		{
			_isEnabled = true;
		}

		public virtual void Disable()
		{
			_isEnabled = false;
		}
	}
}
