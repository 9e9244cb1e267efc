/*
 * Builds KnightBlind's alert chain. AlertedState raises the alert level, plays its sound only
 * while a target exists and immediately enqueues SpottedState. SpottedState turns to the target
 * and, after a fixed duration, starts ChaseState, which sprints and follows until the distance
 * trigger or the follow component enqueues AttackState. AttackState enqueues SearchState, and
 * searching continues through SearchEndState back to Roaming.IdleState unless a sighting or an
 * interest event restarts the chase. One persistent wait component, shared by AlertedState and
 * SearchState, enqueues Escalated.EscalatedState, and SearchState also carries the machine's
 * shared retreat timer.
 */
using UnityEngine;

namespace ZALVIFEN.Npc.KnightBlind
{
    /// <summary>
    /// Alert, ChaseState, AttackState and SearchState behaviour trees.
    /// </summary>
    public static class Alert
    {
        public static void Build(KnightBlindStateMachine sm, Settings settings)
        {
            // A single instance is attached to SearchState and handed to AlertedState. Only
            // AlertedState.EnterState resets it, so whatever it keeps is cleared only when the NPC
            // passes through AlertedState.
            var escalatedComp = new StateWaitPersistentComponent(settings.waitEscalatedDurationRange, sm.EnqueueTransition<Escalated.EscalatedState>);
            // Left null here and assigned when AttackState is registered. The ChaseState lambda
            // reads this variable at call time, so it sees the created component once Build has
            // finished.
            StateNpcAttackComponent attackComp = null;

            sm.RegisterState(new AlertedState(escalatedComp)
                .AddComponent(new StateSfxEventCdOnTargetOnlyComponent(sm._npcBehaviour, sm._npcBehaviour.targeting, settings._alertedSettings.alertedSfx, settings._alertedSettings.alertedSfxCd))
                .AddComponent(new StateNpcActivityAlertLevelComponent(sm._npcBehaviour, settings._alertedSettings.alertLevelMeterIncrease))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour))
                .AddComponent(new StateTransitionComponent(sm.EnqueueTransition<SpottedState>)));

            sm.RegisterState(new SpottedState()
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateWaitComponent(settings._spottedSettings.duration, sm.EnqueueTransition<ChaseState>))
                .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, settings._spottedSettings.spottedSfx, settings._spottedSettings.spottedSfxCd)));

            sm.RegisterState(new ChaseState()
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting, settings.distanceToTargetTransitionSettings, sm.EnqueueTransition<AttackState>, () => attackComp.IsAbleToAttack))
                .AddComponent(new StateNpcSprintComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<AttackState>)));

            sm.RegisterState(new AttackState()
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._attackSettings.attackSfxEvent))
                .AddComponent(attackComp = new StateNpcAttackComponent(sm._npcBehaviour, settings._attackSettings, sm.EnqueueTransition<SearchState>)));

            sm.RegisterState(new SearchState()
                .AddComponent(escalatedComp)
                .AddComponent(sm.waitRetreatComp)
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<SearchEndState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<ChaseState>))
                .AddComponent(new StateWaitRangeComponent(settings.searchStateDurationRange, sm.EnqueueTransition<SearchEndState>)));

            // A sighting after the search goes through SpottedState again, and an interest event
            // resumes the chase directly.
            sm.RegisterState(new SearchEndState(settings._searchEndSettings)
                .AddComponent(new StateWaitRangeComponent(settings._searchEndSettings.durationRange, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<ChaseState>)));
        }

        [System.Serializable]
        public class Settings
        {
            [BoxArea] [Space(5)]
            public AlertedState.Settings _alertedSettings;
            [BoxArea] [Space(5)]
            public SpottedState.Settings _spottedSettings;
            [BoxArea] [Space(5)]
            public StateNpcOnTargetDistTriggerComponent.Settings distanceToTargetTransitionSettings;
            [BoxArea] [Space(5)]
            public global::Utilities.RangeFloat waitEscalatedDurationRange;
            [BoxArea] [Space(5)]
            public global::Utilities.RangeFloat stopChaseDurationRange;
            [BoxArea] [Space(5)]
            public StateNpcAttackComponent.Settings _attackSettings;
            [BoxArea] [Space(5)]
            public global::Utilities.RangeFloat searchStateDurationRange;
            [BoxArea] [Space(5)]
            public SearchEndState.Settings _searchEndSettings;
        }

        public class AlertedState : NpcState
        {
            private StateWaitPersistentComponent _waitEscalatedComponent;
            public AlertedState(StateWaitPersistentComponent waitEscalatedComponent) => _waitEscalatedComponent = waitEscalatedComponent;

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (!isServer) return;
                // Clients skip the reset, so the escalation timer is managed only on the server.
                _waitEscalatedComponent.DoReset();
            }

            [System.Serializable]
            public class Settings
            {
                /// <summary>
                /// The sound plays only when targeting has a target, and at most once per
                /// alertedSfxCd.
                /// </summary>
                public FMODUnity.EventReference alertedSfx;
                public float alertedSfxCd;
                public float alertLevelMeterIncrease;
            }
        }

        public class SpottedState : NpcState
        {
            public SpottedState() { }

            [System.Serializable]
            public class Settings
            {
                /// <summary>
                /// Seconds SpottedState looks at the target before chasing, counted by
                /// StateWaitComponent.
                /// </summary>
                public float duration;
                public FMODUnity.EventReference spottedSfx;
                public float spottedSfxCd;
            }
        }

        public class ChaseState : NpcState
        {
            public ChaseState() { }
        }

        public class SearchState : NpcState
        {
            public SearchState() { }
        }

        public class SearchEndState : NpcState
        {
            private Settings _settings;
            public SearchEndState(Settings settings) => _settings = settings;

            public override void EnterState(IState fromState)
            {
                // The server sends the search-end animation to clients on entry, and ExitState
                // sends the idle animation on every exit.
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

            [System.Serializable]
            public class Settings
            {
                public global::Utilities.RangeFloat durationRange;
                public string animState;
                public string idleAnimState;
            }
        }

        public class AttackState : NpcState
        {
            public AttackState() { }
        }

        public class RetreatState : NpcState
        {
            public RetreatState() { }
        }
    }
}
