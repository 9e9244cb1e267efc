/*
 * Builds the couch's resting states. IdlingState stands still until a target is found, then queues
 * Alert.SpottedState. FindSpotState walks to a new resting spot before idling again. It picks a
 * random navmesh point within maxRange of the couch and snaps it to the closest navmesh edge when
 * one exists. On exit it turns the couch to face that edge's normal, and both reaching the spot
 * and running out of maxDuration return to IdlingState.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using Utilities;

namespace ZALVIFEN.Npc.CursedCouch
{
    public static class Waiting
    {
        [Serializable]
        public class Settings
        {
            [BoxArea] [Space(5)]public FindSpotState.Settings findPropSpotSettings;
        }

        public static void Build(CursedCouchStateMachine sm, Settings settings)
        {
            sm.RegisterState(
                new IdlingState(sm)
                    .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting,
                        sm.EnqueueTransition<Alert.SpottedState>))
            );

            sm.RegisterState(
                new FindSpotState(settings.findPropSpotSettings)
                    .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour,
                        sm.EnqueueTransition<IdlingState>))
                    .AddComponent(new StateWaitComponent(settings.findPropSpotSettings.maxDuration, sm.EnqueueTransition<IdlingState>))
            );
        }

        public class IdlingState : NpcState
        {
            private CursedCouchStateMachine _sm;

            public IdlingState(CursedCouchStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                npcBehaviour.IsMoving = false;
            }

            /// <summary>
            /// Leaving idle resets the chase's retreat timer, so time counted during an earlier
            /// chase does not carry into the next one.
            /// </summary>
            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);

                _sm.waitRetreatComp.DoReset();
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

            private Settings _settings;

            public FindSpotState(Settings settings)
            {
                _settings = settings;
            }
            
            private Vector3 wallNormal;

            public override void EnterState(IState fromState)
            {
                // Random offset of up to maxRange around the current position, passed with
                // maxRange to FindPointNavMesh to land on the navmesh.
                Vector3 randSpot = Utility.FindPointNavMesh(Utility.v3(UnityEngine.Random.insideUnitCircle) * _settings.maxRange + transform.position, _settings.maxRange);
                // Cleared on each entry so a normal from an earlier visit is not reused when no
                // edge is found this time.
                wallNormal = default;
                Debug.DrawLine(randSpot, randSpot + Vector3.up, Color.blue, 10);
                // Snapping to the nearest navmesh edge puts the couch against a boundary; if no
                // edge is found it heads for the random point itself.
                if (NavMesh.FindClosestEdge(randSpot, out NavMeshHit nmHit, NavMesh.AllAreas))
                {
                    npcBehaviour.CurrentTargetPosition = nmHit.position;
                    Debug.DrawLine(nmHit.position, nmHit.position + nmHit.normal, Color.green, 10);
                    wallNormal = nmHit.normal;
                }
                else
                {
                    npcBehaviour.CurrentTargetPosition = randSpot;
                }
                
                // Called last so the new CurrentTargetPosition is already set when the base entry
                // logic runs.
                base.EnterState(fromState);
            }

            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);

                // A zero normal means no edge was found, so the couch keeps its current facing.
                if (wallNormal != default)
                {
                    npcBehaviour.CurrentTargetDirection = wallNormal;
                }
            }
        }
    }
}
