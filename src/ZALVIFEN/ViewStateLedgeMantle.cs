/*
 * Plays the ledge-mantle animation, camera effect and sound when the pawn starts mantling, and
 * briefly pins one hand to the ledge with hand IK. The hand alternates between left and right on
 * successive mantles. The authority clears the IK targets after a fixed time in the state, and
 * exit clears them again on every instance.
 */
using FMODUnity;
using RootMotion.FinalIK;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace ZALVIFEN
{
    [LinkedState(typeof(ControllerStateLedgeMantle))]
    public class ViewStateLedgeMantle : ViewState
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Sfx")]
            public EventReference mantleSfxEvent;
        }

        [SerializeField] private Settings _settings;
        /// <summary>
        /// Seconds after entry at which the authority releases the hand IK targets.
        /// </summary>
        private float _ikClearTime = 0.3f;
        private int _ledgeUpStateHash;
        private string _ledgeUpStateName = "LedgeUp";
        private float _crossfadeDuration = 0.2f;
        private float _timeInState;
        private bool _ikCleared;
        /// <summary>
        /// Starts false, so the first mantle that has a ledge position uses the left hand, the next
        /// one the right, and so on.
        /// </summary>
        private bool _useRightHand;

        protected override void Awake()
        {
            base.Awake();
            // The hash is cached once so that entry can crossfade without a string lookup.
            _ledgeUpStateHash = Animator.StringToHash(_ledgeUpStateName);
        }

        public override void EnterState(IState fromState)
        {
            base.EnterState(fromState);
          
            NetworkAnimator.animator.CrossFadeInFixedTime(_ledgeUpStateHash, _crossfadeDuration);
            _timeInState = 0f;
            _ikCleared = false;
            // The camera animation plays only for the local player in first person.
            if (Pawn.isLocalPlayer && Pawn.PawnCamera.IsFirstPerson)
            {
                CameraManager.Instance.camAnimator.TriggerLedgeMantleAnim();
            }
            if (!_settings.mantleSfxEvent.IsNull && Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(_settings.mantleSfxEvent, Pawn.transform.position, 1f, true, Pawn.transform);
            }

            // A zero vector on both sides means no ledge hand position was recorded. In that case
            // IK is skipped and the hand choice is not toggled.
            if (Pawn.Blackboard.LedgeLeftHandIKPosition != Vector3.zero || Pawn.Blackboard.LedgeRightHandIKPosition != Vector3.zero)
            {
                if (_useRightHand)
                {
                    StateMachine.HandIKComponent.SetHandTargetPositions(null, Pawn.Blackboard.LedgeRightHandIKPosition, true);
                }
                else
                {
                    StateMachine.HandIKComponent.SetHandTargetPositions(Pawn.Blackboard.LedgeLeftHandIKPosition, null, true);
                }
                
                _useRightHand = !_useRightHand;
            }
        }

        public override void UpdateState()
        {
            // Non-authority instances skip the base update and the timer. Only the authority
            // clears IK on time; the others rely on ExitState.
            if (!Pawn.HasAuthority)
                return;
            
            base.UpdateState();
            _timeInState += Time.deltaTime;
            
            // _ikCleared makes ClearHandTargets run only once. At 60 fps it fires on about the
            // eighteenth frame.
            if (!_ikCleared && _timeInState >= _ikClearTime)
            {
                StateMachine.HandIKComponent.ClearHandTargets();
                _ikCleared = true;
            }
        }

        public override void ExitState(IState toState)
        {
            StateMachine.HandIKComponent.ClearHandTargets();
            
            base.ExitState(toState);
        }
    }
}
