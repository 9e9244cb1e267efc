// Stand-in for Unity's ColorUtility, SystemInfo, CullingGroup and Unity.Profiling's ProfilerMarker (UnityEngine, Unity.Profiling).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }

    public static class SystemInfo
    {
        private static string _deviceId;

        /// <summary>
        /// Both are fixed values in this stub, whereas Unity reports the running device's compute
        /// shader support and shader level.
        /// </summary>
        public static bool supportsComputeShaders => false;
        public static int graphicsShaderLevel => 50;

        /// <summary>
        /// Here a hash of the machine and user names, computed once per process and then cached;
        /// Unity derives the identifier from the device itself.
        /// </summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (_deviceId == null)
                {
                    string source = Environment.MachineName + "|" + Environment.UserName;
                    uint h = 2166136261u;
                    foreach (char ch in source)
                    {
                        h = (h ^ ch) * 16777619u;
                    }
                    _deviceId = h.ToString("x8") + (h * 31u + 7u).ToString("x8");
                }
                return _deviceId;
            }
        }
    }

    public struct BoundingSphere
    {
        public Vector3 position;
        public float radius;

        public BoundingSphere(Vector3 pos, float rad)
        {
            position = pos;
            radius = rad;
        }

        public BoundingSphere(Vector4 packedSphere)
        {
            position = new Vector3(packedSphere.x, packedSphere.y, packedSphere.z);
            radius = packedSphere.w;
        }
    }

    public struct CullingGroupEvent
    {
        internal int m_Index;
        internal bool m_IsVisible;
        internal bool m_WasVisible;
        internal int m_CurrentDistance;
        internal int m_PreviousDistance;

        public int index => m_Index;
        public bool isVisible => m_IsVisible;
        public bool wasVisible => m_WasVisible;
        public bool hasBecomeVisible => m_IsVisible && !m_WasVisible;
        public bool hasBecomeInvisible => !m_IsVisible && m_WasVisible;
        public int currentDistance => m_CurrentDistance;
        public int previousDistance => m_PreviousDistance;
    }

    // Visibility is the sphere against the target camera's frustum; distance bands come from the reference point.
    // State changes are reported once a frame by PlayerLoop.Step.
    public class CullingGroup : IDisposable
    {
        public delegate void StateChanged(CullingGroupEvent sphere);

        private static readonly List<CullingGroup> _groups = new List<CullingGroup>();
        private BoundingSphere[] _spheres = new BoundingSphere[0];
        private int _count;
        private float[] _distances = { float.PositiveInfinity };
        private Transform _referenceTransform;
        private Vector3 _referencePoint;
        private bool[] _visible = new bool[0];
        private int[] _band = new int[0];
        private bool _disposed;

        public CullingGroup()
        {
            _groups.Add(this);
        }

        public Camera targetCamera { get; set; }
        public bool enabled { get; set; } = true;
        public StateChanged onStateChanged { get; set; }

        public void Dispose()
        {
            _disposed = true;
            _groups.Remove(this);
        }

        public void SetBoundingSpheres(BoundingSphere[] array)
        {
            _spheres = array ?? new BoundingSphere[0];
            Array.Resize(ref _visible, _spheres.Length);
            Array.Resize(ref _band, _spheres.Length);
        }

        public void SetBoundingSphereCount(int count) => _count = Math.Max(0, Math.Min(count, _spheres.Length));

        public void EraseSwapBack(int index)
        {
            if (index < 0 || index >= _count)
            {
                return;
            }
            _count--;
            _spheres[index] = _spheres[_count];
            _visible[index] = _visible[_count];
            _band[index] = _band[_count];
        }

        public void SetBoundingDistances(float[] distances)
        {
            _distances = distances != null && distances.Length > 0 ? (float[])distances.Clone() : new[] { float.PositiveInfinity };
        }

        public void SetDistanceReferencePoint(Vector3 point)
        {
            _referencePoint = point;
            _referenceTransform = null;
        }

        public void SetDistanceReferencePoint(Transform transform) => _referenceTransform = transform;

        private Vector3 ReferencePoint => _referenceTransform != null ? _referenceTransform.position : _referencePoint;

        private bool ComputeVisible(int index)
        {
            Camera cam = targetCamera;
            if (cam == null || !cam.isActiveAndEnabled)
            {
                return false;
            }
            BoundingSphere s = _spheres[index];
            return cam.SphereInFrustum(s.position, s.radius);
        }

        private int ComputeBand(int index)
        {
            BoundingSphere s = _spheres[index];
            float d = Math.Max(0f, Vector3.Distance(ReferencePoint, s.position) - s.radius);
            for (int i = 0; i < _distances.Length; i++)
            {
                if (d <= _distances[i])
                {
                    return i;
                }
            }
            return _distances.Length;
        }

        public bool IsVisible(int index) => index >= 0 && index < _count && ComputeVisible(index);

        public int GetDistance(int index) => index >= 0 && index < _count ? ComputeBand(index) : 0;

        public int QueryIndices(bool visible, int[] result, int firstIndex)
        {
            int n = 0;
            for (int i = firstIndex; i < _count && n < result.Length; i++)
            {
                if (ComputeVisible(i) == visible)
                {
                    result[n++] = i;
                }
            }
            return n;
        }

        public int QueryIndices(int distanceIndex, int[] result, int firstIndex)
        {
            int n = 0;
            for (int i = firstIndex; i < _count && n < result.Length; i++)
            {
                if (ComputeBand(i) == distanceIndex)
                {
                    result[n++] = i;
                }
            }
            return n;
        }

        private void Report()
        {
            if (_disposed || !enabled)
            {
                return;
            }
            for (int i = 0; i < _count; i++)
            {
                bool visible = ComputeVisible(i);
                int band = ComputeBand(i);
                if (visible != _visible[i] || band != _band[i])
                {
                    var e = new CullingGroupEvent { m_Index = i, m_IsVisible = visible, m_WasVisible = _visible[i], m_CurrentDistance = band, m_PreviousDistance = _band[i] };
                    _visible[i] = visible;
                    _band[i] = band;
                    onStateChanged?.Invoke(e);
                }
            }
        }

        internal static void UpdateAll()
        {
            foreach (CullingGroup g in _groups.ToArray())
            {
                g.Report();
            }
        }
    }
}

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public struct AutoScope : IDisposable
        {
            public void Dispose()
            {
            }
        }

        public ProfilerMarker(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        /// <summary>
        /// Auto, Begin and End do nothing in this stub, so no samples are recorded, unlike Unity,
        /// where they mark a sample that shows in the Profiler.
        /// </summary>
        public AutoScope Auto() => new AutoScope();

        public void Begin()
        {
        }

        public void Begin(UnityEngine.Object contextUnityObject)
        {
        }

        public void End()
        {
        }
    }
}
