// Stand-in for the Input System's InputActionMap (UnityEngine.InputSystem).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    [Serializable]
    public sealed class InputActionMap : IInputActionCollection2
    {
        [SerializeField]
        private string m_Name;

        [SerializeField]
        private string m_Id;

        internal readonly List<InputAction> _actions = new List<InputAction>();
        internal InputActionAsset _asset;

        public InputActionMap(string name = null)
        {
            m_Name = name;
            m_Id = Guid.NewGuid().ToString();
        }

        public string name => m_Name;

        public Guid id => new Guid(m_Id);

        public InputActionAsset asset => _asset;

        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(_actions.ToArray());

        public bool enabled
        {
            get
            {
                foreach (InputAction action in _actions)
                {
                    if (action.enabled)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (InputAction action in _actions)
            {
                if (string.Equals(action.name, actionNameOrId, StringComparison.OrdinalIgnoreCase) || action.id.ToString() == actionNameOrId?.Trim('{', '}'))
                {
                    return action;
                }
            }

            if (throwIfNotFound)
            {
                throw new ArgumentException($"No action '{actionNameOrId}' in map '{m_Name}'", nameof(actionNameOrId));
            }

            return null;
        }

        public bool Contains(InputAction action)
        {
            return action != null && action.actionMap == this;
        }

        public void Enable()
        {
            bool wasEnabled = enabled;
            foreach (InputAction action in _actions.ToArray())
            {
                action.Enable();
            }

            if (!wasEnabled && _actions.Count > 0)
            {
                InputSystem.NotifyChange(this, InputActionChange.ActionMapEnabled);
            }
        }

        public void Disable()
        {
            bool wasEnabled = enabled;
            foreach (InputAction action in _actions.ToArray())
            {
                action.Disable();
            }

            if (wasEnabled)
            {
                InputSystem.NotifyChange(this, InputActionChange.ActionMapDisabled);
            }
        }

        public IEnumerator<InputAction> GetEnumerator()
        {
            return new List<InputAction>(_actions).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            return _asset != null ? _asset.name + ":" + m_Name : m_Name;
        }

        internal InputAction AddActionInternal(InputAction action)
        {
            if (FindAction(action.name) != null)
            {
                throw new InvalidOperationException($"Map '{m_Name}' already has an action called '{action.name}'");
            }

            action._map = this;
            _actions.Add(action);
            return action;
        }
    }
}
