// Stand-in for the Input System's InputActionAsset (UnityEngine.InputSystem).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputActionAsset : ScriptableObject, IInputActionCollection2
    {
        internal readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(_maps.ToArray());

        public bool enabled
        {
            get
            {
                foreach (InputActionMap map in _maps)
                {
                    if (map.enabled)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            foreach (InputActionMap map in _maps)
            {
                if (string.Equals(map.name, nameOrId, StringComparison.OrdinalIgnoreCase) || map.id.ToString() == nameOrId?.Trim('{', '}'))
                {
                    return map;
                }
            }

            if (throwIfNotFound)
            {
                throw new ArgumentException($"No action map '{nameOrId}' in asset '{name}'", nameof(nameOrId));
            }

            return null;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            if (slash > 0)
            {
                found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            }
            else if (actionNameOrId != null)
            {
                foreach (InputActionMap map in _maps)
                {
                    found = map.FindAction(actionNameOrId);
                    if (found != null)
                    {
                        break;
                    }
                }
            }

            if (found == null && throwIfNotFound)
            {
                throw new ArgumentException($"No action '{actionNameOrId}' in asset '{name}'", nameof(actionNameOrId));
            }

            return found;
        }

        public bool Contains(InputAction action)
        {
            return action?.actionMap != null && action.actionMap.asset == this;
        }

        public void Enable()
        {
            foreach (InputActionMap map in _maps.ToArray())
            {
                map.Enable();
            }
        }

        public void Disable()
        {
            foreach (InputActionMap map in _maps.ToArray())
            {
                map.Disable();
            }
        }

        public IEnumerator<InputAction> GetEnumerator()
        {
            foreach (InputActionMap map in _maps.ToArray())
            {
                foreach (InputAction action in map.actions)
                {
                    yield return action;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
