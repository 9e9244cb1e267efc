/*
 * Runs in LateUpdate, or, with manual update on, only when ManualUpdateCamera is called. Each pass
 * smooths the look input into pan and tilt, builds the orientation and places the camera behind
 * the tracking target (or in front of the reverse target, facing back). The decollider may then
 * pull it in, and the pose is forced on the Cinemachine camera. The same position, with the
 * animator and shake offsets, is written straight onto the main camera. Only one instance survives
 * as Instance and service; a later one destroys its own GameObject. The field of view eases to the
 * base value, widened while the blackboard reports sprinting.
 */
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ZALVIFEN
{
    // The scene's camera rig: turns the look input into the pan and tilt of the camera, holds it on the
    // followed target at the composer's distance, and applies the lean, noise, kicks and shakes of its animators.
    [DefaultExecutionOrder(-400)]
    public class CameraManager : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Camera _mainCamera;
        [SerializeField] public CinemachineCamera cinemachineCam;
        [SerializeField] public CinemachinePanTilt camPanTilt;
        [SerializeField] public CinemachinePositionComposer positionComposer;
        [SerializeField] public CinemachineBasicMultiChannelPerlin noise;
        [SerializeField] public CameraDecollider decollider;
        [SerializeField] public CinemachineAnimator camAnimator;
        [SerializeField] public CameraScreenShake screenShake;
        [SerializeField] private Volume _postProcessVolume;

        [Header("Look")]
        [Tooltip("Degrees the camera turns for one unit of look input")]
        [SerializeField] private float _degreesPerLookUnit = 1f;
        [SerializeField] private float _minTilt = -85f;
        [SerializeField] private float _maxTilt = 85f;
        [Tooltip("Look smoothing time at the full smoothing setting")]
        [SerializeField] private float _maxLookSmoothTime = 0.15f;

        [Header("Lens")]
        [SerializeField] private float _baseFov = 70f;
        [SerializeField] private float _sprintFovBonus = 6f;
        [SerializeField] private float _fovLerpSpeed = 8f;

        [Header("Reverse Camera")]
        [SerializeField] private float _reverseCameraDistance = 1.2f;

        [Header("Brightness")]
        [SerializeField] private float _maxPostExposure = 1.25f;

        public static CameraManager Instance { get; private set; }

        /// <summary>
        /// Pan is yaw in degrees, kept in 0 to 360. Tilt is Euler pitch, positive looking down,
        /// kept within the tilt limits.
        /// </summary>
        private float _pan;
        private float _tilt;
        private Vector2 _smoothedLook;
        private float _smoothing;
        private bool _invertVertical;

        /// <summary>
        /// The clamp window is a centre plus a half-range on each axis, so a horizontal angle of 30
        /// allows 30 degrees either way.
        /// </summary>
        private bool _clampLook;
        private float _clampCenterPan;
        private float _clampCenterTilt;
        private float _clampHorizontal;
        private float _clampVertical;

        /// <summary>
        /// When set, LateUpdate skips the camera and the owner must call ManualUpdateCamera each
        /// frame.
        /// </summary>
        private bool _manualUpdate;
        private bool _isReverse;
        private Transform _reverseFollowTarget;

        private PawnBlackboard _blackboard;
        private bool _isSprinting;

        public Camera MainCamera => _mainCamera != null ? _mainCamera : Camera.main;
        public float BaseFOV => _baseFov;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            Service.Register(this);

            if (cinemachineCam != null)
            {
                // DeltaAngle turns the 0 to 360 Euler pitch into -180 to 180 before clamping, so
                // 350 becomes -10.
                Vector3 euler = cinemachineCam.State.RawOrientation.eulerAngles;
                _pan = euler.y;
                _tilt = Mathf.Clamp(Mathf.DeltaAngle(0f, euler.x), _minTilt, _maxTilt);
            }

            if (MainCamera != null)
                MainCamera.fieldOfView = _baseFov;
        }

        private void OnDestroy()
        {
            RemoveEvents(_blackboard);

            if (Instance == this)
                Instance = null;
        }

        private void LateUpdate()
        {
            if (!_manualUpdate)
                UpdateCamera(Time.deltaTime);
        }

        #region Targets
        public void SetFollowTarget(Transform target)
        {
            if (cinemachineCam == null)
                return;

            cinemachineCam.Target.TrackingTarget = target;
        }

        public void SetReverseCameraFollow(Transform target)
        {
            _reverseFollowTarget = target;
        }

        public void SetReverseCamera(bool isReverse)
        {
            _isReverse = isReverse;
        }

        public void SetEvents(PawnBlackboard blackboard)
        {
            if (blackboard == null)
                return;

            // Dropping the old subscription first leaves only one. Sprint state is copied now
            // because the event only reports changes.
            RemoveEvents(_blackboard);

            _blackboard = blackboard;
            _isSprinting = blackboard.IsSprinting;
            _blackboard.OnSprintStateChangedEvent += OnSprintStateChanged;
        }

        public void RemoveEvents(PawnBlackboard blackboard)
        {
            if (blackboard == null)
                return;

            // Unsubscribes from any blackboard passed in, but clears the stored one and the sprint
            // flag only when it is the current one.
            blackboard.OnSprintStateChangedEvent -= OnSprintStateChanged;

            if (_blackboard == blackboard)
            {
                _blackboard = null;
                _isSprinting = false;
            }
        }

        private void OnSprintStateChanged(bool oldValue, bool newValue)
        {
            _isSprinting = newValue;
        }
        #endregion

        #region Look
        public void SetDefaultLookRange()
        {
            _clampLook = false;
        }

        // Holds the look within the given angles either side of where the camera looks now.
        public void SetClampLookRange(float horizontalAngle, float verticalAngle)
        {
            _clampLook = true;
            _clampCenterPan = _pan;
            _clampCenterTilt = _tilt;
            _clampHorizontal = Mathf.Max(0f, horizontalAngle);
            _clampVertical = Mathf.Max(0f, verticalAngle);
        }

        public void AddPanRotation(float angle)
        {
            _pan += angle;
            // The clamp centre turns with the pan, so a rotation added from outside is not pulled
            // back by the clamp window.
            _clampCenterPan += angle;
        }

        public void ForceLookAtTarget(Transform target)
        {
            if (target == null || (MainCamera == null && cinemachineCam == null))
                return;

            Vector3 from = MainCamera != null ? MainCamera.transform.position : cinemachineCam.State.RawPosition;
            ForceLookAtDirection(target.position - from);
        }

        public void ForceLookAtDirection(Vector3 direction)
        {
            if (direction.sqrMagnitude < 0.0001f)
                return;

            Vector3 euler = Quaternion.LookRotation(direction.normalized, Vector3.up).eulerAngles;
            _pan = euler.y;
            _tilt = Mathf.Clamp(Mathf.DeltaAngle(0f, euler.x), _minTilt, _maxTilt);
            // Clearing the smoothed look stops leftover input from turning away from the new
            // direction on the next update.
            _smoothedLook = Vector2.zero;

            // An active clamp is re-centred here; otherwise the next update would pull the view
            // back into the old window.
            if (_clampLook)
            {
                _clampCenterPan = _pan;
                _clampCenterTilt = _tilt;
            }
        }

        public void SetInvertVerticalLook()
        {
            // The setting is read only here, so this must be called again whenever it changes.
            _invertVertical = InputManager.Instance != null && InputManager.Instance.VerticalLookInverted;
        }

        public void SetSmoothing(float smoothing)
        {
            // Takes a 0 to 100 setting. For example, 50 becomes 0.5, which with the default 0.15
            // maximum is a 0.075 s smoothing time.
            _smoothing = Mathf.Clamp01(smoothing / 100f);
        }
        #endregion

        #region Lens
        public void SetBaseFOV(float fov)
        {
            // Sets only the target; the camera eases towards it in UpdateCamera.
            _baseFov = Mathf.Clamp(fov, 1f, 179f);
        }

        public void SetBrightness(float brightness)
        {
            if (_postProcessVolume == null || _postProcessVolume.profile == null)
                return;

            if (_postProcessVolume.profile.TryGet(out ColorAdjustments colorAdjustments))
                colorAdjustments.postExposure.value = brightness / 100f * _maxPostExposure;
        }
        #endregion

        #region Update
        public void SetManualUpdate(bool manualUpdate)
        {
            _manualUpdate = manualUpdate;
        }

        public void ManualUpdateCamera()
        {
            UpdateCamera(Time.deltaTime);
        }

        private void UpdateCamera(float deltaTime)
        {
            if (cinemachineCam == null)
                return;

            ApplyLookInput(deltaTime);

            Quaternion orientation = Quaternion.Euler(_tilt, _pan, 0f);
            Transform trackingTarget = cinemachineCam.Target.TrackingTarget;
            // When the pan-tilt works in the tracking target's frame, the target's yaw is added,
            // so pan is relative to where the target faces.
            if (trackingTarget != null && camPanTilt != null && camPanTilt.ReferenceFrame == CinemachinePanTilt.ReferenceFrames.TrackingTarget)
                orientation = Quaternion.Euler(0f, trackingTarget.eulerAngles.y, 0f) * orientation;

            Vector3 pivot = trackingTarget != null ? trackingTarget.position : cinemachineCam.State.RawPosition;
            Quaternion viewRotation = orientation;
            Vector3 position;

            // The reverse view sits the reverse distance in front of its target along the
            // orientation, and looks back at it. Only the main camera gets this flipped rotation.
            if (_isReverse && _reverseFollowTarget != null)
            {
                Vector3 forward = orientation * Vector3.forward;
                position = _reverseFollowTarget.position + forward * _reverseCameraDistance;
                viewRotation = Quaternion.LookRotation(-forward, Vector3.up);
            }
            else
            {
                // A missing or disabled composer gives zero distance, which puts the camera on the
                // pivot.
                float distance = positionComposer != null && positionComposer.enabled ? positionComposer.CameraDistance : 0f;
                position = pivot - orientation * Vector3.forward * distance;
            }

            if (decollider != null && decollider.enabled)
            {
                Transform root = _blackboard != null ? _blackboard.transform : null;
                // The decollider receives the unflipped orientation and may shorten the distance
                // from its own origin.
                position = decollider.Resolve(root, pivot, orientation, position);
            }

            cinemachineCam.ForceCameraPosition(position, orientation);

            Quaternion offset = Quaternion.identity;
            if (camAnimator != null)
                offset *= camAnimator.Evaluate(deltaTime, noise);
            if (screenShake != null)
                offset *= screenShake.Evaluate(deltaTime);

            Camera camera = MainCamera;
            if (camera == null)
                return;

            // The offsets are multiplied only onto the main camera's rotation, after Cinemachine
            // is set, so they never change the stored pan or tilt.
            camera.transform.SetPositionAndRotation(position, viewRotation * offset);

            float targetFov = _baseFov + (_isSprinting ? _sprintFovBonus : 0f);
            // The factor 1 - exp(-speed·dt) keeps the easing independent of frame rate. At speed 8
            // and 60 fps, about 12.5% of the gap closes per frame.
            camera.fieldOfView = Mathf.Lerp(camera.fieldOfView, targetFov, 1f - Mathf.Exp(-_fovLerpSpeed * deltaTime));
        }

        private void ApplyLookInput(float deltaTime)
        {
            Vector2 look = InputManager.Instance != null ? InputManager.Instance.LookInput : Vector2.zero;

            float smoothTime = _smoothing * _maxLookSmoothTime;
            // Zero smoothing or zero delta uses the raw input. Otherwise, for a 0.075 s smoothing
            // time at 60 fps, about 20% of the gap closes per frame.
            float t = smoothTime <= 0f || deltaTime <= 0f ? 1f : 1f - Mathf.Exp(-deltaTime / smoothTime);
            _smoothedLook = Vector2.Lerp(_smoothedLook, look, t);

            // Input is added per update with no delta time factor, so it is a per-frame amount.
            _pan += _smoothedLook.x * _degreesPerLookUnit;
            // Positive y lowers the pitch, which tilts up, unless the look is inverted.
            _tilt += (_invertVertical ? _smoothedLook.y : -_smoothedLook.y) * _degreesPerLookUnit;

            if (_clampLook)
            {
                // Pan is clamped by its signed angle from the centre, so the wrap at 360 works.
                // Example: centre 350, pan 20 is 30 off; inside a 45 window it becomes 380, which
                // is wrapped to 20 below. Tilt never wraps, so a plain difference is used.
                _pan = _clampCenterPan + Mathf.Clamp(Mathf.DeltaAngle(_clampCenterPan, _pan), -_clampHorizontal, _clampHorizontal);
                _tilt = _clampCenterTilt + Mathf.Clamp(_tilt - _clampCenterTilt, -_clampVertical, _clampVertical);
            }

            _pan = Mathf.Repeat(_pan, 360f);
            _clampCenterPan = Mathf.Repeat(_clampCenterPan, 360f);
            // This limit always applies, even inside a wider clamp window.
            _tilt = Mathf.Clamp(_tilt, _minTilt, _maxTilt);
        }
        #endregion
    }
}
