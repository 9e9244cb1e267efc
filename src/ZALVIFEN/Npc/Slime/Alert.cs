/*
 * Builds the alert branch of the slime's state machine: SpottedState, ChaseState, StopChaseState
 * and RetreatState, each made of components registered on the shared SlimeStateMachine. Spotted
 * turns toward the target, plays an animation and sound, then after a fixed wait queues Chase.
 * Chase sprints after the target and queues StopChase when a distance trigger fires or the target
 * is lost. StopChase and Retreat both end in Roaming.IdleState, which links this branch back to
 * the roaming states.
 */
using System;
using BAP.HFSM;
using FMODUnity;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Slime
{
    public static class Alert
    {
        /// <summary>
        /// States refer to each other only by type through EnqueueTransition, so each exit leads to
        /// whatever instance of that type is registered on sm.
        /// </summary>
        public static void Build(SlimeStateMachine sm, Settings settings)
        {
            // Look-at, animation and sound run alongside a StateWaitComponent, whose callback
            // after _spottedSettings.duration moves the slime into ChaseState.
            sm.RegisterState(new SpottedState()
               .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour, 0, false))
               .AddComponent(new StateNpcAnimationRpcComponent(
                    sm._npcBehaviour, settings._spottedSettings.animationSettings))
               .AddComponent(new StateSfxEventComponent(
                    sm._npcBehaviour, settings._spottedSettings.sfxEvent))
               .AddComponent(new StateWaitComponent(settings._spottedSettings.duration,
                    sm.EnqueueTransition<ChaseState>))
            );

            // Both the distance trigger and target loss go to StopChaseState. waitRetreatComp is
            // the machine's own instance, not created here, so its state carries over between
            // Chase entries until Roaming's Idle or Wander states reset it.
            sm.RegisterState(new ChaseState()
               .AddComponent(new StateNpcOnTargetDistTriggerComponent(
                    sm._npcBehaviour.targeting, settings.chaseDistToTargetTransitionSettings,
                    sm.EnqueueTransition<StopChaseState>))
               .AddComponent(new StateNpcSprintComponent(sm._npcBehaviour))
               .AddComponent(new StateNpcFollowTargetComponent(sm._npcBehaviour,
                    settings.chaseTargetFollowSettings))
               .AddComponent(new StateNpcOnTargetLostComponent(sm._npcBehaviour.targeting,
                    sm.EnqueueTransition<StopChaseState>))
               .AddComponent(sm.waitRetreatComp)
            );

            sm.RegisterState(new StopChaseState()
                .AddComponent(new StateWaitRangeComponent(settings.stopChaseDurationRange,
                    sm.EnqueueTransition<Roaming.IdleState>))
            );
            
            // Retreat ends at whichever comes first: a random time from maxDurationRange or the
            // wandering component's own callback, and both lead to IdleState.
            sm.RegisterState(new RetreatState()
                .AddComponent(new StateWaitRangeComponent(settings.retreatSettings.maxDurationRange,
                    sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcWanderingComponent(sm._npcBehaviour, settings.retreatSettings,
                    sm.EnqueueTransition<Roaming.IdleState>))
            );
        }
        
        /// <summary>
        /// Serializable so these values are set in the inspector, with each group boxed and spaced
        /// by the attributes.
        /// </summary>
        [Serializable]
        public class Settings
        {
            [BoxArea][Space(5)]
            public SpottedState.Settings _spottedSettings = default;
            
            [BoxArea][Space(5)]
            public StateNpcOnTargetDistTriggerComponent.Settings chaseDistToTargetTransitionSettings = default;
            
            [BoxArea][Space(5)]
            public StateNpcFollowTargetComponent.Settings      chaseTargetFollowSettings = default;
            
            [BoxArea][Space(5)]
            public RangeFloat                                  stopChaseDurationRange = default;
            
            [BoxArea][Space(5)]
            public StateNpcWanderingComponent.Settings         retreatSettings           = default;
        }
        
        public class SpottedState : NpcState
        {
            [Serializable]
            public class Settings
            {
                /// <summary>
                /// Seconds spent in SpottedState before the wait component queues the chase.
                /// </summary>
                public float                            duration         = default;
                public StateNpcAnimationRpcComponent.Settings animationSettings = default;
                public EventReference                   sfxEvent         = default;
            }
        }
        
        public class ChaseState : NpcState
        {
        }
        
        public class StopChaseState : NpcState
        {
        }
        
        public class RetreatState : NpcState
        {
        }
    }  
}
