using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    // Plays its sound on enter only while the npc has a target; a new target is greeted at once,
    // the same target again only after the cooldown.
    public class StateSfxEventCdOnTargetOnlyComponent : StateSfxEventCdComponent
    {
        protected NpcTargeting _targeting;
        private Transform _lastTarget;

        public StateSfxEventCdOnTargetOnlyComponent(NpcBehaviour npcBehaviour, NpcTargeting targeting, EventReference sfxEvent, float cooldown)
            : base(npcBehaviour, sfxEvent, cooldown)
        {
            _targeting = targeting;
        }

        protected override bool CanPlay()
        {
            // This repeats the base checks instead of calling base.CanPlay, because the base also
            // applies the cooldown, and a new target must bypass it.
            if (_npcBehaviour == null || !_npcBehaviour.isServer || _sfxEvent.IsNull)
                return false;

            if (_targeting == null || _targeting.Target == null)
                return false;

            // A different target plays at once. The same target waits out the cooldown.
            return _targeting.Target != _lastTarget || Time.time >= _lastPlayTime + _cooldown;
        }

        protected override void Play()
        {
            // Remembers which target was greeted. base.Play also stamps the cooldown time.
            _lastTarget = _targeting.Target;
            base.Play();
        }
    }
}
