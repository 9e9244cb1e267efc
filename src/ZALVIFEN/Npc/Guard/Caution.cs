/*
 * Builds the caution tier of a guard's state machine. Noticed leads to Suspicious, and Suspicious
 * returns to Idle when its timer runs out. Vandalism, aggro, or, in Suspicious, a close enough
 * target escalates to Alert.AlertedState. RetreatState walks the guard back to its original
 * position and returns to Idle, unless a target is found after a minimum time. The states set the
 * suspicious flag and the targeting mode on the shared GuardStateMachine.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using Utilities;
using FMODUnity;

namespace ZALVIFEN.Npc.Guard
{
    public static class Caution
    {
        [Serializable]
        public class Settings
        {
            [BoxArea] [Space(5f)]
            public NoticedState.Settings _noticedSettings;

            [BoxArea] [Space(5f)]
            public RangeFloat _searchDurationRange;

            /// <summary>
            /// Turn threshold in degrees, clamped by the inspector to 0 to 180; Noticed and
            /// Suspicious both use the same value.
            /// </summary>
            [BoxArea] [Space(5f)]
            [Range(0f, 180f)]
            public float _suspiciousAngleToTurnThreshold;

            /// <summary>
            /// Used only by SuspiciousState to escalate straight to Alerted when a target comes
            /// within the configured distance.
            /// </summary>
            [BoxArea] [Space(5f)]
            public StateNpcOnTargetDistTriggerComponent.Settings targetDistanceToAlert;
            
            [BoxArea] [Space(5f)]
            public StateNpcTargetingOverrideComponent.Settings _retreatTargetingOverrideSettings;
            /// <summary>
            /// Passed as minTime to the Retreat target-found component; it defaults to 1 second.
            /// </summary>
            [BoxArea] [Space(5f)]
            public float retreatMinTimeUntilTargetFound = 1f;
        }

        public static void Build(GuardStateMachine sm, Settings settings)
        {
            // Noticed faces and turns toward the target, plays a sound and raises the alert level.
            // Without an escalation, it always moves to Suspicious after its fixed duration. Noise
            // is handled with no transition, while vandalism and aggro escalate.
            sm.RegisterState(new NoticedState(sm)
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcAngleToTurnThresholdComponent(sm._npcBehaviour, settings._suspiciousAngleToTurnThreshold))
                .AddComponent(new StateSfxEventCdOnTargetOnlyComponent(sm._npcBehaviour, sm._npcBehaviour.targeting, settings._noticedSettings.alertedSfx, settings._noticedSettings.alertedAudioCd))
                .AddComponent(new StateNpcActivityAlertLevelComponent(sm._npcBehaviour, settings._noticedSettings.alertLevelIncrease))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, InterestEventType.Noise))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, InterestEventType.Vandalized, sm.EnqueueTransition<Alert.AlertedState>))
                .AddComponent(new StateNpcOnAggroComponent(sm._npcBehaviour, sm.EnqueueTransition<Alert.AlertedState>))
                .AddComponent(new StateWaitComponent(settings._noticedSettings.duration, sm.EnqueueTransition<SuspiciousState>)));

            // Suspicious returns to Idle after a random wait and escalates on distance, vandalism
            // or aggro. Noise enqueues SuspiciousState itself rather than escalating.
            sm.RegisterState(new SuspiciousState(sm)
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcAngleToTurnThresholdComponent(sm._npcBehaviour, settings._suspiciousAngleToTurnThreshold))
                .AddComponent(new StateWaitRangeComponent(settings._searchDurationRange, sm.EnqueueTransition<Idle.IdleState>))
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting, settings.targetDistanceToAlert, sm.EnqueueTransition<Alert.AlertedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, InterestEventType.Noise, sm.EnqueueTransition<SuspiciousState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, InterestEventType.Vandalized, sm.EnqueueTransition<Alert.AlertedState>))
                .AddComponent(new StateNpcOnAggroComponent(sm._npcBehaviour, sm.EnqueueTransition<Alert.AlertedState>))
            );

            // Retreat follows the position set in RetreatState.EnterState and enqueues Idle when
            // that completes. It has no noise handler, so only a found target, vandalism or aggro
            // interrupt the walk back.
            sm.RegisterState(new RetreatState(sm)
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<Idle.IdleState>, alwaysUpdateInterval: 0.5f))
                .AddComponent(new StateNpcTargetingOverrideComponent(sm._npcBehaviour, settings._retreatTargetingOverrideSettings))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, foundTargetTransition: sm.EnqueueTransition<Alert.AlertedState>, minTime: settings.retreatMinTimeUntilTargetFound))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, InterestEventType.Vandalized, sm.EnqueueTransition<Alert.AlertedState>))
                .AddComponent(new StateNpcOnAggroComponent(sm._npcBehaviour, sm.EnqueueTransition<Alert.AlertedState>))
            );
        }

        /// <summary>
        /// Sets the suspicious flag on the server when entered; AlertedState and IdleState clear
        /// it.
        /// </summary>
        public class NoticedState : NpcState
        {
            [Serializable]
            public class Settings
            {
                public float duration;
                public EventReference alertedSfx;
                public float alertedAudioCd;
                public float alertLevelIncrease;
            }
            
            private GuardStateMachine _sm;

            public NoticedState(GuardStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState) 
            {
                base.EnterState(fromState);

                if (!isServer)
                    return;
                
                _sm.NetworkisSuspicious = true;
            }
        }

        /// <summary>
        /// Turns on the targeting's alwaysFindBestTarget for exactly the time spent in this state,
        /// on every peer. The paired reset in ExitState keeps the setting from carrying over into
        /// other states.
        /// </summary>
        public class SuspiciousState : NpcState
        {
            private GuardStateMachine _sm;

            public SuspiciousState(GuardStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState) 
            {
                base.EnterState(fromState);
                _sm._npcBehaviour.targeting.alwaysFindBestTarget = true;
            }

            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);
                _sm._npcBehaviour.targeting.alwaysFindBestTarget = false;
            }
        }

        /// <summary>
        /// Sends the guard back to the position stored on the state machine as
        /// OriginalGuardPosition.
        /// </summary>
        public class RetreatState : NpcState
        {
            private GuardStateMachine _sm;
            
            public RetreatState(GuardStateMachine sm)
            {
                _sm = sm;
            }
            
            public override void EnterState(IState fromState)
            {
                // The target position is written before base.EnterState, so anything that
                // base.EnterState sets up already sees the original guard position.
                _sm._npcBehaviour.CurrentTargetPosition = _sm.OriginalGuardPosition;
                
                base.EnterState(fromState);
            }
        }
    }
}
