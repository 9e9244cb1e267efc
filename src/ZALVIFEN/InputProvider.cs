/*
 * Base for a pawn's input sources. It keeps the current value of each input, raises an event
 * carrying the provider whenever a subclass reports one, and exposes getters for polling. One-shot
 * inputs such as jump, fire, interact, drop, use, view, emote, task list, switch hands and slot
 * pair with a new-input flag, so a value set since the last UpdateInput survives one call and is
 * cleared by the next. Interact, drop and view also run a tap-or-hold detector: Start*Hold records
 * the press time, TickHoldInputs in Update promotes the press to a hold, and End*Hold reports a
 * tap or ends the hold. OnDisable resets the inputs through ResetInputs.
 */
using Mirror;
using System;
using UnityEngine;

namespace ZALVIFEN
{
    public abstract class InputProvider : MonoBehaviour
    {
        /// <summary>
        /// Seconds a key must stay down before TickHoldInputs reports it as a hold; a release
        /// before that counts as a tap.
        /// </summary>
        [SerializeField] protected float _interactHoldDuration = 0.2f; // ✅ 長押し閾値
        [SerializeField] protected float _dropHoldDuration = 0.2f; // ✅ Dropの長押し閾値
        [SerializeField] protected float _viewHoldDuration = 0.5f; // ✅ Viewの長押し閾値
        /// <summary>
        /// Each Initialize overload sets only its own owner field, and the notify methods below
        /// check both fields.
        /// </summary>
        protected Pawn _pawn;
        protected CapsuleController _pawnController;
        protected Vector3 _moveInput;
        protected Vector2 _lookInput;
        protected float _scrollInput;
        protected bool _jumpInput;
        protected bool _crouchInput;
        protected bool _sprintInput;
        protected bool _ragdollInput;
        protected bool _fireInput;
        protected bool _interactInput;
        protected bool _interactHoldInput; // ✅ 長押し判定
        protected bool _dropInput;            // ✅ 単押し Drop 入力
        protected bool _dropHoldInput;        // ✅ 長押し Drop 入力判定
        protected bool _useInput;

        // ✅ 長押し判定用
        protected bool _interactKeyDown;               // ✅ Interact キーが押下中か
        protected float _interactHoldStartTime;        // ✅ Interact キー押下開始時間
        protected bool _dropKeyDown;               // ✅ Drop キーが押下中か
        protected float _dropHoldStartTime;        // ✅ Drop キー押下開始時間

        protected bool _viewKeyDown;
        protected float _viewHoldStartTime;
        protected bool _viewInput;         // ✅ViewKey がトグルした瞬間だけ ON
        protected bool _viewHoldInput;     // ✅長押しの場合

        protected bool _emoteInput;
        protected bool _taskListInput;
        protected bool _switchHandsInput;

        /// <summary>
        /// Raised by whatever writes the matching one-shot value and lowered by every UpdateInput;
        /// while it is raised, the value is kept through that call.
        /// </summary>
        protected bool _hasNewJumpInput;
        protected bool _hasNewFireInput;
        protected bool _hasNewInteractInput;
        protected bool _hasNewDropInput;
        protected bool _hasNewUseInput;
        protected bool _hasNewViewInput;
        protected bool _hasNewEmoteInput;
        protected bool _hasNewTaskListInput;
        protected bool _hasNewSwitchHandsInput;



        protected bool _hasNewSlotInput;
        /// <summary>
        /// -1 means no slot was chosen; both ResetInputs and UpdateInput restore it.
        /// </summary>
        protected int _slotInput;           // スロット番号
        /// <summary>
        /// Yields zero whenever InputManager reports no focus, while the stored _lookInput itself
        /// is left untouched.
        /// </summary>
        public Vector2 Look => InputManager.Instance.HasFocus ? _lookInput : Vector2.zero;
        /// <summary>
        /// Each event passes the provider itself as the last argument, so one listener can serve
        /// several providers and tell them apart.
        /// </summary>
        public event Action<Vector3, InputProvider> OnMoveE;
        public event Action<Vector2, InputProvider> OnLookE;
        public event Action<float, InputProvider> OnScrollE;
        public event Action<bool, bool, bool, InputProvider> OnGroundStateChangedE;
        public event Action<bool, InputProvider> OnJumpE;
        public event Action<bool, InputProvider> OnCrouchE;
        public event Action<bool, InputProvider> OnSprintE;
        public event Action<bool, InputProvider> OnRagdollE;
        public event Action<bool, InputProvider> OnFireE;
        public event Action<bool, bool, InputProvider> OnInteractE;
        public event Action<bool, bool, InputProvider> OnDropE;
        public event Action<bool, InputProvider> OnUseE;

        public event Action<bool, bool, InputProvider> OnViewE;       // isPressed（今フレームで押されたか）, isHolding（押し続けフラグ）
        public event Action<bool, InputProvider> OnEmoteE;
        public event Action<bool, InputProvider> OnKickE;
        public event Action<bool, InputProvider> OnTaskListE;

        public event Action<bool, InputProvider> OnSwitchHandsE;
        public event Action<int, InputProvider> OnSlotE;              // スロット入力イベント

        /// <summary>
        /// Resetting here clears any input state left from before this owner was assigned.
        /// </summary>
        public virtual void Initialize(Pawn pawn)
        {
            _pawn = pawn;
            ResetInputs();
        }
        public virtual void Initialize(CapsuleController pawnController)
        {
            _pawnController = pawnController;
            ResetInputs();
        }
        /// <summary>
        /// Restores defaults for the move, look and scroll values, the button values, the hold
        /// timers and key-down flags, and every new-input flag, so no press in progress can later
        /// turn into a hold.
        /// </summary>
        protected virtual void ResetInputs()
        {
            _moveInput = Vector3.zero;
            _lookInput = Vector2.zero;
            _scrollInput = 0.0f;
            _jumpInput = false;
            _crouchInput = false;
            _sprintInput = false;
            _fireInput = false;
            _useInput = false;

            // ✅ 長押しメンバの初期化
            _interactInput = false;
            _interactHoldInput = false;
            _dropInput = false;
            _dropHoldInput = false;
            _interactKeyDown = false;
            _interactHoldStartTime = 0.0f;
            _dropKeyDown = false;
            _dropHoldStartTime = 0.0f;

            _viewKeyDown = false;
            _viewHoldStartTime = 0.0f;
            _viewInput = false;
            _viewHoldInput = false;
            _emoteInput = false;
            _taskListInput = false;
            _switchHandsInput = false;

            _hasNewJumpInput = false;
            _hasNewFireInput = false;
            _hasNewInteractInput = false;
            _hasNewDropInput = false;
            _hasNewUseInput = false;
            _hasNewViewInput = false;
            _hasNewEmoteInput = false;
            _hasNewTaskListInput = false;
            _hasNewSwitchHandsInput = false;

            _hasNewSlotInput = false;
            _slotInput = -1;
        }

        /// <summary>
        /// Each one-shot value is cleared only if its flag was not raised since the previous call,
        /// and then all flags are lowered. For example, a jump set true before call 1 stays true
        /// through call 1, so getters polled before call 2 still see it; call 2 then makes it
        /// false. Move, look, scroll, crouch, sprint and the hold flags are left alone here.
        /// </summary>
        public virtual void UpdateInput()
        {
            if (!_hasNewJumpInput)
            {
                _jumpInput = false;
            }

            if (!_hasNewFireInput)
            {
                _fireInput = false;
            }

            if (!_hasNewInteractInput)
            {
                _interactInput = false;
            }

            if (!_hasNewDropInput)
            {
                _dropInput = false;
            }

            if (!_hasNewUseInput)
            {
                _useInput = false;
            }

            if (!_hasNewViewInput)
            {
                _viewInput = false;
            }

            if (!_hasNewEmoteInput)
            {
                _emoteInput = false;
            }

            if (!_hasNewTaskListInput)
            {
                _taskListInput = false;
            }

            if (!_hasNewSwitchHandsInput)
            {
                _switchHandsInput = false;
            }

            if (!_hasNewSlotInput)
            {
                _slotInput = -1;
            }

            _hasNewJumpInput = false;
            _hasNewFireInput = false;
            _hasNewInteractInput = false;
            _hasNewDropInput = false;
            _hasNewUseInput = false;
            _hasNewViewInput = false;
            _hasNewEmoteInput = false;
            _hasNewTaskListInput = false;
            _hasNewSwitchHandsInput = false;
            _hasNewSlotInput = false;
        }
        /// <summary>
        /// イベントの通知
        /// </summary>
        private T LogAndInvoke<T>(string eventName, T value, Action<T, InputProvider> evt) where T : struct
        {
            // Invokes the event only when it has subscribers; with none the call does nothing and
            // just returns the value.
            evt?.Invoke(value, this);
            return value;
        }
        private T LogAndInvoke<T>(string eventName, T value1, T value2, Action<T, T, InputProvider> evt) where T : struct
        {
            evt?.Invoke(value1, value2, this);
            return value1;
        }

        private void LogAndInvoke(string eventName, bool jumped, bool landed, bool grounded, Action<bool, bool, bool, InputProvider> evt)
        {
            evt?.Invoke(jumped, landed, grounded, this);
        }
        /// <summary>
        /// These wrappers exist because a C# event can only be invoked from the class that declares
        /// it, so subclasses raise events through them.
        /// </summary>
        protected void RaiseOnMove(Vector3 moveInput) => LogAndInvoke("OnMove", moveInput, OnMoveE);
        protected void RaiseOnLook(Vector2 lookInput) => LogAndInvoke("OnLook", lookInput, OnLookE);
        protected void RaiseOnScroll(float scrollInput) => LogAndInvoke("OnScroll", scrollInput, OnScrollE);
        protected void RaiseOnGroundStateChanged(bool jumped, bool landed, bool grounded) => LogAndInvoke("OnGroundState", jumped, landed, grounded, OnGroundStateChangedE);
        protected void RaiseOnCrouch(bool isCrouching) => LogAndInvoke("OnCrouch", isCrouching, OnCrouchE);
        protected void RaiseOnSprint(bool isSprinting) => LogAndInvoke("OnSprint", isSprinting, OnSprintE);
        protected void RaiseOnRagdoll(bool isRagdoll) => LogAndInvoke("OnRagdoll", isRagdoll, OnRagdollE);
        protected void RaiseOnFire(bool isRelease) => LogAndInvoke("OnFire", isRelease, OnFireE);
        protected void RaiseOnInteract(bool isInteracting, bool isHolding) => LogAndInvoke("OnInteract", isInteracting, isHolding, OnInteractE);
        protected void RaiseOnDrop(bool isDropping, bool isHolding) => LogAndInvoke("OnDrop", isDropping, isHolding, OnDropE);
        protected void RaiseOnUse(bool isUsing) => LogAndInvoke("OnUse", isUsing, OnUseE);
        protected void RaiseOnView(bool viewPressed, bool isHolding)
        {
            LogAndInvoke("OnView", viewPressed, isHolding, OnViewE);
        }
        protected void RaiseOnJump(bool isJumping) => LogAndInvoke("OnJump", isJumping, OnJumpE);
        protected void RaiseOnEmote(bool isEmoting) => LogAndInvoke("OnEmote", isEmoting, OnEmoteE);
        protected void RaiseOnKick(bool isKicking) => LogAndInvoke("OnKick", isKicking, OnKickE);
        protected void RaiseOnTaskList(bool isTaskList) => LogAndInvoke("OnTaskList", isTaskList, OnTaskListE);
        protected void RaiseOnSwitchHands(bool isSwitchHands) => LogAndInvoke("OnSwitchHands", isSwitchHands, OnSwitchHandsE);
        protected void RaiseOnSlot(int slotIndex) => LogAndInvoke("OnSlot", slotIndex, OnSlotE);

        // Interact 押下
        protected void StartInteractHold()
        {
            // A press clears any earlier tap or hold result and raises (false, false) at once, so
            // listeners learn that a press began.
            _interactKeyDown = true;
            _interactHoldStartTime = Time.time;
            _interactHoldInput = false;
            _interactInput = false;
            _hasNewInteractInput = true;
            RaiseOnInteract(false, false);
        }

        // Interact リリース
        protected void EndInteractHold()
        {
            _interactKeyDown = false;
            // The outcome depends on whether TickHoldInputs already promoted this press. With a
            // 0.2 s threshold, pressing at 10.0 and releasing at 10.1 raises (true, false) as a
            // tap, while releasing at 10.5 raises (false, false) to end the hold that began at the
            // first Update at or after 10.2.
            if (_interactHoldInput)
            {
                // 長押し中だったので既存のホールドを終了
                _interactHoldInput = false;
                RaiseOnInteract(false, false);
            }
            else
            {
                // 素早く離された → タップ
                RaiseOnInteract(true, false);
            }
            // Set in both branches, so GetInteractInput reads true after any release, tap or hold,
            // for one UpdateInput cycle.
            _interactInput = true;
            _hasNewInteractInput = true;
        }

        // Drop 押下
        protected void StartDropHold()
        {
            _dropKeyDown = true;
            _dropHoldStartTime = Time.time;
            _dropHoldInput = false;
            _dropInput = false;
            _hasNewDropInput = true;
            RaiseOnDrop(false, false);
        }

        // Drop リリース
        protected void EndDropHold()
        {
            // Resolves tap or hold the same way as interact, using _dropHoldDuration.
            _dropKeyDown = false;
            if (_dropHoldInput)
            {
                _dropHoldInput = false;
                RaiseOnDrop(false, false);
            }
            else
            {
                RaiseOnDrop(true, false);
            }
            _dropInput = true;
            _hasNewDropInput = true;
        }


        protected void StartViewHold()
        {
            // Unlike interact and drop, a view press raises nothing, so listeners first hear of it
            // at the hold threshold or at release.
            _viewKeyDown = true;
            _viewHoldStartTime = Time.time;
            _viewHoldInput = false;
            _viewInput = false;
            _hasNewViewInput = true;
            // まだイベントは投げない（タップ・ホールド判定まで保留）
        }

        protected void EndViewHold()
        {
            _viewKeyDown = false;
            // Resolves as interact does, with (false, false) ending a hold and (true, false)
            // marking a tap; _viewInput is then true for one cycle in either case.
            if (_viewHoldInput)
            {
                // 長押し中だったので既存のホールドを終了
                _viewHoldInput = false;
                RaiseOnView(false, false);
            }
            else
            {
                // 素早く離された → タップ
                RaiseOnView(true, false);
            }
            _viewInput = true;
            _hasNewViewInput = true;
        }

        protected virtual void TickHoldInputs()
        {
            // Interact の長押し判定
            if (_interactKeyDown && !_interactHoldInput)
            {
                if (Time.time - _interactHoldStartTime >= _interactHoldDuration)
                {
                    _interactHoldInput = true;
                    RaiseOnInteract(false, true);
                }
            }

            // Drop の長押し判定
            if (_dropKeyDown && !_dropHoldInput)
            {
                if (Time.time - _dropHoldStartTime >= _dropHoldDuration)
                {
                    _dropHoldInput = true;
                    RaiseOnDrop(false, true);
                }
            }

            // ★ Viewキー：Dropキーと同様
            if (_viewKeyDown && !_viewHoldInput)
            {
                if (Time.time - _viewHoldStartTime >= _viewHoldDuration)
                {
                    _viewHoldInput = true;
                    RaiseOnView(false, true);
                }
            }
        }

        /// <summary>
        /// 毎フレーム呼ばれる。
        /// 長押し判定を行う。
        /// </summary>
        private void Update()
        {
            // もしInputProvider が enabled = false 状態なら何もしない
            if (!enabled)
                return;

            // Interact/Drop/Viewの長押し判定
            TickHoldInputs();
        }
        public void NotifyGroundStateChanged(bool jumped, bool landed, bool grounded)
        {
            // Raised once for each owner that is set and has authority, so a provider initialized
            // with both a pawn and a controller reports the change twice.
            if (_pawn != null && _pawn.HasAuthority)
            {
                RaiseOnGroundStateChanged(jumped, landed, grounded);
            }
            if (_pawnController != null && _pawnController.HasAuthority)
            {
                RaiseOnGroundStateChanged(jumped, landed, grounded);
            }
        }

        public void NotifyCrouchStateChanged(bool isCrouching)
        {
            if (_pawn != null && _pawn.HasAuthority)
            {
                RaiseOnCrouch(isCrouching);
            }
            if (_pawnController != null && _pawnController.HasAuthority)
            {
                RaiseOnCrouch(isCrouching);
            }
        }

        // Sprint/Crouch強制指示API
        public void ExternalSetSprintInput(bool isSprinting)
        {
            // No authority check is made: the value is stored and the event raised for any caller,
            // and it persists because UpdateInput never clears sprint or crouch.
            _sprintInput = isSprinting;
            RaiseOnSprint(isSprinting);
        }
        public void ExternalSetCrouchInput(bool isCrouching)
        {
            _crouchInput = isCrouching;
            RaiseOnCrouch(isCrouching);
        }

        /// <summary>
        /// Polling getters; the one-shot values among them stay true only for the window described
        /// at UpdateInput.
        /// </summary>
        public Vector3 Get3DMoveInput() => _moveInput;
        public bool GetJumpInput() => _jumpInput;
        public bool GetCrouchInput() => _crouchInput;
        public bool GetSprintInput() => _sprintInput;
        public bool GetFireInput() => _fireInput;
        public bool GetInteractInput() => _interactInput;
        public bool GetInteractHoldInput() => _interactHoldInput;
        public bool GetDropInput() => _dropInput;
        public bool GetDropHoldInput() => _dropHoldInput;
        public bool GetUseInput() => _useInput;
        public bool GetViewInput() => _viewInput;
        public bool GetViewHoldInput() => _viewHoldInput;
        public bool GetEmoteInput() => _emoteInput;
        public bool GetTaskListInput() => _taskListInput;
        public bool GetSwitchHandsInput() => _switchHandsInput;
        public int GetSlotInput() => _slotInput;
        public string GetInputStatus()
        {
            // Multi-line debug text of the current values and new-input flags; switch hands and
            // ragdoll are not included.
            return $"Move: {_moveInput}\n" +
                   $"Look: {_lookInput}\n" +
                   $"Scroll: {_scrollInput}\n" +
                   $"Jump: {_jumpInput} (New: {_hasNewJumpInput})\n" +
                   $"Crouch: {_crouchInput}\n" +
                   $"Sprint: {_sprintInput}\n" +
                   $"Fire: {_fireInput} (New: {_hasNewFireInput})\n" +
                   $"Interact: {_interactInput} (New: {_hasNewInteractInput}) Hold: {_interactHoldInput}\n" +
                   $"Drop: {_dropInput} (New: {_hasNewDropInput}) Hold: {_dropHoldInput}\n" +
                   $"Use: {_useInput} (New: {_hasNewUseInput})\n" +
                   $"View: {_viewInput} (New: {_hasNewViewInput}) Hold: {_viewHoldInput}\n" +
                   $"Emote: {_emoteInput} (New: {_hasNewEmoteInput})\n" +
                   $"TaskList: {_taskListInput} (New: {_hasNewTaskListInput})\n" +
                   $"Slot: {_slotInput} (New: {_hasNewSlotInput})";

        }

        protected virtual void OnDisable()
        {
            // Dropping the key-down flags here means a key held while the component is turned off
            // can no longer be promoted to a hold.
            ResetInputs();
        }
    }
}
