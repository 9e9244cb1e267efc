/*
 * Builds the spider's alert behaviour on a SpiderStateMachine out of reusable state components. A
 * spotted pause faces the target, plays an animation and a sound, and then enqueues ChaseState.
 * Chase sprints after the target, moves to AttackState once in range and able to attack, and falls
 * back to Roaming.IdleState when the target is lost. Both outcomes of an attack return to chase.
 * Retreat wanders until its wandering component or a random time limit sends it to
 * Roaming.IdleState. Build must run after sm.waitRetreatComp exists, because ChaseState adds that
 * instance.
 */
using System;
using FMODUnity;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Spider
{
    public static class Alert
    {
        public static void Build(SpiderStateMachine sm, Settings settings)
        {
            // Declared before the states so the chase trigger's lambda can capture it. The
            // variable is only assigned while AttackState is built, but the lambda reads it when
            // the trigger checks, after Build has finished.
            StateNpcAttackComponent attackComponent = null;

            sm.RegisterState(new SpottedState(sm)
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings._spottedSettings.animationSettings))
                .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings._spottedSettings.sfxEvent))
                .AddComponent(new StateWaitComponent(settings._spottedSettings.duration, sm.EnqueueTransition<ChaseState>))
            );

            // The last component is the machine's single retreat timer, not a new one. It enqueues
            // RetreatState, and Roaming.IdleState resets it on the server, so its count carries
            // over from one chase to the next until the spider calms down.
            sm.RegisterState(new ChaseState()
                .AddComponent(new StateNpcFollowTargetComponent(sm._npcBehaviour, settings.chaseTargetFollowSettings))
                .AddComponent(new StateNpcSprintComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting,
                    settings.attackDistTriggerSettings, sm.EnqueueTransition<AttackState>, () => attackComponent.IsAbleToAttack))
                .AddComponent(new StateNpcOnTargetLostComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(sm.waitRetreatComp)
            );

            // Both the finish and the failure callback of the attack component lead back to chase.
            // An interruption forces chase instead of enqueuing it.
            sm.RegisterState(new AttackState()
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcOnInterruptedComponent(sm._npcBehaviour, sm.ForceTransition<ChaseState>))
                .AddComponent(attackComponent = new StateNpcAttackComponent(sm._npcBehaviour, settings._attackSettings,
                    sm.EnqueueTransition<ChaseState>, sm.EnqueueTransition<ChaseState>))
            );

            // Retreat reuses the wandering settings type. Whichever of the random time limit and
            // the wandering component reports first sends the spider to idle.
            sm.RegisterState(new RetreatState()
                .AddComponent(new StateWaitRangeComponent(settings.retreatSettings.maxDurationRange, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcWanderingComponent(sm._npcBehaviour, settings.retreatSettings, sm.EnqueueTransition<Roaming.IdleState>))
            );
        }

        [Serializable]
        public class Settings
        {
            [BoxArea][Space(5)]
            public SpottedState.Settings _spottedSettings;

            [BoxArea][Space(5)]
            public StateNpcFollowTargetComponent.Settings chaseTargetFollowSettings;

            [BoxArea][Space(5)]
            public StateNpcOnTargetDistTriggerComponent.Settings attackDistTriggerSettings;

            [BoxArea][Space(5)]
            public StateNpcAttackComponent.Settings _attackSettings;

            [BoxArea][Space(5)]
            public StateNpcWanderingComponent.Settings retreatSettings;
        }

        /// <summary>
        /// Marks the spider as alerted on entry. The flag is a SyncVar, so only the server writes
        /// it and clients receive the value.
        /// </summary>
        public class SpottedState : NpcState
        {
            private SpiderStateMachine _sm;

            public SpottedState(SpiderStateMachine sm)
            {
                _sm = sm;
            }

            [Serializable]
            public class Settings
            {
                /// <summary>
                /// Length of the spotted pause, given to StateWaitComponent, which enqueues
                /// ChaseState when it ends.
                /// </summary>
                public float duration;
                public StateNpcAnimationRpcComponent.Settings animationSettings;
                public EventReference sfxEvent;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Clients enter the state too but leave the synced flag to the server.
                if (!isServer) return;

                _sm.NetworkisAlerted = true;
            }
        }

        public class ChaseState : NpcState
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
