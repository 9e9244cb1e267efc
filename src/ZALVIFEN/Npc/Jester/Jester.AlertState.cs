/*
 * Build wires the Jester's four alert states by attaching components to them. Spotted looks at the
 * target, plays a cooldown-limited sound, raises the alert level and queues Chase after its
 * duration. Chase follows and sprints, queues Attack near the target when the attack component
 * allows, queues StopChase after a random time and Search when the target is lost, and carries the
 * machine's retreat timer. StopChase waits a random time, then queues Retreat. Attack forces
 * Search if interrupted and hands its attack component callbacks for Chase and StopChase. The
 * state classes themselves only set the machine's synced flags.
 */
using System;
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN.Npc.Jester
{
    public static class Alert
    {
        [Serializable]
        public class Settings
        {
            [BoxArea][Space(5)] public SpottedState.Settings _spottedSettings;
            [BoxArea][Space(5)] public ChaseState.Settings _chaseSettings;
            [BoxArea][Space(5)] public global::Utilities.RangeFloat stopChaseDurationRange;
            [BoxArea][Space(5)] public StateNpcAttackComponent.Settings _attackSettings;
        }

        public class SpottedState : NpcState
        {
            private JesterStateMachine _sm;

            public SpottedState(JesterStateMachine sm)
            {
                _sm = sm;
            }

            [Serializable]
            public class Settings
            {
                public float duration;
                public EventReference spottedSfx;
                public float spottedSfxCd;
                public float alertLevelIncrease;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer) return;
                // Only Spotted's entry writes these two flags, so they stay as set after the state
                // is left.
                _sm.NetworkisSuspicious = false;
                _sm.NetworkisAlerted = true;
            }
        }

        public class ChaseState : NpcState
        {
            private JesterStateMachine _sm;

            public ChaseState(JesterStateMachine sm)
            {
                _sm = sm;
            }

            [Serializable]
            public class Settings
            {
                public global::Utilities.RangeFloat chaseDurationRange;
                public StateNpcFollowTargetComponent.Settings followTargetSettings;
                public StateNpcOnTargetDistTriggerComponent.Settings targetAttackTriggerSettings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // isChasing is set on entry and cleared on exit, so on the server it is true
                // exactly while ChaseState is current.
                if (isServer) _sm.NetworkisChasing = true;
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                if (isServer) _sm.NetworkisChasing = false;
            }
        }

        public class StopChaseState : NpcState
        {
        }

        public class AttackState : NpcState
        {
        }

        public static void Build(JesterStateMachine sm, Settings settings)
        {
            // Chase's trigger lambda captures this variable, not its current null value, so it
            // sees the component assigned further down when Attack is built.
            StateNpcAttackComponent attackComponent = null;

            sm.RegisterState(new SpottedState(sm)
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, settings._spottedSettings.spottedSfx,
                    settings._spottedSettings.spottedSfxCd))
                .AddComponent(new StateNpcActivityAlertLevelComponent(sm._npcBehaviour,
                    settings._spottedSettings.alertLevelIncrease))
                .AddComponent(new StateWaitComponent(settings._spottedSettings.duration, sm.EnqueueTransition<ChaseState>)));

            sm.RegisterState(new ChaseState(sm)
                .AddComponent(new StateNpcFollowTargetComponent(sm._npcBehaviour, settings._chaseSettings.followTargetSettings))
                .AddComponent(new StateNpcSprintComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting,
                    settings._chaseSettings.targetAttackTriggerSettings, sm.EnqueueTransition<AttackState>,
                    () => attackComponent.IsAbleToAttack))
                .AddComponent(new StateWaitRangeComponent(settings._chaseSettings.chaseDurationRange, sm.EnqueueTransition<StopChaseState>))
                .AddComponent(new StateNpcOnTargetLostComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Caution.SearchState>))
                .AddComponent(sm.waitRetreatComp));

            sm.RegisterState(new StopChaseState()
                .AddComponent(new StateWaitRangeComponent(settings.stopChaseDurationRange, sm.EnqueueTransition<Caution.RetreatState>)));

            sm.RegisterState(new AttackState()
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateNpcOnInterruptedComponent(sm._npcBehaviour, sm.ForceTransition<Caution.SearchState>))
                .AddComponent(attackComponent = new StateNpcAttackComponent(sm._npcBehaviour, settings._attackSettings,
                    sm.EnqueueTransition<ChaseState>, sm.EnqueueTransition<StopChaseState>)));
        }
    }
}
