/*
 * Feeds the local player's input into the base provider's fields and events. Button actions are
 * bound to the current InputManager on enable, and UpdateInput rebinds them whenever
 * InputManager.Instance changes. Every bound callback checks input authority when it runs, not
 * when it is bound. UpdateInput also polls move, look and scroll each call and raises each one
 * only when its value changes. The caller must invoke UpdateInput regularly, both for polling and
 * for picking up a manager that appears after enable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZALVIFEN
{
    // The local player's input: reads the input manager's actions and raises the provider's events.
    // Presses only count while gameplay has the input focus; releases always come through so nothing stays held.
    public class PlayerInputProvider : InputProvider
    {
        [Header("Move")]
        [SerializeField] private float _moveDeadZone = 0.1f;

        /// <summary>
        /// Keeps the wrapper delegates that were actually added, so Unsubscribe removes exactly
        /// those. A null slot means that side was never bound.
        /// </summary>
        private readonly List<(InputAction action, Action<InputAction.CallbackContext> performed, Action<InputAction.CallbackContext> canceled)> _subscriptions =
            new List<(InputAction, Action<InputAction.CallbackContext>, Action<InputAction.CallbackContext>)>();

        /// <summary>
        /// The manager the current bindings belong to, or null when nothing is bound. It is
        /// compared with InputManager.Instance to detect a replaced manager.
        /// </summary>
        private InputManager _subscribedManager;

        /// <summary>
        /// With a pawn, authority means the local, non-AI player. Without one, it falls back to the
        /// controller's authority, and it is false when neither is set.
        /// </summary>
        private bool HasInputAuthority
        {
            get
            {
                if (_pawn != null)
                    return _pawn.isLocalPlayer && !_pawn.IsAI;

                return _pawnController != null && _pawnController.HasAuthority;
            }
        }

        /// <summary>
        /// Checked each time a press arrives, so focus changes take effect without rebinding.
        /// </summary>
        private bool GameplayHasFocus => InputManager.Instance != null && InputManager.Instance.HasFocus && !InputManager.Instance.IsInputLocked;

        private void OnEnable()
        {
            // Does nothing if no InputManager exists yet; UpdateInput retries on each call.
            Subscribe();
        }

        protected override void OnDisable()
        {
            Unsubscribe();
            base.OnDisable();
        }

        private void OnDestroy()
        {
            // After OnDisable this only clears an already empty list again.
            Unsubscribe();
        }

        // Called by whatever this provider drives, at the start of its update.
        public override void UpdateInput()
        {
            base.UpdateInput();

            // Rebinds when the instance changes, including to null: Unsubscribe then drops the old
            // bindings and Subscribe returns early.
            if (_subscribedManager != InputManager.Instance)
            {
                Unsubscribe();
                Subscribe();
            }

            // Without authority, polling stops and the stored move and look values stay as last
            // set.
            if (!HasInputAuthority || InputManager.Instance == null)
                return;

            ReadMove();
            ReadLook();
            ReadScroll();
        }

        private void Subscribe()
        {
            InputManager inputManager = InputManager.Instance;
            // Skips a second bind to the same manager, which would otherwise add every callback
            // twice.
            if (inputManager == null || _subscribedManager == inputManager)
                return;

            _subscribedManager = inputManager;

            // Press sets the value and the new-input flag. The release callback only raises false
            // and leaves the stored value and flag untouched.
            Bind(InputTarget.Jump, _ => Press(ref _jumpInput, ref _hasNewJumpInput, RaiseOnJump), _ => RaiseOnJump(false));
            // The toggle setting is read from the captured manager each time the callback runs, so
            // changing the setting needs no rebind.
            Bind(InputTarget.Crouch, _ => OnHoldOrToggle(ref _crouchInput, inputManager.ToggleCrouch, true, RaiseOnCrouch), _ => OnHoldOrToggle(ref _crouchInput, inputManager.ToggleCrouch, false, RaiseOnCrouch));
            Bind(InputTarget.Sprint, _ => OnHoldOrToggle(ref _sprintInput, inputManager.ToggleSprint, true, RaiseOnSprint), _ => OnHoldOrToggle(ref _sprintInput, inputManager.ToggleSprint, false, RaiseOnSprint));
            // Releasing ragdoll clears the value without any focus check.
            Bind(InputTarget.Ragdoll, _ => PressIfFocused(() => { _ragdollInput = true; RaiseOnRagdoll(true); }), _ => { _ragdollInput = false; RaiseOnRagdoll(false); });
            Bind(InputTarget.Fire, _ => Press(ref _fireInput, ref _hasNewFireInput, RaiseOnFire), _ => RaiseOnFire(false));
            Bind(InputTarget.Use, _ => Press(ref _useInput, ref _hasNewUseInput, RaiseOnUse), _ => RaiseOnUse(false));
            // The hold is ended only when its key-down flag is set, so a release whose press was
            // refused for focus ends nothing.
            Bind(InputTarget.Interact, _ => PressIfFocused(StartInteractHold), _ => { if (_interactKeyDown) EndInteractHold(); });
            Bind(InputTarget.Drop, _ => PressIfFocused(StartDropHold), _ => { if (_dropKeyDown) EndDropHold(); });
            Bind(InputTarget.View, _ => PressIfFocused(StartViewHold), _ => { if (_viewKeyDown) EndViewHold(); });
            Bind(InputTarget.Kick, _ => PressIfFocused(() => RaiseOnKick(true)), _ => RaiseOnKick(false));
            Bind(InputTarget.Emote, _ => Press(ref _emoteInput, ref _hasNewEmoteInput, RaiseOnEmote), _ => RaiseOnEmote(false));
            Bind(InputTarget.TaskList, _ => Press(ref _taskListInput, ref _hasNewTaskListInput, RaiseOnTaskList), _ => RaiseOnTaskList(false));
            Bind(InputTarget.SwitchHands, _ => Press(ref _switchHandsInput, ref _hasNewSwitchHandsInput, RaiseOnSwitchHands), _ => RaiseOnSwitchHands(false));
            // Slots pass null for release, so Bind adds no canceled handler.
            Bind(InputTarget.Slot1, _ => PressSlot(0), null);
            Bind(InputTarget.Slot2, _ => PressSlot(1), null);
            Bind(InputTarget.Slot3, _ => PressSlot(2), null);
        }

        private void Unsubscribe()
        {
            foreach (var subscription in _subscriptions)
            {
                if (subscription.performed != null)
                    subscription.action.performed -= subscription.performed;
                if (subscription.canceled != null)
                    subscription.action.canceled -= subscription.canceled;
            }

            _subscriptions.Clear();
            _subscribedManager = null;
        }

        private void Bind(InputTarget target, Action<InputAction.CallbackContext> onPerformed, Action<InputAction.CallbackContext> onCanceled)
        {
            // Targets the manager has no action for get no entry in _subscriptions.
            InputAction action = _subscribedManager.GetActionByInputTarget(target);
            if (action == null)
                return;

            Action<InputAction.CallbackContext> performed = null;
            Action<InputAction.CallbackContext> canceled = null;

            if (onPerformed != null)
            {
                // The wrapper checks authority at call time, so bindings stay valid when authority
                // changes later.
                performed = context =>
                {
                    if (HasInputAuthority)
                        onPerformed(context);
                };
                action.performed += performed;
            }

            if (onCanceled != null)
            {
                canceled = context =>
                {
                    if (HasInputAuthority)
                        onCanceled(context);
                };
                action.canceled += canceled;
            }

            _subscriptions.Add((action, performed, canceled));
        }

        private void PressIfFocused(Action press)
        {
            if (GameplayHasFocus)
                press();
        }

        private void Press(ref bool input, ref bool hasNewInput, Action<bool> raise)
        {
            if (!GameplayHasFocus)
                return;

            input = true;
            hasNewInput = true;
            raise(true);
        }

        private void PressSlot(int slotIndex)
        {
            if (!GameplayHasFocus)
                return;

            _slotInput = slotIndex;
            _hasNewSlotInput = true;
            RaiseOnSlot(slotIndex);
        }

        // A hold input follows the button; a toggle input flips on each press. Letting go always works.
        private void OnHoldOrToggle(ref bool input, bool toggle, bool pressed, Action<bool> raise)
        {
            // Toggle: with input false, a press gives true and raises it, the release is ignored,
            // and the next press flips back to false. Hold: a release with input true gives false
            // even without focus.
            bool next;
            if (toggle)
            {
                if (!pressed || !GameplayHasFocus)
                    return;

                next = !input;
            }
            else
            {
                if (pressed && !GameplayHasFocus)
                    return;

                next = pressed;
            }

            // Equal values raise nothing, for example a hold release after a press that was
            // refused for focus.
            if (next == input)
                return;

            input = next;
            raise(next);
        }

        private void ReadMove()
        {
            InputAction moveAction = InputManager.Instance.MoveAction;
            // Without focus, move reads as zero, so losing focus stops movement on the next
            // update.
            Vector2 move = moveAction != null && GameplayHasFocus ? moveAction.ReadValue<Vector2>() : Vector2.zero;
            // With the default 0.1, a reading of (0.05, 0.05) has magnitude about 0.071 and
            // becomes zero.
            if (move.magnitude < _moveDeadZone)
                move = Vector2.zero;

            // Maps stick x/y to world x/z and clamps the length to 1, so (1, 1) becomes about
            // (0.707, 0, 0.707).
            Vector3 moveInput = Vector3.ClampMagnitude(new Vector3(move.x, 0f, move.y), 1f);
            if (moveInput == _moveInput)
                return;

            _moveInput = moveInput;
            RaiseOnMove(_moveInput);
        }

        private void ReadLook()
        {
            // Look has no focus check here; it is taken straight from the manager.
            Vector2 look = InputManager.Instance.LookInput;
            if (look == _lookInput)
                return;

            _lookInput = look;
            RaiseOnLook(_lookInput);
        }

        private void ReadScroll()
        {
            InputAction scrollAction = InputManager.Instance.GetActionByInputTarget(InputTarget.Scroll);
            float scroll = scrollAction != null && GameplayHasFocus ? scrollAction.ReadValue<float>() : 0f;
            // Every change is stored, but only non-zero values are raised, so a return to 0
            // updates the field silently.
            if (Mathf.Approximately(scroll, _scrollInput))
                return;

            _scrollInput = scroll;
            if (scroll != 0f)
                RaiseOnScroll(scroll);
        }
    }
}
