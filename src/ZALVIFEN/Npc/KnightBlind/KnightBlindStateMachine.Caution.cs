/*
 * Registers KnightBlind's caution chain. NoticedState sets the synced alerted flag on the server
 * and, after a fixed duration, moves to SearchState. SearchState checks once per entry whether the
 * NPC is already close to the target position and, if it is, goes straight to Alert.AlertedState;
 * otherwise it follows the position until its timer or the follow component enqueues
 * SearchEndState. A sighting anywhere in the chain goes to Alert.AlertedState, while an interest
 * event restarts SearchState. RetreatState clears the escalated flag and wanders back to
 * Roaming.IdleState, reacting to targets only after a minimum time.
 */
using UnityEngine;

namespace ZALVIFEN.Npc.KnightBlind
{
    /// <summary>
    /// Caution state used when KnightBlind notices something suspicious.
    /// </summary>
    public static class Caution
    {
        public static void Build(KnightBlindStateMachine sm, Settings settings)
        {
            sm.RegisterState(new NoticedState(sm)
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, settings._noticedSettings.alertedSfx, settings._noticedSettings.alertedAudioCd))
                .AddComponent(new StateNpcActivityAlertLevelComponent(sm._npcBehaviour, settings._noticedSettings.alertLevelIncrease))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour))
                .AddComponent(new StateWaitComponent(settings._noticedSettings.duration, sm.EnqueueTransition<SearchState>)));

            // The alert transition is passed into SearchState itself, so its first-update distance
            // check can enqueue Alert.AlertedState without a separate component.
            sm.RegisterState(new SearchState(settings.searchDistanceSprint, sm.EnqueueTransition<Alert.AlertedState>)
                .AddComponent(new StateWaitRangeComponent(settings.searchDurationRange, sm.EnqueueTransition<SearchEndState>))
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<SearchEndState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.AlertedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<SearchState>)));

            sm.RegisterState(new SearchEndState(settings._searchEndSettings)
                .AddComponent(new StateWaitRangeComponent(settings._searchEndSettings.durationRange, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.AlertedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<SearchState>)));

            // Either the random maximum duration or the wandering component ends the retreat at
            // Roaming.IdleState.
            sm.RegisterState(new RetreatState(sm)
                .AddComponent(new StateWaitRangeComponent(settings.retreatSettings.maxDurationRange, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcWanderingComponent(sm._npcBehaviour, settings.retreatSettings, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.AlertedState>, settings.retreatMinTimeUntilTargetFound)));
        }

        [System.Serializable]
        public class Settings
        {
            [BoxArea] [Space(5)]
            public NoticedState.Settings _noticedSettings;
            [BoxArea] [Space(5)]
            public global::Utilities.RangeFloat searchDurationRange;
            [BoxArea] [Space(5)]
            public SearchEndState.Settings _searchEndSettings;
            [BoxArea] [Space(5)]
            public float searchDistanceSprint;
            [BoxArea] [Space(5)]
            public StateNpcWanderingComponent.Settings retreatSettings;
            [BoxArea] [Space(5)]
            public float retreatMinTimeUntilTargetFound = 1f;
        }

        public class NoticedState : NpcState
        {
            private KnightBlindStateMachine _sm;
            public NoticedState(KnightBlindStateMachine sm) => _sm = sm;

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (!isServer) return;
                // The flag is a SyncVar. Its hook in the state machine plays the alert particles
                // on the machines where it runs, and only the server writes it here.
                _sm.isAlerted = true;
            }

            [System.Serializable]
            public class Settings
            {
                public float duration;
                public FMODUnity.EventReference alertedSfx;
                public float alertedAudioCd;
                public float alertLevelIncrease;
            }
        }

        public class SearchState : NpcState
        {
            private float _searchDistanceSprint;
            private System.Action _alertTransition;
            /// <summary>
            /// Limits the distance check to the first fixed update after each entry. EnterState
            /// sets it again.
            /// </summary>
            private bool firstFixedUpdate = true;

            public SearchState(float searchDistanceSprint, System.Action alertTransition)
            {
                _searchDistanceSprint = searchDistanceSprint;
                _alertTransition = alertTransition;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                firstFixedUpdate = true;
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();
                if (!firstFixedUpdate) return;
                firstFixedUpdate = false;
                // For example, with searchDistanceSprint 5 and the target position 3 away, 3 < 5
                // invokes the alert transition. At 7 away nothing happens and the search
                // components run as usual. This check has no server guard.
                if (Vector3.Distance(npcBehaviour.transform.position, npcBehaviour.CurrentTargetPosition) < _searchDistanceSprint)
                    _alertTransition?.Invoke();
            }
        }

        public class SearchEndState : NpcState
        {
            private Settings _settings;
            public SearchEndState(Settings settings) => _settings = settings;

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (!isServer) return;
                // The server sends the search-end animation on entry, and ExitState sends the idle
                // animation on every exit.
                npcBehaviour.RpcPlayAnimation(_settings.animState);
            }

            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);
                if (!isServer) return;
                npcBehaviour.RpcPlayAnimation(_settings.idleAnimState);
            }

            [System.Serializable]
            public class Settings
            {
                public global::Utilities.RangeFloat durationRange;
                public string animState;
                public string idleAnimState;
            }
        }

        public class RetreatState : NpcState
        {
            private KnightBlindStateMachine _sm;
            public RetreatState(KnightBlindStateMachine sm) => _sm = sm;

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                // Clearing the synced flag triggers its hook, which stops the escalated particles.
                // There is no server check here.
                _sm.isEscalated = false;
            }
        }
    }
}
