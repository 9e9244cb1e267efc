/*
 * Assigning Target snaps straight onto it. LateUpdate then eases towards it with frame-rate
 * independent exponential smoothing, so motion follows whatever moved the target in Update.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Eases this object's position and rotation towards a target each frame; stays put while there is none.
    public class FollowTransformSmooth : MonoBehaviour
    {
        [SerializeField] private Transform target;
        [SerializeField] private Vector3 positionOffset;
        [SerializeField] private float positionSharpness = 12f;
        [SerializeField] private float rotationSharpness = 12f;
        [SerializeField] private bool followRotation = true;

        public Transform Target
        {
            get => target;
            set
            {
                target = value;
                if (target != null)
                {
                    transform.position = TargetPosition();
                    if (followRotation)
                    {
                        transform.rotation = target.rotation;
                    }
                }
            }
        }

        private void LateUpdate()
        {
            if (target == null)
            {
                return;
            }

            float dt = Time.deltaTime;
            // The factor 1 - exp(-k·dt) closes the same share of the gap per second at any frame
            // rate. With sharpness 12 at 60 fps, it closes about 18% of the gap per frame.
            transform.position = Vector3.Lerp(transform.position, TargetPosition(), 1f - Mathf.Exp(-positionSharpness * dt));
            if (followRotation)
            {
                transform.rotation = Quaternion.Slerp(transform.rotation, target.rotation, 1f - Mathf.Exp(-rotationSharpness * dt));
            }
        }

        private Vector3 TargetPosition()
        {
            // The offset is rotated by the target, so it turns with it.
            return target.position + target.rotation * positionOffset;
        }
    }
}
