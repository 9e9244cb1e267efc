#region

using UnityEngine;

#endregion

namespace ZALVIFEN
{
    /// <summary>
    ///     Potion effect that reduces ability cooldowns by a normalized percentage.
    /// </summary>
    public class PotionEffectCDR : PotionEffect
    {
        [Header("CDR Settings")]
        [NormalizedPercent]
        [SerializeField]
        private float additiveCdrMultiplier;

        public override void ApplyEffect(Pawn pawn)
        {
            // The normalized fraction is passed unchanged; the pawn decides how repeated potions
            // stack.
            pawn.SvModifyCooldownReduction(additiveCdrMultiplier);
        }
    }
}
