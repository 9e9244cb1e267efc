using UnityEngine;

namespace ZALVIFEN
{
    // In first person the camera sits at the eyes while the body animates under it; this shifts the body
    // (from the pelvis) so the head stays under the camera and the camera never ends up inside the body.
    public class FirstPersonCamFollowIK : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Transform _pelvis;
        [SerializeField] private Transform _head;
        [SerializeField] private Transform _cameraTarget;

        [Header("Follow")]
        [Range(0f, 1f)]
        [SerializeField] private float _weight = 1f;
        [Tooltip("Furthest the pelvis is shifted sideways")]
        [SerializeField] private float _maxOffset = 0.35f;
        [Tooltip("Keeps the head this far behind the camera, along the view")]
        [SerializeField] private float _headBackOffset = 0.1f;

        public float Weight
        {
            get => _weight;
            set => _weight = Mathf.Clamp01(value);
        }

        /// <summary>
        /// This runs in LateUpdate so the shift lands on top of the pose animated this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_pelvis == null || _head == null || _cameraTarget == null || _weight <= 0f)
                return;

            // The view direction is flattened so looking up or down does not move the head along
            // the vertical axis. When looking almost straight up or down, the tiny vector is left
            // unnormalized, and the back offset shrinks to almost nothing.
            Vector3 forward = Vector3.ProjectOnPlane(_cameraTarget.forward, Vector3.up);
            if (forward.sqrMagnitude > 0.0001f)
                forward.Normalize();

            Vector3 wantedHead = _cameraTarget.position - forward * _headBackOffset;
            Vector3 offset = wantedHead - _head.position;
            offset.y = 0f;

            // Example: head 0.5 m from its target, _maxOffset 0.35, weight 0.5. The pelvis moves
            // 0.175 m.
            offset = Vector3.ClampMagnitude(offset, _maxOffset) * _weight;
            _pelvis.position += offset;
        }
    }
}
