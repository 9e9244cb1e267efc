/*
 * Builds the hidden half of the angel's cycle. The angel waits parked out of play, then picks a
 * living, unextracted player it can see and computes a spot near them. It then teleports there and
 * fades in before handing control to Visible.WatchState; after an attack, the disappear state
 * fades it out and returns it to waiting. Each state holds the AngelStateMachine and talks through
 * it: AppearStartState writes appearPosition for AppearState to read, and the states toggle the
 * synced isWaiting and isAlerted flags that drive client visuals. The wait components added in
 * Build set the timing by enqueuing the next transition when they finish.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Angel {
    
    public static class Hidden {
        public static void Build(AngelStateMachine sm, Settings settings) {
            // The inactive wait component is also stored on the state machine so that alert-level
            // changes can later set its SpeedMultiplier; without this assignment
            // OnAlertLevelChanged would have no component to scale.
            sm.RegisterState(new InactiveState(sm)
                .AddComponent(sm._inactiveWaitRangeComponent = new StateWaitRangeComponent(settings.waitDurationRange, sm.EnqueueTransition<AppearStartState>))
            );
            
            sm.RegisterState(new AppearStartState(sm, settings.appearStartSettings)
                .AddComponent(new StateWaitComponent(settings.appearStartSettings.duration, sm.EnqueueTransition<AppearState>))
            );
            
            sm.RegisterState(new AppearState(sm)
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings.appearSettings.animationSettings))
                .AddComponent(new StateWaitComponent(settings.appearSettings.duration, sm.EnqueueTransition<Visible.WatchState>))
            );
            
            sm.RegisterState(new DisappearState(sm)
                .AddComponent(new StateNpcAnimationRpcComponent(sm._npcBehaviour, settings.disappearSettings.animationSettings))
                .AddComponent(new StateWaitComponent(settings.disappearSettings.duration, sm.EnqueueTransition<InactiveState>))
            );
        }

        [Serializable]
        public class Settings {
            [BoxArea]
            [Space(5)]
            public RangeFloat waitDurationRange;

            [BoxArea]
            [Space(5)]
            public AppearState.Settings appearSettings;

            [BoxArea]
            [Space(5)]
            public AppearStartState.Settings appearStartSettings;

            [BoxArea]
            [Space(5)]
            public DisappearState.Settings disappearSettings;
        }

        public class InactiveState : NpcState {
            private AngelStateMachine _sm;
            
            public InactiveState(AngelStateMachine sm) {
                _sm = sm;
            }
            
            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                // Moves the angel to a fixed point far from the play area while it waits; setting
                // isWaiting next hides its root renderer on clients through the sync hook.
                stateMachine.transform.position = new Vector3(0, 0, 500);
                _sm.NetworkisWaiting = true;
            }
            
            public override void ExitState(IState fromState) {
                base.ExitState(fromState);
                _sm.NetworkisWaiting = false;
            }
        }
        
        public class AppearStartState : NpcState {
            private AngelStateMachine _sm;
            private Settings _settings;

            /// <summary>
            /// Reused list of candidate pawns, cleared on each entry and after a pick so that no
            /// pawn from an earlier appearance carries over.
            /// </summary>
            private List<Pawn> _validPawns = new List<Pawn>();
            
            public AppearStartState(AngelStateMachine sm, Settings settings) {
                _sm = sm;
                _settings = settings;
            }
            
            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                
                _validPawns.Clear();
                
                foreach (var pawn in GameManager.Instance.playersByPlayerId.Values) {
                    // Dead or extracted pawns are never candidates.
                    if(pawn.IsDead || pawn.IsExtracted)
                        continue;

                    Vector3 checkStart = _sm.transform.position;

                    // When the angel is bound to a starting position, visibility is tested from
                    // that saved spot rather than from its parked location, so candidates must be
                    // visible from its anchor.
                    if (_sm.boundToStartingPosition)
                        checkStart = _sm._startingPosition;
                    
                    if (_sm.HasLineOfSight(checkStart, pawn.transform.position))
                    {
                        if (_sm.boundToStartingPosition) {
                            float sqrDist = (pawn.transform.position - _sm._startingPosition).sqrMagnitude;
                            
                            // Compares squared distances to avoid a square root; with
                            // boundStartPosPlayerDetectRange 10 the limit is 100, so a pawn 12
                            // units from the anchor (144) is skipped.
                            if (sqrDist > Mathf.Pow(_sm.boundStartPosPlayerDetectRange, 2)) {
                                continue;
                            }
                        }
                        
                        // Pawns standing in a room flagged PreventNpcTeleport are excluded even
                        // when they are visible.
                        if (pawn.CurrentRoom != null && pawn.CurrentRoom.PreventNpcTeleport) {
                            continue;
                        }
                        
                        _validPawns.Add(pawn);
                    }
                }

                if (_validPawns.Count > 0) {
                    int randomPawnIndex = UnityEngine.Random.Range(0, _validPawns.Count);
                    
                    Pawn pawn = _validPawns[randomPawnIndex];
                    
                    float randomRadius = _settings.playerNearRandomRadius;
                    Vector2 randomPosition = UnityEngine.Random.insideUnitCircle * randomRadius;
                    
                    // The offset lies inside a circle of playerNearRandomRadius around the chosen
                    // pawn and is pushed out to at least minDistFromPlayer; with minDistFromPlayer
                    // 2, an offset of (0.6, 0.8) with length 1 becomes (1.2, 1.6).
                    if (randomPosition.magnitude < _settings.minDistFromPlayer) {
                        randomPosition = randomPosition.normalized * _settings.minDistFromPlayer;
                    }
                    
                    // The 2D offset is turned into a Vector3 around the pawn and snapped to the
                    // navmesh by the utility, then raised by worldHeight, so the stored position
                    // sits that far above the navmesh point.
                    Vector3 appearPos = Utility.GetNavMeshPositionEdgeRadius(pawn.transform.position + randomPosition.v3(), 10f, randomRadius);
                    appearPos.y += _sm.worldHeight;
                    
                    // appearPosition is the handoff to AppearState, which teleports the angel to
                    // it on entry.
                    _sm.appearPosition = appearPos;
                    
                    // Find all players within overlay radius of the appear position and notify them
                    foreach (var playerInRange in GameManager.Instance.playersByPlayerId.Values) {
                        // Any player, not just the chosen one, whose squared distance to the
                        // appear point is under the squared overlay radius gets the overlay
                        // sequence on their own client through the TargetRpc.
                        if ((appearPos - playerInRange.transform.position).sqrMagnitude < _settings.playerTriggerOverlayRadius * _settings.playerTriggerOverlayRadius) {
                            _sm.TargetRpcPlayAppearSequence(playerInRange.connectionToClient);
                        }
                    }
                    
                    _validPawns.Clear();
                } else {
                    // With no valid pawn, the cycle is sent back to InactiveState instead of
                    // proceeding to appear.
                    _sm.EnqueueTransition<InactiveState>();
                }
            }
            
            [Serializable]
            public class Settings {
                /// <summary>
                /// Time AppearStartState lasts before the wait component registered in Build moves
                /// to AppearState.
                /// </summary>
                public float duration;
                
                public float playerNearRandomRadius;
                public float minDistFromPlayer;
                public float randomLocationRadius;
                public float playerTriggerOverlayRadius;
            }
        }
        
        public class AppearState : NpcState {
            private AngelStateMachine _sm;
            
            public AppearState(AngelStateMachine sm) {
                _sm = sm;
            }
            
            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                
                // We have already computed the appear position in the AppearStartState
                // So just teleport the NPC to that position and then play the appear animation
                stateMachine.transform.position = _sm.appearPosition;
                // The RPC starts the renderer fade-in and spawns the appear VFX at the same
                // position on every client.
                _sm.RpcOnAppearBegin(_sm.appearPosition);
            }
            
            [Serializable]
            public class Settings {
                public StateNpcAnimationRpcComponent.Settings animationSettings;
                public float duration;
            }
        }
        
        public class DisappearState : NpcState {
            private AngelStateMachine _sm;
            
            public DisappearState(AngelStateMachine sm) {
                _sm = sm;
            }
            
            public override void EnterState(IState fromState) {
                base.EnterState(fromState);
                // Clearing isAlerted stops the charge VFX and fades out the alert audio through
                // its sync hook, and the alert hitbox is deactivated, undoing what WatchState
                // enabled.
                _sm.NetworkisAlerted = false;
                _sm.alertHitbox.SetActive(false);
                
                // Starts the fade-out on clients; the wait component then returns the angel to
                // InactiveState after disappearSettings.duration.
                _sm.RpcOnDisappearBegin();
            }
            
            public override void ExitState(IState fromState) {
                base.ExitState(fromState);
                
                // For the players that didnt get a visual or VFX of the angel appearing when spawning near their pawn
                // we need to manually spawn one
                _sm.RpcPlayAppearVfx(stateMachine.transform.position);
            }
            
            [Serializable]
            public class Settings {
                public float duration;
                public StateNpcAnimationRpcComponent.Settings animationSettings;
            }
        }
    }
}
