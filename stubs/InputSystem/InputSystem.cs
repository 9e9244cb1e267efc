// Stand-in for the Input System's InputSystem (UnityEngine.InputSystem), with the stand-in-only entry points the host uses as the player's devices.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        internal const float ButtonPressPoint = 0.5f;

        private static readonly List<InputAction> s_EnabledActions = new List<InputAction>();

        public static event Action<object, InputActionChange> onActionChange;

        internal static int CurrentFrame => Time.frameCount;

        // Stand-in only: presses every enabled action called actionName ("Action" or "Map/Action") with the value 1:
        // fires started (if not in progress) and performed. Returns how many actions it reached.
        public static int Press(string actionName)
        {
            return Drive(actionName, action => action.HostPress(1f));
        }

        // Stand-in only: releases every enabled action called actionName: fires canceled. Returns how many actions it reached.
        public static int Release(string actionName)
        {
            return Drive(actionName, action => action.HostRelease());
        }

        // Stand-in only: sets the value of every enabled action called actionName (float, bool, Vector2, ...).
        // A non-zero value fires started (if not in progress) and performed; zero or null fires canceled. Returns how many actions it reached.
        public static int SetValue(string actionName, object value)
        {
            return Drive(actionName, action => action.HostSetValue(value));
        }

        // Stand-in only: finishes the interactive rebind in progress by binding it to controlPath (e.g. "<Keyboard>/f"). Returns false if none is waiting.
        public static bool CompleteRebind(string controlPath)
        {
            return InputActionRebindingExtensions.RebindingOperation.CompletePending(controlPath);
        }

        // Stand-in only: cancels the interactive rebind in progress. Returns false if none is waiting.
        public static bool CancelRebind()
        {
            return InputActionRebindingExtensions.RebindingOperation.CancelPending();
        }

        internal static void Register(InputAction action)
        {
            if (!s_EnabledActions.Contains(action))
            {
                s_EnabledActions.Add(action);
            }
        }

        internal static void Unregister(InputAction action)
        {
            s_EnabledActions.Remove(action);
        }

        internal static void NotifyChange(object actionOrMapOrAsset, InputActionChange change)
        {
            onActionChange?.Invoke(actionOrMapOrAsset, change);
        }

        private static int Drive(string actionName, Action<InputAction> drive)
        {
            int reached = 0;
            foreach (InputAction action in s_EnabledActions.ToArray())
            {
                if (action.enabled && action.Matches(actionName))
                {
                    drive(action);
                    reached++;
                }
            }

            return reached;
        }
    }
}
