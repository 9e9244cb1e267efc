/*
 * Each time the state is entered, finds every component of type T and hands each one, with the
 * state's trigger, to the action. The shared Run helper also serves the exit variant.
 */
using System;
using UnityEngine;

namespace BAP.HFSM
{
    // Runs an action on each active component of the type in the loaded scenes when the state is entered.
    public class ComponentActionOnEnter<T> : StateBehaviour where T : Component
    {
        private readonly Action<StateTrigger, T> _action;

        public ComponentActionOnEnter(Action<T> action)
        {
            _action = action != null ? (_, component) => action(component) : null;
        }

        public ComponentActionOnEnter(Action<StateTrigger, T> action)
        {
            _action = action;
        }

        public override void OnEnter()
        {
            ComponentAction.Run(Trigger, _action, "enter");
        }
    }

    internal static class ComponentAction
    {
        public static void Run<T>(StateTrigger trigger, Action<StateTrigger, T> action, string when) where T : Component
        {
            if (action == null)
                return;

            // The search runs on every call, so components created after the machine was built are
            // still reached. The order is unspecified because sorting is off.
            T[] components = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
            // An empty search is only logged as a warning, and the action is not called.
            if (components.Length == 0)
            {
                Debug.LogWarning($"[StateMachine] No {typeof(T).Name} found to run on state {when}");
                return;
            }

            foreach (T component in components)
                action(trigger, component);
        }
    }
}
