// Stand-in for the Input System's InputActionSetupExtensions (UnityEngine.InputSystem): builds assets, maps, actions and bindings in code.
using System;

namespace UnityEngine.InputSystem
{
    public static class InputActionSetupExtensions
    {
        public struct BindingSyntax
        {
            private readonly InputAction _action;
            private readonly int _bindingIndex;

            internal BindingSyntax(InputAction action, int bindingIndex)
            {
                _action = action;
                _bindingIndex = bindingIndex;
            }

            public BindingSyntax WithGroup(string group)
            {
                ref InputBinding binding = ref _action._bindings[_bindingIndex];
                binding.groups = string.IsNullOrEmpty(binding.groups) ? group : binding.groups + ";" + group;
                return this;
            }
        }

        public struct CompositeSyntax
        {
            private readonly InputAction _action;

            internal CompositeSyntax(InputAction action)
            {
                _action = action;
            }

            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                _action.AddBindingInternal(new InputBinding(binding, _action.name, groups, processors, name: name) { isPartOfComposite = true });
                return this;
            }
        }

        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            if (asset.FindActionMap(name) != null)
            {
                throw new InvalidOperationException($"Asset '{asset.name}' already has a map called '{name}'");
            }

            var map = new InputActionMap(name) { _asset = asset };
            asset._maps.Add(map);
            return map;
        }

        /// <summary>
        /// expectedControlLayout is ignored here, whereas Unity sets it as the new action's
        /// expected control type.
        /// </summary>
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            var action = new InputAction(name, type);
            map.AddActionInternal(action);
            if (binding != null)
            {
                action.AddBindingInternal(new InputBinding(binding, name, groups, processors, interactions));
            }

            return action;
        }

        public static BindingSyntax AddBinding(this InputAction action, string path, string interactions = null, string processors = null, string groups = null)
        {
            int index = action.AddBindingInternal(new InputBinding(path, action.name, groups, processors, interactions));
            return new BindingSyntax(action, index);
        }

        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite, string interactions = null, string processors = null)
        {
            action.AddBindingInternal(new InputBinding(composite, action.name, processors: processors, interactions: interactions, name: composite) { isComposite = true });
            return new CompositeSyntax(action);
        }
    }
}
