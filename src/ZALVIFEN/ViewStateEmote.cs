/*
 * Each change EnterState makes is recorded in a flag, and ExitState undoes only the flagged
 * changes and then clears the flags, so a change this state did not make is left alone. Body
 * changes apply on every client, but camera changes apply only where the pawn has view authority.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // The emote as seen: the body plays the emote (the pawn's emotes cross fade the animator), the look-at and
    // foot IK let go, the camera shows the pawn from outside unless the trigger wants first person, and a
    // hiding emote hides the pawn.
    [LinkedState(typeof(ControllerStateEmote))]
    public class ViewStateEmote : ViewState
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Camera")]
            [Tooltip("Show free emotes and trigger emotes in third person")]
            public bool thirdPersonCamera = true;
        }

        [SerializeField] private Settings _settings;

        private bool _overrodeViewMode;
        private bool _clampedLook;
        private bool _hidden;
        private bool _disabledGrounder;

        public override void EnterState(IState fromState)
        {
            base.EnterState(fromState);

            // A null trigger skips hiding, forced first person and look clamping.
            PawnEmoteInteractTrigger trigger = Pawn.Emotes.EmoteInteractTrigger;

            View.SetLookAtIKWeight(0f);

            if (View.GrounderFBBIK != null && View.GrounderFBBIK.enabled)
            {
                View.GrounderFBBIK.enabled = false;
                _disabledGrounder = true;
            }

            if (trigger != null && trigger.IsHidingEmote && View.PawnMaterial != null)
            {
                View.PawnMaterial.SetVisibility(false);
                _hidden = true;
            }

            if (!Pawn.HasViewAuthority)
                return;

            bool firstPerson = trigger != null && trigger.ForceFirstPersonViewMode;
            // A trigger that forces first person wins even when thirdPersonCamera is off. With
            // neither, the view mode is left as it is.
            if (firstPerson || _settings.thirdPersonCamera)
            {
                // The lock count lets overlapping overrides share the forced mode. For example,
                // with two holders the count is 2; when one exits it drops to 1 and the mode
                // stays.
                Pawn.PawnCamera.ViewModeOverrideLocks += 1;
                Pawn.PawnCamera.SetOverrideForceViewMode(firstPerson ? PawnCamera.ViewMode.FirstPerson : PawnCamera.ViewMode.ThirdPerson);
                _overrodeViewMode = true;
            }

            if (trigger != null && trigger.UseClampAngleRange && CameraManager.Instance != null)
            {
                // When the trigger asks for it, the camera is first turned to the trigger's
                // lerp-in facing and only then clamped.
                if (trigger.doLerpTarget)
                    CameraManager.Instance.ForceLookAtDirection(trigger.LerpInRotation * Vector3.forward);

                CameraManager.Instance.SetClampLookRange(trigger.FirstPersonHorizontalClampAngle, trigger.FirstPersonVerticalClampAngle);
                _clampedLook = true;
            }
        }

        public override void ExitState(IState toState)
        {
            base.ExitState(toState);

            // Sets full look-at weight, not whatever weight was in use before the emote.
            View.SetLookAtIKWeight(1f);

            if (_disabledGrounder && View.GrounderFBBIK != null)
                View.GrounderFBBIK.enabled = true;
            _disabledGrounder = false;

            // A polymorphed pawn is left hidden.
            if (_hidden && View.PawnMaterial != null && !Pawn.IsPolymorphed)
                View.PawnMaterial.SetVisibility(true);
            _hidden = false;

            if (_clampedLook && CameraManager.Instance != null)
                CameraManager.Instance.SetDefaultLookRange();
            _clampedLook = false;

            if (_overrodeViewMode)
            {
                Pawn.PawnCamera.ViewModeOverrideLocks -= 1;
                if (Pawn.PawnCamera.ViewModeOverrideLocks <= 0)
                    Pawn.PawnCamera.SetOverrideForceViewMode(null);
                _overrodeViewMode = false;
            }
        }
    }
}
