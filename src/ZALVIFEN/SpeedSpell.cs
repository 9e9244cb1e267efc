/*
 * An instant spell that, on the server, gives the caster the fiery speed status for duration
 * seconds when it activates.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class SpeedSpell : Spell
    {
        [Header("Status Settings")]
        [SerializeField] private StatusFierySpeedSO fierySpeedStatus;

        [SerializeField] private float duration = 20f;
        
        public override bool IsInstantCast => true;
        
        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            // Does nothing on clients, or when the caster or the status is not set.
            if (isServer && casterPawn != null && fierySpeedStatus != null)
            {
                casterPawn.PawnStatus.AddStatus(fierySpeedStatus, duration, 0f);
            }
        }
    }
}
