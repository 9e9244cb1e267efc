using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Spring-based follow that pulls this GameObject toward a target using a SpringJoint.
    /// Attach this to the object that should do the following.
    /// </summary>
    public class SpringFollow : MonoBehaviour
    {
        public Transform root;
        public Transform perfectFollowRoot;
        public Transform target;

        private GameObject anchorPoint;
        private SpringJoint joint;
        private Rigidbody rootRigidbody;
        private Rigidbody anchorRigidbody;

        [Header("Joint Settings")]
        public float spring = 50f;
        public float damper = 5f;
        public float maxDistance = 0.2f;
        public float followDistance = 2f;
        public float verticalOffset = 1f;

        [Header("Rigidbody Settings")]
        public float linearDamping = 10f;
        public float angularDamping = 5f;

        /// <summary>
        /// root defaults to this transform when unset, so the joint and Rigidbody go on this
        /// object.
        /// </summary>
        private void Start()
        {
            if (root == null)
            {
                root = transform;
            }
            if (target != null)
            {
                Initialize(target);
            }
        }

        /// <summary>
        /// On the first enable this runs before Start, so rootRigidbody is still null. The
        /// Rigidbody is only snapped when re-enabled after Initialize.
        /// </summary>
        private void OnEnable()
        {
            // If we already have a target, snap to its current position to avoid a jerked follow
            if (target != null)
            {
                transform.position = target.position;
                if (rootRigidbody != null)
                {
                    rootRigidbody.position = target.position;
                }
            }
        }

        /// <summary>
        /// Only pushes values while playing, because the joint and Rigidbody only exist after
        /// Initialize.
        /// </summary>
        private void OnValidate()
        {
            // Update joint properties in real-time in the editor
            if (Application.isPlaying)
            {
                if (joint != null)
                {
                    joint.spring = spring;
                    joint.damper = damper;
                    joint.maxDistance = maxDistance;
                }

                if (rootRigidbody != null)
                {
                    rootRigidbody.linearDamping = linearDamping;
                    rootRigidbody.angularDamping = angularDamping;
                }
            }
        }

        /// <summary>
        /// Public method to set the target externally (e.g., when spawning this prefab)
        /// </summary>
        public void Initialize(Transform target)
        {
            if (target == null)
            {
                Debug.LogWarning("Initialize called with null target on " + gameObject.name);
                return;
            }

            this.target = target;

            // Clean up any previous setup
            if (anchorPoint != null)
            {
                // Destroy takes effect at the end of the frame, so calling Initialize again
                // replaces the anchor and joint rather than stacking them.
                Destroy(anchorPoint);
            }
            if (joint != null)
            {
                Destroy(joint);
            }

            // Ensure this object has a Rigidbody (required for SpringJoint)
            if (root == null)
            {
                root = transform;
            }
            // An existing Rigidbody on root is reused, and its settings are overwritten below.
            rootRigidbody = root.gameObject.GetComponent<Rigidbody>();
            if (rootRigidbody == null)
            {
                rootRigidbody = root.gameObject.AddComponent<Rigidbody>();
            }

            // Configure the Rigidbody for smooth spring-based physics
            rootRigidbody.useGravity = false;
            rootRigidbody.linearDamping = linearDamping;
            rootRigidbody.angularDamping = angularDamping;
            rootRigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            rootRigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
            // Rotation is frozen so the spring only translates root and never spins it.
            rootRigidbody.constraints = RigidbodyConstraints.FreezeRotation;

            // Create an anchor point that will be positioned somewhere near the target
            anchorPoint = new GameObject("FollowAnchor-" + gameObject.name);
            anchorPoint.transform.parent = transform;

            anchorRigidbody = anchorPoint.AddComponent<Rigidbody>();
            // Kinematic so the anchor is moved only by setting its transform and is not pulled
            // back by the spring.
            anchorRigidbody.isKinematic = true;
            anchorRigidbody.useGravity = false;

            // Add SpringJoint to this object
            joint = root.gameObject.AddComponent<SpringJoint>();

            // Connect the spring joint to the anchor
            joint.connectedBody = anchorRigidbody;
            // Both anchors at zero make the spring act between the origins of root and the anchor
            // object.
            joint.anchor = Vector3.zero;

            // Configure spring settings
            joint.spring = spring;
            joint.damper = damper;
            // The spring applies no force while root is within maxDistance of the anchor.
            joint.maxDistance = maxDistance;

            // Use a manually set local anchor
            joint.autoConfigureConnectedAnchor = false;
            joint.connectedAnchor = Vector3.zero;

            // Position anchor at a distance from the target toward this object
            Vector3 targetPosWithOffset = target.position + Vector3.up * verticalOffset;
            Vector3 dirToTarget = (targetPosWithOffset - root.position).normalized;
            // The anchor sits followDistance short of the offset target, on the line toward root.
            // For example, with target (0,0,0), offset 1 and root (10,1,0), the anchor lands at
            // (2,1,0). If root is exactly at the offset point, the direction is zero and the
            // anchor lands on the target.
            anchorPoint.transform.position = targetPosWithOffset - dirToTarget * followDistance;
        }

        /// <summary>
        /// Runs after Update so the anchor tracks where the target ended up this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (target == null || joint == null) return;

            // Update anchor position to follow target from a distance
            Vector3 targetPosWithOffset = target.position + Vector3.up * verticalOffset;
            Vector3 dirToTarget = (targetPosWithOffset - root.position).normalized;
            anchorPoint.transform.position = targetPosWithOffset - dirToTarget * followDistance;

            if (perfectFollowRoot != null)
            {
                // perfectFollowRoot copies the target position exactly, with no spring or vertical
                // offset.
                perfectFollowRoot.position = target.position;
            }
        }

        /// <summary>
        /// Covers removing this component alone; the anchor is a child, so destroying the object
        /// removes it anyway.
        /// </summary>
        private void OnDestroy()
        {
            // Clean up anchor when this component is destroyed
            if (anchorPoint != null)
            {
                Destroy(anchorPoint);
            }
        }

        private void OnDrawGizmos()
        {
            if (target != null && root != null)
            {
                Vector3 targetPosWithOffset = target.position + Vector3.up * verticalOffset;
                // Draw line from this object to target
                Gizmos.color = Color.yellow;
                Gizmos.DrawLine(root.position, targetPosWithOffset);

                // Draw this object as a sphere
                Gizmos.DrawWireSphere(root.position, 0.2f);

                // Draw anchor point
                if (anchorPoint != null)
                {
                    Gizmos.color = Color.cyan;
                    Gizmos.DrawWireSphere(anchorPoint.transform.position, 0.1f);
                    Gizmos.DrawLine(root.position, anchorPoint.transform.position);
                }
            }
        }
    }
}
