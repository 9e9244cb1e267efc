using Mirror;
using UnityEngine;


namespace ZALVIFEN
{
    public class NpcTargetingSlime : NpcTargeting
    {
        [Header("Slime Settings")]
        [Tooltip("If there is a current target, lose it if distance towards it is less than this")]
        [SerializeField, Min(0)] private float targetLoseMinRange = 0;

        /// <summary>
        /// A target closer than targetLoseMinRange is dropped before any base check runs. The
        /// default of zero turns this rule off.
        /// </summary>
        protected override bool IsCurrentTargetValid()
        {
            // If target lose range is higher than zero and the target is closer than the minimum range
            if (targetLoseMinRange > 0 && distanceToTarget < targetLoseMinRange)
            {
                return false;
            }

            // Outside the minimum range, the base rules still decide validity.
            return base.IsCurrentTargetValid();
        }

        protected override void OnDrawGizmos()
        {
            // Gizmos are drawn only in play mode.
            if (!Application.isPlaying) return;

            base.OnDrawGizmos();

            if (Target != null && targetLoseMinRange > 0)
            {
                // Check for min range
                DebugExtension.DebugCircle(targetingOriginTr.position, transform.up, Color.magenta, targetLoseMinRange, 0, true);
            }
        }
    }
}
