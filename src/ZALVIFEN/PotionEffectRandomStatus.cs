/*
 * Picks one status from a weighted list each time the potion is applied and adds it to the pawn,
 * using either the custom duration or the chosen status's own default duration.
 */
using Utilities;
using UnityEngine;

namespace ZALVIFEN
{
    public class PotionEffectRandomStatus : PotionEffect
    {
        [Header("Status Settings")]
        [SerializeField] private StatusEntry[] statusEntries;
        [Tooltip("Custom duration for the status. If 0, use the default duration of the status.")]
        [SerializeField, Min(0f)] private float customDuration = 0f;

        public override void ApplyEffect(Pawn pawn)
        {
            // Use weighted random selection to pick a status entry
            int selectedIndex = Utility.GetRandomIndex(statusEntries, entry => entry.weight);
            StatusSO chosenStatus = statusEntries[selectedIndex].status;
            
            // An entry left without a status makes the potion do nothing, rather than adding a
            // null status to the pawn.
            if (chosenStatus == null) return;

            // Determine duration to use
            float duration = customDuration > 0 ? customDuration : chosenStatus.defaultDuration;

            pawn.PawnStatus.AddStatus(chosenStatus, duration, 0);
        }

        [System.Serializable]
        private struct StatusEntry
        {
            public StatusSO status;
            [Range(0f, 1f)] public float weight;
        }
    }
}
