// Stand-in for the Input System's InputAction (UnityEngine.InputSystem). The host drives it through InputSystem.Press/Release/SetValue.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    [Serializable]
    public sealed class InputAction
    {
        public struct CallbackContext
        {
            private readonly InputAction _action;
            private readonly InputActionPhase _phase;
            private readonly object _value;

            internal CallbackContext(InputAction action, InputActionPhase phase, object value)
            {
                _action = action;
                _phase = phase;
                _value = value;
            }

            public InputAction action => _action;

            public InputActionPhase phase => _phase;

            public bool started => _phase == InputActionPhase.Started;

            public bool performed => _phase == InputActionPhase.Performed;

            public bool canceled => _phase == InputActionPhase.Canceled;

            public TValue ReadValue<TValue>() where TValue : struct
            {
                return InputAction.Convert<TValue>(_value);
            }

            public override string ToString()
            {
                return $"{{ action={_action} phase={_phase} value={_value} }}";
            }
        }

        [SerializeField]
        private string m_Name;

        [SerializeField]
        private InputActionType m_Type;

        [SerializeField]
        private string m_Id;

        internal InputBinding[] _bindings = Array.Empty<InputBinding>();
        internal InputActionMap _map;

        private bool _enabled;
        private InputActionPhase _phase = InputActionPhase.Disabled;
        private object _value;
        private bool _pressed;
        private int _pressFrame = int.MinValue;

        public event Action<CallbackContext> started;

        public event Action<CallbackContext> performed;

        public event Action<CallbackContext> canceled;

        /// <summary>
        /// expectedControlType is discarded here, whereas Unity keeps it on the action.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            m_Name = name;
            m_Type = type;
            m_Id = Guid.NewGuid().ToString();
            if (binding != null)
            {
                AddBindingInternal(new InputBinding(binding, name, interactions: interactions, processors: processors));
            }
        }

        public string name => m_Name;

        public InputActionType type => m_Type;

        public Guid id => new Guid(m_Id);

        public InputActionMap actionMap => _map;

        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings);

        public bool enabled => _enabled;

        public InputActionPhase phase => _phase;

        public void Enable()
        {
            if (_enabled)
            {
                return;
            }

            _enabled = true;
            _phase = InputActionPhase.Waiting;
            InputSystem.Register(this);
            InputSystem.NotifyChange(this, InputActionChange.ActionEnabled);
        }

        public void Disable()
        {
            if (!_enabled)
            {
                return;
            }

            if (inProgress)
            {
                Cancel();
            }

            _enabled = false;
            _phase = InputActionPhase.Disabled;
            _pressed = false;
            _value = null;
            InputSystem.Unregister(this);
            InputSystem.NotifyChange(this, InputActionChange.ActionDisabled);
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            return Convert<TValue>(_enabled ? _value : null);
        }

        public bool IsPressed()
        {
            return _enabled && _pressed;
        }

        public bool WasPressedThisFrame()
        {
            return _enabled && _pressFrame == InputSystem.CurrentFrame;
        }

        public override string ToString()
        {
            string actionName = m_Name ?? "<Unnamed>";
            return _map != null ? _map.name + "/" + actionName : actionName;
        }

        private bool inProgress => _phase == InputActionPhase.Started || _phase == InputActionPhase.Performed;

        internal bool Matches(string actionPath)
        {
            if (string.Equals(actionPath, m_Name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return _map != null && string.Equals(actionPath, _map.name + "/" + m_Name, StringComparison.OrdinalIgnoreCase);
        }

        internal bool BoundTo(string controlPath)
        {
            foreach (InputBinding binding in _bindings)
            {
                if (string.Equals(binding.effectivePath, controlPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        internal int AddBindingInternal(InputBinding binding)
        {
            if (binding.id == Guid.Empty)
            {
                binding.id = Guid.NewGuid();
            }

            if (string.IsNullOrEmpty(binding.action))
            {
                binding.action = m_Name;
            }

            var list = new List<InputBinding>(_bindings) { binding };
            _bindings = list.ToArray();
            return _bindings.Length - 1;
        }

        internal void SetOverridePath(int bindingIndex, string overridePath)
        {
            if (bindingIndex < 0 || bindingIndex >= _bindings.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            }

            InputSystem.NotifyChange(this, InputActionChange.BoundControlsAboutToChange);
            _bindings[bindingIndex].overridePath = overridePath;
            InputSystem.NotifyChange(this, InputActionChange.BoundControlsChanged);
        }

        internal void HostPress(object value)
        {
            if (!_enabled)
            {
                return;
            }

            _value = value;
            if (!inProgress)
            {
                Fire(InputActionPhase.Started);
            }

            if (!_pressed)
            {
                _pressed = true;
                _pressFrame = InputSystem.CurrentFrame;
            }

            Fire(InputActionPhase.Performed);
        }

        internal void HostRelease()
        {
            if (!_enabled || !inProgress)
            {
                return;
            }

            _pressed = false;

            Cancel();
        }

        /// <summary>
        /// Every action type goes Started then Performed on each non-zero value and cancels at
        /// zero. In Unity, a PassThrough action never starts and performs on every change,
        /// including a change to zero, and a Button action performs once on crossing the press
        /// point. Unity also applies binding interactions and processors, which this stub never
        /// does.
        /// </summary>
        internal void HostSetValue(object value)
        {
            if (!_enabled)
            {
                return;
            }

            float magnitude = Magnitude(value);
            if (magnitude <= 0f)
            {
                HostRelease();
                return;
            }

            _value = value;
            if (!inProgress)
            {
                Fire(InputActionPhase.Started);
            }

            bool nowPressed = magnitude >= InputSystem.ButtonPressPoint;
            if (nowPressed && !_pressed)
            {
                _pressFrame = InputSystem.CurrentFrame;
            }

            _pressed = nowPressed;
            Fire(InputActionPhase.Performed);
        }

        private void Cancel()
        {
            _value = null;
            Fire(InputActionPhase.Canceled);
        }

        private void Fire(InputActionPhase phase)
        {
            _phase = phase;
            var context = new CallbackContext(this, phase, _value);
            switch (phase)
            {
                case InputActionPhase.Started:
                    started?.Invoke(context);
                    InputSystem.NotifyChange(this, InputActionChange.ActionStarted);
                    break;
                case InputActionPhase.Performed:
                    performed?.Invoke(context);
                    InputSystem.NotifyChange(this, InputActionChange.ActionPerformed);
                    break;
                case InputActionPhase.Canceled:
                    canceled?.Invoke(context);
                    InputSystem.NotifyChange(this, InputActionChange.ActionCanceled);
                    _phase = _enabled ? InputActionPhase.Waiting : InputActionPhase.Disabled;
                    break;
            }
        }

        internal static float Magnitude(object value)
        {
            switch (value)
            {
                case null:
                    return 0f;
                case bool b:
                    return b ? 1f : 0f;
                case float f:
                    return Math.Abs(f);
                case double d:
                    return (float)Math.Abs(d);
                case int i:
                    return Math.Abs(i);
                case Vector2 v2:
                    return v2.magnitude;
                case Vector3 v3:
                    return v3.magnitude;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Unity's ReadValue throws InvalidOperationException when the requested type does not
        /// match the bound control's value type. This stub converts instead: bool compares
        /// magnitude with ButtonPressPoint, numbers are cast, and Vector2 and Vector3 convert into
        /// each other, so Vector3(3,4,5) read as Vector2 gives (3,4).
        /// </summary>
        internal static TValue Convert<TValue>(object value) where TValue : struct
        {
            if (value == null)
            {
                return default;
            }

            if (value is TValue direct)
            {
                return direct;
            }

            object converted = null;
            Type target = typeof(TValue);
            if (target == typeof(float))
            {
                converted = value is Vector2 || value is Vector3 ? Magnitude(value) : System.Convert.ToSingle(value is bool b ? (b ? 1f : 0f) : value);
            }
            else if (target == typeof(bool))
            {
                converted = Magnitude(value) >= InputSystem.ButtonPressPoint;
            }
            else if (target == typeof(int) || target == typeof(double))
            {
                converted = System.Convert.ChangeType(value is bool b ? (b ? 1 : 0) : value, target);
            }
            else if (target == typeof(Vector2) && value is Vector3 v3)
            {
                converted = new Vector2(v3.x, v3.y);
            }
            else if (target == typeof(Vector3) && value is Vector2 v2)
            {
                converted = new Vector3(v2.x, v2.y, 0f);
            }

            if (converted == null)
            {
                throw new InvalidOperationException($"Cannot read value of type '{target.Name}' from action holding '{value.GetType().Name}'");
            }

            return (TValue)converted;
        }
    }
}
