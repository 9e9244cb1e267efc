// Stand-in for Unity's Rigidbody (UnityEngine): integrates velocity, forces, gravity and damping each fixed step; Physics pushes it out of what it touches.
using System;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        [SerializeField] private float m_Mass = 1f;
        [SerializeField] private float m_LinearDamping;
        [SerializeField] private float m_AngularDamping = 0.05f;
        [SerializeField] private bool m_UseGravity = true;
        [SerializeField] private bool m_IsKinematic;
        [SerializeField] private RigidbodyConstraints m_Constraints;
        [SerializeField] private RigidbodyInterpolation m_Interpolation;
        [SerializeField] private CollisionDetectionMode m_CollisionDetection;
        [SerializeField] private float m_MaxAngularVelocity = 7f;
        [SerializeField] private float m_MaxLinearVelocity = 1E+16f;
        [SerializeField] private float m_MaxDepenetrationVelocity = 1E+32f;
        [SerializeField] private bool m_DetectCollisions = true;

        private Vector3 _velocity;
        private Vector3 _angularVelocity;
        private Vector3 _accelerationAccum;
        private Vector3 _velocityChangeAccum;
        private Vector3 _angularAccelerationAccum;
        private Vector3 _angularVelocityChangeAccum;
        private Vector3? _movePosition;
        private Quaternion? _moveRotation;
        private bool _sleeping;
        private Vector3? _centerOfMass;
        private Vector3? _inertiaTensor;

        public float mass
        {
            get => m_Mass;
            set => m_Mass = Math.Max(1E-07f, value);
        }

        public float linearDamping
        {
            get => m_LinearDamping;
            set => m_LinearDamping = Math.Max(0f, value);
        }

        public float drag
        {
            get => m_LinearDamping;
            set => linearDamping = value;
        }

        public float angularDamping
        {
            get => m_AngularDamping;
            set => m_AngularDamping = Math.Max(0f, value);
        }

        public float angularDrag
        {
            get => m_AngularDamping;
            set => angularDamping = value;
        }

        public bool useGravity
        {
            get => m_UseGravity;
            set => m_UseGravity = value;
        }

        public bool isKinematic
        {
            get => m_IsKinematic;
            set
            {
                m_IsKinematic = value;
                if (value)
                {
                    _velocity = Vector3.zero;
                    _angularVelocity = Vector3.zero;
                }
            }
        }

        public RigidbodyConstraints constraints
        {
            get => m_Constraints;
            set => m_Constraints = value;
        }

        public bool freezeRotation
        {
            get => (m_Constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => m_Constraints = value ? m_Constraints | RigidbodyConstraints.FreezeRotation : m_Constraints & ~RigidbodyConstraints.FreezeRotation;
        }

        /// <summary>
        /// Stored only: Integrate moves the transform directly and never interpolates, unlike
        /// Unity.
        /// </summary>
        public RigidbodyInterpolation interpolation
        {
            get => m_Interpolation;
            set => m_Interpolation = value;
        }

        /// <summary>
        /// Stored only: Integrate never switches to continuous collision detection, unlike Unity.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode
        {
            get => m_CollisionDetection;
            set => m_CollisionDetection = value;
        }

        public float maxAngularVelocity
        {
            get => m_MaxAngularVelocity;
            set => m_MaxAngularVelocity = value;
        }

        public float maxLinearVelocity
        {
            get => m_MaxLinearVelocity;
            set => m_MaxLinearVelocity = value;
        }

        public bool detectCollisions
        {
            get => m_DetectCollisions;
            set => m_DetectCollisions = value;
        }

        /// <summary>
        /// Here this is only a flag: setting it to true does not recompute centerOfMass, unlike
        /// Unity.
        /// </summary>
        public bool automaticCenterOfMass { get; set; } = true;

        // Unless set, that of a solid box the size of the body's colliders.
        public Vector3 inertiaTensor
        {
            get => _inertiaTensor ?? AutomaticInertiaTensor();
            set => _inertiaTensor = value;
        }

        public Vector3 velocity
        {
            get => _velocity;
            set
            {
                _velocity = value;
                _sleeping = false;
            }
        }

        public Vector3 linearVelocity
        {
            get => _velocity;
            set => velocity = value;
        }

        public Vector3 angularVelocity
        {
            get => _angularVelocity;
            set
            {
                _angularVelocity = value;
                _sleeping = false;
            }
        }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public Vector3 centerOfMass
        {
            // Unless set, this stub gives the zero vector, unlike Unity, which works out the
            // center of mass from the attached colliders.
            get => _centerOfMass ?? Vector3.zero;
            set
            {
                _centerOfMass = value;
                automaticCenterOfMass = false;
            }
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        /// <summary>
        /// Only Sleep puts the body to sleep here. Unlike Unity, a body that comes to rest is never
        /// put to sleep on its own, because there is no sleep threshold.
        /// </summary>
        public bool IsSleeping() => _sleeping;
        public void Sleep()
        {
            _sleeping = true;
            _velocity = Vector3.zero;
            _angularVelocity = Vector3.zero;
        }

        public void WakeUp() => _sleeping = false;

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (m_IsKinematic)
            {
                return;
            }
            _sleeping = false;
            switch (mode)
            {
                case ForceMode.Force:
                    _accelerationAccum += force / m_Mass;
                    break;
                case ForceMode.Acceleration:
                    _accelerationAccum += force;
                    break;
                case ForceMode.Impulse:
                    _velocityChangeAccum += force / m_Mass;
                    break;
                case ForceMode.VelocityChange:
                    _velocityChangeAccum += force;
                    break;
            }
        }

        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z), ForceMode.Force);
        public void AddForce(float x, float y, float z, ForceMode mode) => AddForce(new Vector3(x, y, z), mode);

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (m_IsKinematic)
            {
                return;
            }
            _sleeping = false;
            switch (mode)
            {
                case ForceMode.Force:
                    _angularAccelerationAccum += PerInertia(torque);
                    break;
                case ForceMode.Acceleration:
                    _angularAccelerationAccum += torque;
                    break;
                case ForceMode.Impulse:
                    _angularVelocityChangeAccum += PerInertia(torque);
                    break;
                case ForceMode.VelocityChange:
                    _angularVelocityChangeAccum += torque;
                    break;
            }
        }

        private Vector3 PerInertia(Vector3 torque)
        {
            Vector3 inertia = inertiaTensor;
            return new Vector3(torque.x / Math.Max(inertia.x, 1E-06f), torque.y / Math.Max(inertia.y, 1E-06f), torque.z / Math.Max(inertia.z, 1E-06f));
        }

        private Vector3 AutomaticInertiaTensor()
        {
            Bounds? bounds = null;
            foreach (Collider collider in GetComponentsInChildren<Collider>())
            {
                if (collider.attachedRigidbody == this && !collider.isTrigger)
                {
                    Bounds b = collider.bounds;
                    if (bounds.HasValue)
                    {
                        b.Encapsulate(bounds.Value);
                    }
                    bounds = b;
                }
            }
            if (!bounds.HasValue)
            {
                return Vector3.one * m_Mass;
            }
            Vector3 s = bounds.Value.size;
            return m_Mass / 12f * new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y);
        }

        public void AddTorque(float x, float y, float z) => AddTorque(new Vector3(x, y, z), ForceMode.Force);
        public void AddTorque(float x, float y, float z, ForceMode mode) => AddTorque(new Vector3(x, y, z), mode);

        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForceAtPosition(force, position, ForceMode.Force);

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => _velocity + Vector3.Cross(_angularVelocity, worldPoint - worldCenterOfMass);

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            // Only the first collider in the children is used, and the transform position is
            // returned when there is none. Unity uses the bounds of all attached colliders.
            Collider c = GetComponentInChildren<Collider>();
            return c != null ? c.ClosestPointOnBounds(position) : transform.position;
        }

        // A kinematic body is moved there in the next physics step; a moving body is put there at once.
        public void MovePosition(Vector3 position)
        {
            if (m_IsKinematic)
            {
                _movePosition = position;
            }
            else
            {
                this.position = position;
            }
            _sleeping = false;
        }

        public void MoveRotation(Quaternion rot)
        {
            if (m_IsKinematic)
            {
                _moveRotation = rot;
            }
            else
            {
                rotation = rot;
            }
            _sleeping = false;
        }

        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo) => SweepTest(direction, out hitInfo, float.PositiveInfinity, QueryTriggerInteraction.UseGlobal);
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance) => SweepTest(direction, out hitInfo, maxDistance, QueryTriggerInteraction.UseGlobal);

        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider own in GetComponentsInChildren<Collider>())
            {
                if (own.attachedRigidbody != this || !own.IsLive)
                {
                    continue;
                }
                if (Physics.SweepCollider(own, direction, maxDistance, queryTriggerInteraction, this, out RaycastHit h) && (!found || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    found = true;
                }
            }
            return found;
        }

        internal override void OnStandInAdded() => Physics.Register(this);
        internal override void OnStandInRemoved() => Physics.Unregister(this);

        internal void Integrate(float dt, Vector3 gravity)
        {
            Transform t = RawGameObject.RawTransform;
            if (_movePosition.HasValue)
            {
                t.position = _movePosition.Value;
                _movePosition = null;
            }
            if (_moveRotation.HasValue)
            {
                t.rotation = _moveRotation.Value;
                _moveRotation = null;
            }
            if (m_IsKinematic)
            {
                ClearAccumulators();
                return;
            }
            if (_sleeping)
            {
                ClearAccumulators();
                return;
            }
            Vector3 accel = _accelerationAccum + (m_UseGravity ? gravity : Vector3.zero);
            _velocity += accel * dt + _velocityChangeAccum;
            _angularVelocity += _angularAccelerationAccum * dt + _angularVelocityChangeAccum;
            ClearAccumulators();
            _velocity *= Math.Max(0f, 1f - m_LinearDamping * dt);
            _angularVelocity *= Math.Max(0f, 1f - m_AngularDamping * dt);
            _velocity = Vector3.ClampMagnitude(_velocity, m_MaxLinearVelocity);
            _angularVelocity = Vector3.ClampMagnitude(_angularVelocity, m_MaxAngularVelocity);
            ApplyConstraints();
            if (_velocity.sqrMagnitude > 0f)
            {
                t.position += _velocity * dt;
            }
            float angle = _angularVelocity.magnitude;
            if (angle > 1e-9f)
            {
                t.rotation = Quaternion.AngleAxis(angle * dt * Mathf.Rad2Deg, _angularVelocity / angle) * t.rotation;
            }
        }

        internal void Separate(Vector3 offset, Vector3 velocityChange)
        {
            if (m_IsKinematic || offset.sqrMagnitude + velocityChange.sqrMagnitude <= 0f)
            {
                return;
            }
            RawGameObject.RawTransform.position += offset;
            _velocity += velocityChange;
        }

        private void ApplyConstraints()
        {
            RigidbodyConstraints c = m_Constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) _velocity.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) _velocity.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) _velocity.z = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) _angularVelocity.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) _angularVelocity.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) _angularVelocity.z = 0f;
        }

        private void ClearAccumulators()
        {
            _accelerationAccum = Vector3.zero;
            _velocityChangeAccum = Vector3.zero;
            _angularAccelerationAccum = Vector3.zero;
            _angularVelocityChangeAccum = Vector3.zero;
        }
    }
}
