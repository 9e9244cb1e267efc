/*
 * Drives the eye NPC's hide-and-appear cycle. WaitingState parks the eye out of play for a random
 * time, and PreAppearState picks a spot near an eligible player and moves there. AppearState
 * reveals the eye and hands over to Watching.ScanningState, while DisappearState plays its exit
 * and returns to WaitingState. Each state's timing comes from a wait component that queues the
 * next state when its duration or random range runs out. The states write shared flags, physics
 * mode and position on the EyeStateMachine and announce visible changes through its RPC methods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using Utilities;

namespace ZALVIFEN.Npc.Eye
{
    public static class Visibility
    {
        [Serializable]
        public class Settings
        {
            [BoxArea] [Space(5)] public RangeFloat waitDurationRange;
            
            [BoxArea] [Space(5)] public PreAppearState.Settings appearSettings;

            [BoxArea] [Space(5)] public DisappearState.Settings disappearSettings;
        }
        
        public static void Build(EyeStateMachine sm, Settings settings)
        {
            // The wait component is also stored on the machine as _inactiveWaitRangeComponent.
            sm.RegisterState(
            new WaitingState(sm)
                .AddComponent(sm._inactiveWaitRangeComponent = new StateWaitRangeComponent( settings.waitDurationRange,
                    sm.EnqueueTransition<PreAppearState>))
            );
            
            sm.RegisterState(
                new PreAppearState(sm, settings.appearSettings)
                    .AddComponent(new StateWaitComponent(
                        settings.appearSettings.preAppearDuration,
                        sm.EnqueueTransition<AppearState>))
            );
            sm.RegisterState(
                new AppearState(sm)
                    .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings.appearSettings.animationSettings))
                    .AddComponent(new StateWaitComponent(
                        settings.appearSettings.duration,
                        sm.EnqueueTransition<Watching.ScanningState>))
            );

            sm.RegisterState(
                new DisappearState(sm)
                    .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings.disappearSettings.animationSettings))
                    .AddComponent(new StateWaitComponent(
                        settings.disappearSettings.duration,
                        sm.EnqueueTransition<WaitingState>))
            );
        }

        public class WaitingState : NpcState
        {
            EyeStateMachine _sm;

            public WaitingState(EyeStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                _sm.NetworkisWaiting = true;
                // Kinematic while hidden so physics does not move the parked body; AppearState
                // turns physics back on.
                _sm._npcBehaviour.Rigidbody.isKinematic = true;
                var hidePos = new Vector3(0, 0, 500); // Hide far away...
                _sm.transform.position = hidePos;
            }
        }

        public class PreAppearState : NpcState
        {
            private Settings _settings;
            private EyeStateMachine _sm;
            /// <summary>
            /// Reused list of candidate players, cleared before each search and again after a pick.
            /// </summary>
            private List<Pawn> _validPawns = new List<Pawn>();

            [Serializable]
            public class Settings
            {
                public float preAppearDuration;
                public float duration;
                public RangeFloat heightOffset = new RangeFloat(0, 1);
                public float playerNearRandomRadius;
                public float minDistFromPlayer;
                public float randomLocationRadius;
                public StateNpcAnimationRpcComponent.Settings animationSettings;
            }

            public PreAppearState(EyeStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                // Resets the shared scanning timer before the eye reappears.
                _sm._scanningWaitEndComp.DoReset();

                // Find a free spot near a player
                _validPawns.Clear();
                foreach (Pawn player in GameManager.Instance.playersByPlayerId.Values)
                {
                    // Dead or extracted players are skipped.
                    if (player.IsDead || player.IsExtracted)
                        continue;

                    if (_sm.boundToStartingPosition)
                    {
                        // Compares squared distances: with a range of 20, a player 25 units from
                        // the start gives 625 > 400 and is skipped.
                        if ((player.transform.position - _sm._startingPosition).sqrMagnitude >
                            Mathf.Pow(_sm.boundStartPosPlayerDetectRange, 2))
                            continue;
                    }

                    // A player in no room, or in a room without PreventNpcTeleport, counts as a
                    // candidate.
                    if (player.CurrentRoom == null || !player.CurrentRoom.PreventNpcTeleport)
                    {
                        _validPawns.Add(player);
                    }
                }
                Vector3 idealLocation;
                float radius;

                if (_validPawns.Count > 0)
                {
                    // Pick a random player + location near them
                    int pawnIndex = UnityEngine.Random.Range(0, _validPawns.Count);
                    Pawn currentTargetedPawn = _validPawns[pawnIndex];

                    if (currentTargetedPawn == null)
                    {
                        // Leaves the eye where it is and sends no pre-appear RPC.
                        return;
                    }

                    // Choose a location within a radius of the target player
                    radius = _settings.playerNearRandomRadius;
                    Vector2 positionInCircle = UnityEngine.Random.insideUnitCircle * radius;

                    // Ensure eye isn't too close to the player
                    if (positionInCircle.magnitude < _settings.minDistFromPlayer)
                        positionInCircle = positionInCircle.normalized * _settings.minDistFromPlayer;

                    idealLocation = currentTargetedPawn.transform.position + Utility.v3(positionInCircle);

                    _validPawns.Clear();
                }
                else
                {
                    // With no eligible player, the sample is not added to any position, so the
                    // spot lies within randomLocationRadius of the world origin.
                    radius = _settings.randomLocationRadius;
                    idealLocation = Utility.v3(UnityEngine.Random.insideUnitCircle) * radius;
                }

                // The chosen radius is passed on, so the navmesh lookup uses the same spread as
                // the sample.
                Vector3 navMeshPosition = Utility.GetNavMeshPositionEdgeRadius(idealLocation, 10, radius);
                // Raised above the navmesh point by worldHeight plus a random amount from
                // heightOffset, which is 0 to 1 by default.
                navMeshPosition.y += _sm.worldHeight + UnityEngine.Random.Range(_settings.heightOffset.min, _settings.heightOffset.max);
                
                _sm.transform.position = navMeshPosition;

                _sm.RpcOnPreAppearBegin();
            }
        }

        public class AppearState : NpcState
        {
            private EyeStateMachine _sm;
            public AppearState(EyeStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                // Sent with the spot chosen in PreAppearState, before the waiting flag is cleared
                // and physics is re-enabled.
                _sm.RpcOnAppearBegin(_sm.transform.position);
                
                _sm.NetworkisWaiting = false;
                _sm._npcBehaviour.Rigidbody.isKinematic = false;
                base.EnterState(fromState);
            }
        }

        public class DisappearState : NpcState
        {
            [Serializable]
            public class Settings
            {
                public float duration;
                public StateNpcAnimationRpcComponent.Settings animationSettings;
            }

            private EyeStateMachine _sm;
            public DisappearState(EyeStateMachine sm)
            {
                _sm = sm;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                _sm._npcBehaviour.SetDirection(stateMachine.transform.forward);
                _sm.RpcOnDisappearBegin();
            }

            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);
                // Plays the effect at the eye's current position, the spot where it vanished;
                // WaitingState moves it to the hide position on entry.
                _sm.RpcPlayAppearVfx(stateMachine.transform.position);
            }
        }
    }
}
