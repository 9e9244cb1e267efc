// Stand-in for Unity's Camera (UnityEngine): keeps its settings and does the real projection math; renders nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CameraType
    {
        Game = 1,
        SceneView = 2,
        Preview = 4,
        VR = 8,
        Reflection = 16
    }

    public class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60f;
        [SerializeField] private float m_NearClipPlane = 0.3f;
        [SerializeField] private float m_FarClipPlane = 1000f;
        [SerializeField] private bool m_Orthographic;
        [SerializeField] private float m_OrthographicSize = 5f;
        [SerializeField] private Rect m_NormalizedViewPortRect = new Rect(0f, 0f, 1f, 1f);
        [SerializeField] private RenderTexture m_TargetTexture;
        private float? _aspect;
        private Matrix4x4? _projection;
        private Matrix4x4? _worldToCamera;

        private static readonly List<Camera> _cameras = new List<Camera>();

        public static Camera main
        {
            get
            {
                foreach (Camera c in _cameras)
                {
                    if (c.isActiveAndEnabled && c.RawGameObject.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        // Stand-in only: the cameras that render this frame.
        internal static Camera[] Rendering => _cameras.FindAll(c => c.isActiveAndEnabled).ToArray();

        internal override void OnStandInAdded() => _cameras.Add(this);
        internal override void OnStandInRemoved() => _cameras.Remove(this);

        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = Mathf.Clamp(value, 1E-05f, 179f); }
        public float nearClipPlane { get => m_NearClipPlane; set => m_NearClipPlane = value; }
        public float farClipPlane { get => m_FarClipPlane; set => m_FarClipPlane = value; }
        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        public Rect rect { get => m_NormalizedViewPortRect; set => m_NormalizedViewPortRect = value; }
        public RenderTexture targetTexture { get => m_TargetTexture; set => m_TargetTexture = value; }
        public CameraType cameraType { get; set; } = CameraType.Game;

        public Rect pixelRect
        {
            get
            {
                float w = m_TargetTexture != null ? m_TargetTexture.width : Screen.width;
                float h = m_TargetTexture != null ? m_TargetTexture.height : Screen.height;
                return new Rect(m_NormalizedViewPortRect.x * w, m_NormalizedViewPortRect.y * h, m_NormalizedViewPortRect.width * w, m_NormalizedViewPortRect.height * h);
            }
            set
            {
                float w = m_TargetTexture != null ? m_TargetTexture.width : Screen.width;
                float h = m_TargetTexture != null ? m_TargetTexture.height : Screen.height;
                m_NormalizedViewPortRect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;

        public float aspect
        {
            get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => _aspect = value;
        }

        public Matrix4x4 projectionMatrix
        {
            get => _projection ?? (m_Orthographic
                ? Matrix4x4.Ortho(-m_OrthographicSize * aspect, m_OrthographicSize * aspect, -m_OrthographicSize, m_OrthographicSize, m_NearClipPlane, m_FarClipPlane)
                : Matrix4x4.Perspective(m_FieldOfView, aspect, m_NearClipPlane, m_FarClipPlane));
            set => _projection = value;
        }

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (_worldToCamera.HasValue)
                {
                    return _worldToCamera.Value;
                }
                Transform t = transform;
                Matrix4x4 world = Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * world.inverse;
            }
            set => _worldToCamera = value;
        }

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        // Renders nothing: no frame is drawn here.
        public void Render()
        {
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Math.Abs(clip.w) < 1e-12f ? 1e-12f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return ViewportToScreenPoint(v);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.width > 0f ? (position.x - r.x) / r.width : 0f, r.height > 0f ? (position.y - r.y) / r.height : 0f, position.z);
        }

        private Vector3 ViewportToCameraLocal(Vector3 viewport)
        {
            float x = viewport.x * 2f - 1f;
            float y = viewport.y * 2f - 1f;
            if (m_Orthographic)
            {
                return new Vector3(x * m_OrthographicSize * aspect, y * m_OrthographicSize, viewport.z);
            }
            float tan = (float)Math.Tan(m_FieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(x * tan * aspect * viewport.z, y * tan * viewport.z, viewport.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Transform t = transform;
            return t.position + t.rotation * ViewportToCameraLocal(position);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Ray ViewportPointToRay(Vector3 pos)
        {
            Transform t = transform;
            Vector3 near = t.position + t.rotation * ViewportToCameraLocal(new Vector3(pos.x, pos.y, m_NearClipPlane));
            if (m_Orthographic)
            {
                return new Ray(near, t.forward);
            }
            Vector3 far = t.position + t.rotation * ViewportToCameraLocal(new Vector3(pos.x, pos.y, 1f));
            return new Ray(near, far - t.position);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));

        internal bool SphereInFrustum(Vector3 center, float radius)
        {
            Vector3 view = transform.InverseTransformPoint(center);
            Vector3 s = transform.lossyScale;
            view = Vector3.Scale(view, s);
            float z = view.z;
            if (z + radius < m_NearClipPlane || z - radius > m_FarClipPlane)
            {
                return false;
            }
            if (m_Orthographic)
            {
                return Math.Abs(view.x) - radius <= m_OrthographicSize * aspect && Math.Abs(view.y) - radius <= m_OrthographicSize;
            }
            float tanY = (float)Math.Tan(m_FieldOfView * Mathf.Deg2Rad * 0.5f);
            float tanX = tanY * aspect;
            float cy = 1f / (float)Math.Sqrt(1f + tanY * tanY);
            float cx = 1f / (float)Math.Sqrt(1f + tanX * tanX);
            if ((Math.Abs(view.y) - z * tanY) * cy > radius)
            {
                return false;
            }
            if ((Math.Abs(view.x) - z * tanX) * cx > radius)
            {
                return false;
            }
            return true;
        }
    }
}
