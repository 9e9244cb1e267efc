/*
 * Builds the caution branch of the fetch NPC's state machine: noticed, search, search end,
 * retreat, flee and despawn states, joined by component callbacks that queue the next state by
 * type. Noticed leads to search, and search ends in search end and then Roaming's idle. A found
 * target at either search step jumps to Alert's spotted state. Flee, which the alert branch
 * reaches after repeated hits, raises speed and forces sprint, then ends in despawn; retreat
 * wanders off and returns to idle. Only the server changes the shared flags, the hit count and
 * movement.
 */
using FMODUnity;
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Fetch
{
    public static class Caution
    {
        public static void Build(FetchStateMachine sm, Settings settings)
        {
            // Noticed looks toward the target, plays a sound under its cooldown, raises the alert
            // level, and after duration queues SearchState.
            sm.RegisterState(new NoticedState(sm)
                .AddComponent(new StateNpcLookAtTargetPositionComponent(sm._npcBehaviour))
                .AddComponent(new StateSfxEventCdComponent(sm._npcBehaviour, settings._noticedSettings.alertedSfx, settings._noticedSettings.alertedAudioCd))
                .AddComponent(new StateNpcActivityAlertLevelComponent(sm._npcBehaviour, settings._noticedSettings.alertLevelIncrease))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour))
                .AddComponent(new StateWaitComponent(settings._noticedSettings.duration, sm.EnqueueTransition<SearchState>))
            );

            // An interest event sends the NPC back to NoticedState, restarting the look, sound and
            // timer. A found target crosses into the alert branch.
            sm.RegisterState(new SearchState()
                .AddComponent(new StateWaitRangeComponent(settings.searchDurationRange, sm.EnqueueTransition<SearchEndState>))
                .AddComponent(new StateNpcFollowPositionComponent(sm._npcBehaviour, sm.EnqueueTransition<SearchEndState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<NoticedState>))
            );

            sm.RegisterState(new SearchEndState(settings._searchEndSettings)
                .AddComponent(new StateWaitRangeComponent(settings._searchEndSettings.durationRange, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcOnTargetFoundComponent(sm._npcBehaviour.targeting, sm.EnqueueTransition<Alert.SpottedState>))
                .AddComponent(new StateNpcOnInterestEventComponent(sm._npcBehaviour, sm.EnqueueTransition<NoticedState>))
            );

            // Both the random timer and the wandering component's callback return to idle, so
            // whichever finishes first ends the retreat; the targeting override applies only while
            // this state is active.
            sm.RegisterState(new RetreatState()
                .AddComponent(new StateWaitRangeComponent(settings._retreatSettings.wanderingSettings.maxDurationRange, sm.EnqueueTransition<Roaming.IdleState>))
                .AddComponent(new StateNpcTargetingOverrideComponent(sm._npcBehaviour, settings._retreatSettings.targetingOverrideSettings))
                .AddComponent(new StateNpcWanderingComponent(sm._npcBehaviour, settings._retreatSettings.wanderingSettings, sm.EnqueueTransition<Roaming.IdleState>))
            );

            // Same structure as retreat, but both exits lead to DespawnState, so a fleeing NPC
            // does not return to roaming.
            sm.RegisterState(new FleeState(sm, settings._fleeSettings)
                .AddComponent(new StateWaitRangeComponent(settings._fleeSettings.wanderingSettings.maxDurationRange, sm.EnqueueTransition<DespawnState>))
                .AddComponent(new StateNpcTargetingOverrideComponent(sm._npcBehaviour, settings._fleeSettings.targetingOverrideSettings))
                .AddComponent(new StateNpcWanderingComponent(sm._npcBehaviour, settings._fleeSettings.wanderingSettings, sm.EnqueueTransition<DespawnState>))
            );

            // Has no components; all the work happens in DespawnState.EnterState.
            sm.RegisterState(new DespawnState(sm));
        }

        [System.Serializable]
        public class Settings
        {
            [BoxArea][Space(5)] public NoticedState.Settings _noticedSettings;

            [BoxArea][Space(5)] public RangeFloat searchDurationRange;
            [BoxArea][Space(5)] public SearchEndState.Settings _searchEndSettings;

            [BoxArea][Space(5)] public RetreatState.Settings _retreatSettings;
            [BoxArea][Space(5)] public FleeState.Settings _fleeSettings;
        }

        // NOTICED: take a look
        public class NoticedState : NpcState
        {
            private FetchStateMachine _sm;

            public NoticedState(FetchStateMachine sm)
            {
                _sm = sm;
            }
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer) return;

                // Set on the server only; Roaming's IdleState clears it when the NPC settles
                // again.
                _sm.NetworkisSuspicious = true;

            }

            [System.Serializable]
            public class Settings
            {
                public float duration;

                public EventReference alertedSfx;
                public float alertedAudioCd;
                /// <summary>
                /// alertedAudioCd is the sound cooldown, and alertLevelIncrease is handed to the
                /// alert-level component in Build.
                /// </summary>
                public float alertLevelIncrease;
            }
        }

        // SEARCH: investigats last seen position
        public class SearchState : NpcState
        {
            /// <summary>
            /// All of the search behaviour comes from the components added in Build.
            /// </summary>
            public SearchState() { }
        }

        public class SearchEndState : NpcState
        {
            private Settings _settings;

            public SearchEndState(Settings settings) {
                _settings = settings;
            }
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                if(isServer){
                    // Plays the search-end animation; ExitState restores idleAnimState so the next
                    // state does not start in it.
                    npcBehaviour.RpcPlayAnimation(_settings.animState);
                }
            }
            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);
                if(isServer){
                    npcBehaviour.RpcPlayAnimation(_settings.idleAnimState);
                }
            }

            [System.Serializable]
            public class Settings
            {
                public RangeFloat durationRange;
                public string animState;
                public string idleAnimState;
            }
        }

        // RETREAT: walk/wanders off (give up)
        public class RetreatState : NpcState
        {
            /// <summary>
            /// Behaviour comes entirely from the timer, targeting override and wandering components
            /// added in Build.
            /// </summary>
            public RetreatState() {}

            [System.Serializable]
            public class Settings
            {
                public StateNpcTargetingOverrideComponent.Settings targetingOverrideSettings;
                public StateNpcWanderingComponent.Settings wanderingSettings;
            }
        }

        // FLEE: sprints off (hit by player)
        public class FleeState : NpcState
        {
            private FetchStateMachine _sm;
            private Settings _settings;

            public FleeState(FetchStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if(!isServer) return;

                _sm.hitCount = 0; // reset hit counter after established fleeing

                //Control movement speed
                ControllerMovementComponent controllerMovementComponent = _sm._pawn.ControllerStateMachine.MoveJumpState?.MovementComponent;
                // The speed is added to the existing values rather than assigned, so it stacks
                // with other modifiers. Example: walk 3 and sprint 5 with additiveSpeed 2 become 5
                // and 7, and ExitState subtracts 2 again. If the movement component is absent,
                // speed stays as it is.
                if(controllerMovementComponent != null) {
                    controllerMovementComponent.AdditiveWalkSpeed += _settings.speedSettings.additiveSpeed;
                    controllerMovementComponent.AdditiveSprintSpeed += _settings.speedSettings.additiveSpeed;
                }

                //force sprint input, since pawn is on wandering, this might be overridden by the pawn input state.
                _sm._pawnInputProvider.SetSprintInput(true);
            }
            /// <summary>
            /// Undoes EnterState on the server: it subtracts the same additiveSpeed through the
            /// same null-checked path and releases the forced sprint input.
            /// </summary>
            public override void ExitState(IState fromState)
            {
                base.ExitState(fromState);

                if(!isServer) return;

                //reverse previous speed addition
                ControllerMovementComponent controllerMovementComponent = _sm._pawn.ControllerStateMachine.MoveJumpState?.MovementComponent;
                if(controllerMovementComponent != null) {
                    controllerMovementComponent.AdditiveWalkSpeed -= _settings.speedSettings.additiveSpeed;
                    controllerMovementComponent.AdditiveSprintSpeed -= _settings.speedSettings.additiveSpeed;
                }

                _sm._pawnInputProvider.SetSprintInput(false); //remove sprint input after this state
            }

            [System.Serializable]
            public class Settings
            {
                public StateNpcTargetingOverrideComponent.Settings targetingOverrideSettings;
                public StateNpcWanderingComponent.Settings wanderingSettings;
                /// <summary>
                /// Only additiveSpeed is read from these settings, and it is applied directly by
                /// FleeState.
                /// </summary>
                public StateNpcSpeedModifyComponent.Settings speedSettings;
            }
        }

        // DESPAWN: cleanup then remove
        public class DespawnState : NpcState
        {
            private FetchStateMachine _sm;
            public DespawnState(FetchStateMachine sm) {
                _sm = sm;
            }
            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer) return;

                // Called once on entry, on the server; this is the end of the flee path.
                _sm.Despawn();

            }
        }
    }
}
