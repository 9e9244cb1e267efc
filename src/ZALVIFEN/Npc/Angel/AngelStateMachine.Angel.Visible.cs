/*
 * Builds the visible half of the angel's cycle. WatchState marks the angel alerted and enables its
 * alert hitbox while a sound event plays, then hands over to AttackState after
 * watchSettings.duration. AttackState's attack component sends the angel to Hidden.DisappearState
 * when it calls back.
 */
using System;
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN.Npc.Angel {
    
    public static class Visible {

        public static void Build(AngelStateMachine sm, Settings settings) {
            
            sm.RegisterState(new WatchState(sm)
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings.watchSettings.sfxEvent))
                .AddComponent(new StateWaitComponent(settings.watchSettings.duration, sm.EnqueueTransition<AttackState>))
            );
            
            // AttackState has no code of its own; everything it does comes from the components
            // added here.
            sm.RegisterState(new AttackState()
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings.attackSettings.attackSfxEvent))
                .AddComponent(new StateNpcAttackComponent(sm._npcBehaviour, settings.attackSettings, sm.EnqueueTransition<Hidden.DisappearState>))
            );
        }

        [Serializable]
        public class Settings {
            [BoxArea]
            [Space(5)]
            public WatchState.Settings watchSettings;

            [BoxArea]
            [Space(5)]
            public StateNpcAttackComponent.Settings attackSettings;
        }

        public class WatchState : NpcState {
            private AngelStateMachine _sm;
            
            public WatchState(AngelStateMachine sm) {
                _sm = sm;
            }
            
            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                // Setting isAlerted triggers the client hook that starts the charge VFX and alert
                // audio; DisappearState later reverses both this flag and the hitbox.
                _sm.NetworkisAlerted = true;
                _sm.alertHitbox.SetActive(true);
            }

            [Serializable]
            public class Settings {
                public float duration;
                public EventReference sfxEvent;
            }
        }

        public class AttackState : NpcState {
            
        }
    }
}
