/*
 * When its state is entered on the server, asks the npc to play the configured animator state
 * through an RPC. Clients, and a component with no npc, do nothing here.
 */
using System;

namespace ZALVIFEN
{
    // Plays an animator state on the npc, on every client, when the state is entered.
    public class StateNpcAnimationRpcComponent : StateComponentBase
    {
        [Serializable]
        public class Settings
        {
            public string animState;
        }

        private readonly NpcBehaviour _npcBehaviour;
        private readonly Settings _settings;

        public StateNpcAnimationRpcComponent(NpcBehaviour npcBehaviour, Settings settings)
        {
            _npcBehaviour = npcBehaviour;
            _settings = settings;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            if (_npcBehaviour == null || !_npcBehaviour.isServer)
                return;

            // Missing settings or an empty animState sends no RPC, and the state is entered as
            // usual.
            if (_settings != null && !string.IsNullOrEmpty(_settings.animState))
                _npcBehaviour.RpcPlayAnimation(_settings.animState);
        }
    }
}
