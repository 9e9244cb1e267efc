/*
 * Invokes the action given at construction once each time its state is exited, after the base
 * hook; a null action is ignored.
 */
using System;

namespace ZALVIFEN
{
    public class StateActionOnExitComponent : StateComponentBase
    {
        private readonly Action _action;

        public StateActionOnExitComponent(Action action)
        {
            _action = action;
        }

        public override void OnExitState(IState toState = null)
        {
            base.OnExitState(toState);

            _action?.Invoke();
        }
    }
}
