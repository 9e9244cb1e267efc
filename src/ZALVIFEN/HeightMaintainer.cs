/*
 * Each physics step casts downwards for the nearest ground that is not part of this body. It then
 * adds a spring-damper acceleration towards targetHeight above it. Kinematic bodies, and bodies
 * with no ground within maxGroundDistance, are left alone and fall normally.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Keeps a rigidbody hovering at a set height above the ground below it with a damped spring.
    [RequireComponent(typeof(Rigidbody))]
    public class HeightMaintainer : MonoBehaviour
    {
        [Header("Hover Settings")]
        [SerializeField] private float targetHeight = 1.5f;
        [SerializeField] private float springStrength = 30f;
        [SerializeField] private float damping = 5f;
        [SerializeField] private float maxGroundDistance = 10f;
        [SerializeField] private LayerMask groundLayers = ~0;

        private Rigidbody _rigidBody;

        private void Awake()
        {
            _rigidBody = GetComponent<Rigidbody>();
        }

        private void FixedUpdate()
        {
            if (_rigidBody == null || _rigidBody.isKinematic)
            {
                return;
            }

            if (!TryGetGroundDistance(out float groundDistance))
            {
                return;
            }

            float heightError = targetHeight - groundDistance;
            float verticalVelocity = _rigidBody.linearVelocity.y;
            // Example: target 1.5, ground at 1.0 and no vertical speed give 0.5 × 30 = 15 upward,
            // on top of the gravity cancel below.
            float acceleration = heightError * springStrength - verticalVelocity * damping;

            if (_rigidBody.useGravity)
            {
                // gravity.y is negative, so subtracting it adds its size. At target height with no
                // vertical speed, the body then holds still.
                acceleration -= Physics.gravity.y;
            }

            _rigidBody.AddForce(Vector3.up * acceleration, ForceMode.Acceleration);
        }

        private bool TryGetGroundDistance(out float distance)
        {
            distance = float.MaxValue;
            // RaycastAll is used so hits on the body's own colliders can be skipped. The ray
            // starts at the rigidbody position.
            foreach (RaycastHit hit in Physics.RaycastAll(_rigidBody.position, Vector3.down, maxGroundDistance, groundLayers, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.attachedRigidbody != _rigidBody && hit.distance < distance)
                {
                    distance = hit.distance;
                }
            }

            // MaxValue marks that no valid hit was found.
            return distance < float.MaxValue;
        }
    }
}
