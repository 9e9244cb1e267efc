// Stand-in for Unity's colliders (UnityEngine): Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider.
using System;

namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
    }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;
        [SerializeField] private float m_ContactOffset = 0.01f;
        [SerializeField] private PhysicsMaterial m_Material;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        public float contactOffset
        {
            get => m_ContactOffset;
            set => m_ContactOffset = value;
        }

        public PhysicsMaterial sharedMaterial
        {
            get => m_Material;
            set => m_Material = value;
        }

        /// <summary>
        /// Returns the shared material in this stub. In Unity, reading material creates an instance
        /// of the shared material and assigns it to this collider.
        /// </summary>
        public PhysicsMaterial material
        {
            get => m_Material;
            set => m_Material = value;
        }

        public LayerMask excludeLayers { get; set; }

        public Rigidbody attachedRigidbody => RawGameObject == null ? null : RawGameObject.GetComponentInParent<Rigidbody>(true);

        public Bounds bounds => IsLive ? WorldShape().WorldBounds : new Bounds(transform.position, Vector3.zero);

        internal bool IsLive => !IsDestroyed && m_Enabled && RawGameObject != null && RawGameObject.activeInHierarchy;

        internal virtual Shape WorldShape() => Shape.Sphere(RawGameObject.RawTransform.position, 0f);

        public Vector3 ClosestPoint(Vector3 position) => WorldShape().ClosestPoint(position);

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IsLive || !WorldShape().Raycast(ray.origin, ray.direction, maxDistance, out float d, out Vector3 n))
            {
                return false;
            }
            hitInfo = new RaycastHit { m_Collider = this, m_Distance = d, m_Normal = n, m_Point = ray.origin + ray.direction * d };
            return true;
        }

        internal override void OnStandInAdded() => Physics.Register(this);
        internal override void OnStandInRemoved() => Physics.Unregister(this);
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public Vector3 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        internal override Shape WorldShape()
        {
            Transform t = RawGameObject.RawTransform;
            return Shape.Box(t.TransformPoint(m_Center), t.rotation, Vector3.Scale(m_Size * 0.5f, t.lossyScale));
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private float m_Radius = 0.5f;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        internal override Shape WorldShape()
        {
            Transform t = RawGameObject.RawTransform;
            Vector3 s = t.lossyScale;
            float scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return Shape.Sphere(t.TransformPoint(m_Center), m_Radius * scale);
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        public float height
        {
            get => m_Height;
            set => m_Height = value;
        }

        public int direction
        {
            get => m_Direction;
            set => m_Direction = value;
        }

        internal override Shape WorldShape()
        {
            Transform t = RawGameObject.RawTransform;
            Vector3 s = t.lossyScale;
            int dir = Mathf.Clamp(m_Direction, 0, 2);
            float axisScale = Math.Abs(s[dir]);
            float radial = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (i != dir)
                {
                    radial = Math.Max(radial, Math.Abs(s[i]));
                }
            }
            float r = m_Radius * radial;
            float half = Math.Max(m_Height * axisScale * 0.5f, r) - r;
            Vector3 localAxis = Vector3.zero;
            localAxis[dir] = 1f;
            Vector3 axis = t.rotation * localAxis;
            Vector3 c = t.TransformPoint(m_Center);
            return Shape.Capsule(c - axis * half, c + axis * half, r);
        }
    }

    public class MeshCollider : Collider
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private bool m_Convex;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        public bool convex
        {
            get => m_Convex;
            set => m_Convex = value;
        }

        /// <summary>
        /// In this stub the shape is a box around the mesh's bounds, rotated and scaled with the
        /// transform, whether convex or not. Unity collides with the mesh's triangles, or with its
        /// convex hull when convex is set.
        /// </summary>
        internal override Shape WorldShape()
        {
            Transform t = RawGameObject.RawTransform;
            Bounds b = m_Mesh != null ? m_Mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            return Shape.Box(t.TransformPoint(b.center), t.rotation, Vector3.Scale(b.extents, t.lossyScale));
        }
    }
}
