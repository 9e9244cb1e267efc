using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZALVIFEN
{
    // Ties a game input target to the action of the input actions asset that performs it.
    [Serializable]
    public class InputMapping
    {
        [SerializeField] private InputTarget _target;
        [SerializeField] private InputActionReference _action;

        public InputTarget Target => _target;
        /// <summary>
        /// Null when no action reference is assigned, so callers must check before reading or
        /// enabling the action.
        /// </summary>
        public InputAction Action => _action != null ? _action.action : null;

        public InputMapping(InputTarget target, InputActionReference action)
        {
            _target = target;
            _action = action;
        }
    }
}
