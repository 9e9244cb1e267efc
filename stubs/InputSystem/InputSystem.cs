// Stand-in for the Input System's InputSystem (UnityEngine.InputSystem), with the stand-in-only entry points the host uses as the player's devices.
// Like Unity's input update, what the host sends is queued and reaches the actions at the start of the next frame (PlayerLoop.EarlyUpdate).
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        internal const float ButtonPressPoint = 0.5f;

        private static readonly List<InputAction> s_EnabledActions = new List<InputAction>();
        private static readonly List<Action> s_Queued = new List<Action>();

        public static event Action<object, InputActionChange> onActionChange;

        static InputSystem()
        {
            PlayerLoop.EarlyUpdate += ProcessQueued;
            PlayerLoop.Resetting += s_Queued.Clear;
        }

        internal static int CurrentFrame => Time.frameCount;

        // Stand-in only: presses every enabled action called actionName ("Action" or "Map/Action") with the value 1 next frame:
        // started (if not in progress), then performed. Returns how many enabled actions have that name now.
        public static int Press(string actionName)
        {
            return Queue(actionName, action => action.HostPress(1f));
        }

        // Stand-in only: releases every enabled action called actionName next frame: canceled. Returns how many enabled actions have that name now.
        public static int Release(string actionName)
        {
            return Queue(actionName, action => action.HostRelease());
        }

        // Stand-in only: sets the value (float, bool, Vector2, ...) of every enabled action called actionName next frame.
        // A non-zero value gives started (if not in progress) and performed; zero or null gives canceled.
        // Returns how many enabled actions have that name now.
        public static int SetValue(string actionName, object value)
        {
            return Queue(actionName, action => action.HostSetValue(value));
        }

        // Stand-in only: presses (true) or releases (false) the keyboard key of controlPath ("<Keyboard>/space") next frame. An interactive
        // rebind waiting for a control takes the press and binds it; otherwise every enabled action bound to the key is pressed or released.
        public static void SetKey(string controlPath, bool pressed)
        {
            s_Queued.Add(() =>
            {
                if (!pressed || !InputActionRebindingExtensions.RebindingOperation.CompletePending(controlPath))
                {
                    Drive(action => action.BoundTo(controlPath), action => { if (pressed) action.HostPress(1f); else action.HostRelease(); });
                }
            });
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

        private static int Queue(string actionName, Action<InputAction> drive)
        {
            s_Queued.Add(() => Drive(action => action.Matches(actionName), drive));
            int matching = 0;
            foreach (InputAction action in s_EnabledActions)
            {
                if (action.Matches(actionName))
                {
                    matching++;
                }
            }

            return matching;
        }

        private static void Drive(Func<InputAction, bool> which, Action<InputAction> drive)
        {
            foreach (InputAction action in s_EnabledActions.ToArray())
            {
                if (action.enabled && which(action))
                {
                    drive(action);
                }
            }
        }

        private static void ProcessQueued()
        {
            Action[] queued = s_Queued.ToArray();
            s_Queued.Clear();
            foreach (Action drive in queued)
            {
                drive();
            }
        }
    }
}
