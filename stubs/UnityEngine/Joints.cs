// Stand-in for Unity's joints (UnityEngine): Joint, SpringJoint (pulls with its spring each fixed step), HingeJoint (after each
// fixed step puts its body back on the hinge, turning only about its axis, and pushes the body it hangs from back as much at
// the hinge), ConfigurableJoint (keeps its values).
using System;

namespace UnityEngine
{
    public class Joint : Component
    {
        [SerializeField] private Rigidbody m_ConnectedBody;
        [SerializeField] private Vector3 m_Anchor;
        [SerializeField] private Vector3 m_ConnectedAnchor;
        [SerializeField] private Vector3 m_Axis = Vector3.right;
        [SerializeField] private bool m_AutoConfigureConnectedAnchor = true;
        [SerializeField] private float m_MassScale = 1f;
        [SerializeField] private float m_ConnectedMassScale = 1f;

        public Rigidbody connectedBody
        {
            get => m_ConnectedBody;
            set => m_ConnectedBody = value;
        }

        public Vector3 anchor
        {
            get => m_Anchor;
            set => m_Anchor = value;
        }

        public Vector3 connectedAnchor
        {
            get => m_ConnectedAnchor;
            set => m_ConnectedAnchor = value;
        }

        public Vector3 axis
        {
            get => m_Axis;
            set => m_Axis = value;
        }

        public bool autoConfigureConnectedAnchor
        {
            get => m_AutoConfigureConnectedAnchor;
            set => m_AutoConfigureConnectedAnchor = value;
        }

        public float massScale
        {
            get => m_MassScale;
            set => m_MassScale = value;
        }

        public float connectedMassScale
        {
            get => m_ConnectedMassScale;
            set => m_ConnectedMassScale = value;
        }

        /// <summary>
        /// Only SpringJoint sets this; on the other joints here it stays zero. In Unity the physics
        /// engine reports the force every joint applies.
        /// </summary>
        public Vector3 currentForce { get; internal set; }

        internal Vector3 WorldAnchor => RawGameObject.RawTransform.TransformPoint(m_Anchor);

        internal Vector3 WorldConnectedAnchor
        {
            get
            {
                // With autoConfigureConnectedAnchor on, this returns the own anchor's current
                // world point, which moves with the body. In Unity the computed connected anchor
                // stays fixed to the connected body, or to the world.
                if (m_AutoConfigureConnectedAnchor)
                {
                    return WorldAnchor;
                }
                return m_ConnectedBody != null ? m_ConnectedBody.transform.TransformPoint(m_ConnectedAnchor) : m_ConnectedAnchor;
            }
        }

        internal override void OnStandInAdded()
        {
            if (m_AutoConfigureConnectedAnchor && m_ConnectedBody != null)
            {
                m_ConnectedAnchor = m_ConnectedBody.transform.InverseTransformPoint(WorldAnchor);
            }
            Physics.Register(this);
        }

        internal override void OnStandInRemoved() => Physics.Unregister(this);

        internal virtual void ApplyForces(float dt)
        {
        }

        internal virtual void Constrain()
        {
        }
    }

    public class SpringJoint : Joint
    {
        [SerializeField] private float m_Spring = 10f;
        [SerializeField] private float m_Damper = 0.2f;
        [SerializeField] private float m_MinDistance;
        [SerializeField] private float m_MaxDistance;
        [SerializeField] private float m_Tolerance = 0.025f;

        public float spring
        {
            get => m_Spring;
            set => m_Spring = value;
        }

        public float damper
        {
            get => m_Damper;
            set => m_Damper = value;
        }

        public float minDistance
        {
            get => m_MinDistance;
            set => m_MinDistance = value;
        }

        public float maxDistance
        {
            get => m_MaxDistance;
            set => m_MaxDistance = value;
        }

        public float tolerance
        {
            get => m_Tolerance;
            set => m_Tolerance = value;
        }

        internal override void ApplyForces(float dt)
        {
            Rigidbody own = RawGameObject.GetComponent<Rigidbody>();
            if (own == null)
            {
                return;
            }
            Vector3 a = WorldAnchor;
            Vector3 b = WorldConnectedAnchor;
            Vector3 d = b - a;
            float dist = d.magnitude;
            float stretch = 0f;
            if (dist > m_MaxDistance + m_Tolerance)
            {
                stretch = dist - m_MaxDistance;
            }
            else if (dist < m_MinDistance - m_Tolerance)
            {
                stretch = dist - m_MinDistance;
            }
            if (stretch == 0f || dist < 1e-6f)
            {
                currentForce = Vector3.zero;
                return;
            }
            Vector3 n = d / dist;
            Vector3 otherVelocity = connectedBody != null ? connectedBody.GetPointVelocity(b) : Vector3.zero;
            float relative = Vector3.Dot(otherVelocity - own.GetPointVelocity(a), n);
            Vector3 force = n * (m_Spring * stretch + m_Damper * relative);
            currentForce = force;
            own.AddForceAtPosition(force * massScale, a, ForceMode.Force);
            if (connectedBody != null)
            {
                connectedBody.AddForceAtPosition(-force * connectedMassScale, b, ForceMode.Force);
            }
        }
    }

    // The hinge is fixed where the body stood when it last was kinematic (or first stepped): the connected anchor's
    // place (the anchor's, unless set by hand), the axis and the body's rest pose, kept in the connected body's space
    // (or the world's).
    public class HingeJoint : Joint
    {
        private bool _fixed;
        private Vector3 _pivot;
        private Vector3 _hingeAxis;
        private Quaternion _restRotation;
        private Vector3 _restArm;

        // Pushes moved the body's centre of mass: it is turned about the hinge to where its centre went, and
        // keeps of its motion only the turning about the hinge (its angular momentum about the axis). What the
        // hinge took of its motion goes to the connected body at the hinge.
        internal override void Constrain()
        {
            Rigidbody own = RawGameObject.GetComponent<Rigidbody>();
            if (own == null)
            {
                return;
            }
            Transform t = RawGameObject.RawTransform;
            Quaternion frame = connectedBody != null ? connectedBody.rotation : Quaternion.identity;
            Vector3 origin = connectedBody != null ? connectedBody.position : Vector3.zero;
            Quaternion toFrame = Quaternion.Inverse(frame);
            if (own.isKinematic || !_fixed)
            {
                _fixed = !own.isKinematic;
                _pivot = toFrame * (WorldConnectedAnchor - origin);
                _hingeAxis = toFrame * t.TransformDirection(axis).normalized;
                _restRotation = toFrame * t.rotation;
                _restArm = toFrame * (own.worldCenterOfMass - WorldAnchor);
                return;
            }
            Vector3 pivot = origin + frame * _pivot;
            Vector3 a = frame * _hingeAxis;
            Vector3 arm = Vector3.ProjectOnPlane(own.worldCenterOfMass - pivot, a);
            Vector3 restArm = Vector3.ProjectOnPlane(frame * _restArm, a);
            float angle;
            if (arm.sqrMagnitude > 1e-8f && restArm.sqrMagnitude > 1e-8f)
            {
                angle = Vector3.SignedAngle(restArm, arm, a);
            }
            else
            {
                Quaternion q = t.rotation * Quaternion.Inverse(frame * _restRotation);
                angle = 2f * Mathf.Atan2(Vector3.Dot(new Vector3(q.x, q.y, q.z), a), q.w) * Mathf.Rad2Deg;
            }
            Vector3 localAxis = Quaternion.Inverse(t.rotation) * a;
            Vector3 inertia = own.inertiaTensor;
            float inertiaAbout = Vector3.Dot(inertia, Vector3.Scale(localAxis, localAxis));
            float momentum = inertiaAbout * Vector3.Dot(own.angularVelocity, a) + own.mass * Vector3.Dot(Vector3.Cross(arm, own.linearVelocity), a);
            float spin = Mathf.Clamp(momentum / (inertiaAbout + own.mass * arm.sqrMagnitude), -own.maxAngularVelocity, own.maxAngularVelocity);
            Vector3 before = own.linearVelocity;
            t.rotation = Quaternion.AngleAxis(angle, a) * frame * _restRotation;
            t.position += pivot - WorldAnchor;
            own.angularVelocity = a * spin;
            own.linearVelocity = Vector3.Cross(a * spin, own.worldCenterOfMass - pivot);
            if (connectedBody != null)
            {
                connectedBody.AddForceAtPosition(own.mass * (before - own.linearVelocity), pivot, ForceMode.Impulse);
            }
        }
    }

    [Serializable]
    public struct SoftJointLimit
    {
        public float limit;
        public float bounciness;
        public float contactDistance;
    }

    /// <summary>
    /// It overrides neither ApplyForces nor Constrain, so the body is held to nothing. Unity's
    /// ConfigurableJoint restricts motion according to its motion settings and limits.
    /// </summary>
    public class ConfigurableJoint : Joint
    {
        [SerializeField] private SoftJointLimit m_LinearLimit;

        public SoftJointLimit linearLimit { get => m_LinearLimit; set => m_LinearLimit = value; }
    }
}
