/*
 * Stun state: on entry it picks a random duration and, on the server, halts the npc and plays the
 * stun animation and sound through RPCs. UpdateState adds deltaTime and calls the end action once
 * the duration is reached. On exit, the server plays the recovered animation. The timer runs on
 * any peer that updates the state, while the npc side effects are only sent from the server.
 */
using System;
using FMODUnity;
using UnityEngine;
using Utilities;

namespace ZALVIFEN
{
    public class NpcStateStunned : NpcState
    {
        [Serializable]
        public class Settings
        {
            public RangeFloat durationRange = new RangeFloat(2f, 3f);
            public string stunnedAnimState;
            public string recoveredAnimState;
            public EventReference stunnedSfx;
        }

        private readonly Settings _settings;
        private readonly Action _stunEndAction;
        private float _duration;
        private float _elapsed;
        private bool _ended;

        public float Duration => _duration;
        public float Elapsed => _elapsed;

        public NpcStateStunned(NpcBehaviour npcBehaviour, Settings settings, Action stunEndAction)
        {
            this.npcBehaviour = npcBehaviour;
            // A null settings object falls back to the defaults: a 2 to 3 range and no animations.
            _settings = settings ?? new Settings();
            _stunEndAction = stunEndAction;
        }

        public override void EnterState(IState fromState)
        {
            base.EnterState(fromState);

            _elapsed = 0f;
            _ended = false;
            // Example: with the default range, Random.Range might return 2.4, which at 60 fps ends
            // the stun after about 144 updates.
            _duration = UnityEngine.Random.Range(_settings.durationRange.min, _settings.durationRange.max);

            if (!isServer || npcBehaviour == null)
                return;

            npcBehaviour.IsSprinting = false;
            npcBehaviour.IsMoving = false;
            // Setting isStopped on an agent that is not on a NavMesh raises a Unity error, hence
            // the check.
            if (npcBehaviour.Agent != null && npcBehaviour.Agent.isOnNavMesh)
                npcBehaviour.Agent.isStopped = true;

            if (!string.IsNullOrEmpty(_settings.stunnedAnimState))
                npcBehaviour.RpcPlayAnimation(_settings.stunnedAnimState);

            // The sound is sent as an id from AudioManager and is skipped when the reference is
            // empty or the service is missing.
            if (!_settings.stunnedSfx.IsNull && Service.Get(out AudioManager audioManager))
                npcBehaviour.RpcPlaySfxEvent(audioManager.GetEventId(_settings.stunnedSfx));
        }

        public override void UpdateState()
        {
            base.UpdateState();

            // Stops the end action from firing again on each later update while the state is still
            // active.
            if (_ended)
                return;

            _elapsed += Time.deltaTime;
            if (_elapsed >= _duration)
            {
                _ended = true;
                _stunEndAction?.Invoke();
            }
        }

        public override void ExitState(IState toState)
        {
            base.ExitState(toState);

            if (!isServer || npcBehaviour == null)
                return;

            if (!string.IsNullOrEmpty(_settings.recoveredAnimState))
                npcBehaviour.RpcPlayAnimation(_settings.recoveredAnimState);
        }
    }
}
