/*
 * Runs a given action, with or without the state's trigger, each time the state is entered; a null
 * action does nothing.
 */
using System;

namespace BAP.HFSM
{
    public class ActionOnEnter : StateBehaviour
    {
        private readonly Action<StateTrigger> _action;

        public ActionOnEnter(Action action)
        {
            _action = action != null ? _ => action() : null;
        }

        public ActionOnEnter(Action<StateTrigger> action)
        {
            _action = action;
        }

        public override void OnEnter()
        {
            _action?.Invoke(Trigger);
        }
    }
}
