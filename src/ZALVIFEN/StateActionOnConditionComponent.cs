/*
 * Takes a predicate and an action at construction and tests the predicate from UpdateComponent, so
 * the action can fire on many consecutive updates rather than once. A null predicate means the
 * action never runs.
 */
using System;

namespace ZALVIFEN
{
    // Runs its action on every update in which the condition holds.
    public class StateActionOnConditionComponent : StateComponentBase
    {
        private readonly Func<bool> _condition;
        private readonly Action _action;

        public StateActionOnConditionComponent(Func<bool> condition, Action action)
        {
            _condition = condition;
            _action = action;
        }

        public override void UpdateComponent()
        {
            base.UpdateComponent();

            if (_condition != null && _condition())
                _action?.Invoke();
        }
    }
}
