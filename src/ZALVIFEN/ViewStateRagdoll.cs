/*
 * Presents the pawn as a PuppetMaster ragdoll and handles getting back up. Entry maps the
 * character fully onto the ragdoll, makes the controller kinematic without a collider and forces
 * third person. For the local player it also parents the camera yaw root to the ragdoll's root
 * rigidbody. Each frame, the animator runs only while the controller state reports the pawn as
 * conscious. OnStartGetUp picks a get-up animation from the body's facing, and UpdateState then
 * fades the mapping weight to zero. Late update keeps the controller at the ragdoll root height
 * and refreshes prop muscle targets.
 */
using UnityEngine;
using RootMotion.Dynamics;

namespace ZALVIFEN
{
    public class ViewStateRagdoll : ViewState
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Animation Parameters")]
            public string getUpProneState = "GetUpProne";
            public string getUpSupineState = "GetUpSupine";
            /// <summary>
            /// Seconds over which the mapping weight falls from 1 to 0 once getting up starts.
            /// </summary>
            public float getUpWeightLerpDuration = 0.5f;
            public float getUpTransitionDuration = 0.2f;
        }
        
        [SerializeField] private Settings _settings;
        private ControllerStateRagdoll _controllerStateRagdoll;
        private int _getUpSupineHash;
        private int _getUpProneHash;
        
        private bool _isGettingUp;
        private float _getUpTimer;
        private bool _canGetUp;

        protected override void Awake()
        {
            base.Awake();
         
            _getUpSupineHash = Animator.StringToHash(_settings.getUpSupineState);
            _getUpProneHash = Animator.StringToHash(_settings.getUpProneState);
            
            // Cached in Awake, so Pawn and its controller state machine must be ready before this
            // component wakes.
            _controllerStateRagdoll = Pawn.ControllerStateMachine.GetState<ControllerStateRagdoll>();
        }

        public override void EnterState(IState fromState)
        {
            base.EnterState(fromState);

            _canGetUp = false;
            // A weight of 1 maps the character fully onto the ragdoll pose.
            View.PuppetMaster.mappingWeight = 1f;
            _isGettingUp = false;
            
            StateMachine.HandIKComponent?.OnEnterRagdoll();

            if (Pawn.isLocalPlayer)
            {
                // The local camera follows the body. ExitState parents it back to the pawn,
                // keeping its local pose.
                Pawn.PawnCamera.lookRootYaw.SetParent(View.PuppetRootRigidbody.transform, false);
            }
            else
            {
                // Remote instances set the controller's start time here.
                _controllerStateRagdoll.startTime = Time.time;
            }
            
            Pawn.ControllerStateMachine.SetKinematic(true);
            Pawn.ControllerStateMachine.ToggleCollider(false);
            Pawn.PawnCamera.SetOverrideForceViewMode(PawnCamera.ViewMode.ThirdPerson);
        }

        public override void ExitState(IState toState)
        {
            base.ExitState(toState);
            _isGettingUp = false;
            View.PuppetMaster.mappingWeight = 0f;
            if (Pawn.isLocalPlayer)
            {
                Pawn.PawnCamera.lookRootYaw.SetParent(Pawn.transform, false);
                UIManager.Instance.uiGame.uiPlayer.SetStandUpMessage(false);
            }
            
            Pawn.ControllerStateMachine.SetKinematic(false);
            Pawn.ControllerStateMachine.ToggleCollider(true);
            Pawn.PawnCamera.SetOverrideForceViewMode();
        }

        public override void UpdateState()
        {
            base.UpdateState();

            // The animator is switched only when its enabled flag needs to change.
            if (_controllerStateRagdoll.IsConscious())
            {
                if (!View.NetworkAnimator.animator.enabled)
                {
                    View.NetworkAnimator.animator.enabled = true;
                }
            }
            else if (View.NetworkAnimator.animator.enabled)
            {
                View.NetworkAnimator.animator.enabled = false;
            }

            if (!_isGettingUp)
            {
                if (View.isLocalPlayer)
                {
                    bool canGetUpNow = _controllerStateRagdoll.CanGetUp();
                    // The prompt is updated only when the answer changes, which avoids a UI call
                    // every frame.
                    if (canGetUpNow != _canGetUp)
                    {
                        _canGetUp = canGetUpNow;
                        UIManager.Instance.uiGame.uiPlayer.SetStandUpMessage(_canGetUp);
                    }
                }

                // Re-forces full mapping while lying down, in case something else changed the
                // weight.
                if (View.PuppetMaster.mappingWeight != 1f)
                {
                    View.PuppetMaster.mappingWeight = 1f;
                }
            }
            else
            {
                _getUpTimer += Time.deltaTime;
                // The weight fades linearly. With the default 0.5 s, 0.25 s in gives 0.5, and from
                // 0.5 s on it is clamped at 0.
                View.PuppetMaster.mappingWeight = Mathf.Clamp01(1f - (_getUpTimer / _settings.getUpWeightLerpDuration));
            }
        }

        public override void LateUpdateState()
        {
            base.LateUpdateState();
            
            // HEIGHT FIX
            _controllerStateRagdoll.FollowRagdollRootHeight();
            // Runs after the height follow in each late update.
            FixPropMuscleTransforms();
        }

        public void FixPropMuscleTransforms()
        {
            if (View.PuppetMaster.muscles != null)
            {
                foreach (var muscle in Pawn.View.PuppetMaster.muscles)
                {
                    if (muscle != null && muscle.target != null)
                    {
                        // Only prop muscles that have a target get their target transforms reset.
                        if (muscle.isPropMuscle)
                        {
                            muscle.FixTargetTransforms();
                        }
                    }
                }
            }
        }

        public void OnStartGetUp()
        {
            // A positive dot product of the root's forward with world up selects the prone get-up
            // animation; otherwise the supine one is used.
            bool upsideDown = Vector3.Dot(View.PuppetRootRigidbody.transform.forward, Vector3.up) > 0f;
            int state = upsideDown ? _getUpProneHash : _getUpSupineHash;

            // Enabled before the crossfade because UpdateState may have turned the animator off
            // while the pawn was unconscious.
            View.NetworkAnimator.animator.enabled = true;
            View.NetworkAnimator.animator.CrossFadeInFixedTime(state, _settings.getUpTransitionDuration);
            
            _isGettingUp = true;
            // The timer is reset so that the weight fade starts from 1.
            _getUpTimer = 0f;

            if (View.isLocalPlayer)
            {
                UIManager.Instance.uiGame.uiPlayer.SetStandUpMessage(false);
            }
            
            // Hand IK is told the ragdoll is over when getting up starts, not at state exit.
            StateMachine.HandIKComponent?.OnExitRagdoll();
        }
    }
}
