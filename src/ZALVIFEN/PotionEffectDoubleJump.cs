#region

using UnityEngine;

#endregion

namespace ZALVIFEN
{
    /// <summary>
    ///     Potion effect that grants additional air jumps.
    /// </summary>
    public class PotionEffectDoubleJump : PotionEffect
    {
        [Header("Double Jump Settings")]
        [SerializeField]
        private int additiveExtraAirJumps = 1;

        public override void ApplyEffect(Pawn pawn)
        {
            pawn.SvModifyExtraAirJumps(additiveExtraAirJumps);
        }
    }
}
