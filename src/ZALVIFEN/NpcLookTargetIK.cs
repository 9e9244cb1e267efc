/*
 * Computes each frame a desired look point and eases the stored look position toward it in
 * LateUpdate. The desired point is an explicitly set Target, else the npc's CurrentTarget, else a
 * spot ahead at eye height. The offset is rotated into the npc's facing before it is added. Before
 * the first LateUpdate, LookPosition returns the desired point directly.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    // Where the npc looks: at the transform set as Target, else at its current target, else ahead;
    // moved by an offset (in the npc's space) that the server can change on all clients. The look-at
    // IK follows LookPosition smoothly.
    public class NpcLookTargetIK : NetworkBehaviour
    {
        [Header("References")]
        [SerializeField]
        private NpcBehaviour npcBehaviour;

        [Header("Settings")]
        [SerializeField]
        private Vector3 lookOffset = Vector3.zero;
        [Tooltip("How fast the look position follows the target")]
        [SerializeField]
        private float followSpeed = 8f;
        [Tooltip("Height of the eyes above the npc's origin, used when there is no target")]
        [SerializeField]
        private float eyeHeight = 1.6f;
        [Tooltip("Distance ahead of the npc it looks at when there is no target")]
        [SerializeField]
        private float lookAheadDistance = 3f;

        private Vector3 _lookPosition;
        private bool _hasLookPosition;

        public Transform Target { get; set; }
        public Vector3 LookOffset => lookOffset;
        public Vector3 LookPosition => _hasLookPosition ? _lookPosition : GetDesiredLookPosition();

        private void Awake()
        {
            if (npcBehaviour == null)
            {
                npcBehaviour = GetComponent<NpcBehaviour>();
            }
        }

        [ClientRpc]
        public void RpcSetLookOffset(Vector3 offset)
        {
            lookOffset = offset;
        }

        private void LateUpdate()
        {
            Vector3 desired = GetDesiredLookPosition();
            // The first frame snaps to the target, so the look does not sweep in from the zero
            // vector.
            if (!_hasLookPosition)
            {
                _lookPosition = desired;
                _hasLookPosition = true;
                return;
            }

            // The blend factor is frame-rate independent. With followSpeed 8 at 60 fps, t = 1 -
            // e^(-0.133) ≈ 0.125 of the gap per frame. At 30 fps, t ≈ 0.234, which is the same as
            // two 60 fps steps.
            _lookPosition = Vector3.Lerp(_lookPosition, desired, 1f - Mathf.Exp(-followSpeed * Time.deltaTime));
        }

        private Vector3 GetDesiredLookPosition()
        {
            Transform target = Target;
            if (target == null && npcBehaviour != null)
            {
                target = npcBehaviour.CurrentTarget;
            }

            Vector3 basePosition;
            if (target != null)
            {
                // A target that is itself an npc is looked at through its LookTargetTransform
                // rather than its pivot.
                basePosition = target.TryGetComponent(out NpcBehaviour otherNpc) ? otherNpc.LookTargetTransform.position : target.position;
            }
            else
            {
                basePosition = transform.position + Vector3.up * eyeHeight + transform.forward * lookAheadDistance;
            }

            // TransformDirection rotates the offset by the npc's rotation without scaling it. An
            // offset of (0,0,1) moves the look point one unit along the npc's forward.
            return basePosition + transform.TransformDirection(lookOffset);
        }
    }
}
