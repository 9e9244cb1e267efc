using System;
using UnityEngine;

namespace BAP.HFSM
{
    // Runs an action on each active component of the type in the loaded scenes when the state is left.
    public class ComponentActionOnExit<T> : StateBehaviour where T : Component
    {
        private readonly Action<StateTrigger, T> _action;

        public ComponentActionOnExit(Action<T> action)
        {
            _action = action != null ? (_, component) => action(component) : null;
        }

        public ComponentActionOnExit(Action<StateTrigger, T> action)
        {
            _action = action;
        }

        public override void OnExit()
        {
            ComponentAction.Run(Trigger, _action, "exit");
        }
    }
}
