/*
 * Builds the alert half of the cursed couch's state graph: a spotted pause, a chase, an attack, a
 * stop-chase pause and a retreat. Each state is put together from reusable state components whose
 * callbacks enqueue the next state. SpottedState faces the target and plays sounds limited by
 * cooldowns, then moves to ChaseState after its configured duration. ChaseState sprints after the
 * target, enters AttackState when the distance trigger fires and the attack component can attack,
 * and falls back to StopChaseState when the target is lost. StopChaseState and RetreatState end in
 * Waiting.FindSpotState, an attack returns to the chase, and a retreat that finds a target again
 * resumes it.
 */
using System;
using FMODUnity;
using UnityEngine;
using UnityEngine.Serialization;
using Utilities;
using ZALVIFEN.Npc.Eye;

namespace ZALVIFEN.Npc.CursedCouch
{
    public static class Alert
    {
        /// <summary>
        /// Inspector tuning grouped by the state that reads it; maxTimeRetreatDurationRange is read
        /// by the state machine for its shared retreat timer, not by RetreatState.
        /// </summary>
        [Serializable]
        public class Settings
        {
            [BoxArea] [Space(5)] public SpottedState.Settings _spottedSettings;
            
            [BoxArea] [Space(5)] public StateNpcFollowTargetComponent.Settings targetFollowSettings;
            [BoxArea] [Space(5)] public RangeFloat stopChaseDurationRange;
            [BoxArea] [Space(5)] public StateNpcOnTargetDistTriggerComponent.Settings distanceToTargetTransitionSettings;

            [BoxArea] [Space(5)] public StateNpcAttackComponent.Settings _attackSettings;

            [BoxArea] [Space(5)] public StateNpcWanderingComponent.Settings retreatSettings;
            [BoxArea] [Space(5)] public StateNpcTargetingOverrideComponent.Settings _retreatTargetingOverrideSettings;
            [BoxArea] [Space(5)] public float retreatMinTimeUntilTargetFound = 1f;
            [BoxArea] [Space(5)] public RangeFloat maxTimeRetreatDurationRange;
        }

        public static void Build(CursedCouchStateMachine sm, Settings settings)
        {
            // Declared before any state is built so ChaseState's distance-trigger condition can
            // capture it in a lambda; the variable is only assigned when AttackState is built
            // further down, so that condition must not be evaluated before then.
            StateNpcAttackComponent attackState = null;
            
            sm.RegisterState(
                new SpottedState()
                    .AddComponent(new StateSfxEventCdOnTargetOnlyComponent(sm._npcBehaviour, 
                        sm._npcBehaviour.targeting,
                        settings._spottedSettings.spottedHitSfx,
                        settings._spottedSettings.spottedHitSfxCd))
                    .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                    .AddComponent(new StateWaitComponent(
                        settings._spottedSettings.duration,
                        sm.EnqueueTransition<ChaseState>))
                    .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, 
                        settings._spottedSettings.spottedSfx,
                        settings._spottedSettings.spottedSfxCd)));

            // Shares the machine's waitRetreatComp instance, so that timer has to exist before
            // this Build call, and Waiting.IdlingState resets it on exit.
            sm.RegisterState(
                new ChaseState()
                    .AddComponent(sm.waitRetreatComp)
                    .AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting,
                        settings.distanceToTargetTransitionSettings,
                        sm.EnqueueTransition<AttackState>, () => attackState.IsAbleToAttack))
                    .AddComponent(new StateNpcSprintComponent(sm._npcBehaviour))
                    .AddComponent(new StateNpcFollowTargetComponent(sm._npcBehaviour,
                        settings.targetFollowSettings))
                    .AddComponent(
                        new StateNpcOnTargetLostComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<StopChaseState>)));
            
            sm.RegisterState(
                new StopChaseState()
                .AddComponent(new StateWaitRangeComponent(settings.stopChaseDurationRange, sm.EnqueueTransition<Waiting.FindSpotState>)));
            
            sm.RegisterState(
                new AttackState()
                    .AddComponent(new StateSfxEventComponent(sm._npcBehaviour ,settings._attackSettings.attackSfxEvent))
                    .AddComponent((attackState = 
                    new StateNpcAttackComponent(sm._npcBehaviour, settings._attackSettings,
                        sm.EnqueueTransition<ChaseState>))));

            sm.RegisterState(
                new RetreatState()
                    .AddComponent(new StateWaitRangeComponent(settings.retreatSettings.maxDurationRange,
                        sm.EnqueueTransition<Waiting.FindSpotState>))
                    .AddComponent(new StateNpcWanderingComponent(sm._npcBehaviour, settings.retreatSettings,
                        sm.EnqueueTransition<Waiting.FindSpotState>))
                    .AddComponent(new StateNpcTargetingOverrideComponent(sm._npcBehaviour,
                        settings._retreatTargetingOverrideSettings))
                    .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting,
                        sm.EnqueueTransition<ChaseState>, settings.retreatMinTimeUntilTargetFound)));
        }

        public class SpottedState : NpcState
        {
            [Serializable]
            public class Settings
            {
                public float duration;
                public EventReference spottedSfx;
                public float spottedSfxCd;
                public EventReference spottedHitSfx;
                public float spottedHitSfxCd;
            }
        }

        public class ChaseState : NpcState
        {
            
        }

        public class StopChaseState : NpcState
        {
            
        }

        public class AttackState : NpcState
        {
            
        }
        
        public class RetreatState : NpcState
        {
            
        }
    }
}
