// Stand-in for the Input System's InputActionRebindingExtensions (UnityEngine.InputSystem): binding overrides kept as data.
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public sealed class RebindingOperation : IDisposable
        {
            private static RebindingOperation s_Pending;

            private InputAction _action;
            private int _bindingIndex = -1;
            private Action<RebindingOperation> _onComplete;
            private Action<RebindingOperation> _onCancel;

            public InputAction action => _action;

            public bool started { get; private set; }

            public bool completed { get; private set; }

            public bool canceled { get; private set; }

            public RebindingOperation WithAction(InputAction action)
            {
                _action = action;
                return this;
            }

            public RebindingOperation WithTargetBinding(int bindingIndex)
            {
                _bindingIndex = bindingIndex;
                return this;
            }

            public RebindingOperation OnComplete(Action<RebindingOperation> callback)
            {
                _onComplete = callback;
                return this;
            }

            public RebindingOperation OnCancel(Action<RebindingOperation> callback)
            {
                _onCancel = callback;
                return this;
            }

            /// <summary>
            /// Unity's Start throws InvalidOperationException while the action is enabled and then
            /// listens to device input. Here no such check is made, and the operation finishes only
            /// through CompletePending or Cancel.
            /// </summary>
            public RebindingOperation Start()
            {
                if (started)
                {
                    return this;
                }

                if (_action == null)
                {
                    throw new InvalidOperationException("Rebinding operation has no action");
                }

                if (s_Pending != null && s_Pending != this)
                {
                    s_Pending.Cancel();
                }

                started = true;
                completed = false;
                canceled = false;
                s_Pending = this;
                return this;
            }

            public void Cancel()
            {
                if (!started || completed || canceled)
                {
                    return;
                }

                canceled = true;
                Finish();
                _onCancel?.Invoke(this);
            }

            public void Dispose()
            {
                if (s_Pending == this)
                {
                    s_Pending = null;
                }

                started = false;
            }

            internal static bool CompletePending(string controlPath)
            {
                RebindingOperation operation = s_Pending;
                if (operation == null)
                {
                    return false;
                }

                int index = operation._bindingIndex >= 0 ? operation._bindingIndex : 0;
                operation._action.ApplyBindingOverride(index, controlPath);
                operation.completed = true;
                operation.Finish();
                operation._onComplete?.Invoke(operation);
                return true;
            }

            private void Finish()
            {
                if (s_Pending == this)
                {
                    s_Pending = null;
                }
            }
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
        {
            var operation = new RebindingOperation().WithAction(action);
            if (bindingIndex >= 0)
            {
                operation.WithTargetBinding(bindingIndex);
            }

            return operation;
        }

        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            action.SetOverridePath(bindingIndex, path);
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex)
        {
            action.SetOverridePath(bindingIndex, null);
        }

        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            for (int i = 0; i < action.bindings.Count; i++)
            {
                if (action.bindings[i].hasOverrides)
                {
                    action.SetOverridePath(i, null);
                }
            }
        }

        public static void RemoveAllBindingOverrides(this IInputActionCollection2 actions)
        {
            foreach (InputAction action in actions)
            {
                action.RemoveAllBindingOverrides();
            }
        }

        public static string GetBindingDisplayString(this InputAction action, InputBinding.DisplayStringOptions options = default, string group = null)
        {
            var parts = new List<string>();
            for (int i = 0; i < action.bindings.Count; i++)
            {
                InputBinding binding = action.bindings[i];
                if (binding.isPartOfComposite || (group != null && !InGroup(binding, group)))
                {
                    continue;
                }

                string shown = action.GetBindingDisplayString(i, options);
                if (!string.IsNullOrEmpty(shown))
                {
                    parts.Add(shown);
                }
            }

            return string.Join(" | ", parts);
        }

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, InputBinding.DisplayStringOptions options = default)
        {
            return action.GetBindingDisplayString(bindingIndex, out _, out _, options);
        }

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, out string deviceLayoutName, out string controlPath, InputBinding.DisplayStringOptions options = default)
        {
            deviceLayoutName = null;
            controlPath = null;
            InputBinding binding = action.bindings[bindingIndex];
            if (!binding.isComposite)
            {
                string path = (options & InputBinding.DisplayStringOptions.IgnoreBindingOverrides) != 0 ? binding.path : binding.effectivePath;
                // Only DontOmitDevice and IgnoreBindingOverrides take effect here. Unity also
                // switches to long display names under DontUseShortDisplayNames and prefixes
                // interaction names unless DontIncludeInteractions is set.
                return BindingPathText.ToDisplay(path, out deviceLayoutName, out controlPath, (options & InputBinding.DisplayStringOptions.DontOmitDevice) != 0);
            }

            var parts = new List<string>();
            for (int i = bindingIndex + 1; i < action.bindings.Count && action.bindings[i].isPartOfComposite; i++)
            {
                parts.Add(action.bindings[i].ToDisplayString(options));
            }

            return string.Join("/", parts);
        }

        public static string SaveBindingOverridesAsJson(this IInputActionCollection2 actions)
        {
            var list = new JsonArray();
            foreach (InputAction action in actions)
            {
                for (int i = 0; i < action.bindings.Count; i++)
                {
                    InputBinding binding = action.bindings[i];
                    if (!binding.hasOverrides)
                    {
                        continue;
                    }

                    list.Add(new JsonObject
                    {
                        ["action"] = action.ToString(),
                        ["id"] = binding.id.ToString(),
                        ["path"] = binding.overridePath,
                        ["interactions"] = binding.interactions ?? string.Empty,
                        ["processors"] = binding.processors ?? string.Empty
                    });
                }
            }

            return new JsonObject { ["bindings"] = list }.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        public static void LoadBindingOverridesFromJson(this IInputActionCollection2 actions, string json, bool removeExisting = true)
        {
            if (removeExisting)
            {
                actions.RemoveAllBindingOverrides();
            }

            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            JsonNode root;
            try
            {
                root = JsonNode.Parse(json);
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("Binding overrides are not valid JSON: " + exception.Message, nameof(json));
            }

            if (!(root?["bindings"] is JsonArray list))
            {
                return;
            }

            foreach (JsonNode entry in list)
            {
                // The interactions and processors fields written by SaveBindingOverridesAsJson are
                // not read back here, whereas Unity restores them as interaction and processor
                // overrides.
                string id = (string)entry?["id"];
                string actionName = (string)entry?["action"];
                string path = (string)entry?["path"];
                ApplyLoadedOverride(actions, id, actionName, path);
            }
        }

        private static void ApplyLoadedOverride(IInputActionCollection2 actions, string id, string actionName, string path)
        {
            foreach (InputAction action in actions)
            {
                for (int i = 0; i < action.bindings.Count; i++)
                {
                    if (action.bindings[i].id.ToString() == id)
                    {
                        action.SetOverridePath(i, path);
                        return;
                    }
                }
            }

            InputAction named = actionName != null ? actions.FindAction(actionName) : null;
            if (named != null && named.bindings.Count > 0)
            {
                named.SetOverridePath(0, path);
            }
        }

        private static bool InGroup(InputBinding binding, string group)
        {
            if (string.IsNullOrEmpty(binding.groups))
            {
                return false;
            }

            foreach (string part in binding.groups.Split(';'))
            {
                if (string.Equals(part, group, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
