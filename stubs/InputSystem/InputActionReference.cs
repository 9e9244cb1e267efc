// Stand-in for the Input System's InputActionReference (UnityEngine.InputSystem).
namespace UnityEngine.InputSystem
{
    public class InputActionReference : ScriptableObject
    {
        private InputAction _action;

        public InputAction action => _action;

        public InputActionAsset asset => _action?.actionMap?.asset;

        public void Set(InputAction action)
        {
            _action = action;
            name = action?.ToString();
        }

        public void Set(InputActionAsset asset, string mapName, string actionName)
        {
            Set(asset.FindActionMap(mapName, true).FindAction(actionName, true));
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

        public static implicit operator InputAction(InputActionReference reference)
        {
            return reference?.action;
        }

        public override string ToString()
        {
            return _action != null ? _action.ToString() : base.ToString();
        }
    }
}
