/*
 * Base for states that keep a list of components and pass the machine's lifecycle calls on to
 * them. Entering a state activates every component and calls its enter hook. Update, fixed update
 * and late update reach only active components. Exiting notifies the active ones and then
 * deactivates all of them. Initialization, the transition checks and the pre- and post-update
 * calls are hooks that subclasses can override, and the enabled flag is only stored here.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
	public abstract class ClassState : IState
	{
		protected List<IStateComponent> stateComponents = new List<IStateComponent>();
		private bool isEnabled = true;

		public bool IsEnabled => isEnabled;

		public IReadOnlyList<IStateComponent> Components => stateComponents.AsReadOnly();

		public virtual bool Initialize<T>(T stateMachine) where T : MonoBehaviour
		{
			return true;
		}

		public ClassState AddComponent(IStateComponent component)
		{
			// Contains uses the component's equality, so adding a component that is already in the
			// list only logs a warning and keeps a single entry.
			if (stateComponents.Contains(component))
				Debug.LogWarning("Component already added: " + component.GetType().Name);
			else
				stateComponents.Add(component);

			// Returns the state itself so several AddComponent calls can be chained.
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
				// Only components that were active get the exit hook, but every component ends up
				// inactive.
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
			// Components that are still active get one last exit call with null as the target
			// state before the list is emptied.
			foreach (IStateComponent component in stateComponents)
			{
				if (component.IsActive)
					component.OnExitState(null);
			}

			stateComponents.Clear();
		}

		public virtual void Enable()
		{
			isEnabled = true;
		}

		public virtual void Disable()
		{
			isEnabled = false;
		}
	}
}
