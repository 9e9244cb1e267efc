/*
 * Invokes the action given at construction on every update of its state, after the base hook; a
 * null action is ignored.
 */
using System;

namespace ZALVIFEN
{
    public class StateActionOnUpdateComponent : StateComponentBase
    {
        private readonly Action _action;

        public StateActionOnUpdateComponent(Action action)
        {
            _action = action;
        }

        public override void UpdateComponent()
        {
            base.UpdateComponent();

            _action?.Invoke();
        }
    }
}
