/*
 * Keeps one live InputManager. Awake sets the static Instance, registers it as a service, enables
 * the actions and sets the cursor; any later copy destroys itself. Gameplay reads actions through
 * properties that turn an InputTarget into a mapping, which is cached after the first lookup.
 * Menus join the focus stack to take the input and cursor from gameplay, and leave it to hand them
 * back; LookInput is gated on that stack and on IsInputLocked. The binding helpers pick a binding
 * for the current mode and turn it into prompt text and an optional gamepad icon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZALVIFEN
{
    // Owns the game's input actions: which action serves each input target, the input mode (keyboard and
    // mouse or gamepad), and the focus stack of menus and wheels that take the input away from gameplay.
    [DefaultExecutionOrder(-450)]
    public class InputManager : MonoBehaviour
    {
        [Serializable]
        public class InputIcon
        {
            public string controlPath;
            public Sprite icon;
        }

        [Header("Actions")]
        [SerializeField] private InputActionAsset _inputActions;
        /// <summary>
        /// Explicit mappings. A target that is not listed here falls back to an action with the
        /// same name in the asset.
        /// </summary>
        [SerializeField] private InputMapping[] _inputMappings = new InputMapping[0];

        [Header("Control Schemes")]
        [SerializeField] private InputMode _startInputMode = InputMode.KBM;
        /// <summary>
        /// These are compared, ignoring case, against each binding's semicolon-separated groups, so
        /// they must match the asset's control scheme names.
        /// </summary>
        [SerializeField] private string _keyboardMouseGroup = "Keyboard&Mouse";
        [SerializeField] private string _gamepadGroup = "Gamepad";
        /// <summary>
        /// Matched, ignoring case, against a binding's effective path, so an override can change
        /// which icon is shown.
        /// </summary>
        [SerializeField] private InputIcon[] _gamepadIcons = new InputIcon[0];

        [Header("Look")]
        [SerializeField] private float _lookSensitivity = 1f;

        /// <summary>
        /// Each owner appears only once. Only whether the list is empty matters, which is what
        /// HasFocus reports.
        /// </summary>
        private readonly List<object> _inputFocusStack = new List<object>();
        /// <summary>
        /// Filled on demand. A target with no mapping is never cached, so it is searched again on
        /// every call.
        /// </summary>
        private readonly Dictionary<InputTarget, InputMapping> _mappingsByTarget = new Dictionary<InputTarget, InputMapping>();

        public static InputManager Instance { get; private set; }

        public InputMode InputMode { get; private set; }
        public bool HasFocus => _inputFocusStack.Count == 0;
        public bool IsInputLocked { get; set; }
        public bool ToggleSprint { get; set; }
        public bool ToggleCrouch { get; set; }
        public bool InputInverted { get; set; }
        public bool VerticalLookInverted { get; set; }
        public float LookSensitivity => _lookSensitivity;

        public InputAction MoveAction => GetActionByInputTarget(InputTarget.Move);
        public InputAction LookAction => GetActionByInputTarget(InputTarget.Look);
        public InputAction FireAction => GetActionByInputTarget(InputTarget.Fire);
        public InputAction UseAction => GetActionByInputTarget(InputTarget.Use);
        public InputAction SubmitAction => GetActionByInputTarget(InputTarget.Submit);
        public InputAction CancelAction => GetActionByInputTarget(InputTarget.Cancel);
        public InputAction UIClearAction => GetActionByInputTarget(InputTarget.UIClear);
        public InputAction PreviousAction => GetActionByInputTarget(InputTarget.Previous);
        public InputAction NextAction => GetActionByInputTarget(InputTarget.Next);
        public InputAction PushToTalkAction => GetActionByInputTarget(InputTarget.PushToTalk);

        // The look delta for this frame, scaled by the look sensitivity; nothing while a menu has the focus.
        public Vector2 LookInput
        {
            get
            {
                InputAction look = LookAction;
                if (look == null || !HasFocus || IsInputLocked)
                    return Vector2.zero;

                return look.ReadValue<Vector2>() * _lookSensitivity;
            }
        }

        private void Awake()
        {
            // A duplicate destroys its whole GameObject, and the first instance stays.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            Service.Register(this);

            InputMode = _startInputMode;

            // The asset is enabled first; then each mapped action is enabled too, covering any
            // action that is still disabled.
            if (_inputActions != null)
                _inputActions.Enable();

            foreach (InputMapping mapping in _inputMappings)
            {
                if (mapping?.Action != null && !mapping.Action.enabled)
                    mapping.Action.Enable();
            }

            // At startup the focus stack is empty, so this locks and hides the cursor.
            UpdateCursorState();
        }

        private void Start()
        {
            // Done in Start, after the scene's Awake calls, so the UI manager's Instance can be
            // set by then. The starting mode is sent here because SetInputMode ignores a mode that
            // has not changed.
            if (UIManager.Instance != null)
                UIManager.Instance.OnInputModeChanged(InputMode);
        }

        private void OnDestroy()
        {
            // Only the live instance tears down, so destroying a duplicate leaves the actions and
            // Instance alone.
            if (Instance != this)
                return;

            if (_inputActions != null)
                _inputActions.Disable();

            Instance = null;
        }

        public void SetInputMode(InputMode inputMode)
        {
            // Returns early when the mode is unchanged, so the UI is only told about real
            // switches.
            if (InputMode == inputMode)
                return;

            InputMode = inputMode;

            if (UIManager.Instance != null)
                UIManager.Instance.OnInputModeChanged(inputMode);
        }

        public void SetLookSensitivity(float sensitivity)
        {
            // A negative value is clamped to 0, which makes LookInput always zero.
            _lookSensitivity = Mathf.Max(0f, sensitivity);
        }

        #region Focus
        public void AddToInputFocusStack(object owner)
        {
            // Null and repeated owners are ignored, so one Remove undoes an owner's Add.
            if (owner == null || _inputFocusStack.Contains(owner))
                return;

            _inputFocusStack.Add(owner);
            UpdateCursorState();
        }

        public void RemoveFromInputFocusStack(object owner)
        {
            // Removing an owner that is not on the stack leaves the cursor untouched.
            if (!_inputFocusStack.Remove(owner))
                return;

            UpdateCursorState();
        }

        public void ClearInputFocusStack()
        {
            // Drops every owner at once, giving the input and the locked cursor back to gameplay.
            _inputFocusStack.Clear();
            UpdateCursorState();
        }

        // Gameplay keeps the cursor locked and hidden; anything on the focus stack frees it.
        public void UpdateCursorState()
        {
            bool gameplay = HasFocus;
            Cursor.lockState = gameplay ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !gameplay;
        }
        #endregion

        #region Mappings
        // The serialized mapping of the target; a target without one uses the asset's action of the same name.
        public InputMapping GetInputMappingByTarget(InputTarget target)
        {
            if (_mappingsByTarget.TryGetValue(target, out InputMapping cached))
                return cached;

            InputMapping found = null;
            foreach (InputMapping mapping in _inputMappings)
            {
                if (mapping != null && mapping.Target == target)
                {
                    found = mapping;
                    break;
                }
            }

            if (found == null && _inputActions != null)
            {
                // The fallback looks up the enum's name in the asset, so InputTarget.Jump finds an
                // action named Jump.
                InputAction action = _inputActions.FindAction(target.ToString());
                if (action != null)
                    found = new InputMapping(target, InputActionReference.Create(action));
            }

            // The fallback mapping is cached as well, so later calls return the same reference.
            if (found != null)
                _mappingsByTarget[target] = found;

            return found;
        }

        public InputAction GetActionByInputTarget(InputTarget target)
        {
            return GetInputMappingByTarget(target)?.Action;
        }

        public InputAction GetActionByInputMapping(InputMapping inputMapping)
        {
            return inputMapping?.Action;
        }

        // The first binding of the action in the control scheme of the input mode.
        public InputBinding GetDefaultBinding(InputAction action, InputMode inputMode)
        {
            if (action == null)
                return default;

            string group = inputMode == InputMode.Gamepad ? _gamepadGroup : _keyboardMouseGroup;
            foreach (InputBinding binding in action.bindings)
            {
                // A composite header has no control path of its own; its parts are separate
                // bindings and are checked individually.
                if (binding.isComposite)
                    continue;

                if (InGroup(binding, group))
                    return binding;
            }

            return default;
        }

        public bool TryGetInputDisplay(InputBinding inputBinding, InputAction action, out string result, out Sprite icon)
        {
            icon = null;
            result = string.Empty;

            // effectivePath includes override paths, so rebinding changes both the icon and the
            // text.
            string path = inputBinding.effectivePath;
            if (string.IsNullOrEmpty(path))
            {
                if (action == null)
                    return false;

                // An empty binding falls back to the action's default binding for the current
                // input mode.
                inputBinding = GetDefaultBinding(action, InputMode);
                path = inputBinding.effectivePath;
                if (string.IsNullOrEmpty(path))
                    return false;
            }

            foreach (InputIcon gamepadIcon in _gamepadIcons)
            {
                if (gamepadIcon != null && string.Equals(gamepadIcon.controlPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    icon = gamepadIcon.icon;
                    break;
                }
            }

            result = inputBinding.ToDisplayString();
            // Succeeds if there is either an icon or non-empty display text.
            return icon != null || !string.IsNullOrEmpty(result);
        }

        private static bool InGroup(InputBinding binding, string group)
        {
            if (string.IsNullOrEmpty(binding.groups))
                return false;

            // Groups are a semicolon list, so "Keyboard&Mouse;Gamepad" matches either group name.
            foreach (string bindingGroup in binding.groups.Split(';'))
            {
                if (string.Equals(bindingGroup, group, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
        #endregion
    }
}
