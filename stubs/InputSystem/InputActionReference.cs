// Stand-in for the Input System's InputActionReference (UnityEngine.InputSystem).
namespace UnityEngine.InputSystem
{
    public class InputActionReference : ScriptableObject
    {
        private InputAction _action;

        public InputAction action => _action;

        /// <summary>
        /// Any action is accepted here; the Input System's Set throws unless the action belongs to
        /// an asset.
        /// </summary>
        public void Set(InputAction action)
        {
            _action = action;
            name = action?.ToString();
        }

        public static InputActionReference Create(InputAction action)
        {
            if (action == null)
            {
                return null;
            }

            var reference = CreateInstance<InputActionReference>();
            reference.Set(action);
            return reference;
        }

        public override string ToString()
        {
            return _action != null ? _action.ToString() : base.ToString();
        }
    }
}
