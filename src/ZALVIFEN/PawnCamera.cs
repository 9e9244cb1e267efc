/*
 * Drives the shared Cinemachine camera for a networked pawn, switching between first and third
 * person and steering a follow target that CameraManager tracks. When a local, non-AI player
 * starts, it detaches the follow target, hands the camera its blackboard events, switches
 * CameraManager to manual updates and applies the current view mode. Each frame, in whichever
 * Unity callback updateMode selects, UpdateCameraTargets writes the camera orientation into the
 * yaw root and camTransform, smooth-damps the follow target and then calls ManualUpdateCamera.
 * Remote pawns take their orientation from the blackboard's AimDirection instead. A forced
 * override wins over the user's choice, and SetCameraMode applies the result to distance, noise,
 * decollider, fade and IK.
 */
using Mirror;
using Unity.Cinemachine;
using UnityEngine;

namespace ZALVIFEN
{
    public class PawnCamera : NetworkBehaviour
    {
        /// <summary>
        /// Used as the modulus when cycling view modes, so it must match the number of ViewMode
        /// values: (0 + 1) % 2 = 1 and (1 + 1) % 2 = 0.
        /// </summary>
        private const int VIEW_MODE_COUNT = 2;

        public enum ViewMode
        {
            FirstPerson = 0,
            ThirdPerson = 1
        }

        public enum CameraUpdateMode
        {
            Update,
            FixedUpdate,
            LateUpdate,
        }

        /// <summary>
        /// Only one of FixedUpdate, Update and LateUpdate runs UpdateCameraTargets, chosen by this
        /// value.
        /// </summary>
        [Header("View Mode Settings")]
        [SerializeField]
        private CameraUpdateMode updateMode = CameraUpdateMode.LateUpdate;

        [Header("References")]
        [SerializeField]
        public Transform lookRootYaw = null;

        [SerializeField]
        Transform lookOrigin = null;

        [SerializeField]
        public Transform camTransform = null;

        [SerializeField]
        private Transform cameraFollowTarget = null;

        [Header("First Person Settings")]
        [SerializeField]
        private Vector3 firstPersonEyeOffset = new Vector3(0f, 1.6f, 0f);

        [Header("Third Person Settings")]
        [SerializeField]
        private Vector3 thirdPersonEyeOffset = new Vector3(0f, 2f, -4f);

        [SerializeField]
        private float minThirdPersonDistance = 1f;

        [SerializeField]
        private float maxThirdPersonDistance = 2f;

        [Header("Pawn")]
        [SerializeField]
        private Rigidbody pawnRigidbody = null;

        [SerializeField]
        private Pawn pawn = null;

        [SerializeField]
        private PawnView pawnView = null;

        [SerializeField]
        private PawnBlackboard pawnBlackboard = null;

        [Header("Camera Settings")]
        [SerializeField]
        private Vector3 rigidbodyVelocityOffset = new Vector3(0, 0, 1);

        [SerializeField]
        private float viewTransitionSpeed = 10f;

        [SerializeField]
        private float remoteLerpedViewLookSpeed = 20f;

        /// <summary>
        /// Smoothed look rotation, used only for remote pawns in first person so their follow
        /// target eases toward each new AimDirection instead of jumping.
        /// </summary>
        Quaternion lerpedViewLookDirection = Quaternion.identity;

        #region Private Variables

        /// <summary>
        /// SmoothDamp velocity kept across frames and shared by both view modes, so the follow
        /// target's easing carries over when the mode changes.
        /// </summary>
        private Vector3 positionVelocity;

        /// <summary>
        /// Third-person camera distance: targetViewDistance is the goal and lerpedViewDistance
        /// eases toward it each frame for the local player.
        /// </summary>
        private float targetViewDistance;
        private float lerpedViewDistance;

        /// <summary>
        /// Set only once InitializeCameraControl has hooked up CameraManager; it prevents a second
        /// setup and gates the per-frame camera update and view input.
        /// </summary>
        private bool hasCameraControl = false;
        /// <summary>
        /// When set, this mode replaces both the user's choice and the explicit first or third
        /// person requests.
        /// </summary>
        ViewMode? overrideForceViewMode = null;
        private ViewMode currentViewMode = ViewMode.FirstPerson;
        private ViewMode userViewMode = ViewMode.FirstPerson;

        public bool IsFirstPerson => currentViewMode == ViewMode.FirstPerson;
        public Vector3 LookOrigin => lookOrigin.position;
        public int ViewModeOverrideLocks { get; set; } = 0;
        public ViewMode CurrentViewMode => currentViewMode;
        bool IsAI => pawn.InputProvider is AIInputProvider;

        #endregion

        #region Unity & Lifecycle Methods

        /// <summary>
        /// Replaces the serialized pawn with the Pawn component on this object, and keeps the
        /// first-person follow IK off until SetCameraMode turns it on.
        /// </summary>
        private void Awake()
        {
            pawn = GetComponent<Pawn>();
            pawnView.FirstPersonCamFollowIK.enabled = false;
        }

        /// <summary>
        /// The order matters: control and input hooks come first, then the targets are pulled from
        /// the current camera orientation before the view mode is applied, so the mode starts from
        /// the camera's present pose.
        /// </summary>
        public override void OnStartLocalPlayer()
        {
            if (IsAI)
                return;

            InitializeCameraControl();
            SubscribeToEvents();
            UpdateTargetsFromCamera();
            SetCurrentViewModeState();

            if (pawn.Spectate.SpectatorEnabled)
            {
                pawn.Spectate.ClRefreshSpectatedPlayer();
            }
        }

        public override void OnStopLocalPlayer()
        {
            if (IsAI)
                return;

            ReleaseCameraControl();
            UnsubscribeFromEvents();
        }

        #endregion

        #region Control Methods

        /// <summary>
        /// Applies first person unless an override is set; isReverseCam is passed as false, so any
        /// reverse camera is turned off.
        /// </summary>
        public void SetFirstPersonViewMode()
        {
            var lastViewMode = currentViewMode;
            if (overrideForceViewMode != null)
            {
                currentViewMode = (ViewMode)overrideForceViewMode;
            }
            else
            {
                currentViewMode = ViewMode.FirstPerson;
            }
            SetCameraMode(currentViewMode, lastViewMode, false);
        }

        public void SetThirdPersonViewMode()
        {
            var lastViewMode = currentViewMode;
            if (overrideForceViewMode != null)
            {
                currentViewMode = (ViewMode)overrideForceViewMode;
            }
            else
            {
                currentViewMode = ViewMode.ThirdPerson;
            }
            SetCameraMode(currentViewMode, lastViewMode, false);
        }

        /// <summary>
        /// Passing null clears the override. The mode is applied at once only when the pawn has
        /// view authority; otherwise it is stored and used on the next mode change.
        /// </summary>
        public void SetOverrideForceViewMode(ViewMode? mode = null)
        {
            overrideForceViewMode = mode;
            if (pawn.HasViewAuthority)
            {
                SetCurrentViewModeState();
            }
        }

        /// <summary>
        /// Copies the camera pose onto the follow target, skipping the SmoothDamp easing for one
        /// step.
        /// </summary>
        public void SnapCamFollowTarget()
        {
            cameraFollowTarget.rotation = camTransform.rotation;
            cameraFollowTarget.position = camTransform.position;
        }

        public void SnapCamFollowTargetDirection(Vector3 direction)
        {
            cameraFollowTarget.forward = direction;
        }

        /// <summary>
        /// Re-applies the current mode without changing it, using the live hold input as the
        /// reverse-camera flag and easing the look-at IK weight instead of setting it at once.
        /// </summary>
        public void RefreshViewModeState()
        {
            if (!isLocalPlayer)
            {
                return;
            }

            bool holding = pawn.InputProvider.GetViewHoldInput();
            SetCameraMode(currentViewMode, currentViewMode, holding, false);
        }

        /// <summary>
        /// Picks the override if one is set, else the user's mode, and passes the previous mode so
        /// SetCameraMode can decide whether to reset the third-person distance.
        /// </summary>
        public void SetCurrentViewModeState(bool holding = false)
        {
            var lastViewMode = currentViewMode;
            if (overrideForceViewMode != null)
            {
                currentViewMode = (ViewMode)overrideForceViewMode;
            }
            else
            {
                currentViewMode = userViewMode;
            }
            SetCameraMode(currentViewMode, lastViewMode, holding);
        }

        /// <summary>
        /// Puts the camera and pawn view back to their defaults: default look range, full look-at
        /// IK weight, no fade, follow IK off, and zero local rotation and position on the yaw root
        /// and camera transform.
        /// </summary>
        public void ResetAuthCamera()
        {
            CameraManager.Instance.SetDefaultLookRange();

            pawnView.SetLookAtIKWeight(1f);
            pawnView.PawnMaterial.SetFadeWithCamera(false);
            pawnView.FirstPersonCamFollowIK.enabled = false;
            pawnView.CamIKDisableOverride = false;

            lookRootYaw.localEulerAngles = Vector3.zero;
            camTransform.localEulerAngles = Vector3.zero;
            camTransform.localPosition = Vector3.zero;
        }

        #endregion

        #region Camera Management

        /// <summary>
        /// Unparents the follow target while keeping its world pose, so it can ease after the pawn
        /// rather than move rigidly with it. If CameraManager is absent, only a warning is logged
        /// and hasCameraControl stays false.
        /// </summary>
        private void InitializeCameraControl()
        {
            if (IsAI || hasCameraControl)
                return;

            if (cameraFollowTarget != null)
            {
                cameraFollowTarget.SetParent(null, true);
            }

            if (CameraManager.Instance != null)
            {
                CameraManager.Instance.SetEvents(pawnView.Blackboard);
                TakeCameraTemporary();
                CameraManager.Instance.SetManualUpdate(true);
                hasCameraControl = true;
            }
            else
            {
                Debug.LogWarning("[NetworkPawnCamera] Failed to initialize camera control - PawnCamera instance not found", this);
            }
        }

        /// <summary>
        /// Because the follow target was unparented, it is not destroyed along with the pawn, so it
        /// is destroyed here and the reference is cleared.
        /// </summary>
        private void ReleaseCameraControl()
        {
            if (!hasCameraControl) return;

            if (CameraManager.Instance != null)
            {
                CameraManager.Instance.RemoveEvents(pawnView.Blackboard);
                CameraManager.Instance.SetManualUpdate(false);
            }

            if (cameraFollowTarget != null)
            {
                Destroy(cameraFollowTarget.gameObject);
                cameraFollowTarget = null;
            }

            hasCameraControl = false;
        }

        /// <summary>
        /// Pairs with TakeCameraTemporary: this clears the reverse-camera anchor and the follow
        /// target, and that sets them back to the head bone and cameraFollowTarget.
        /// </summary>
        public void ReleaseCameraTemporary()
        {
            if (CameraManager.Instance != null)
            {
                CameraManager.Instance.SetReverseCameraFollow(null);
                CameraManager.Instance.SetFollowTarget(null);
            }
        }

        public void TakeCameraTemporary()
        {
            if (CameraManager.Instance != null)
            {
                CameraManager.Instance.SetReverseCameraFollow(pawnView.HeadBone);
                CameraManager.Instance.SetFollowTarget(cameraFollowTarget);
            }
        }

        #endregion

        #region Event Handling

        private void SubscribeToEvents()
        {
            if (pawn.InputProvider != null)
            {
                pawn.InputProvider.OnScrollE += HandleScrollEvent;
                pawn.InputProvider.OnViewE += HandleViewEvent;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (pawn.InputProvider != null)
            {
                pawn.InputProvider.OnScrollE -= HandleScrollEvent;
                pawn.InputProvider.OnViewE -= HandleViewEvent;
            }
        }

        /// <summary>
        /// Runs for the local player or when PawnSpectate.IsSpectating is true for this pawn's
        /// PlayerNetId; any other pawn leaves the camera untouched.
        /// </summary>
        private void SetCameraMode(ViewMode newMode, ViewMode oldMode, bool isReverseCam, bool immediate = true)
        {
            bool spectating = PawnSpectate.IsSpectating(pawn.PlayerNetId);
            if (!isLocalPlayer && !spectating)
                return;

            if (CameraManager.Instance == null)
                return;

            bool isFirstPerson = newMode == ViewMode.FirstPerson;
            bool isRagdoll = pawnView.Blackboard.IsRagdollMode;
            bool isEmoting = pawn.Emotes.IsEmoting;

            CameraManager.Instance.SetReverseCamera(isReverseCam);

            // First person pins the distance to 0, turns on camera noise and turns off the
            // decollider.
            if (newMode == ViewMode.FirstPerson)
            {
                targetViewDistance = 0f;
                lerpedViewDistance = targetViewDistance;
                camTransform.localPosition = firstPersonEyeOffset;
                CameraManager.Instance.positionComposer.CameraDistance = 0f;
                CameraManager.Instance.noise.enabled = true;
                CameraManager.Instance.decollider.enabled = false;
            }
            else
            {
                // With only two modes, reaching this branch means newMode is third person, so
                // oldMode is always either equal to it or first person. The distance therefore
                // restarts at the midpoint each time: Lerp(1, 2, 0.5) = 1.5 with the default
                // limits.
                if (oldMode == newMode || oldMode == ViewMode.FirstPerson)
                {
                    targetViewDistance = Mathf.Lerp(minThirdPersonDistance, maxThirdPersonDistance, 0.5f);
                    lerpedViewDistance = targetViewDistance;
                }

                camTransform.localPosition = thirdPersonEyeOffset;
                CameraManager.Instance.positionComposer.CameraDistance = targetViewDistance;
                CameraManager.Instance.decollider.enabled = true;
                CameraManager.Instance.noise.enabled = false;

                CameraManager.Instance.camAnimator.LeanFactor = 0f;
                CameraManager.Instance.camAnimator.LookLeanFactor = 0f;

                // Raises the decollider origin 0.2 above the eye offset; with the defaults this
                // gives (0, 2, -4) + (0, 0.2, 0) = (0, 2.2, -4).
                Vector3 colliderOffset = thirdPersonEyeOffset + Vector3.up * 0.2f;
                CameraManager.Instance.decollider._originOffset = colliderOffset;
            }

            // While spectating, first person locks the look range to zero and third person
            // restores the default range.
            if (spectating)
            {
                if (isFirstPerson)
                {
                    CameraManager.Instance.SetClampLookRange(0f, 0f);
                }
                else
                {
                    CameraManager.Instance.SetDefaultLookRange();
                }
            }

            // True only in first person while the Cinemachine camera is actually tracking this
            // pawn's follow target. Fade and pelvis IK both depend on it.
            var isFollowingNetworkPawn = isFirstPerson && CameraManager.Instance.cinemachineCam.Target.TrackingTarget == cameraFollowTarget;
            if (pawnView.PawnMaterial != null)
            {
                var fade = isFirstPerson && isFollowingNetworkPawn;
                if (spectating)
                {
                    fade = fade && !isReverseCam;
                }
                pawnView.PawnMaterial.SetFadeWithCamera(fade);
            }

            // Look-at IK stays on in third person, and in first person only with the reverse
            // camera. Ragdoll always disables it.
            bool shouldEnableIK = !isRagdoll && (isFirstPerson ? isReverseCam : true);
            pawnView.CamIKDisableOverride = !shouldEnableIK;
            pawnView.SetLookAtIKWeight(pawnView.IKWeight, immediate);

            var isWorldSpaceRotation = CameraManager.Instance.camPanTilt.ReferenceFrame == CinemachinePanTilt.ReferenceFrames.World;
            // Follow IK needs first person on this pawn's target, no emote and no reverse camera,
            // plus either spectating or a pan-tilt that works in world space.
            bool shouldEnablePelvisIK = isFirstPerson && isFollowingNetworkPawn && !isEmoting && !isReverseCam && (spectating || isWorldSpaceRotation);
            pawnView.FirstPersonCamFollowIK.enabled = shouldEnablePelvisIK;
        }

        #endregion

        #region Update Methods

        /// <summary>
        /// A remote pawn with a nonzero AimDirection is steered from that direction: in first
        /// person it eases toward it, and in third person it snaps lerpedViewLookDirection so a
        /// later switch starts from the current aim. The local player then reads the live camera
        /// orientation and drives the camera by hand.
        /// </summary>
        private void UpdateCameraTargets()
        {
            if (!isLocalPlayer && pawnBlackboard.AimDirection != Vector3.zero)
            {
                if (currentViewMode == ViewMode.FirstPerson)
                {
                    UpdateTargets(Quaternion.LookRotation(pawnBlackboard.AimDirection));

                    // With a 20 look speed at 60 fps, each frame covers about 0.016 × 20 = 0.32 of
                    // the remaining angle. The rotation is written after UpdateTargets so it
                    // overrides the pawn rotation that UpdateTargets sets last.
                    lerpedViewLookDirection = Quaternion.Lerp(lerpedViewLookDirection, Quaternion.LookRotation(pawnBlackboard.AimDirection), Time.deltaTime * remoteLerpedViewLookSpeed);
                    cameraFollowTarget.rotation = lerpedViewLookDirection;
                }
                else
                {
                    UpdateTargetsFromCamera();
                    lerpedViewLookDirection = Quaternion.LookRotation(pawnBlackboard.AimDirection);
                }
            }

            if (!isLocalPlayer || !hasCameraControl)
                return;

            UpdateTargetsFromCamera();

            if (CameraManager.Instance != null)
            {
                CameraManager.Instance.ManualUpdateCamera();
            }
        }

        private void UpdateTargetsFromCamera()
        {
            UpdateTargets(CameraManager.Instance.cinemachineCam.State.RawOrientation);
        }

        /// <summary>
        /// In first person the yaw root keeps the pawn's pitch and roll and takes only the camera's
        /// yaw; in third person it is pure yaw. The SmoothDamp time is 1 / viewTransitionSpeed, so
        /// 0.1 s with the default of 10.
        /// </summary>
        private void UpdateTargets(Quaternion camOrientation)
        {
            if (currentViewMode == ViewMode.FirstPerson)
            {
                lookRootYaw.eulerAngles = new Vector3(transform.eulerAngles.x, camOrientation.eulerAngles.y, transform.eulerAngles.z);
            }
            else
            {
                lookRootYaw.eulerAngles = new Vector3(0f, camOrientation.eulerAngles.y, 0f);
            }
            camTransform.forward = camOrientation * Vector3.forward;

            if (currentViewMode == ViewMode.FirstPerson)
            {
                Vector3 velocityOffset = CalculateVelocityOffset();
                Vector3 targetPosition = camTransform.position + velocityOffset;
                cameraFollowTarget.position = Vector3.SmoothDamp(cameraFollowTarget.position, targetPosition, ref positionVelocity, 1f / viewTransitionSpeed);
            }
            else
            {
                Vector3 cameraPosition = camTransform.position;
                cameraFollowTarget.position = Vector3.SmoothDamp(cameraFollowTarget.position, cameraPosition, ref positionVelocity, 1f / viewTransitionSpeed);

                // Only a local player who is not spectating eases the third-person distance toward
                // its target.
                if (isLocalPlayer && !pawn.Spectate.SpectatorEnabled)
                {
                    lerpedViewDistance = Mathf.Lerp(lerpedViewDistance, targetViewDistance, Time.deltaTime * remoteLerpedViewLookSpeed);
                    CameraManager.Instance.positionComposer.CameraDistance = lerpedViewDistance;
                }
            }

            cameraFollowTarget.rotation = transform.rotation;
        }

        /// <summary>
        /// Works in camera space: the rigidbody velocity is scaled per axis and then turned back to
        /// world space. With the default (0, 0, 1), a local velocity of (3, 0, 5) becomes (0, 0,
        /// 5), so only forward motion pushes the target ahead. With no rigidbody the offset is
        /// zero.
        /// </summary>
        private Vector3 CalculateVelocityOffset()
        {
            if (pawnRigidbody == null)
                return Vector3.zero;

            Vector3 localVelocity = Vector3.Scale(camTransform.InverseTransformDirection(pawnRigidbody.linearVelocity), rigidbodyVelocityOffset);
            return camTransform.TransformDirection(localVelocity);
        }

        #endregion

        #region Input Handling

        /// <summary>
        /// Acts only when input has focus, for the local player with camera control, and for events
        /// from this pawn's own provider. A press always toggles the local userViewMode. While
        /// spectating a known player, that player's camera is toggled and refreshed in place of
        /// this one.
        /// </summary>
        private void HandleViewEvent(bool pressed, bool holding, InputProvider source)
        {
            if (!InputManager.Instance.HasFocus)
            {
                return;
            }

            if (!isLocalPlayer || !hasCameraControl || source != pawn.InputProvider)
                return;

            if (pressed)
            {
                // Toggle pressed once, increment through view modes
                int next = ((int)currentViewMode + 1) % VIEW_MODE_COUNT;
                userViewMode = (ViewMode)next;
            }

            if (pawn.Spectate.SpectatorEnabled && GameManager.Instance.playersByPlayerId.TryGetValue(pawn.Spectate.SpectatedPlayerId, out var spectatedPawn))
            {
                if (pressed)
                {
                    int next = ((int)spectatedPawn.PawnCamera.currentViewMode + 1) % VIEW_MODE_COUNT;
                    spectatedPawn.PawnCamera.userViewMode = (ViewMode)next;
                }
                spectatedPawn.PawnCamera.SetCurrentViewModeState(holding);
                return;
            }

            SetCurrentViewModeState(holding);
        }

        private void HandleScrollEvent(float scrollValue, InputProvider source)
        {
        }

        #endregion

        #region Unity Update Cycle

        private void FixedUpdate()
        {
            if (updateMode == CameraUpdateMode.FixedUpdate)
            {
                UpdateCameraTargets();
            }
        }

        private void Update()
        {
            if (updateMode == CameraUpdateMode.Update)
            {
                UpdateCameraTargets();
            }
        }

        private void LateUpdate()
        {
            if (updateMode == CameraUpdateMode.LateUpdate)
            {
                UpdateCameraTargets();
            }
        }

        #endregion

    }
}
