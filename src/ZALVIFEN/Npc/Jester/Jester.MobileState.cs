/*
 * Builds the branch in which the Jester walks to the nearest hiding spot and forces it open.
 * NoticedState aims the NPC's target position at the nearest hideable, then waits and moves on to
 * MoveToHideableState, which follows that position. On arrival, OpenHideableState plays an open
 * animation and, once openDuration has elapsed, forces the occupant out and records the spot as
 * opened. Every step reads NearestHideable from the machine's shared FindHideableSpotComponent.
 * When that value is null, the target position is left as it was and nothing is opened. Each state
 * diverts to Alert.SpottedState on a found target and to Caution.NoticedState on an interest
 * event.
 */
using System;
using BAP.HFSM;
using Mirror;
using UnityEngine;

namespace ZALVIFEN.Npc.Jester
{
    public static class OpenHideable
    {
        [Serializable]
        public class Settings
        {
            [BoxArea][Space(5)] public StateNpcFindHideableSpotComponent.Settings findHideableSpotSettings;
            /// <summary>
            /// This resolves to OpenHideable.NoticedState.Settings, which holds only duration and
            /// sfxEvent, not the Caution version.
            /// </summary>
            [BoxArea][Space(5)] public NoticedState.Settings _noticedSettings;
            [BoxArea][Space(5)] public global::Utilities.RangeFloat moveToHideableMaxDurationRange;
            [BoxArea][Space(5)] public OpenHideableState.Settings _openHideableSettings;
        }

        public class NoticedState : NpcState
        {
            private JesterStateMachine _sm;

            public NoticedState(JesterStateMachine sm)
            {
                _sm = sm;
            }

            [Serializable]
            public class Settings
            {
                public float duration;
                public FMODUnity.EventReference sfxEvent;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Unlike the other entry hooks, this one has no server check, so the target
                // position is set wherever the state runs.
                var nearestHideable = _sm.FindHideableSpotComponent.NearestHideable;
                if (nearestHideable != null)
                {
                    // Aims at the hideable's lerp-out position rather than its transform;
                    // OpenHideableState later faces the transform itself.
                    _sm._npcBehaviour.CurrentTargetPosition = nearestHideable.LerpOutPosition;
                }
            }
        }

        public class MoveToHideableState : NpcState
        {
        }

        public class OpenHideableState : NpcState
        {
            private JesterStateMachine _sm;

            public OpenHideableState(JesterStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            private Settings _settings;
            /// <summary>
            /// Seconds accumulated in fixed steps since the open animation started; EnterState
            /// resets it only on the server and only when a hideable exists.
            /// </summary>
            private float openTimer;

            [Serializable]
            public class Settings
            {
                public float duration;
                public float openDuration;
                public string openAnimState;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer) return;
                var nearestHideable = _sm.FindHideableSpotComponent.NearestHideable;
                if (nearestHideable == null) return;

                // The open animation starts here, while the open action itself waits for
                // openDuration in FixedUpdateState.
                npcBehaviour.SetDirectionLookAt(nearestHideable.transform.position);
                npcBehaviour.RpcPlayAnimation(_settings.openAnimState);
                openTimer = 0;
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();

                // Once openTimer reaches openDuration the outer check fails, so the open runs once
                // per entry. For example, with openDuration 1.0 and a fixed step of 0.02, it runs
                // on about the fiftieth step.
                if (openTimer < _settings.openDuration)
                {
                    openTimer += Time.fixedDeltaTime;

                    if (openTimer >= _settings.openDuration)
                    {
                        // NearestHideable is read again at the moment of opening, so it can differ
                        // from the spot faced on entry.
                        var nearestHideable = _sm.FindHideableSpotComponent.NearestHideable;
                        if (nearestHideable != null)
                        {
                            Debug.Log($"Open hideable: {nearestHideable}");
                            nearestHideable.SvForceExitEmoteInteract();
                            // Records the opened spot on the shared component that tracks
                            // hideables.
                            _sm.FindHideableSpotComponent.RegisterOpenedHideable(nearestHideable);
                        }
                    }
                }
            }
        }

        public static void Build(JesterStateMachine sm, Settings settings)
        {
            // SFX plays and the NPC looks at the target position for duration seconds, then the
            // Jester moves on to MoveToHideableState.
            sm.RegisterState(new NoticedState(sm)
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour, 0f))
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._noticedSettings.sfxEvent))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<Caution.NoticedState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
                .AddComponent(new StateWaitComponent(settings._noticedSettings.duration, sm.EnqueueTransition<MoveToHideableState>)));

            // Arriving at the followed position opens the spot, while the timer from
            // moveToHideableMaxDurationRange sends the Jester back to idle if it does not get
            // there in time.
            sm.RegisterState(new MoveToHideableState()
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<OpenHideableState>))
                .AddComponent(new StateWaitRangeComponent(settings.moveToHideableMaxDurationRange, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<Caution.NoticedState>))
            );

            // The state's duration timer returns to idle; if duration is shorter than
            // openDuration, the state can be left before the open step in FixedUpdateState runs.
            sm.RegisterState(new OpenHideableState(sm, settings._openHideableSettings)
                .AddComponent(new StateWaitComponent(settings._openHideableSettings.duration, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<Caution.NoticedState>))
            );
        }
    }
}
