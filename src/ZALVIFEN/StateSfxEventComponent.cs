/*
 * On state entry, the server looks up the sound event's numeric id in the AudioManager service and
 * sends it to the npc's clients by RPC. Subclasses override CanPlay and Play to add gating, such
 * as a cooldown or a target check, while the enter flow stays the same.
 */
using FMODUnity;

namespace ZALVIFEN
{
    // Plays a sound event at the npc, on every client, when the state is entered.
    public class StateSfxEventComponent : StateComponentBase
    {
        protected NpcBehaviour _npcBehaviour;
        protected EventReference _sfxEvent;

        public StateSfxEventComponent(NpcBehaviour npcBehaviour, EventReference sfxEvent)
        {
            _npcBehaviour = npcBehaviour;
            _sfxEvent = sfxEvent;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            if (CanPlay())
                Play();
        }

        protected virtual bool CanPlay()
        {
            return _npcBehaviour != null && _npcBehaviour.isServer && !_sfxEvent.IsNull;
        }

        protected virtual void Play()
        {
            // Without an AudioManager service, the play is skipped silently.
            if (!Service.Get(out AudioManager audioManager))
                return;

            int eventId = audioManager.GetEventId(_sfxEvent);
            // A negative id is treated as no event, and nothing is sent.
            if (eventId < 0)
                return;

            _npcBehaviour.RpcPlaySfxEvent(eventId);
        }
    }
}
