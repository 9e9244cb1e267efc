/*
 * Builds the spawn and patrol branch. SpawnInState plays the spawn animation over RPC and, after
 * spawnInDuration, enqueues BeginPatrolState. BeginPatrolState passes straight on to WanderState,
 * while its persistent timer drawn from patrolDurationRange sends the Jester to Roaming.IdleState.
 * WanderState sprints and wanders, returning to BeginPatrolState when its random timer expires or
 * the wandering component calls back, so the patrol runs as a loop through BeginPatrolState.
 */
using System;
using BAP.HFSM;
using UnityEngine;
using ZALVIFEN.Npc.Guard;

namespace ZALVIFEN.Npc.Jester
{
    public static class Patroling
    {
        [Serializable]
        public class Settings
        {
            [BoxArea][Space(5)] public SpawnInState.Settings spawnInSettings;
            [BoxArea][Space(5)] public global::Utilities.RangeFloat patrolDurationRange;
            [BoxArea][Space(5)] public StateNpcWanderingComponent.Settings wanderSettings;
        }

        public class SpawnInState : NpcState
        {
            [Serializable]
            public class Settings
            {
                public StateNpcAnimationRpcComponent.Settings animationSettings;
                public float spawnInDuration;
            }
        }

        public class BeginPatrolState : NpcState
        { }

        public class WanderState : NpcState
        { }

        public static void Build(JesterStateMachine sm, Settings settings)
        {
            // No target or interest components are attached, so the Jester reacts to neither while
            // spawning in.
            sm.RegisterState(new SpawnInState()
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings.spawnInSettings.animationSettings))
                .AddComponent(new StateWaitComponent(settings.spawnInSettings.spawnInDuration, sm.EnqueueTransition<BeginPatrolState>)));

            // BeginPatrolState is re-entered after every wander, and its wait is the one that can
            // end the whole loop; the transition component hands control to WanderState.
            sm.RegisterState(new BeginPatrolState()
                .AddComponent(new StateWaitPersistentComponent(settings.patrolDurationRange, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateTransitionComponent(sm.EnqueueTransition<WanderState>)));

            // Within the patrol loop, only WanderState watches for targets and interest events,
            // diverting to Alert.SpottedState or Caution.NoticedState.
            sm.RegisterState(new WanderState()
                .AddComponent(new StateWaitRangeComponent(settings.wanderSettings.maxDurationRange, sm.EnqueueTransition<BeginPatrolState>))
                .AddComponent(new StateNpcSprintComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcWanderingComponent(sm._npcBehaviour, settings.wanderSettings, sm.EnqueueTransition<BeginPatrolState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<Caution.NoticedState>))
            );
        }
    }
}
