/*
 * Adds one fixed status to the pawn. A custom duration above zero overrides the status's default
 * duration, so 0 means the default is used.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class PotionEffectStatus : PotionEffect
    {
        [Header("Status Settings")]
        [SerializeField] private StatusSO status;
        [Tooltip("Custom duration for the status. If 0, use the default duration of the status.")]
        [SerializeField, Min(0f)] private float customDuration = 0f;

        public override void ApplyEffect(Pawn pawn)
        {
            float duration = customDuration > 0 ? customDuration : status.defaultDuration;
            pawn.PawnStatus.AddStatus(status, duration, 0);
        }
    }
}
