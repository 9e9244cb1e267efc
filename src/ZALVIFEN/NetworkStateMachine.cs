using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
	/// <summary>
	/// States are keyed by their concrete type, so a machine holds at most one instance of each
	/// state class.
	/// </summary>
	public abstract class NetworkStateMachine<T> : NetworkBehaviour where T : class, IState
	{
		protected readonly Dictionary<Type, T> states = new Dictionary<Type, T>();
		protected T currentState;

		private readonly Queue<T> _pendingTransitions = new Queue<T>();
		private bool _statesInitialized;
		private bool _isPaused;

		public event Action<T, T> OnStateChange;

		public T CurrentState => currentState;
		public bool machineStarted { get; private set; }
		public bool IsPaused => _isPaused;

		protected virtual bool RequiresStateIds => false;

		protected virtual void Awake()
		{
			InitializeStates();
		}

		protected abstract T GetInitialState();

		protected virtual void OnInitializeCustomStates()
		{
		}

		private void InitializeStates()
		{
			// Awake and StartMachine both call this, and the guard keeps registration to a single
			// pass.
			if (_statesInitialized)
				return;

			_statesInitialized = true;

			// Includes inactive children, so disabled state objects are registered too.
			foreach (T state in GetComponentsInChildren<T>(true))
			{
				if (OwnsState(state))
					RegisterState(state);
			}

			// Code-built states are registered after child components. One whose type is already
			// present is rejected as a duplicate.
			OnInitializeCustomStates();
		}

		// A state under another machine nested in this one (a pawn's controller and view under a fetch) is that machine's.
		private bool OwnsState(T state)
		{
			// Parents are walked from the state's own object upward, so the nearest state machine
			// decides ownership. A state with no machine above it is accepted.
			foreach (NetworkBehaviour behaviour in ((Component)(object)state).GetComponentsInParent<NetworkBehaviour>(true))
			{
				for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
				{
					// Walks the base types because concrete machines close the generic type, and
					// only its generic definition is comparable.
					if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(NetworkStateMachine<>))
						return behaviour == this;
				}
			}
			return true;
		}

		public void RegisterState<TState>(TState state) where TState : T
		{
			if (state == null)
			{
				Debug.LogError($"[{GetType().Name}] Tried to register a null state");
				return;
			}

			Type stateType = state.GetType();
			if (states.ContainsKey(stateType))
			{
				Debug.LogWarning($"[{GetType().Name}] State already registered: {stateType.Name}");
				return;
			}

			// An id of 0 means the type is unmapped. This is logged, but the state is still
			// registered.
			if (RequiresStateIds && StateMapping.GetStateId(stateType) == 0)
				Debug.LogError($"[{GetType().Name}] State has no state id: {stateType.Name}");

			if (!state.Initialize(this))
			{
				Debug.LogError($"[{GetType().Name}] State failed to initialize: {stateType.Name}");
				return;
			}

			states.Add(stateType, state);
		}

		public TState GetState<TState>() where TState : class, T
		{
			// An exact type match wins. Otherwise the first assignable state is returned, in
			// dictionary enumeration order.
			if (states.TryGetValue(typeof(TState), out T state))
				return state as TState;

			foreach (T registered in states.Values)
			{
				if (registered is TState match)
					return match;
			}

			return null;
		}

		public T GetState(Type stateType)
		{
			if (stateType == null)
				return null;

			if (states.TryGetValue(stateType, out T state))
				return state;

			foreach (T registered in states.Values)
			{
				if (stateType.IsInstanceOfType(registered))
					return registered;
			}

			return null;
		}

		public T GetState(byte stateId)
		{
			return GetState(StateMapping.GetStateType(stateId));
		}

		// The state of this machine that is linked (by LinkedStateAttribute, either way) to a state type of another machine.
		public T GetLinkedState(Type otherStateType)
		{
			if (otherStateType == null)
				return null;

			// First looks for links declared on the other machine's type. Then it looks for links
			// declared on this machine's states, matched by assignability.
			foreach (Type linkedType in LinkedStateAttribute.GetLinkedTypes(otherStateType))
			{
				T state = GetState(linkedType);
				if (state != null)
					return state;
			}

			foreach (KeyValuePair<Type, T> pair in states)
			{
				foreach (Type linkedType in LinkedStateAttribute.GetLinkedTypes(pair.Key))
				{
					if (linkedType.IsAssignableFrom(otherStateType))
						return pair.Value;
				}
			}

			return null;
		}

		public virtual void StartMachine()
		{
			if (machineStarted)
				return;

			InitializeStates();
			machineStarted = true;

			T initialState = GetInitialState();
			// The initial state is entered directly, without IsEnabled or CheckEnterTransition.
			if (initialState != null)
				ChangeState(initialState);
		}

		public void Pause()
		{
			// Pausing halts updates only. Queued transitions are kept, and ForceTransition still
			// changes state while paused.
			_isPaused = true;
		}

		public void Resume()
		{
			_isPaused = false;
		}

		public void EnqueueTransition<TState>() where TState : class, T
		{
			T state = GetState<TState>();
			if (state == null)
			{
				Debug.LogWarning($"[{GetType().Name}] No state registered for transition: {typeof(TState).Name}");
				return;
			}

			_pendingTransitions.Enqueue(state);
		}

		public virtual void ForceTransition(T newState)
		{
			if (newState == null)
				return;

			// Skips IsEnabled and CheckEnterTransition and drops any queued transitions.
			_pendingTransitions.Clear();
			ChangeState(newState);
		}

		public void ForceTransition<TState>() where TState : class, T
		{
			T state = GetState<TState>();
			if (state == null)
			{
				Debug.LogWarning($"[{GetType().Name}] No state registered for transition: {typeof(TState).Name}");
				return;
			}

			ForceTransition(state);
		}

		public void ClearTransitions()
		{
			_pendingTransitions.Clear();
		}

		public virtual void UpdateMachine()
		{
			if (!machineStarted || _isPaused)
				return;

			// Transitions queued during an update take effect at the start of the next
			// UpdateMachine call.
			ApplyPendingTransitions();

			if (currentState == null)
				return;

			currentState.PreUpdateState();
			currentState.CheckExitTransition();
			currentState.UpdateState();
			currentState.PostUpdateState();
		}

		public virtual void FixedUpdateMachine()
		{
			if (!machineStarted || _isPaused || currentState == null)
				return;

			currentState.FixedUpdateState();
		}

		public virtual void LateUpdateMachine()
		{
			if (!machineStarted || _isPaused || currentState == null)
				return;

			currentState.LateUpdateState();
		}

		// The first queued state that accepts the transition wins; the rest of the queue is dropped.
		private void ApplyPendingTransitions()
		{
			while (_pendingTransitions.Count > 0)
			{
				T candidate = _pendingTransitions.Dequeue();
				// A rejected candidate is discarded, not requeued.
				if (!candidate.IsEnabled || !candidate.CheckEnterTransition(currentState))
					continue;

				_pendingTransitions.Clear();
				ChangeState(candidate);
				return;
			}
		}

		private void ChangeState(T newState)
		{
			T previousState = currentState;

			// On the first entry there is no previous state, so EnterState receives null.
			if (previousState != null)
				previousState.ExitState(newState);

			currentState = newState;
			newState.EnterState(previousState);

			// Fires after the new state has entered. Moving to the same state runs its Exit then
			// Enter.
			OnStateChange?.Invoke(previousState, newState);
		}
	}
}
