/*
 * Keeps a Rigidbody circling a target with forces instead of setting its position each step.
 * InitializeOrbit places the body on the ring and gives it tangential speed. After that,
 * FixedUpdate runs UpdateOrbit, which applies a clamped force toward the ring and toward the
 * wanted tangential velocity. SetOrbitTarget and UpdateOrbitParameters restart the orbit from the
 * current position, and StopOrbiting halts the forces and the velocity.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [RequireComponent(typeof(Rigidbody))]
    public class OrbitalRigidbody : MonoBehaviour
    {
        [Header("Orbit Target")]
        [SerializeField] private Transform orbitTarget;
        [SerializeField] private float verticalOffset;

        [Header("Orbit Parameters")]
        [SerializeField] private float orbitRadius = 5f;
        [SerializeField] private float orbitSpeed = 2f;
        [SerializeField] private bool clockwise = true;

        [Header("Physics Settings")]
        [SerializeField] private float centripetalForceMultiplier = 1f;
        /// <summary>
        /// Scales both the pull back onto the ring and the correction toward orbit velocity in
        /// UpdateOrbit.
        /// </summary>
        [SerializeField] private float stabilityForce = 1f;
        /// <summary>
        /// Upper bound on the combined force magnitude applied each physics step.
        /// </summary>
        [SerializeField] private float maxForce = 50f;

        [Header("Debug")]
        [SerializeField] private bool showDebugGizmos = true;
        [SerializeField] private Color orbitGizmoColor = Color.yellow;
        [SerializeField] private Color forceGizmoColor = Color.red;

        private Rigidbody rb;

        public Transform OrbitTarget
        {
            get => orbitTarget;
            // Unlike SetOrbitTarget, this only sets the flag; it neither repositions the body nor
            // gives it a starting velocity.
            set { orbitTarget = value; IsOrbiting = value != null; }
        }

        public float OrbitRadius
        {
            get => orbitRadius;
            // Radius is kept at 0.1 or more here, in UpdateOrbitParameters and in OnValidate.
            set => orbitRadius = Mathf.Max(0.1f, value);
        }

        public float OrbitSpeed
        {
            get => orbitSpeed;
            set => orbitSpeed = value;
        }

        public float VerticalOffset
        {
            get => verticalOffset;
            set => verticalOffset = value;
        }

        /// <summary>
        /// False until an orbit is initialised or a target is assigned; FixedUpdate applies forces
        /// only while it is true.
        /// </summary>
        public bool IsOrbiting { get; private set; }

        private void Awake()
        {
            rb = GetComponent<Rigidbody>();
        }

        private void Start()
        {
            if (orbitTarget != null)
            {
                InitializeOrbit();
            }
        }

        private void FixedUpdate()
        {
            if (orbitTarget == null || !IsOrbiting) return;

            UpdateOrbit();
        }

        private void InitializeOrbit()
        {
            // Set initial position on the orbit circle
            Vector3 directionToTarget = (transform.position - orbitTarget.position).normalized;
            // A body sitting exactly on the target has no direction, so it is placed along +X
            // instead.
            if (directionToTarget == Vector3.zero)
                directionToTarget = Vector3.right;

            Vector3 orbitPosition = orbitTarget.position + (directionToTarget * orbitRadius) + (Vector3.up * verticalOffset);
            // With the target at the origin, radius 5, offset 2 and the body at (3,0,4), the
            // direction is (0.6,0,0.8), so the body moves to (3,2,4).
            transform.position = orbitPosition;

            // Set initial velocity for orbital motion
            Vector3 tangentDirection = Vector3.Cross(directionToTarget, Vector3.up).normalized;
            // Cross(direction, up) gives the perpendicular; for direction (1,0,0) it is (0,0,1),
            // and it is negated for the other turning sense.
            if (!clockwise)
                tangentDirection = -tangentDirection;

            Vector3 initialVelocity = tangentDirection * orbitSpeed;
            // Starting at full tangential speed means the forces below only need to correct drift.
            rb.linearVelocity = initialVelocity;

            IsOrbiting = true;
        }

        private void UpdateOrbit()
        {
            Vector3 currentPosition = transform.position;
            // The centre includes verticalOffset, so the ring sits above or below the target.
            Vector3 targetPosition = orbitTarget.position + Vector3.up * verticalOffset;

            // Calculate direction from target to current position
            Vector3 outwardDirection = (currentPosition - targetPosition).normalized;

            // Calculate target orbit position
            Vector3 targetOrbitPosition = targetPosition + (outwardDirection * orbitRadius);

            // Centripetal force (pull towards orbit center)
            Vector3 centripetalForce = (targetOrbitPosition - currentPosition) * stabilityForce;

            // Orbital force (maintain tangential motion)
            Vector3 tangentDirection = Vector3.Cross(outwardDirection, Vector3.up).normalized;
            if (!clockwise)
                tangentDirection = -tangentDirection;

            // This drives the velocity toward tangent × orbitSpeed, so it also damps radial and
            // vertical motion.
            Vector3 orbitalForce = (tangentDirection * orbitSpeed - rb.linearVelocity) * stabilityForce;

            // Combine forces
            Vector3 totalForce = centripetalForce + orbitalForce;

            // Clamp force
            if (totalForce.magnitude > maxForce)
            {
                // A force of magnitude 80 with maxForce 50 is scaled to 50 in the same direction.
                totalForce = totalForce.normalized * maxForce;
            }

            // Apply force using Force mode to avoid direct velocity manipulation
            rb.AddForce(totalForce, ForceMode.Force);
        }

        public void SetOrbitTarget(Transform newTarget)
        {
            orbitTarget = newTarget;

            if (newTarget != null)
            {
                InitializeOrbit();
            }
            else
            {
                // Clearing the target stops the forces but keeps the current velocity, unlike
                // StopOrbiting.
                IsOrbiting = false;
            }
        }

        public void UpdateOrbitParameters(float newRadius, float newSpeed, bool newClockwise, float newVerticalOffset = 0f)
        {
            orbitRadius = Mathf.Max(0.1f, newRadius);
            orbitSpeed = newSpeed;
            clockwise = newClockwise;
            verticalOffset = newVerticalOffset;

            if (orbitTarget != null)
            {
                // Changing the parameters snaps the body onto the new ring and resets its
                // velocity.
                InitializeOrbit();
            }
        }

        public void StopOrbiting()
        {
            IsOrbiting = false;
            rb.linearVelocity = Vector3.zero;
        }

        private void OnDrawGizmos()
        {
            if (!showDebugGizmos || orbitTarget == null) return;

            // Draw orbit circle
            Gizmos.color = orbitGizmoColor;
            Vector3 center = orbitTarget.position + Vector3.up * verticalOffset;

            // Draw orbit circle in XZ plane
            int segments = 32;
            // 32 segments of 11.25° each; the last one returns to 360° and closes the circle at
            // the +X starting point.
            float angleStep = 360f / segments;
            Vector3 lastPoint = center + Vector3.right * orbitRadius;

            for (int i = 1; i <= segments; i++)
            {
                float angle = i * angleStep * Mathf.Deg2Rad;
                Vector3 newPoint = center + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * orbitRadius;
                Gizmos.DrawLine(lastPoint, newPoint);
                lastPoint = newPoint;
            }

            // Draw line from target to current position
            Gizmos.color = Color.white;
            Gizmos.DrawLine(transform.position, center);

            // Draw velocity vector
            Gizmos.color = forceGizmoColor;
            // Reads rb, which is only assigned in Awake.
            Gizmos.DrawRay(transform.position, rb.linearVelocity * 0.5f);
        }

        private void OnValidate()
        {
            // These clamps keep values typed into the inspector non-negative, and the radius at
            // 0.1 or more.
            orbitRadius = Mathf.Max(0.1f, orbitRadius);
            centripetalForceMultiplier = Mathf.Max(0f, centripetalForceMultiplier);
            stabilityForce = Mathf.Max(0f, stabilityForce);
            maxForce = Mathf.Max(0f, maxForce);
        }
    }
}
