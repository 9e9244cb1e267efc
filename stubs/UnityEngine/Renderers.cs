// Stand-in for Unity's renderers (UnityEngine): Renderer, MeshRenderer, SkinnedMeshRenderer, SpriteRenderer, LineRenderer, TrailRenderer, MeshFilter. They keep what is set on them and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000
    }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private bool m_ReceiveShadows = true;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private string m_SortingLayerName = "Default";
        [SerializeField] private uint m_RenderingLayerMask = 1;
        [SerializeField] private Bounds m_LocalBounds;
        [SerializeField] private bool m_HasLocalBounds;
        private bool _materialsInstanced;
        private MaterialPropertyBlock _block;
        private readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        /// <summary>
        /// In this stub the value only reflects enabled and active state, unlike Unity, where
        /// isVisible is true only while some camera actually renders the object.
        /// </summary>
        public bool isVisible => m_Enabled && RawGameObject != null && RawGameObject.activeInHierarchy;

        public ShadowCastingMode shadowCastingMode
        {
            get => m_CastShadows;
            set => m_CastShadows = value;
        }

        public bool receiveShadows
        {
            get => m_ReceiveShadows;
            set => m_ReceiveShadows = value;
        }

        public int sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        public string sortingLayerName
        {
            get => m_SortingLayerName;
            set => m_SortingLayerName = value;
        }

        public uint renderingLayerMask
        {
            get => m_RenderingLayerMask;
            set => m_RenderingLayerMask = value;
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material material
        {
            get
            {
                InstanceMaterials();
                return m_Materials.Length > 0 ? m_Materials[0] : null;
            }
            set
            {
                sharedMaterial = value;
                _materialsInstanced = true;
            }
        }

        public Material[] materials
        {
            get
            {
                InstanceMaterials();
                return (Material[])m_Materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                _materialsInstanced = true;
            }
        }

        private void InstanceMaterials()
        {
            if (_materialsInstanced)
            {
                return;
            }
            _materialsInstanced = true;
            for (int i = 0; i < m_Materials.Length; i++)
            {
                if (m_Materials[i] != null)
                {
                    var copy = new Material(m_Materials[i]);
                    copy.RawName = m_Materials[i].RawName + " (Instance)";
                    m_Materials[i] = copy;
                }
            }
        }

        public Bounds localBounds
        {
            get => m_HasLocalBounds ? m_LocalBounds : LocalMeshBounds();
            set
            {
                m_LocalBounds = value;
                m_HasLocalBounds = true;
            }
        }

        internal virtual Bounds LocalMeshBounds()
        {
            MeshFilter mf = RawGameObject != null ? RawGameObject.GetComponent<MeshFilter>() : null;
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 m = RawGameObject.RawTransform.localToWorldMatrix;
                Vector3 c = local.center;
                Vector3 e = local.extents;
                var world = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    world.Encapsulate(m.MultiplyPoint3x4(c + corner));
                }
                return world;
            }
            set => localBounds = new Bounds(RawGameObject.RawTransform.InverseTransformPoint(value.center), value.size);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = properties?.Copy();
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                _blocks.Remove(materialIndex);
            }
            else
            {
                _blocks[materialIndex] = properties.Copy();
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            _block?.CopyInto(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (_blocks.TryGetValue(materialIndex, out MaterialPropertyBlock b))
            {
                b.CopyInto(properties);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private Transform[] m_Bones = new Transform[0];
        [SerializeField] private Transform m_RootBone;
        [SerializeField] private bool m_UpdateWhenOffscreen;
        [SerializeField] private List<float> m_BlendShapeWeights = new List<float>();

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        public Transform[] bones
        {
            get => (Transform[])m_Bones.Clone();
            set => m_Bones = value ?? new Transform[0];
        }

        public Transform rootBone
        {
            get => m_RootBone;
            set => m_RootBone = value;
        }

        public bool updateWhenOffscreen
        {
            get => m_UpdateWhenOffscreen;
            set => m_UpdateWhenOffscreen = value;
        }

        internal override Bounds LocalMeshBounds() => m_Mesh != null ? m_Mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendShapeWeights.Count ? m_BlendShapeWeights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0)
            {
                return;
            }
            while (m_BlendShapeWeights.Count <= index)
            {
                m_BlendShapeWeights.Add(0f);
            }
            m_BlendShapeWeights[index] = value;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private Vector2 m_Size = Vector2.one;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public Vector2 size { get => m_Size; set => m_Size = value; }

        internal override Bounds LocalMeshBounds() => m_Sprite != null ? m_Sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] private List<Vector3> m_Positions = new List<Vector3>();
        [SerializeField] private AnimationCurve m_WidthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        [SerializeField] private float m_WidthMultiplier = 1f;
        [SerializeField] private Gradient m_ColorGradient = new Gradient();
        [SerializeField] private bool m_UseWorldSpace = true;
        [SerializeField] private bool m_Loop;

        public int positionCount
        {
            get => m_Positions.Count;
            set
            {
                while (m_Positions.Count < value)
                {
                    m_Positions.Add(Vector3.zero);
                }
                if (m_Positions.Count > value)
                {
                    m_Positions.RemoveRange(value, m_Positions.Count - value);
                }
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < m_Positions.Count)
            {
                m_Positions[index] = position;
            }
        }

        public Vector3 GetPosition(int index) => m_Positions[index];

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < Math.Min(positions.Length, m_Positions.Count); i++)
            {
                m_Positions[i] = positions[i];
            }
        }

        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public AnimationCurve widthCurve { get => m_WidthCurve; set => m_WidthCurve = value; }
        public float widthMultiplier { get => m_WidthMultiplier; set => m_WidthMultiplier = value; }
        public Gradient colorGradient { get => m_ColorGradient; set => m_ColorGradient = value; }

        public float startWidth
        {
            get => m_WidthCurve.Evaluate(0f) * m_WidthMultiplier;
            set => SetWidth(value, endWidth);
        }

        public float endWidth
        {
            get => m_WidthCurve.Evaluate(1f) * m_WidthMultiplier;
            set => SetWidth(startWidth, value);
        }

        private void SetWidth(float start, float end)
        {
            m_WidthMultiplier = 1f;
            m_WidthCurve = new AnimationCurve(new Keyframe(0f, start), new Keyframe(1f, end));
        }

        public Color startColor
        {
            get => m_ColorGradient.Evaluate(0f);
            set => m_ColorGradient = Gradient.TwoColors(value, endColor);
        }

        public Color endColor
        {
            get => m_ColorGradient.Evaluate(1f);
            set => m_ColorGradient = Gradient.TwoColors(startColor, value);
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        [SerializeField] private float m_Time = 5f;
        [SerializeField] private bool m_Emitting = true;
        [SerializeField] private AnimationCurve m_WidthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        [SerializeField] private float m_WidthMultiplier = 1f;
        [SerializeField] private Gradient m_ColorGradient = new Gradient();
        /// <summary>
        /// The stub never adds to this list, so positionCount stays 0 and GetPosition always
        /// throws, unlike Unity, which records trail points as the object moves while emitting.
        /// </summary>
        private readonly List<Vector3> _points = new List<Vector3>();

        public float time { get => m_Time; set => m_Time = value; }
        public bool emitting { get => m_Emitting; set => m_Emitting = value; }
        public AnimationCurve widthCurve { get => m_WidthCurve; set => m_WidthCurve = value; }
        public float widthMultiplier { get => m_WidthMultiplier; set => m_WidthMultiplier = value; }
        public Gradient colorGradient { get => m_ColorGradient; set => m_ColorGradient = value; }
        public int positionCount => _points.Count;

        public float startWidth
        {
            get => m_WidthCurve.Evaluate(0f) * m_WidthMultiplier;
            set => m_WidthCurve = new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, endWidth));
        }

        public float endWidth
        {
            get => m_WidthCurve.Evaluate(1f) * m_WidthMultiplier;
            set => m_WidthCurve = new AnimationCurve(new Keyframe(0f, startWidth), new Keyframe(1f, value));
        }

        public Color startColor
        {
            get => m_ColorGradient.Evaluate(0f);
            set => m_ColorGradient = Gradient.TwoColors(value, endColor);
        }

        public Color endColor
        {
            get => m_ColorGradient.Evaluate(1f);
            set => m_ColorGradient = Gradient.TwoColors(startColor, value);
        }

        public void Clear() => _points.Clear();

        public Vector3 GetPosition(int index) => _points[index];
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        private bool _instanced;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                _instanced = false;
            }
        }

        public Mesh mesh
        {
            get
            {
                if (!_instanced && m_Mesh != null)
                {
                    var copy = (Mesh)m_Mesh.CloneAsset();
                    copy.RawName = m_Mesh.RawName + " Instance";
                    m_Mesh = copy;
                }
                _instanced = true;
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                _instanced = true;
            }
        }
    }
}
