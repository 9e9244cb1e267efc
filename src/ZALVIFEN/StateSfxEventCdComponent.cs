/*
 * Adds a cooldown to the base sound component. CanPlay also requires the cooldown to have passed
 * since the last play, and Play stamps the time before sending. The last play time starts at
 * negative infinity, so the cooldown never blocks the first play.
 */
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    // Plays its sound on enter unless it already played within the cooldown.
    public class StateSfxEventCdComponent : StateSfxEventComponent
    {
        protected float _cooldown;
        protected float _lastPlayTime = float.NegativeInfinity;

        public StateSfxEventCdComponent(NpcBehaviour npcBehaviour, EventReference sfxEvent, float cooldown)
            : base(npcBehaviour, sfxEvent)
        {
            _cooldown = cooldown;
        }

        protected override bool CanPlay()
        {
            return base.CanPlay() && Time.time >= _lastPlayTime + _cooldown;
        }

        protected override void Play()
        {
            _lastPlayTime = Time.time;
            base.Play();
        }
    }
}
