/*
 * Build registers two states. WaitingState reveals the mimic through Alert.RevealState when a
 * player comes within the reveal distance or when alertedTrigger is set on the machine, but in
 * both cases only while CanReveal holds: minWaitDuration has passed since entry and the mimic is
 * not shrunk. FindSpotState picks a random navmesh point near the mimic and moves it to the
 * closest navmesh edge when one is found. It returns to Waiting on arrival or after maxDuration,
 * and on exit sets the target direction to that edge's normal.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using Utilities;

namespace ZALVIFEN.Npc.Mimic
{
    // The mimic's disguise: it waits as a prop until a player comes close, hits it or picks it up,
    // then reveals itself. After a chase it finds a new spot against a wall and waits there again.
    public static class Waiting
    {
        [Serializable]
        public class Settings
        {
            [BoxArea, Space(5)] public WaitingState.Settings _waitingSettings;
            [BoxArea, Space(5)] public FindSpotState.Settings findPropSpotSettings;
        }

        public static void Build(MimicStateMachine sm, Settings settings)
        {
            WaitingState waitingState = new WaitingState(sm, settings._waitingSettings);
            sm.RegisterState(waitingState
                .AddComponent(new StateNpcOnTargetDistTriggerComponent(sm._npcBehaviour.targeting,
                    settings._waitingSettings.revealDistanceSettings, sm.EnqueueTransition<Alert.RevealState>,
                    () => waitingState.CanReveal))
            );

            sm.RegisterState(new FindSpotState(settings.findPropSpotSettings)
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<WaitingState>))
                .AddComponent(new StateWaitComponent(settings.findPropSpotSettings.maxDuration, sm.EnqueueTransition<WaitingState>))
            );
        }

        public class WaitingState : NpcState
        {
            [Serializable]
            public class Settings
            {
                [Tooltip("Distance to a player at which the mimic reveals itself")]
                public StateNpcOnTargetDistTriggerComponent.Settings revealDistanceSettings;

                [Tooltip("Time after settling before the mimic can be set off again")]
                public float minWaitDuration = 2f;
            }

            private readonly MimicStateMachine _sm;
            private readonly Settings _settings;
            private float _enterTime;

            /// <summary>
            /// Entering at t = 10 with minWaitDuration 2 makes CanReveal true from t = 12.
            /// </summary>
            public bool CanReveal => Time.time - _enterTime >= _settings.minWaitDuration && !npcBehaviour.IsShrunk;

            public WaitingState(MimicStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // The entry time is set before the server check, so CanReveal times from entry on
                // every peer.
                _enterTime = Time.time;

                if (!isServer)
                    return;

                _sm.isWaiting = true;
                // Entry clears the trigger, so alerts raised before waiting began are dropped.
                _sm.alertedTrigger = false;
                npcBehaviour.IsMoving = false;
                npcBehaviour.IsSprinting = false;
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();

                // A trigger set during the cooldown stays set and reveals the mimic once the wait
                // ends; clearing it before the transition makes it fire once.
                if (!isServer || !_sm.alertedTrigger)
                    return;

                if (CanReveal)
                {
                    _sm.alertedTrigger = false;
                    _sm.EnqueueTransition<Alert.RevealState>();
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                if (!isServer)
                    return;

                _sm.isWaiting = false;
            }
        }

        public class FindSpotState : NpcState
        {
            [Serializable]
            public class Settings
            {
                public float maxRange = 10;
                public float maxDuration = 10;
            }

            private readonly Settings _settings;
            private Vector3 _wallNormal;

            public FindSpotState(Settings settings)
            {
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                if (isServer)
                {
                    Vector3 randomSpot = Utility.FindPointNavMesh(
                        Utility.v3(UnityEngine.Random.insideUnitCircle) * _settings.maxRange + transform.position, _settings.maxRange);
                    // The normal is reset on each entry, so a search that finds no edge keeps no
                    // normal from an earlier one.
                    _wallNormal = default;

                    // Prefer a spot against a wall, where a prop would stand.
                    if (NavMesh.FindClosestEdge(randomSpot, out NavMeshHit edgeHit, NavMesh.AllAreas))
                    {
                        npcBehaviour.CurrentTargetPosition = edgeHit.position;
                        _wallNormal = edgeHit.normal;
                    }
                    else
                    {
                        npcBehaviour.CurrentTargetPosition = randomSpot;
                    }
                }

                // The target position is set before base.EnterState, so anything started by the
                // base entry sees the new position.
                base.EnterState(fromState);
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                // A default (zero) normal means no edge was found, and the target direction is
                // then left unchanged.
                if (isServer && _wallNormal != default)
                {
                    npcBehaviour.CurrentTargetDirection = _wallNormal;
                }
            }
        }
    }
}
