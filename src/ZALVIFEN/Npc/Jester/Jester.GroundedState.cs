/*
 * Builds the Jester's caution branch of its state machine by registering a noticed, a search, a
 * search-end and a retreat state, each assembled from reusable state components. After an interest
 * event the Jester sits in NoticedState for a fixed time, then searches until a random timer runs
 * out or it reaches the followed position, then stands in SearchEndState before returning to
 * Roaming.IdleState. A found target in the noticed-to-search-end chain jumps to
 * Alert.SpottedState. A new interest event during searching restarts at NoticedState. The
 * machine's _npcBehaviour and FindHideableSpotComponent are handed to the components at
 * registration, so Build needs them set first.
 */
using System;
using BAP.HFSM;
using FMODUnity;
using Mirror;
using UnityEngine;
using ZALVIFEN;
using ZALVIFEN.Npc;
using ZALVIFEN.Npc.Guard;

namespace ZALVIFEN.Npc.Jester
{
    public static class Caution
    {
        /// <summary>
        /// Inspector tuning for every state in this branch; retreatSettings also supplies the
        /// retreat's maximum duration range.
        /// </summary>
        [Serializable]
        public class Settings
        {
            [BoxArea][Space(5)] public NoticedState.Settings _noticedSettings;
            [BoxArea][Space(5)] public global::Utilities.RangeFloat searchDurationRange;
            [BoxArea][Space(5)] public SearchEndState.Settings _searchEndSettings;
            [BoxArea][Space(5)] public StateNpcTargetingOverrideComponent.Settings _retreatTargetingOverrideSettings;
            [BoxArea][Space(5)] public StateNpcWanderingComponent.Settings retreatSettings;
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
                public EventReference alertedSfx;
                public float alertedAudioCd;
                public float alertLevelIncrease;
            }

            /// <summary>
            /// Raises the networked suspicious flag; Roaming.IdleState lowers it again on entry.
            /// </summary>
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Clients skip the write, so the flag is only ever changed on the server.
                if (!isServer) return;
                _sm.NetworkisSuspicious = true;
            }
        }

        public class SearchState : NpcState //search in the general vicinity, move to sound
        {
        }

        public class SearchEndState : NpcState
        {
            private SearchEndState.Settings _settings;

            public SearchEndState(SearchEndState.Settings settings)
            {
                _settings = settings;
            }

            [Serializable]
            public class Settings
            {
                public global::Utilities.RangeFloat durationRange;
                public string animState;
                public string idleAnimState;
            }

            /// <summary>
            /// The search-end animation starts on entry, and ExitState switches back to
            /// idleAnimState so the pose does not carry into whatever state follows.
            /// </summary>
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer) return;
                npcBehaviour.RpcPlayAnimation(_settings.animState);
            }

            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);

                if (!isServer) return;
                npcBehaviour.RpcPlayAnimation(_settings.idleAnimState);
            }
        }

        public class RetreatState : NpcState
        {
        }

        public static void Build(JesterStateMachine sm, Settings settings)
        {
            // The interest component here gets a null callback, unlike in the other states, so
            // NoticedState leaves only when its wait of duration seconds enqueues SearchState.
            sm.RegisterState(new NoticedState(sm)
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour, 0f))
                .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, settings._noticedSettings.alertedSfx,
                    settings._noticedSettings.alertedAudioCd))
                .AddComponent(new StateNpcActivityAlertLevelComponent(sm._npcBehaviour,
                    settings._noticedSettings.alertLevelIncrease))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, null))
                .AddComponent(new StateWaitComponent(settings._noticedSettings.duration,
                    sm.EnqueueTransition<SearchState>)));

            // Two components enqueue SearchEndState, so the search ends on whichever fires first:
            // the random timer from searchDurationRange or the follow component's callback. The
            // machine's own FindHideableSpotComponent instance is added, the same one
            // Roaming.WanderState uses, so it keeps running while searching.
            sm.RegisterState(new SearchState()
                .AddComponent(new StateWaitRangeComponent(settings.searchDurationRange, sm.EnqueueTransition<SearchEndState>))
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<SearchEndState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<NoticedState>))
                .AddComponent(sm.FindHideableSpotComponent)
            );
            
            // After a wait drawn from durationRange the Jester goes back to roaming idle, unless a
            // target or a fresh interest event interrupts first.
            sm.RegisterState(new SearchEndState(settings._searchEndSettings)
                .AddComponent(new StateWaitRangeComponent(settings._searchEndSettings.durationRange, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<NoticedState>))
            );

            // The retreat also ends in Roaming.IdleState, either on the timer from
            // retreatSettings.maxDurationRange or through the wandering component's callback. The
            // targeting override applies only while this state is active.
            sm.RegisterState(new RetreatState()
                .AddComponent(new StateWaitRangeComponent(settings.retreatSettings.maxDurationRange, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcTargetingOverrideComponent(sm._npcBehaviour, settings._retreatTargetingOverrideSettings))
                .AddComponent(new StateNpcWanderingComponent(sm._npcBehaviour, settings.retreatSettings, sm.EnqueueTransition<Roaming.IdleState>)));
        }
    }
}
