#region

using UnityEngine;

#endregion

namespace ZALVIFEN
{
    /// <summary>
    ///     Potion effect that modifies the target pawn's maximum health by a configurable amount.
    /// </summary>
    public class PotionEffectMaxHp : PotionEffect
    {
        [Header("Max Hp Settings")]
        [SerializeField]
        private int maxHpAmount;

        public override void ApplyEffect(Pawn pawn)
        {
            // Handed to the hurtbox's max-HP modifier as is; left unset in the inspector, it is
            // zero.
            pawn.Hurtbox.SvModifyMaxHp(maxHpAmount);
        }
    }
}
