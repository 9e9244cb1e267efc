#region

using UnityEngine;

#endregion

namespace ZALVIFEN
{
    /// <summary>
    ///     Potion effect that enables pawn light for all players with configurable intensity and range.
    /// </summary>
    public class PotionEffectLight : PotionEffect
    {
        [Header("Stamina Settings")]
        [SerializeField]
        private float lightIntensity = 1f;

        [SerializeField]
        private float lightRange = 2f;

        public override void ApplyEffect(Pawn pawn)
        {
            PawnLight pawnLight = pawn.GetComponent<PawnLight>();
            // Pawns without a PawnLight component are skipped silently, so this potion has no
            // visible effect on them.
            if (pawnLight == null) return;

            pawnLight.SetEnabledForAllPlayers(true);
            // Intensity and range come straight from the serialized fields.
            pawnLight.SetProperties(lightIntensity, lightRange);
        }
    }
}
