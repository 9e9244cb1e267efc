#region

using UnityEngine;

#endregion

namespace ZALVIFEN
{
    /// <summary>
    ///     Potion effect that heals the target pawn by a configurable health amount.
    /// </summary>
    public class PotionEffectHp : PotionEffect
    {
        [Header("Heal Settings")]
        [SerializeField]
        private int healAmount;

        public override void ApplyEffect(Pawn pawn)
        {
            // Healing goes through the pawn's hurtbox; if healAmount is never set in the
            // inspector, it is zero.
            pawn.Hurtbox.SvApplyHeal(healAmount);
        }
    }
}
