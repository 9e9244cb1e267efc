/*
 * Turns the pawn's input events into prop actions. A tap interacts with the nearest interactable
 * from the vision component, and a hold interacts once a timer completes. Fire grabs, drop either
 * drops or charges a throw, and scroll, switch-hands and slot keys drive the inventory. Handlers
 * are attached in OnEnterState and detached in OnExitState, and UpdateComponent runs each frame to
 * retry buffered interacts, advance hold progress and play the throw-charge animations. Throw
 * progress lives in shared flags that both ReleaseThrow and CancelThrowState reset. Initialize
 * must run before OnEnterState, because every handler reaches the pawn through _state.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class PawnPropInteractionComponent : IStateComponent
    {
        [System.Serializable]
        public class Settings
        {
            /// <summary>
            /// Seconds a pressed interact keeps retrying in UpdateComponent when nothing
            /// interactable is in view at the moment of the press.
            /// </summary>
            [Header("Prop Interaction")]
            public float inputBufferTime = 0.2f;

            /// <summary>
            /// Full-charge time: throw progress is hold seconds divided by this, clamped to 0..1,
            /// so 1s held with the default 2 gives 0.5; Min keeps the divisor positive.
            /// </summary>
            [Header("Throw Settings")]
            [Min(0.01f)]
            public float maxHoldTime = 2f;

            /// <summary>
            /// Seconds the drop input must be held before the throw state and charge animation
            /// begin; releasing earlier only drops or discards the timer.
            /// </summary>
            [Min(0.01f)]
            public float minThrowHoldTime = 0.1f;

            /// <summary>
            /// Measured from the start of the drop hold, not from the start of the throw, so with
            /// defaults the loop begins 2s after the press.
            /// </summary>
            public float throwAnimLoopStartTime = 2f;

            /// <summary>
            /// Scroll values whose magnitude is at or below the threshold are ignored; accepted
            /// steps are spaced at least scrollCooldown seconds apart.
            /// </summary>
            [Header("Scroll Wheel Cycling")]
            public float scrollWheelThreshold = 0.1f;

            public float scrollCooldown = 0.1f;
        }

        private ControllerState _state;
        private PawnVisionComponent _visionComponent;

        public Settings _settings;

        // Prev input states
        private bool _lastFireInput = false;
        /// <summary>
        /// Hold-interact tracking: the flag and start time are set once when a hold begins on a
        /// valid target and are cleared when the target changes or the hold completes.
        /// </summary>
        private bool _isHoldInteractInput = false;
        private float _holdInteractStartTime = 0f;
        private bool _lastSwitchHandsInput = false;
        private float _lastScrollTime = 0f;
        /// <summary>
        /// A tap that found no target stays buffered until TryInteract succeeds or inputBufferTime
        /// elapses.
        /// </summary>
        private bool _interactInputBuffered = false;
        private float _bufferedInputTime = 0f;

        /// <summary>
        /// Zero means no drop hold is being timed; UpdateComponent checks for a positive value
        /// before starting a throw.
        /// </summary>
        private float _throwHoldStartTime = 0f;
        private bool _hasStartedThrow = false;
        private bool _hasStartedThrowLoop = false;
        private Interactable _currentHoldInteractable = null;

        /// <summary>
        /// These read through _state.Pawn on every access, so they fail before Initialize has
        /// stored a ControllerState.
        /// </summary>
        private PawnPropInteractions PropInteractions => _state.Pawn.PropInteractions;
        private PawnGrabInteractions GrabInteractions => _state.Pawn.GrabInteractions;
        private PawnInventory Inventory => _state.Pawn.Inventory;
        private PawnView PawnView => _state.Pawn.View;

        private bool isActive;
        public bool IsActive
        {
            get => isActive;
            set => isActive = value;
        }

        /// <summary>
        /// If the state is not a ControllerState, this returns early and leaves settings and vision
        /// unset.
        /// </summary>
        public void Initialize(IState state, PawnVisionComponent visionComponent, Settings settings)
        {
            _state = state as ControllerState;

            if (_state == null)
            {
                return;
            }

            _settings = settings;
            _visionComponent = visionComponent;
        }

        /// <summary>
        /// Edge-detection memory and throw flags are cleared so that input or a charge left over
        /// from an earlier stay in the state cannot fire on entry.
        /// </summary>
        public void OnEnterState(IState fromState = null)
        {
            _lastFireInput = false;
            _lastSwitchHandsInput = false;
            _lastScrollTime = 0f;
            _interactInputBuffered = false;
            _bufferedInputTime = 0f;
            _isHoldInteractInput = false;
            _throwHoldStartTime = 0f;
            _hasStartedThrow = false;
            _hasStartedThrowLoop = false;

            GrabInteractions.OnEnterState(fromState);
            PropInteractions.OnHandPropsChanged += HandleHandSlotsChanged;
            _state.InputProvider.OnInteractE += HandleInteractInput;
            _state.InputProvider.OnDropE += HandleDropInput;
            _state.InputProvider.OnFireE += HandleFireInput;
            _state.InputProvider.OnUseE += HandleUseInput;
            _state.InputProvider.OnSwitchHandsE += HandleSwitchHandsInput;
            _state.InputProvider.OnScrollE += HandleScrollInput;
            _state.InputProvider.OnSlotE += HandleSlotInput;
        }

        public void OnExitState(IState toState = null)
        {
            // Animations are stopped explicitly when PawnView exists, then CancelThrowState resets
            // the throw flags and the UI before the handlers are detached.
            if (_hasStartedThrow && PawnView != null)
            {
                PawnView.StopCastingAnimation();
                if (_hasStartedThrowLoop)
                {
                    PawnView.StopCastingLoopAnimation();
                }
            }

            if (_hasStartedThrow)
            {
                CancelThrowState();
            }

            GrabInteractions.OnExitState(toState);
            PropInteractions.OnHandPropsChanged -= HandleHandSlotsChanged;
            _state.InputProvider.OnInteractE -= HandleInteractInput;
            _state.InputProvider.OnDropE -= HandleDropInput;
            _state.InputProvider.OnFireE -= HandleFireInput;
            _state.InputProvider.OnUseE -= HandleUseInput;
            _state.InputProvider.OnSwitchHandsE -= HandleSwitchHandsInput;
            _state.InputProvider.OnScrollE -= HandleScrollInput;
            _state.InputProvider.OnSlotE -= HandleSlotInput;
        }

        private void HandleInteractInput(bool isPressed, bool isHolding, InputProvider input)
        {
            if (!InputManager.Instance.HasFocus)
            {
                return;
            }

            // Hold events record the nearest interactable and start the timer only on the first
            // frame a target exists. The return keeps a hold from also counting as a tap.
            if (isHolding)
            {
                PawnVisionComponent.InteractableInfo nearest = _visionComponent.NearestInteractable;
                _currentHoldInteractable = nearest.interactable;

                if (_currentHoldInteractable != null)
                {
                    if (!_isHoldInteractInput)
                    {
                        _isHoldInteractInput = true;
                        _holdInteractStartTime = Time.time;
                    }
                }
                else
                {
                    _isHoldInteractInput = false;
                }
                return;
            }
            else
            {
                _isHoldInteractInput = false;
                _currentHoldInteractable = null;
            }

            // Only a press buffers and attempts an interact; a plain release just ends any hold.
            if (!isPressed) { return; }

            _interactInputBuffered = true;
            _bufferedInputTime = Time.time;
            TryInteract();
        }

        private void HandleDropInput(bool isPressed, bool isHolding, InputProvider input)
        {
            if (!InputManager.Instance.HasFocus)
            {
                return;
            }

            // A tap drops the main-hand prop, unless a throw is already charging, in which case
            // the tap is ignored.
            if (isPressed && !isHolding)
            {
                if (!_hasStartedThrow)
                {
                    CancelThrowState();
                    PropInteractions.DropMainHand();
                }
                return;
            }

            if (PropInteractions.NetworkCurrentRightHandNetworkProp != null)
            {
                // A release before the throw state began (shorter than minThrowHoldTime) discards
                // the timer, so nothing happens.
                if (!isHolding && !_hasStartedThrow)
                {
                    _throwHoldStartTime = 0f;
                }

                if (isHolding && !_hasStartedThrow)
                {
                    // The timestamp is written only once per hold, so repeated holding events do
                    // not restart the charge.
                    if (_throwHoldStartTime == 0f)
                    {
                        _throwHoldStartTime = Time.time;
                    }
                }
                else if (!isHolding && _hasStartedThrow)
                {
                    float normHoldProgress = Mathf.Clamp01((Time.time - _throwHoldStartTime) / _settings.maxHoldTime);

                    // A short charge drops instead of throwing. With maxHoldTime 2, a 0.15s hold
                    // starts the throw (past the 0.1 minimum), but 0.15/2 = 0.075 is not above
                    // 0.1, so the prop is dropped.
                    if (normHoldProgress > 0.1f)
                    {
                        ReleaseThrow(normHoldProgress);
                        UIManager.Instance.uiGame.uiPlayer.OnThrowFinished();
                    }
                    else
                    {
                        CancelThrowState();
                        PropInteractions.DropMainHand();
                    }
                }
            }
        }

        private void HandleUseInput(bool useInput, InputProvider input)
        {
            PropInteractions.TryUseMainHandProp(useInput);
        }

        private void HandleFireInput(bool fireInput, InputProvider input)
        {
            // Rising edge only: a grab is attempted on the frame fire becomes true, and only when
            // the target implements IGrabable over NetworkIdentity.
            if (fireInput && !_lastFireInput)
            {
                PawnVisionComponent.InteractableInfo nearest = _visionComponent.NearestInteractable;
                if (nearest.interactable != null)
                {
                    IGrabable<Mirror.NetworkIdentity> grabable = nearest.interactable as IGrabable<Mirror.NetworkIdentity>;
                    if (grabable != null)
                    {
                        GrabInteractions.HandleGrab(grabable, nearest.hitCollider);
                    }
                }
            }
            _lastFireInput = fireInput;
        }

        private void HandleScrollInput(float scrollInput, InputProvider input)
        {
            // Example: an input of 0.5 exceeds the 0.1 threshold, and 0.1s since the last step
            // meets the cooldown, so one slot step is taken and any throw is cancelled.
            if (Mathf.Abs(scrollInput) > _settings.scrollWheelThreshold && Time.time - _lastScrollTime >= _settings.scrollCooldown)
            {
                _lastScrollTime = Time.time;
                CancelThrowState();
                bool scrollDown = scrollInput > 0;
                // Positive input means scroll down for a mouse but is inverted on a gamepad.
                if (InputManager.Instance.InputMode == InputMode.Gamepad)
                {
                    scrollDown = !scrollDown;
                }
                Inventory.CmdCycleSlot(scrollDown);
            }
        }

        private void HandleSwitchHandsInput(bool switchHandsInput, InputProvider input)
        {
            // Rising edge, so holding the key switches hands once.
            if (switchHandsInput && !_lastSwitchHandsInput)
            {
                Inventory.CmdSwitchHands();
            }
            _lastSwitchHandsInput = switchHandsInput;
        }

        private void HandleSlotInput(int slotIndex, InputProvider input)
        {
            if (Inventory == null)
            {
                return;
            }
            Inventory.CmdSelectSlotWithMainHand(slotIndex);
        }

        public void UpdateComponent()
        {
            // The buffered tap is retried every frame until it hits a target or expires.
            if (_interactInputBuffered)
            {
                if (Time.time - _bufferedInputTime > _settings.inputBufferTime)
                {
                    _interactInputBuffered = false;
                }
                else
                {
                    TryInteract();
                }
            }

            // Progress continues only while the same interactable stays nearest and still permits
            // a hold interact. Otherwise the hold is cleared and the tooltip reset to 0.
            if (_isHoldInteractInput && _currentHoldInteractable != null && _currentHoldInteractable == _visionComponent.NearestInteractable.interactable && _currentHoldInteractable.CanHoldInteract(_state.Pawn.netIdentity))
            {
                float requiredDuration = _currentHoldInteractable.HoldInteractDuration;
                // Example: a HoldInteractDuration of 2 with 1s held gives 0.5. Reaching 1 triggers
                // the interact and clears the flag, so it fires once per hold.
                float progress = Mathf.Clamp01((Time.time - _holdInteractStartTime) / requiredDuration);

                UIManager.Instance.uiTooltip.SetInteractHoldProgress(progress);

                if (progress >= 1.0f)
                {
                    TryHoldInteract();
                    _isHoldInteractInput = false;
                }
            }
            else
            {
                _isHoldInteractInput = false;
                UIManager.Instance.uiTooltip.SetInteractHoldProgress(0f);
            }

            // Charge up animation while dropping or preparing to throw
            if (_state.InputProvider.GetDropHoldInput())
            {
                float dropHoldDuration = Time.time - _throwHoldStartTime;

                // Only the local player shows the throw progress bar, and losing window focus
                // cancels that player's charge.
                if (_state.Pawn.isLocalPlayer && _hasStartedThrow)
                {
                    float normProgress = Mathf.Clamp01(dropHoldDuration / _settings.maxHoldTime);
                    UIManager.Instance.uiGame.uiPlayer.SetThrowHoldProgress(normProgress);
                    if (!InputManager.Instance.HasFocus)
                    {
                        CancelThrowState();
                    }
                }

                // The positive-start check matters because, with no timer, dropHoldDuration would
                // equal Time.time and could pass the threshold.
                if (!_hasStartedThrow && _throwHoldStartTime > 0f && dropHoldDuration >= _settings.minThrowHoldTime)
                {
                    _hasStartedThrow = true;
                    StartThrowAnimation();
                }

                if (_hasStartedThrow && !_hasStartedThrowLoop && dropHoldDuration >= _settings.throwAnimLoopStartTime)
                {
                    StartThrowLoopAnimation();
                    _hasStartedThrowLoop = true;
                }
            }
        }

        public void FixedUpdateComponent()
        {

        }

        public void LateUpdateComponent()
        {

        }

        private void TryInteract()
        {
            PawnVisionComponent.InteractableInfo nearest = _visionComponent.NearestInteractable;
            if (nearest.interactable != null)
            {
                // An interaction cancels any charging throw and clears the buffer so
                // UpdateComponent stops retrying.
                CancelThrowState();
                PropInteractions.HandleInteract(nearest.interactable);
                _interactInputBuffered = false;
            }
        }

        private void TryHoldInteract()
        {
            PawnVisionComponent.InteractableInfo nearest = _visionComponent.NearestInteractable;
            if (nearest.interactable != null)
            {
                CancelThrowState();
                PropInteractions.HandleHoldInteract(nearest.interactable);
            }
        }

        private void HandleHandSlotsChanged(NetworkPuppetProp oldProp, NetworkPuppetProp newProp)
        {
            // A change to the hand props cancels any charging throw, so the charge never carries
            // over to a different prop.
            if (_hasStartedThrow)
            {
                CancelThrowState();
            }
        }

        private void StartThrowAnimation()
        {
            if (PawnView != null && PropInteractions.NetworkCurrentRightHandNetworkProp != null)
            {
                PawnView.PlayCastingAnimation(CastingAnimationType.ThrowCharge, HandSide.Right, 0f);
            }
        }

        private void StartThrowLoopAnimation()
        {
            if (PawnView != null && PropInteractions.NetworkCurrentRightHandNetworkProp != null)
            {
                PawnView.StartCastingLoopAnimation(CastingLoopAnimationType.ThrowLoop, HandSide.Right);
            }
        }

        /// <summary>
        /// The release animation plays before ThrowMainHand receives the 0..1 charge. The state is
        /// then reset so the next hold starts from zero.
        /// </summary>
        private void ReleaseThrow(float normHoldProgress)
        {
            if (_hasStartedThrowLoop)
            {
                PawnView.StopCastingLoopAnimation();
            }

            if (PawnView != null && PropInteractions.NetworkCurrentRightHandNetworkProp != null)
            {
                PawnView.PlayCastingAnimation(CastingAnimationType.ThrowRelease, HandSide.Right, 0f);
            }

            PropInteractions.ThrowMainHand(normHoldProgress);

            _hasStartedThrow = false;
            _hasStartedThrowLoop = false;
            _throwHoldStartTime = 0f;
        }

        /// <summary>
        /// Called freely, even when nothing is charging. It stops the charge animation, the loop if
        /// it was started, and the local player's throw UI, then zeroes the timer and flags.
        /// </summary>
        private void CancelThrowState()
        {
            PawnView.StopCastingAnimation();
            if (_hasStartedThrowLoop)
            {
                PawnView.StopCastingLoopAnimation();
            }

            if (_state.Pawn.isLocalPlayer)
            {
                UIManager.Instance.uiGame.uiPlayer.OnThrowFinished();
            }

            _hasStartedThrow = false;
            _hasStartedThrowLoop = false;
            _throwHoldStartTime = 0f;
        }
    }
}
