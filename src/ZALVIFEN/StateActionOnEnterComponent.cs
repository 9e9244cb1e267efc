/*
 * Invokes the action given at construction once each time its state is entered, after the base
 * hook; a null action is ignored.
 */
using System;

namespace ZALVIFEN
{
    public class StateActionOnEnterComponent : StateComponentBase
    {
        private readonly Action _action;

        public StateActionOnEnterComponent(Action action)
        {
            _action = action;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            _action?.Invoke();
        }
    }
}
