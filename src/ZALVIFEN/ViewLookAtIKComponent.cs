using UnityEngine;

namespace ZALVIFEN
{
    // Points the head's look-at IK where the pawn aims: the look target sits ahead of the head along the aim
    // direction (the synced one on remote pawns), kept within a cone in front of the body, and the smoothed
    // look transform eases after it.
    public class ViewLookAtIKComponent : BaseViewComponent
    {
        [System.Serializable]
        public class Settings
        {
            [Header("Look Target")]
            [Tooltip("How far ahead of the head the look target is placed")]
            public float lookDistance = 5f;
            [Tooltip("Widest angle from the body's forward the head turns to")]
            [Range(0f, 180f)] public float maxAngle = 90f;
            [Tooltip("How fast the smoothed look follows the target")]
            public float smoothSpeed = 10f;

            [Header("Weight")]
            public float weight = 1f;
        }

        private Settings _settings;

        private Vector3 _lookOverride;
        /// <summary>
        /// -1 never equals Time.frameCount, so no override is active at first. An override counts
        /// only in the frame it was set, so it must be set every frame before LateUpdate.
        /// </summary>
        private int _lookOverrideFrame = -1;
        private Vector3 _targetLookOverride;
        private int _targetLookOverrideFrame = -1;

        public void Initialize(IState state, Settings settings)
        {
            if (!Initialize(state))
                return;

            _settings = settings;
        }

        // Makes the head look at a position this frame instead of along the aim.
        public void SetLookPosition(Vector3 position)
        {
            _lookOverride = position;
            _lookOverrideFrame = Time.frameCount;
        }

        // Puts the look target at a position this frame instead of along the aim.
        public void SetTargetLookPosition(Vector3 position)
        {
            _targetLookOverride = position;
            _targetLookOverrideFrame = Time.frameCount;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            if (View != null)
                View.SetLookAtIKWeight(_settings.weight);
        }

        public override void OnExitState(IState toState = null)
        {
            // The weight is zeroed before the base exit runs.
            if (View != null)
                View.SetLookAtIKWeight(0f);

            base.OnExitState(toState);
        }

        public override void LateUpdateComponent()
        {
            if (!IsActive || View == null || Pawn == null)
                return;

            Transform lookAtTarget = View.LookAtTarget;
            Transform lookAtTr = View.LookAtTr;
            if (lookAtTarget == null && lookAtTr == null)
                return;

            Vector3 bodyForward = Pawn.transform.forward;
            Vector3 aim = Blackboard != null ? Blackboard.AimDirection : Vector3.zero;
            // A zero aim direction, such as when there is no blackboard, falls back to the body's
            // forward.
            if (aim.sqrMagnitude < 0.0001f)
                aim = bodyForward;

            aim = ClampToCone(aim.normalized, bodyForward, _settings.maxAngle);

            // Without a head bone, the pawn's LookOrigin is the origin.
            Vector3 origin = View.HeadBone != null ? View.HeadBone.position : Pawn.LookOrigin;
            Vector3 target = origin + aim * _settings.lookDistance;

            if (lookAtTarget != null)
                lookAtTarget.position = _targetLookOverrideFrame == Time.frameCount ? _targetLookOverride : target;

            if (lookAtTr != null)
            {
                Vector3 look = _lookOverrideFrame == Time.frameCount ? _lookOverride : target;
                // Frame-rate independent easing. With smoothSpeed 10 at 60 fps, each frame moves
                // about 15% of the way.
                float t = 1f - Mathf.Exp(-_settings.smoothSpeed * Time.deltaTime);
                lookAtTr.position = Vector3.Lerp(lookAtTr.position, look, t);
            }
        }

        private static Vector3 ClampToCone(Vector3 direction, Vector3 forward, float maxAngle)
        {
            float angle = Vector3.Angle(forward, direction);
            if (angle <= maxAngle || angle < 0.001f)
                return direction;

            // Slerping by maxAngle/angle lands exactly on the cone edge. For example, with
            // maxAngle 90 and angle 135, t is 2/3 and the result is 90 degrees from forward.
            return Vector3.Slerp(forward, direction, maxAngle / angle).normalized;
        }
    }
}
