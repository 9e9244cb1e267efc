/*
 * Keeps a flat set of byte-numbered states made with the nested Builder, and does all of its work
 * inside Tick. Fire only records a trigger; the phase field (Entering, Active, Exiting) decides
 * what Advance does with it on the next step. The current node, the entered-behaviour count, the
 * pending trigger and the next state are shared between these steps. Dispose exits the current
 * state at once; a later Start begins again from the initial state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BAP.HFSM
{
    // A machine of byte-numbered states. Each state runs its behaviours and moves on along its declared
    // transitions when one of them fires a trigger. Tick advances it: behaviours still waiting on an
    // enter interceptor are entered, a fired trigger exits the state, and once the exit interceptors pass
    // the next state is entered. The first declared state is the initial one.
    public class StateMachine
    {
        /// <summary>
        /// IsRunning is false only in Idle, before the first Start, and in Stopped, after Dispose.
        /// Start works from either of these.
        /// </summary>
        private enum Phase
        {
            Idle,
            Entering,
            Active,
            Exiting,
            Stopped
        }

        private class StateNode
        {
            public byte Id;
            public readonly List<StateBehaviour> Behaviours = new List<StateBehaviour>();
            /// <summary>
            /// Maps a trigger id to a target state id. Builder.Transition overwrites an earlier
            /// entry for the same trigger.
            /// </summary>
            public readonly Dictionary<byte, byte> Transitions = new Dictionary<byte, byte>();
            /// <summary>
            /// There is one StateTrigger per state. Fire compares it by reference to reject
            /// triggers that come from other states.
            /// </summary>
            public StateTrigger Trigger;
        }

        private readonly Dictionary<byte, StateNode> _states = new Dictionary<byte, StateNode>();
        private byte _initialStateId;

        private StateNode _current;
        private Phase _phase = Phase.Idle;
        /// <summary>
        /// Counts how many of the current state's behaviours have had OnEnter called.
        /// ExitBehaviours exits exactly these, so a state left part-way through entering exits only
        /// the entered ones.
        /// </summary>
        private int _enteredCount;
        /// <summary>
        /// Set by Fire and consumed by BeginExit. Because Fire drops later triggers while one is
        /// pending, the first trigger fired wins.
        /// </summary>
        private byte? _pendingTrigger;
        private StateNode _nextState;
        /// <summary>
        /// Stops a Tick called from inside a behaviour callback from running Advance again. The
        /// outer Tick's loop picks up the changed state instead.
        /// </summary>
        private bool _ticking;

        /// <summary>
        /// Reports the initial state id until Start has entered a state.
        /// </summary>
        public byte CurrentStateId => _current != null ? _current.Id : _initialStateId;
        public bool IsRunning => _phase != Phase.Idle && _phase != Phase.Stopped;

        private StateMachine()
        {
        }

        public void Start()
        {
            if (IsRunning)
                return;

            // This fails only when no state was declared, because the first State call sets the
            // initial id.
            if (!_states.TryGetValue(_initialStateId, out StateNode initial))
            {
                Debug.LogError("[StateMachine] No states to start");
                return;
            }

            BeginEnter(initial);
            // Behaviours without interceptors are therefore entered during Start itself.
            Tick();
        }

        public void Tick()
        {
            if (!IsRunning || _ticking)
                return;

            _ticking = true;
            try
            {
                Advance();
            }
            finally
            {
                _ticking = false;
            }
        }

        // Leaves the current state (its exit interceptors are not waited for) and stops.
        public void Dispose()
        {
            if (!IsRunning)
                return;

            // Exit interceptors are not consulted here. In the Exiting phase the count is already
            // zero, so no behaviour is exited twice.
            ExitBehaviours(_current);
            _current.Trigger.ClearInterceptors();
            _pendingTrigger = null;
            _phase = Phase.Stopped;
        }

        internal void Fire(StateTrigger trigger, byte triggerId)
        {
            // Triggers held by any state other than the current one are dropped silently.
            if (_current == null || trigger != _current.Trigger)
                return;

            if (_phase != Phase.Entering && _phase != Phase.Active)
                return;

            if (_pendingTrigger.HasValue)
                return;

            if (!_current.Transitions.ContainsKey(triggerId))
            {
                Debug.LogWarning($"[StateMachine] State {_current.Id} has no transition for trigger {triggerId}");
                return;
            }

            // Only records the trigger; the transition happens in a later Advance step. If Fire
            // came from an OnEnter during Tick, that step can be later in the same Tick.
            _pendingTrigger = triggerId;
        }

        private void Advance()
        {
            // Bounded so that states which pass straight through cannot spin forever in one tick.
            for (int step = 0; step < 64; step++)
            {
                switch (_phase)
                {
                    case Phase.Entering:
                        if (!ContinueEnter())
                            return;
                        break;

                    case Phase.Active:
                        // Reading EnterBlocked also removes interceptors that now pass. An enter
                        // interceptor added after entering finished still holds the exit back.
                        if (!_pendingTrigger.HasValue || _current.Trigger.EnterBlocked)
                            return;
                        BeginExit();
                        break;

                    case Phase.Exiting:
                        // The state stays here, with its behaviours already exited, until every
                        // exit interceptor has returned true.
                        if (_current.Trigger.ExitBlocked)
                            return;
                        FinishExit();
                        break;

                    default:
                        return;
                }
            }
        }

        // Enters the behaviours one by one; stops at an unmet enter interceptor or a fired trigger.
        private bool ContinueEnter()
        {
            StateTrigger trigger = _current.Trigger;

            while (_phase == Phase.Entering && _enteredCount < _current.Behaviours.Count)
            {
                // A fired trigger stops entering, and the remaining behaviours are never entered.
                if (trigger.EnterBlocked || _pendingTrigger.HasValue)
                    break;

                StateBehaviour behaviour = _current.Behaviours[_enteredCount];
                _enteredCount++;
                behaviour.OnEnter();
            }

            // Returns false to halt Advance while an enter interceptor holds. Otherwise the state
            // becomes Active, even when a fired trigger cut entering short.
            if (_phase != Phase.Entering || trigger.EnterBlocked)
                return false;

            _phase = Phase.Active;
            return true;
        }

        private void BeginEnter(StateNode state)
        {
            _current = state;
            _enteredCount = 0;
            _pendingTrigger = null;
            // Interceptors left from an earlier visit to this state are discarded before any
            // behaviour enters.
            _current.Trigger.ClearInterceptors();
            _phase = Phase.Entering;
        }

        private void BeginExit()
        {
            byte triggerId = _pendingTrigger.Value;
            byte targetId = _current.Transitions[triggerId];

            // An unknown target drops the trigger and leaves the state Active, where a later Fire
            // can be accepted.
            if (!_states.TryGetValue(targetId, out _nextState))
            {
                Debug.LogError($"[StateMachine] Transition from state {_current.Id} on trigger {triggerId} leads to unknown state {targetId}");
                _pendingTrigger = null;
                return;
            }

            // The phase changes before the OnExit calls, so a Fire made from OnExit is ignored.
            _phase = Phase.Exiting;
            ExitBehaviours(_current);
        }

        private void FinishExit()
        {
            StateNode next = _nextState;
            _nextState = null;

            BeginEnter(next);
        }

        private void ExitBehaviours(StateNode state)
        {
            for (int i = _enteredCount - 1; i >= 0; i--)
                state.Behaviours[i].OnExit();

            _enteredCount = 0;
        }

        public class Builder
        {
            private readonly StateMachine _machine = new StateMachine();
            private StateNode _state;

            public Builder State(byte stateId)
            {
                if (_machine._states.ContainsKey(stateId))
                    throw new InvalidOperationException($"State {stateId} is declared twice");

                _state = new StateNode { Id = stateId };
                _state.Trigger = new StateTrigger(_machine, stateId);

                if (_machine._states.Count == 0)
                    _machine._initialStateId = stateId;

                _machine._states.Add(stateId, _state);
                return this;
            }

            public Builder Behaviour(StateBehaviour behaviour)
            {
                RequireState();
                if (behaviour == null)
                    throw new ArgumentNullException(nameof(behaviour));

                // Binds the behaviour to this state's trigger, so its Fire and interceptors act on
                // this state only.
                behaviour.Trigger = _state.Trigger;
                _state.Behaviours.Add(behaviour);
                return this;
            }

            public Builder Transition(byte trigger, byte toState)
            {
                RequireState();
                _state.Transitions[trigger] = toState;
                return this;
            }

            public StateMachine Build()
            {
                // Targets are checked only here, so a state may name a target that is declared
                // later.
                foreach (StateNode state in _machine._states.Values)
                {
                    foreach (KeyValuePair<byte, byte> transition in state.Transitions)
                    {
                        if (!_machine._states.ContainsKey(transition.Value))
                            throw new InvalidOperationException($"State {state.Id} has a transition to undeclared state {transition.Value}");
                    }
                }

                // Returns the builder's single machine instance; calling Build again returns that
                // same machine.
                return _machine;
            }

            private void RequireState()
            {
                if (_state == null)
                    throw new InvalidOperationException("Declare a State before its behaviours and transitions");
            }
        }
    }
}
