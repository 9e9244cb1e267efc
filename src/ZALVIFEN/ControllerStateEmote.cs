/*
 * Runs emotes as a controller state. Both PlayEmote overloads store a pending emote hash and
 * trigger, then request the transition; EnterState takes the pending values over, stops horizontal
 * motion, can make the body kinematic and lerp it to a trigger's spot, and listens to jump and
 * interact until ExitState. UpdateState and the input handlers only set _exitRequested through
 * RequestExit, and CheckExitTransition then moves to the default state. On exit a trigger emote
 * can snap the pawn to the trigger's lerp-out spot and sends the trigger its exit commands.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Plays an emote and returns to moving: a free emote from the wheel or a voice command ends on move or
    // jump input (or after its duration); an emote at an interact trigger moves the pawn onto the trigger's
    // spot, and ends on the next interact or jump, or when the trigger's animation is over.
    [LinkedState(typeof(ViewStateEmote))]
    public class ControllerStateEmote : ControllerState
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Free Emotes")]
            [Tooltip("Seconds a free emote plays before the pawn returns to moving. 0 plays it until the player moves.")]
            [Min(0f)] public float emoteDuration = 0f;
            [Tooltip("Move input above this ends a free emote")]
            [Min(0f)] public float cancelMoveThreshold = 0.2f;

            [Header("Input")]
            [Tooltip("Seconds after starting during which input does not end the emote")]
            [Min(0f)] public float inputGraceTime = 0.25f;
        }

        [SerializeField] private Settings _settings;

        private ControllerGroundingComponent _groundingComponent;
        private ControllerRideHeightComponent _rideHeightComponent;
        private ControllerPlatformRideComponent _platformComponent;

        private int _pendingEmoteHash;
        private PawnEmoteInteractTrigger _pendingTrigger;

        private int _emoteHash;
        private PawnEmoteInteractTrigger _trigger;
        private float _enterTime;
        private bool _exitRequested;
        private bool _madeKinematic;

        private bool _isLerping;
        private float _lerpTime;
        private Vector3 _lerpFromPosition;
        private Quaternion _lerpFromRotation;

        public PawnEmoteInteractTrigger Trigger => _trigger;
        public int EmoteHash => _emoteHash;

        public void PlayEmote(int emoteHash)
        {
            if (Pawn == null || !Pawn.HasAuthority || emoteHash == 0)
                return;

            // A trigger emote can't be replaced by a free one while it plays.
            if (Controller.CurrentState == this && _trigger != null)
                return;

            // Both pending fields are set together, so an earlier pending trigger can't carry over
            // into this free emote.
            _pendingEmoteHash = emoteHash;
            _pendingTrigger = null;
            BeginTransition();
        }

        public void PlayEmote(PawnEmoteInteractTrigger trigger)
        {
            if (trigger == null || Pawn == null || !Pawn.HasAuthority)
                return;

            // Already playing at this trigger (the pawn's emotes echo the trigger back to the state).
            if (Controller.CurrentState == this && _trigger == trigger)
                return;

            _pendingTrigger = trigger;
            // An empty EmoteAnimState gives hash 0, which the free-emote overload would reject but
            // this one still passes on.
            _pendingEmoteHash = string.IsNullOrEmpty(trigger.EmoteAnimState) ? 0 : Animator.StringToHash(trigger.EmoteAnimState);
            BeginTransition();
        }

        private void BeginTransition()
        {
            // While already emoting, a forced transition is made to this same state; from any
            // other state the transition is queued instead.
            if (Controller.CurrentState == this)
                Controller.ForceTransition(this);
            else
                Controller.EnqueueTransition<ControllerStateEmote>();
        }

        public override void EnterState(IState fromState)
        {
            ControllerStateMoveJump moveJumpState = Controller.MoveJumpState;
            if (moveJumpState != null)
            {
                // Only grounding, ride height and platform riding are borrowed from the move-jump
                // state, so no movement component drives the body during an emote.
                moveJumpState.InitializeComponents();

                if (_groundingComponent == null)
                {
                    _groundingComponent = moveJumpState.GroundingComponent;
                    AddComponent(_groundingComponent);
                }

                if (_rideHeightComponent == null)
                {
                    _rideHeightComponent = moveJumpState.RideHeightComponent;
                    AddComponent(_rideHeightComponent);
                }

                if (_platformComponent == null)
                {
                    _platformComponent = moveJumpState.PlatformComponent;
                    AddComponent(_platformComponent);
                }
            }

            base.EnterState(fromState);

            // The pending values are consumed and cleared, so each PlayEmote call applies to one
            // entry only.
            _trigger = _pendingTrigger;
            _emoteHash = _pendingEmoteHash;
            _pendingTrigger = null;
            _pendingEmoteHash = 0;

            _enterTime = Time.time;
            _exitRequested = false;
            _isLerping = false;
            _madeKinematic = false;

            Pawn.Blackboard.IsMoving = false;
            Pawn.Blackboard.GoalVelocity = Vector3.zero;
            Pawn.Blackboard.ApplyingForce = 0f;

            // Horizontal velocity is dropped but vertical is kept, so a pawn emoting in the air
            // keeps falling: (3, -2, 1) becomes (0, -2, 0).
            if (Rigidbody != null && !Rigidbody.isKinematic)
                Rigidbody.linearVelocity = new Vector3(0f, Rigidbody.linearVelocity.y, 0f);

            if (_trigger != null)
            {
                if (Pawn.Emotes.EmoteInteractTrigger != _trigger)
                    Pawn.Emotes.EmoteInteractTrigger = _trigger;

                if (_trigger.doLerpTarget)
                {
                    Controller.SetKinematic(true);
                    // _madeKinematic lets ExitState undo only the kinematic switch this state
                    // made.
                    _madeKinematic = true;
                    _isLerping = true;
                    _lerpTime = 0f;
                    _lerpFromPosition = Pawn.transform.position;
                    _lerpFromRotation = Pawn.transform.rotation;
                }
            }

            Pawn.Emotes.StateEmoteHash = _emoteHash;

            // These subscriptions are paired with the removals at the start of ExitState.
            InputProvider.OnJumpE += HandleJumpInput;
            InputProvider.OnInteractE += HandleInteractInput;
        }

        public override void ExitState(IState toState)
        {
            InputProvider.OnJumpE -= HandleJumpInput;
            InputProvider.OnInteractE -= HandleInteractInput;

            base.ExitState(toState);

            Pawn.Emotes.StateEmoteHash = 0;

            PawnEmoteInteractTrigger trigger = _trigger;
            _trigger = null;
            _isLerping = false;

            if (trigger != null)
            {
                // The emotes' trigger is cleared only if it still points at this emote's trigger.
                if (Pawn.Emotes.EmoteInteractTrigger == trigger)
                    Pawn.Emotes.EmoteInteractTrigger = null;

                if (trigger.doLerpOutTarget)
                {
                    Quaternion yaw = Quaternion.Euler(0f, trigger.LerpOutRotation.eulerAngles.y, 0f);
                    Pawn.transform.SetPositionAndRotation(trigger.LerpOutPosition, yaw);
                    if (Rigidbody != null)
                    {
                        Rigidbody.position = trigger.LerpOutPosition;
                        Rigidbody.rotation = yaw;
                    }
                }

                // RequestExit already sends CmdOnExitingEmote, so it goes out here only when the
                // emote ended some other way; CmdOnExitEmote is sent in both cases.
                if (!_exitRequested)
                    trigger.CmdOnExitingEmote();

                trigger.CmdOnExitEmote();
            }

            if (_madeKinematic)
            {
                Controller.SetKinematic(false);
                _madeKinematic = false;
            }
        }

        public override void UpdateState()
        {
            base.UpdateState();

            if (_isLerping)
                UpdateLerpIn();

            float elapsed = Time.time - _enterTime;

            if (_trigger != null)
            {
                // Trigger emotes end only by their animation time or the jump and interact
                // handlers; the return keeps the free-emote duration and move-input checks from
                // applying to them.
                if (_trigger.AnimFinishDuration > 0f && elapsed >= _trigger.AnimFinishDuration)
                    RequestExit();

                return;
            }

            if (_settings.emoteDuration > 0f && elapsed >= _settings.emoteDuration)
            {
                RequestExit();
                return;
            }

            // Example: with a 0.25 s grace and a 0.2 threshold, a stick input of 0.5 at 0.1 s is
            // ignored and the same input at 0.3 s ends the emote.
            if (elapsed >= _settings.inputGraceTime && InputProvider.Get3DMoveInput().magnitude > _settings.cancelMoveThreshold)
                RequestExit();
        }

        public override void CheckExitTransition()
        {
            if (_exitRequested)
                Controller.TransitionDefaultState();
        }

        public override bool CheckEnterTransition(IState fromState)
        {
            if (Pawn.IsDead || Pawn.IsExtracted || Pawn.IsPolymorphed)
                return false;

            return !Pawn.Blackboard.IsRagdollMode;
        }

        private void UpdateLerpIn()
        {
            _lerpTime += Time.deltaTime;
            float duration = _trigger.lerpInDuration;
            // Time runs from the start pose captured on entry, so the motion is linear in time:
            // with a 0.5 s duration, 0.25 s in puts the pawn halfway. A duration of zero or less
            // snaps it on the first update.
            float t = duration > 0f ? Mathf.Clamp01(_lerpTime / duration) : 1f;

            // Only the trigger's yaw is used, so the pawn stays upright.
            Quaternion targetRotation = Quaternion.Euler(0f, _trigger.LerpInRotation.eulerAngles.y, 0f);
            Vector3 position = Vector3.Lerp(_lerpFromPosition, _trigger.LerpInPosition, t);
            Quaternion rotation = Quaternion.Slerp(_lerpFromRotation, targetRotation, t);

            Pawn.transform.SetPositionAndRotation(position, rotation);
            if (Rigidbody != null)
            {
                Rigidbody.position = position;
                Rigidbody.rotation = rotation;
            }

            if (t >= 1f)
                _isLerping = false;
        }

        private void RequestExit()
        {
            // Repeated requests are ignored, so CmdOnExitingEmote is sent at most once per emote;
            // the state itself is left in CheckExitTransition.
            if (_exitRequested)
                return;

            _exitRequested = true;

            if (_trigger != null)
                _trigger.CmdOnExitingEmote();
        }

        private void HandleJumpInput(bool pressed, InputProvider input)
        {
            // Jump ends any emote, free or at a trigger, once the grace time has passed.
            if (pressed && Time.time - _enterTime >= _settings.inputGraceTime)
                RequestExit();
        }

        private void HandleInteractInput(bool pressed, bool holding, InputProvider input)
        {
            // Interact ends only trigger emotes, and only on the press itself, not while it is
            // held.
            if (_trigger != null && pressed && !holding && Time.time - _enterTime >= _settings.inputGraceTime)
                RequestExit();
        }
    }
}
