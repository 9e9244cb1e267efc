using System;

namespace ZALVIFEN
{
    // Passes straight on: requests its transition as soon as the state is entered.
    public class StateTransitionComponent : StateComponentBase
    {
        private readonly Action _transition;

        public StateTransitionComponent(Action transition)
        {
            _transition = transition;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            // This fires while the state is still being entered. A null action does nothing.
            _transition?.Invoke();
        }
    }
}
