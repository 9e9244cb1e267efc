/*
 * Holds one ambient light volume's settings and keeps the volume in the shared LightVolumeList
 * while it is enabled. Any inspector edit marks that list dirty. Change detection caches a world
 * matrix and a hash of the lighting properties in OnEnable. HasTransformChanged and
 * HasPropertiesChanged each compare the current value with that cache and then refresh it, so only
 * the first caller after a change sees true.
 */
using UnityEngine;

namespace AmbientLightVolumes
{
    // A region of the level lit by its own ambient colours (box, sphere, or a mesh's signed distance field).
    // Volumes register themselves in LightVolumeList; the ambient render pass uploads them to the GPU.
    [ExecuteAlways]
    public class AmbientLightVolume : MonoBehaviour
    {
        public enum VolumeShape
        {
            Box,
            Sphere,
            SignedDistanceField
        }

        [Header("Shape")]
        [SerializeField] private VolumeShape volumeType = VolumeShape.Box;
        [SerializeField] private Vector3 size = Vector3.one;
        [SerializeField] private Vector3 padding = Vector3.zero;
        [SerializeField] private Texture3D meshSDFTexture;
        [SerializeField] private Bounds sdfBounds = new Bounds(Vector3.zero, Vector3.one);

        [Header("Light")]
        [SerializeField] private AmbientLightProfile lightProfile;
        [SerializeField, Min(0f)] private float strength = 1f;
        [SerializeField, Min(0f)] private float softness = 0.5f;
        [SerializeField] private Vector3 planeNormal = Vector3.up;
        [SerializeField, Range(0f, 1f)] private float planeMaskStrength;
        [SerializeField] private bool enableFacingAttenuation;

        [Header("Hierarchy")]
        [SerializeField] private AmbientLightVolume parentVolume;
        [SerializeField] private bool isSubtractive;
        [Tooltip("Only bounds its children; adds no light itself.")]
        [SerializeField] private bool isContainerOnly;
        [Tooltip("Moves or changes while playing: checked for updates every frame.")]
        [SerializeField] private bool isDynamic;

        /// <summary>
        /// These caches are seeded in OnEnable so that a newly enabled volume does not report a
        /// change on its first check.
        /// </summary>
        private Matrix4x4 _lastMatrix;
        private int _lastPropertiesHash;

        // Slot of this volume in the render pass's buffer; -1 when not uploaded.
        public int VolumeIndex { get; set; } = -1;

        public VolumeShape VolumeType => volumeType;
        public Vector3 Size => size;
        public Vector3 Padding => padding;
        public float Strength => strength;
        public float Softness => softness;
        public float PlaneMaskStrength => planeMaskStrength;
        public AmbientLightProfile LightProfile => lightProfile;
        public Texture3D MeshSDFTexture => meshSDFTexture;
        public AmbientLightVolume ParentVolume => parentVolume;
        public bool IsSubtractive => isSubtractive;
        public bool IsContainerOnly => isContainerOnly;
        public bool EnableFacingAttenuation => enableFacingAttenuation;
        public bool IsDynamic => isDynamic;

        // The SDF's bounds in world space.
        public Bounds CalculatedSDFBounds
        {
            get
            {
                Vector3 center = transform.TransformPoint(sdfBounds.center);
                Vector3 scaledSize = Vector3.Scale(sdfBounds.size, transform.lossyScale);
                // A negative lossyScale would give negative size components, so each axis is made
                // positive. For example, a size of (2,1,1) at a scale of (-3,1,1) gives (-6,1,1),
                // which is stored as (6,1,1). The box stays axis-aligned because only the scale is
                // applied, not the rotation.
                return new Bounds(center, new Vector3(Mathf.Abs(scaledSize.x), Mathf.Abs(scaledSize.y), Mathf.Abs(scaledSize.z)));
            }
        }

        // The plane mask's normal in world space.
        public Vector3 EffectivePlaneNormal
        {
            get
            {
                Vector3 normal = transform.rotation * planeNormal;
                // A zero planeNormal has no direction to normalize, so the normal falls back to
                // world up.
                return normal.sqrMagnitude > 0f ? normal.normalized : Vector3.up;
            }
        }

        private void OnEnable()
        {
            _lastMatrix = CurrentMatrix();
            _lastPropertiesHash = PropertiesHash();
            LightVolumeList.Add(this);
        }

        private void OnDisable()
        {
            LightVolumeList.Remove(this);
            // Resetting the index keeps a disabled volume from claiming a buffer slot it no longer
            // has.
            VolumeIndex = -1;
        }

        private void OnValidate()
        {
            LightVolumeList.MarkDirty();
        }

        // True once after the volume moved, turned or scaled.
        public bool HasTransformChanged()
        {
            Matrix4x4 current = CurrentMatrix();
            if (current == _lastMatrix)
            {
                return false;
            }

            // Storing the new matrix consumes the change, so the next call returns false until the
            // transform moves again.
            _lastMatrix = current;
            return true;
        }

        // True once after a lighting property changed.
        public bool HasPropertiesChanged()
        {
            int hash = PropertiesHash();
            if (hash == _lastPropertiesHash)
            {
                return false;
            }

            _lastPropertiesHash = hash;
            return true;
        }

        private Matrix4x4 CurrentMatrix()
        {
            // Using lossyScale means a scale change inherited from a parent transform also counts
            // as a change.
            return Matrix4x4.TRS(transform.position, transform.rotation, transform.lossyScale);
        }

        private int PropertiesHash()
        {
            // The unchecked block lets the multiply-by-31 chain wrap on overflow instead of
            // throwing.
            unchecked
            {
                int hash = (int)volumeType;
                hash = hash * 31 + size.GetHashCode();
                hash = hash * 31 + padding.GetHashCode();
                hash = hash * 31 + strength.GetHashCode();
                hash = hash * 31 + softness.GetHashCode();
                hash = hash * 31 + planeNormal.GetHashCode();
                hash = hash * 31 + planeMaskStrength.GetHashCode();
                // The profile's colours are hashed at strength 1, which is the colours times the
                // profile's intensity. This way an edit to the shared profile asset is also
                // detected, while the volume's own strength is hashed separately.
                hash = hash * 31 + (lightProfile != null ? lightProfile.GetAdjustedColors(1f).GetHashCode() : 0);
                // The parent's slot index is hashed rather than its reference, so moving the
                // parent to a new slot counts as a change. No parent hashes as -1, the same as a
                // parent that has not been uploaded.
                hash = hash * 31 + (parentVolume != null ? parentVolume.VolumeIndex : -1);
                // The flags add in as the values 1, 2 and 4; for example, subtractive with facing
                // attenuation adds 5.
                hash = hash * 31 + (isSubtractive ? 1 : 0) + (isContainerOnly ? 2 : 0) + (enableFacingAttenuation ? 4 : 0);
                return hash;
            }
        }
    }
}
