/*
 * Raises the pawn's maximum stamina and its stamina regeneration rate by fixed amounts, through
 * the pawn's server-side modify calls.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class PotionEffectStamina : PotionEffect
    {
        [Header("Stamina Settings")]
        [SerializeField] private float maxStaminaAmount;
        [SerializeField] private float additiveRegenAmount;

        public override void ApplyEffect(Pawn pawn)
        {
            pawn.SvModifyMaxStamina(maxStaminaAmount);
            pawn.SvModifyStaminaRegenRate(additiveRegenAmount);
        }
    }
}
