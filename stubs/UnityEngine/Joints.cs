// Stand-in for Unity's joints (UnityEngine): Joint, SpringJoint (pulls with its spring each fixed step), HingeJoint and ConfigurableJoint (keep their values).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct JointSpring
    {
        public float spring;
        public float damper;
        public float targetPosition;
    }

    [Serializable]
    public struct JointMotor
    {
        public float targetVelocity;
        public float force;
        public bool freeSpin;
    }

    [Serializable]
    public struct JointLimits
    {
        public float min;
        public float max;
        public float bounciness;
        public float bounceMinVelocity;
        public float contactDistance;
    }

    [Serializable]
    public struct SoftJointLimit
    {
        public float limit;
        public float bounciness;
        public float contactDistance;
    }

    [Serializable]
    public struct SoftJointLimitSpring
    {
        public float spring;
        public float damper;
    }

    [Serializable]
    public struct JointDrive
    {
        public float positionSpring;
        public float positionDamper;
        public float maximumForce;
        public bool useAcceleration;
    }

    public enum ConfigurableJointMotion
    {
        Locked = 0,
        Limited = 1,
        Free = 2
    }

    public enum RotationDriveMode
    {
        XYAndZ = 0,
        Slerp = 1
    }

    public class Joint : Component
    {
        [SerializeField] private Rigidbody m_ConnectedBody;
        [SerializeField] private Vector3 m_Anchor;
        [SerializeField] private Vector3 m_ConnectedAnchor;
        [SerializeField] private Vector3 m_Axis = Vector3.right;
        [SerializeField] private bool m_AutoConfigureConnectedAnchor = true;
        [SerializeField] private float m_BreakForce = float.PositiveInfinity;
        [SerializeField] private float m_BreakTorque = float.PositiveInfinity;
        [SerializeField] private bool m_EnableCollision;
        [SerializeField] private bool m_EnablePreprocessing = true;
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

        public float breakForce
        {
            get => m_BreakForce;
            set => m_BreakForce = value;
        }

        public float breakTorque
        {
            get => m_BreakTorque;
            set => m_BreakTorque = value;
        }

        public bool enableCollision
        {
            get => m_EnableCollision;
            set => m_EnableCollision = value;
        }

        public bool enablePreprocessing
        {
            get => m_EnablePreprocessing;
            set => m_EnablePreprocessing = value;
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

        public Vector3 currentForce { get; internal set; }
        public Vector3 currentTorque { get; internal set; }

        internal Vector3 WorldAnchor => RawGameObject.RawTransform.TransformPoint(m_Anchor);

        internal Vector3 WorldConnectedAnchor
        {
            get
            {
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

    public class HingeJoint : Joint
    {
        [SerializeField] private bool m_UseSpring;
        [SerializeField] private JointSpring m_Spring;
        [SerializeField] private bool m_UseMotor;
        [SerializeField] private JointMotor m_Motor;
        [SerializeField] private bool m_UseLimits;
        [SerializeField] private JointLimits m_Limits;

        public bool useSpring
        {
            get => m_UseSpring;
            set => m_UseSpring = value;
        }

        public JointSpring spring
        {
            get => m_Spring;
            set => m_Spring = value;
        }

        public bool useMotor
        {
            get => m_UseMotor;
            set => m_UseMotor = value;
        }

        public JointMotor motor
        {
            get => m_Motor;
            set => m_Motor = value;
        }

        public bool useLimits
        {
            get => m_UseLimits;
            set => m_UseLimits = value;
        }

        public JointLimits limits
        {
            get => m_Limits;
            set => m_Limits = value;
        }

        public float angle
        {
            get
            {
                Vector3 worldAxis = RawGameObject.RawTransform.TransformDirection(axis);
                Quaternion rel = connectedBody != null ? Quaternion.Inverse(connectedBody.rotation) * RawGameObject.RawTransform.rotation : RawGameObject.RawTransform.localRotation;
                rel.ToAngleAxis(out float a, out Vector3 ax);
                if (a > 180f)
                {
                    a -= 360f;
                }
                return Vector3.Dot(ax, worldAxis) < 0f ? -a : a;
            }
        }

        public float velocity
        {
            get
            {
                Rigidbody rb = RawGameObject.GetComponent<Rigidbody>();
                return rb != null ? Vector3.Dot(rb.angularVelocity, RawGameObject.RawTransform.TransformDirection(axis).normalized) * Mathf.Rad2Deg : 0f;
            }
        }
    }

    public class ConfigurableJoint : Joint
    {
        [SerializeField] private ConfigurableJointMotion m_XMotion = ConfigurableJointMotion.Free;
        [SerializeField] private ConfigurableJointMotion m_YMotion = ConfigurableJointMotion.Free;
        [SerializeField] private ConfigurableJointMotion m_ZMotion = ConfigurableJointMotion.Free;
        [SerializeField] private ConfigurableJointMotion m_AngularXMotion = ConfigurableJointMotion.Free;
        [SerializeField] private ConfigurableJointMotion m_AngularYMotion = ConfigurableJointMotion.Free;
        [SerializeField] private ConfigurableJointMotion m_AngularZMotion = ConfigurableJointMotion.Free;
        [SerializeField] private SoftJointLimit m_LinearLimit;
        [SerializeField] private SoftJointLimitSpring m_LinearLimitSpring;
        [SerializeField] private JointDrive m_XDrive;
        [SerializeField] private JointDrive m_YDrive;
        [SerializeField] private JointDrive m_ZDrive;
        [SerializeField] private JointDrive m_AngularXDrive;
        [SerializeField] private JointDrive m_AngularYZDrive;
        [SerializeField] private JointDrive m_SlerpDrive;
        [SerializeField] private RotationDriveMode m_RotationDriveMode;
        [SerializeField] private Vector3 m_TargetPosition;
        [SerializeField] private Vector3 m_TargetVelocity;
        [SerializeField] private Quaternion m_TargetRotation = Quaternion.identity;
        [SerializeField] private Vector3 m_TargetAngularVelocity;
        [SerializeField] private Vector3 m_SecondaryAxis = Vector3.up;
        [SerializeField] private bool m_ConfiguredInWorldSpace;

        public ConfigurableJointMotion xMotion { get => m_XMotion; set => m_XMotion = value; }
        public ConfigurableJointMotion yMotion { get => m_YMotion; set => m_YMotion = value; }
        public ConfigurableJointMotion zMotion { get => m_ZMotion; set => m_ZMotion = value; }
        public ConfigurableJointMotion angularXMotion { get => m_AngularXMotion; set => m_AngularXMotion = value; }
        public ConfigurableJointMotion angularYMotion { get => m_AngularYMotion; set => m_AngularYMotion = value; }
        public ConfigurableJointMotion angularZMotion { get => m_AngularZMotion; set => m_AngularZMotion = value; }
        public SoftJointLimit linearLimit { get => m_LinearLimit; set => m_LinearLimit = value; }
        public SoftJointLimitSpring linearLimitSpring { get => m_LinearLimitSpring; set => m_LinearLimitSpring = value; }
        public JointDrive xDrive { get => m_XDrive; set => m_XDrive = value; }
        public JointDrive yDrive { get => m_YDrive; set => m_YDrive = value; }
        public JointDrive zDrive { get => m_ZDrive; set => m_ZDrive = value; }
        public JointDrive angularXDrive { get => m_AngularXDrive; set => m_AngularXDrive = value; }
        public JointDrive angularYZDrive { get => m_AngularYZDrive; set => m_AngularYZDrive = value; }
        public JointDrive slerpDrive { get => m_SlerpDrive; set => m_SlerpDrive = value; }
        public RotationDriveMode rotationDriveMode { get => m_RotationDriveMode; set => m_RotationDriveMode = value; }
        public Vector3 targetPosition { get => m_TargetPosition; set => m_TargetPosition = value; }
        public Vector3 targetVelocity { get => m_TargetVelocity; set => m_TargetVelocity = value; }
        public Quaternion targetRotation { get => m_TargetRotation; set => m_TargetRotation = value; }
        public Vector3 targetAngularVelocity { get => m_TargetAngularVelocity; set => m_TargetAngularVelocity = value; }
        public Vector3 secondaryAxis { get => m_SecondaryAxis; set => m_SecondaryAxis = value; }
        public bool configuredInWorldSpace { get => m_ConfiguredInWorldSpace; set => m_ConfiguredInWorldSpace = value; }
    }
}
