/*
 * CameraManager calls Resolve on each camera update and uses the returned position. The distance
 * allowed last time is kept between calls, so the camera snaps in at once when blocked but slides
 * back out at the return speed.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Keeps a third person camera out of walls: casts from the followed pawn towards the wanted camera
    // position and pulls the camera in front of the first obstacle.
    public class CameraDecollider : MonoBehaviour
    {
        [Header("Origin")]
        [Tooltip("Where the cast starts, from the pawn's root in the camera's yaw frame: side (x) and height (y); the depth (z) is the distance being kept clear")]
        [SerializeField] public Vector3 _originOffset = new Vector3(0f, 1.8f, 0f);

        [Header("Obstacles")]
        [SerializeField] private LayerMask _obstacleLayers = ~0;
        [SerializeField] private float _cameraRadius = 0.2f;
        [Tooltip("How fast the camera moves back out once the obstacle is gone")]
        [SerializeField] private float _returnSpeed = 6f;

        private float _currentDistance = -1f;

        public Vector3 Resolve(Transform root, Vector3 pivot, Quaternion orientation, Vector3 desiredPosition)
        {
            Vector3 origin = pivot;
            // Without a root the pivot is the origin. With one, the side and height offsets turn
            // only with the camera's yaw, so tilting never moves the cast start.
            if (root != null)
            {
                Quaternion yaw = Quaternion.Euler(0f, orientation.eulerAngles.y, 0f);
                origin = root.position + yaw * new Vector3(_originOffset.x, _originOffset.y, 0f);
            }

            Vector3 toCamera = desiredPosition - origin;
            float wantedDistance = toCamera.magnitude;
            // A near-zero distance gives no direction to cast along, so the wanted position is
            // used as is.
            if (wantedDistance < 0.0001f)
            {
                _currentDistance = wantedDistance;
                return desiredPosition;
            }

            Vector3 direction = toCamera / wantedDistance;
            float allowedDistance = wantedDistance;
            if (Physics.SphereCast(origin, _cameraRadius, direction, out RaycastHit hit, wantedDistance, _obstacleLayers, QueryTriggerInteraction.Ignore))
                allowedDistance = Mathf.Max(0f, hit.distance);

            // The negative start value means no distance has been kept yet. Example: blocked at
            // 1.5 after 4, the camera jumps to 1.5. Once clear, at the default speed 6 and 60 fps,
            // it regains at most 0.1 per frame.
            if (_currentDistance < 0f || allowedDistance < _currentDistance)
                _currentDistance = allowedDistance;
            else
                _currentDistance = Mathf.MoveTowards(_currentDistance, allowedDistance, _returnSpeed * Time.deltaTime);

            return origin + direction * _currentDistance;
        }
    }
}
