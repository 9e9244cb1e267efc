// Stand-in for Unity's physics value types (UnityEngine): RaycastHit, Collision, ContactPoint and the physics enums.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezePosition = 14,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3
    }

    public enum SimulationMode
    {
        FixedUpdate = 0,
        Update = 1,
        Script = 2
    }

    /// <summary>
    /// Unity's RaycastHit also has triangleIndex, barycentricCoordinate and texture coordinate
    /// members; this stub has none of them.
    /// </summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                Rigidbody rb = rigidbody;
                if (rb != null)
                {
                    return rb.transform;
                }
                return m_Collider != null ? m_Collider.transform : null;
            }
        }

        public Vector3 point
        {
            get => m_Point;
            set => m_Point = value;
        }

        public Vector3 normal
        {
            get => m_Normal;
            set => m_Normal = value;
        }

        public float distance
        {
            get => m_Distance;
            set => m_Distance = value;
        }
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal Vector3 m_Impulse;
        internal float m_Separation;
        internal Collider m_ThisCollider;
        internal Collider m_OtherCollider;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public Vector3 impulse => m_Impulse;
        public float separation => m_Separation;
        public Collider thisCollider => m_ThisCollider;
        public Collider otherCollider => m_OtherCollider;
    }

    public class Collision
    {
        private readonly ContactPoint[] _contacts;

        internal Collision(Collider self, Collider other, Vector3 relativeVelocity, Vector3 impulse, ContactPoint[] contacts)
        {
            collider = other;
            this.relativeVelocity = relativeVelocity;
            this.impulse = impulse;
            _contacts = contacts;
            _ = self;
        }

        public Collider collider { get; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        /// <summary>
        /// This stub's body returns only the Rigidbody, unlike Unity, where body is a Component
        /// that can also be the ArticulationBody whose collider was hit.
        /// </summary>
        public Rigidbody body => rigidbody;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
        public GameObject gameObject => rigidbody != null ? rigidbody.gameObject : collider != null ? collider.gameObject : null;
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public int contactCount => _contacts.Length;
        public ContactPoint[] contacts => (ContactPoint[])_contacts.Clone();

        public ContactPoint GetContact(int index) => _contacts[index];

        public int GetContacts(ContactPoint[] contacts)
        {
            int n = System.Math.Min(contacts.Length, _contacts.Length);
            System.Array.Copy(_contacts, contacts, n);
            return n;
        }

        public int GetContacts(List<ContactPoint> contacts)
        {
            contacts.Clear();
            contacts.AddRange(_contacts);
            return _contacts.Length;
        }
    }
}
