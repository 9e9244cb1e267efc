/*
 * DoHit only stores a bend axis, an intensity and a start time. Update first takes off the bend
 * applied in the previous LateUpdate. LateUpdate then applies the current bend on top of the pose
 * animation produced that frame. The bend rises linearly over attackPortion of the duration and
 * falls linearly over the rest.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // A procedural flinch: bends the listed bones (root first, e.g. spine, chest, neck) away from a
    // hit on top of the animated pose, quickly in and slowly back out.
    public class HitBoneAnimator : MonoBehaviour
    {
        [Header("Bones")]
        [SerializeField]
        private Transform[] bones = new Transform[0];
        [Tooltip("Share of the bend each bone takes; missing entries take 1")]
        [SerializeField]
        private float[] boneWeights = new float[0];

        [Header("Hit")]
        [Tooltip("Bend in degrees of a hit at full intensity")]
        [SerializeField]
        private float maxAngle = 25f;
        [SerializeField]
        [Min(0.01f)]
        private float duration = 0.4f;
        [Tooltip("Part of the duration spent bending in, the rest easing back")]
        [SerializeField]
        [Range(0.01f, 1f)]
        private float attackPortion = 0.2f;

        /// <summary>
        /// The local rotation added to each bone this frame, kept so Update can take it off.
        /// </summary>
        private Quaternion[] _appliedDeltas = new Quaternion[0];
        private Vector3 _hitAxis;
        private float _hitIntensity;
        private float _hitStartTime;
        private bool _hitActive;

        public bool IsPlaying => _hitActive;

        public void DoHit(Vector3 direction, float delay, float intensity)
        {
            Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up);
            // The axis is horizontal and perpendicular to the flattened direction. Rotating about
            // it tips the bones' up side towards that direction. A vertical or zero direction
            // falls back to transform.forward.
            Vector3 axis = Vector3.Cross(Vector3.up, flat.sqrMagnitude > 0.0001f ? flat.normalized : transform.forward);
            // Only reached when transform.forward is also vertical.
            if (axis.sqrMagnitude < 0.0001f)
            {
                return;
            }

            _hitAxis = axis.normalized;
            _hitIntensity = Mathf.Clamp01(intensity);
            // A negative delay counts as zero. LateUpdate waits while the start time is still
            // ahead.
            _hitStartTime = Time.time + Mathf.Max(0f, delay);
            _hitActive = true;
        }

        private void Update()
        {
            RemoveAppliedDeltas();
        }

        private void LateUpdate()
        {
            if (!_hitActive)
            {
                return;
            }

            float elapsed = Time.time - _hitStartTime;
            if (elapsed < 0f)
            {
                return;
            }

            float t = elapsed / duration;
            if (t >= 1f)
            {
                _hitActive = false;
                return;
            }

            // With attackPortion 0.2, t = 0.1 gives 0.5 on the way in, and t = 0.6 gives 1 −
            // 0.4/0.8 = 0.5 on the way out.
            float envelope = t < attackPortion ? t / attackPortion : 1f - (t - attackPortion) / (1f - attackPortion);
            float angle = maxAngle * _hitIntensity * envelope;

            // The array is resized when the bone list changes. Update has already taken off the
            // old entries by then.
            if (_appliedDeltas.Length != bones.Length)
            {
                _appliedDeltas = new Quaternion[bones.Length];
            }

            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = bones[i];
                _appliedDeltas[i] = Quaternion.identity;
                if (bone == null)
                {
                    continue;
                }

                // Each bone adds its weighted share of the bend. Bones are processed root first,
                // so the bends of its ancestors already turn each child.
                float weight = i < boneWeights.Length ? boneWeights[i] : 1f;
                Quaternion worldDelta = Quaternion.AngleAxis(angle * weight, _hitAxis);
                Quaternion parentRotation = bone.parent != null ? bone.parent.rotation : Quaternion.identity;
                // Converts the world-space rotation into the parent's space. Premultiplying
                // localRotation then turns the bone about the world axis at its own pivot.
                Quaternion localDelta = Quaternion.Inverse(parentRotation) * worldDelta * parentRotation;

                bone.localRotation = localDelta * bone.localRotation;
                _appliedDeltas[i] = localDelta;
            }
        }

        /// <summary>
        /// Takes off the current bend and cancels the hit, so re-enabling starts from the plain
        /// pose.
        /// </summary>
        private void OnDisable()
        {
            RemoveAppliedDeltas();
            _hitActive = false;
        }

        // Takes back last frame's bend, so it never builds up when nothing else rewrites the pose.
        private void RemoveAppliedDeltas()
        {
            for (int i = _appliedDeltas.Length - 1; i >= 0; i--)
            {
                if (i < bones.Length && bones[i] != null)
                {
                    bones[i].localRotation = Quaternion.Inverse(_appliedDeltas[i]) * bones[i].localRotation;
                }
                _appliedDeltas[i] = Quaternion.identity;
            }
        }
    }
}
