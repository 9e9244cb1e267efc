/*
 * Builds the goatman's idle/wander loop. IdleState waits a random time from the configured range,
 * then enqueues WanderState. WanderState visits nodes through its component, then enqueues
 * IdleState. Both states switch to Alert.AlertedState when their interest component fires. Each
 * time IdleState is entered, the server plays the assigned idle sounds through the GameManager
 * RPC. WanderState has no logic of its own; its behaviour comes from its components.
 */
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN.Npc.Goatman
{
    public static class Roaming
    {
        [System.Serializable]
        public class Settings
        {
            /// <summary>
            /// The range from which the idle wait time is drawn each time the goatman idles.
            /// </summary>
            [BoxArea] [Space(5)] public global::Utilities.RangeFloat idleDurationRange;
            [BoxArea] [Space(5)] public StateNpcVisitNodesComponent.Settings roamingSettings;
            [Tooltip("Idle SFX")] public EventReference idleChainSfx = default;
            public EventReference idleVoSfx = default;
        }

        public static void Build(GoatmanStateMachine sm, Settings settings)
        {
            sm.RegisterState(new IdleState(settings)
                .AddComponent(new StateWaitRangeComponent(settings.idleDurationRange, sm.EnqueueTransition<WanderState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<Alert.AlertedState>)));

            sm.RegisterState(new WanderState()
                .AddComponent(new StateNpcVisitNodesComponent(sm._npcBehaviour, settings.roamingSettings, 
                    sm.EnqueueTransition<IdleState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<Alert.AlertedState>)));
        }

        public class IdleState : NpcState
        {
            private Settings _settings;
            public IdleState(Settings settings)
            {
                _settings = settings;
            }
            
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                // Clients skip the sounds here; they hear them through the server's RPC.
                if (!isServer) return;
                
                // play vo and idle chain sfx whenever entering idle state
                if (Service.Get(out AudioManager audioManager))
                {
                    Vector3 pos = npcBehaviour.transform.position;
                    
                    if (!_settings.idleChainSfx.IsNull)
                    {
                        int sfxId = audioManager.GetEventId(_settings.idleChainSfx);
                        // Both idle sounds are sent through GameManager at the position at the
                        // moment of entry and can play together.
                        GameManager.Instance.RpcPlaySfxEvent(sfxId, 1f, pos);
                    }
                    
                    if (!_settings.idleVoSfx.IsNull)
                    {
                        int sfxId = audioManager.GetEventId(_settings.idleVoSfx);
                        GameManager.Instance.RpcPlaySfxEvent(sfxId, 1f, pos);
                    }
                }
            }
        }

        public class WanderState : NpcState
        {
            /// <summary>
            /// All wandering behaviour comes from the components attached in Build.
            /// </summary>
            public WanderState() {}
        }
    }
}
