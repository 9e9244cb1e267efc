/*
 * Builds the eye's watching states once it has appeared. ScanningState turns the eye on the server
 * while a shared scanning timer runs. It queues Visibility.DisappearState when the timer ends,
 * Attack.SpottedState when a target is found and the eye is not shrunk, and AlertedState on an
 * interest event. AlertedState looks at the target position and plays a sound limited by a
 * cooldown for a fixed time before scanning again. LostTargetState clears the watch flags and
 * waits a random time before scanning.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Eye
{
    public static class Watching
    {
        [Serializable]
        public class Settings
        {
            [BoxArea] [Space(5)] public ScanningState.Settings scanningSettings;
            [BoxArea] [Space(5)] public AlertedState.Settings alertedSettings;
            [BoxArea] [Space(5)] public RangeFloat lostTargetDurationRange;
        }

        public static void Build(EyeStateMachine sm, Settings settings)
        {
            // Stored on the machine so PreAppearState can reset it, and passed into ScanningState
            // so the rotation speed can be derived from its Duration.
            var scanningWaitComponent = new StateWaitPersistentComponent(settings.scanningSettings.duration, sm.EnqueueTransition<Visibility.DisappearState>);
            sm._scanningWaitEndComp = scanningWaitComponent;
            sm.RegisterState(
            new ScanningState(sm, settings.scanningSettings, scanningWaitComponent)
                .AddComponent(scanningWaitComponent)
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting,
                    () =>
                    {
                        // A shrunk eye ignores found targets and keeps scanning.
                        if (!sm._npcBehaviour.IsShrunk) sm.EnqueueTransition<Attack.SpottedState>();
                    }))
                .AddComponent(
                    new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<AlertedState>))
            );

            sm.RegisterState(
                new AlertedState()
                    .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                    .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, settings.alertedSettings.sfxEvent, settings.alertedSettings.sfxCd))
                    .AddComponent(new StateWaitComponent(
                        settings.alertedSettings.duration,
                        sm.EnqueueTransition<ScanningState>))
            );

            sm.RegisterState(
                new LostTargetState(sm)
                    .AddComponent(new StateWaitRangeComponent(settings.lostTargetDurationRange,
                        sm.EnqueueTransition<ScanningState>))
            );
        }

        public class ScanningState : NpcState
        {
            public ScanningState(EyeStateMachine sm, Settings settings, StateWaitPersistentComponent scanningWaitComponent)
            {
                _sm = sm;
                _settings = settings;
                _scanningWaitComponent = scanningWaitComponent;
            }
            
            [Serializable]
            public class Settings
            {
                public RangeFloat duration;
                public float scanRotationAmount = 360f;
                public string animState;
            }

            private Settings _settings;
            private EyeStateMachine _sm;

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                

                // Entering a scan drops any previous target and alert through the networked
                // setters and marks the eye as watching.
                _sm.NetworktargetedPawn = null;
                _sm.NetworkisAlerted = false;
                _sm.NetworkisWatching = true;

                _sm._npcBehaviour.SetDirection(stateMachine.transform.forward);
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();

                // Only the server rotates the eye; clients return here.
                if (!isServer)
                    return;

                // Rotate slowly
                float progress = Mathf.Max(0.1f, _scanningWaitComponent.Duration);
                // Rotation per physics step: with scanRotationAmount 360, a Duration of 12 and a
                // fixed step of 0.02, the eye turns 0.6 per step, 30 per second, and 360 over the
                // 12 seconds.
                float speed = _settings.scanRotationAmount / progress * Time.fixedDeltaTime;
                npcBehaviour.Rotate(new Vector3(0, speed, 0));
            }
            
            private StateWaitPersistentComponent _scanningWaitComponent;
        }

        public class AlertedState : NpcState
        {
            [Serializable]
            public class Settings
            {
                public float duration;
                public EventReference sfxEvent;
                public float sfxCd;
            }
        }

        public class LostTargetState : NpcState
        {
            private EyeStateMachine _sm;

            public LostTargetState(EyeStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                // Clears the alert and watching flags and the target before the wait back to
                // ScanningState.
                _sm.NetworkisAlerted = false;
                _sm.NetworkisWatching = false;
                _sm.NetworktargetedPawn = null;
            }
        }
    }
}
