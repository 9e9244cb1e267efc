/*
 * Builds the alert tier of a guard's state machine: Build registers each state with the components
 * that drive it. Control runs Alerted to Spotted to Chase. From Chase the guard goes to Attack
 * when the target is in range and an attack is possible, to StopChase when the chase time runs
 * out, or to Search when the target is lost. Search ends in SearchEnd and then
 * Caution.RetreatState, unless a found target sends it back to Spotted or a noise or vandalism
 * event sends it back to Chase. The state classes hold per-state settings and, on the server, set
 * the chasing, alerted and suspicious flags on the shared GuardStateMachine.
 */
using FMODUnity;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Guard
{
    public static class Alert
    {
        /// <summary>
        /// Serializable bundle of settings for every alert state; Build reads it once and hands
        /// each part to the state or component that uses it.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            [BoxArea] [Space(5f)]
            public AlertedState.Settings _alertedSettings;
            [BoxArea] [Space(5f)]
            public SpottedState.Settings _spottedSettings;
            [BoxArea] [Space(5f)]
            public ChaseState.Settings _chaseSettings;

            /// <summary>
            /// Random wait range for StopChaseState before it enqueues Caution.RetreatState.
            /// </summary>
            [BoxArea] [Space(5f)]
            public RangeFloat stopChaseDurationRange;

            /// <summary>
            /// Shared by AttackState's sound component, which plays attackSfxEvent, and by its
            /// StateNpcAttackComponent.
            /// </summary>
            [BoxArea] [Space(5f)]
            public StateNpcAttackComponent.Settings _attackSettings;
            
            /// <summary>
            /// Passed to the AttackState constructor and played by event id each time that state is
            /// entered.
            /// </summary>
            [BoxArea] [Space(5f)]
            public EventReference attackVoSfxEvent;

            /// <summary>
            /// Random wait range for SearchState before it gives up and enqueues SearchEndState.
            /// </summary>
            [BoxArea] [Space(5f)]
            public RangeFloat searchStateDurationRange;
            [BoxArea] [Space(5f)]
            public SearchEndState.Settings _searchEndSettings;
        }

        /// <summary>
        /// States are registered in order, but transitions are looked up by type, so registration
        /// order does not set the flow. The AttackState registration must run inside this call,
        /// because the Chase trigger needs the attack component it creates.
        /// </summary>
        public static void Build(GuardStateMachine sm, Settings settings)
        {
            // The Chase gate lambda captures this variable, not its current null value. The
            // AttackState registration assigns it before Build returns, so the lambda sees the
            // real component when it runs.
            StateNpcAttackComponent attackState = null;

            // Alerted plays its sound only while it has a target, with a cooldown. It raises the
            // alert level meter and hands off to SpottedState through a transition component. The
            // Noise handler gets no transition, so noise never sends the guard elsewhere from
            // here.
            sm.RegisterState(new AlertedState(sm)
                .AddComponent(new StateSfxEventCdOnTargetOnlyComponent(sm._npcBehaviour, sm._npcBehaviour.targeting, 
                    settings._alertedSettings.alertedSfx, settings._alertedSettings.alertedSfxCd))
                .AddComponent(new StateNpcActivityAlertLevelComponent(sm._npcBehaviour, settings._alertedSettings.alertLevelMeterIncrease))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, InterestEventType.Noise))
                .AddComponent(new StateTransitionComponent(sm.EnqueueTransition<SpottedState>)));

            // Spotted faces the target's position and plays its cooldown sound. It always moves to
            // ChaseState after the fixed duration, because it has no other exit.
            sm.RegisterState(new SpottedState()
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, settings._spottedSettings.spottedSfx, settings._spottedSettings.spottedSfxCd))
                .AddComponent(new StateWaitComponent(settings._spottedSettings.duration, sm.EnqueueTransition<ChaseState>)));

            // Chase can leave three ways: to Attack through the distance trigger, to StopChase
            // through the duration range, or to Search when targeting loses the target.
            sm.RegisterState(new ChaseState(sm)
                .AddComponent(new StateNpcFollowTargetComponent(sm._npcBehaviour, settings._chaseSettings.followTargetSettings))
                .AddComponent(new StateNpcSprintComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting, settings._chaseSettings.targetAttackTriggerSettings, 
                    sm.EnqueueTransition<AttackState>, () => attackState.IsAbleToAttack))
                .AddComponent(new StateWaitRangeComponent(settings._chaseSettings.chaseDurationRange, sm.EnqueueTransition<StopChaseState>))
                .AddComponent(new StateNpcOnTargetLostComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<SearchState>)));

            // StopChase has no logic of its own; it only waits and then hands over to the caution
            // tier's retreat.
            sm.RegisterState(new StopChaseState()
                .AddComponent(new StateWaitRangeComponent(settings.stopChaseDurationRange, sm.EnqueueTransition<Caution.RetreatState>)));

            // Attack leaves for Search when its attacks are exhausted, for StopChase when the
            // attack is undone, or for Search at once on interruption. Interruption is the only
            // transition in these files made with ForceTransition instead of EnqueueTransition.
            sm.RegisterState(new AttackState(sm, settings.attackVoSfxEvent)
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._attackSettings.attackSfxEvent))
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcOnInterruptedComponent(sm._npcBehaviour, sm.ForceTransition<SearchState>))
                .AddComponent(attackState = new StateNpcAttackComponent(sm._npcBehaviour, settings._attackSettings, 
                    exhaustComplete: sm.EnqueueTransition<SearchState>, 
                    attackUndone: sm.EnqueueTransition<StopChaseState>)));

            // Search ends in SearchEndState when its timer expires or when the followed position
            // completes, whichever fires first. A found target goes back to Spotted, and noise or
            // vandalism goes straight to Chase.
            sm.RegisterState(new SearchState()
                .AddComponent(new StateWaitRangeComponent(settings.searchStateDurationRange, sm.EnqueueTransition<SearchEndState>))
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<SearchEndState>, 
                    alwaysUpdateInterval: 0.5f))
                .AddComponent(sm.waitRetreatComp)
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, 
                    foundTargetTransition: sm.EnqueueTransition<SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, InterestEventType.Noise, sm.EnqueueTransition<ChaseState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, InterestEventType.Vandalized, sm.EnqueueTransition<ChaseState>)));

            // The same settings object supplies this state's wait range and, through the
            // constructor, the animation names played on entry and exit.
            sm.RegisterState(new SearchEndState(settings._searchEndSettings)
                .AddComponent(new StateWaitRangeComponent(settings._searchEndSettings.durationRange, sm.EnqueueTransition<Caution.RetreatState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, foundTargetTransition: sm.EnqueueTransition<SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, InterestEventType.Noise, sm.EnqueueTransition<ChaseState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, InterestEventType.Vandalized, sm.EnqueueTransition<ChaseState>)));
        }

        /// <summary>
        /// Marks the guard as alerted instead of suspicious when entered; any peer may run
        /// base.EnterState, but only the server writes the flags.
        /// </summary>
        public class AlertedState : NpcState
        {
            private GuardStateMachine _sm;

            public AlertedState(GuardStateMachine sm)
            {
                _sm = sm;
            }

            [System.Serializable]
            public class Settings
            {
                public EventReference alertedSfx;
                public float alertedSfxCd;
                public float alertLevelMeterIncrease;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer)
                    return;

                // Both flags are written as a pair so alerted and suspicious are not set together;
                // IdleState clears both.
                _sm.NetworkisAlerted = true;
                _sm.NetworkisSuspicious = false;
            }
        }

        public class SpottedState : NpcState
        {
            [System.Serializable]
            public class Settings
            {
                public float duration;
                public EventReference spottedSfx;
                public float spottedSfxCd;
            }
        }

        /// <summary>
        /// Holds NetworkisChasing true on the server for as long as the state is active.
        /// AttackState sets and clears the same flag, so it is also true while attacking.
        /// </summary>
        public class ChaseState : NpcState
        {
            private GuardStateMachine _sm;

            public ChaseState(GuardStateMachine sm)
            {
                _sm = sm;
            }

            [System.Serializable]
            public class Settings
            {
                public RangeFloat chaseDurationRange;

                public StateNpcFollowTargetComponent.Settings followTargetSettings;
                public StateNpcOnTargetDistTriggerComponent.Settings targetAttackTriggerSettings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (isServer)
                    _sm.NetworkisChasing = true;
            }

            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);

                if (isServer)
                    _sm.NetworkisChasing = false;
            }

        }

        /// <summary>
        /// StopChaseState and SearchState carry no code; their behaviour comes only from the
        /// components added in Build.
        /// </summary>
        public class StopChaseState : NpcState { }

        public class SearchState : NpcState { }

        /// <summary>
        /// On the server, plays animState when the state is entered and idleAnimState when it is
        /// left.
        /// </summary>
        public class SearchEndState : NpcState
        {
            [System.Serializable]
            public class Settings
            {
                public RangeFloat durationRange;
                public string animState; 
                public string idleAnimState;
            }

            private Settings _settings;

            public SearchEndState(Settings settings)
            {
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if (!isServer)
                    return;

                // Sent as an RPC from the server, using the animation name taken from the settings
                // given to the constructor.
                npcBehaviour.RpcPlayAnimation(_settings.animState);
            }

            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);

                if (!isServer)
                    return;

                npcBehaviour.RpcPlayAnimation(_settings.idleAnimState);
            }
        }

        /// <summary>
        /// On the server, entering sets the chasing and attacking flags and records the start time.
        /// Exiting clears both flags but leaves attackingStartTime as it was.
        /// </summary>
        public class AttackState : NpcState
        {
            private GuardStateMachine _sm;
            private EventReference _attackVoSfxEvent;

            public AttackState(GuardStateMachine sm, EventReference attackVoSfxEvent)
            {
                _sm = sm;
                _attackVoSfxEvent = attackVoSfxEvent;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (isServer)
                {
                    _sm.NetworkisChasing = true;
                    _sm.isAttacking = true;
                    // attackingStartTime holds the Time.time of the latest entry.
                    _sm.attackingStartTime = Time.time;
                }

                // Unlike the flag writes, this runs without a server check. It is skipped when no
                // AudioManager service can be obtained.
                if (Service.Get(out AudioManager audioManager))
                {
                    // The event reference is turned into an id through the AudioManager and played
                    // at the NPC's position at the moment of entry.
                    npcBehaviour.RpcPlaySfxEvent(audioManager.GetEventId(_attackVoSfxEvent), 1f, npcBehaviour.transform.position);
                }
            }

            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);

                if (isServer)
                {
                    _sm.NetworkisChasing = false;
                    _sm.isAttacking = false;
                }
            }
        }

        public class RetreatState : NpcState { }

    }
}
