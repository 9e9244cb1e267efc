// Stand-in for the Input System's IInputActionCollection and IInputActionCollection2 (UnityEngine.InputSystem).
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// This stub omits Unity's bindingMask, devices and controlSchemes members.
    /// </summary>
    public interface IInputActionCollection : IEnumerable<InputAction>
    {
        bool Contains(InputAction action);

        void Enable();

        void Disable();
    }

    public interface IInputActionCollection2 : IInputActionCollection
    {
        InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false);
    }
}
