/*
 * Sets up the goatman's alerted reaction and the rule for escalating from it to a charge. Build
 * registers one AlertedState with four components: a timed wait that enqueues Roaming.WanderState
 * once the configured duration runs out, two cooldown-limited sound events (effect and voice), and
 * an interest-event listener that enqueues Charge.ChargingState. On the server, AlertedState stops
 * the goatman and faces it toward its current target position. The listener sets a new target and
 * fires the charge at most once per entry into the state.
 */
using System;
using UnityEngine;
using ZALVIFEN.Npc;
using ZALVIFEN.Npc.Goatman;
using FMODUnity;

namespace ZALVIFEN.Npc.Goatman
{
    /// <summary>
    /// Alert state for goatman - triggered by interest events during roaming.
    /// Plays alert SFX, waits for the configured duration, then returns to roaming.
    /// </summary>
    public static class Alert
    {
        [Serializable]
        public class Settings
        {
            [Space(5)]
            [BoxArea]
            public AlertedState.Settings _alertedSettings;
        }

        /// <summary>
        /// Builds the alert state and its components
        /// </summary>
        /// <param name="sm">State machine reference</param>
        /// <param name="settings">Alert settings</param>
        public static void Build(GoatmanStateMachine sm, Settings settings)
        {
            // Settings are read once here at build time, so changing the serialized values later
            // does not rebuild the components. Both sound components share alertedSfxCd as their
            // cooldown.
            sm.RegisterState(
                new AlertedState(sm, settings._alertedSettings)
                .AddComponent(new StateWaitComponent(settings._alertedSettings.duration, sm.EnqueueTransition<Roaming.WanderState>))
                .AddComponent(
                    new StateSfxEventCdComponent(
                        sm._npcBehaviour,
                        settings._alertedSettings.alertedSfx,
                        settings._alertedSettings.alertedSfxCd))
                .AddComponent(
                    new StateSfxEventCdComponent(
                        sm._npcBehaviour,
                        settings._alertedSettings.alertedVoSfx,
                        settings._alertedSettings.alertedSfxCd))
                .AddComponent(
                    new GoatmanAlertInterestEventComponent(
                        sm._npcBehaviour,
                        sm.EnqueueTransition<Charge.ChargingState>,
                        settings._alertedSettings.minWaitBeforeCharge,
                        settings._alertedSettings.instantChargeDistance))
            );
        }

        /// <summary>
        /// Alerted state logic - plays alert SFX, triggers animation, waits, then returns to roaming.
        /// </summary>
        public class AlertedState : NpcState
        {
            [Serializable]
            public class Settings
            {
                [Tooltip("SFX to play when alerted")]
                public EventReference alertedSfx;

                [Tooltip("VO SFX to play when alerted (plays with alertedSfx)")]
                public EventReference alertedVoSfx;

                [Tooltip("Duration of alerted state before returning to roaming")]
                public float duration = 5f;

                [Tooltip("Minimum wait time before listening for interest events")]
                public float minWaitBeforeCharge = 1f;

                [Tooltip("Distance threshold for instant charge (if interest event is closer, charge instantly)")]
                public float instantChargeDistance = 2f;

                [Tooltip("Animation state to play when alerted")]
                public string alertedAnimState = "Alerted";

                [Tooltip("Idle animation state")]
                public string idleAnimState = "Idle";

                [Tooltip("Cooldown for alerted SFX")]
                public float alertedSfxCd = 2f;
            }

            /// <summary>
            /// Stored but not read by the methods shown here.
            /// </summary>
            private GoatmanStateMachine _sm;
            private Settings _settings;

            public AlertedState(GoatmanStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Animation, movement and facing are authoritative on the server; on clients only
                // the base entry logic runs.
                if (!isServer)
                    return;

                // Play alert animation
                npcBehaviour.RpcPlayAnimation(_settings.alertedAnimState);

                // Stop movement
                npcBehaviour.IsMoving = false;

                // Look at ongoing event if alerting from roaming transition
                npcBehaviour.SetDirectionLookAt(npcBehaviour.CurrentTargetPosition);
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                if (!isServer)
                    return;

                // Return to idle animation if entering roaming
                if (toState is Roaming.IdleState)
                {
                    npcBehaviour.RpcPlayAnimation(_settings.idleAnimState);
                }
            }
        }

        /// <summary>
        /// Watches the NPC's latest interest event while alerted and decides whether it justifies a
        /// charge. It records the event's position or owner as the target, then invokes the
        /// transition action. An optional required type narrows which events count.
        /// </summary>
        public class GoatmanAlertInterestEventComponent : StateComponentBase
        {
            private NpcBehaviour _npcBehaviour;
            private Action _transitionAction;
            private float _minWaitTime;
            private float _instantChargeDistance;
            /// <summary>
            /// Set from Time.time on each entry and compared against _minWaitTime to allow delayed
            /// charges.
            /// </summary>
            private float _enterTime;
            /// <summary>
            /// Latches after the first accepted event so later fixed updates in the same visit do
            /// nothing; cleared again on entry.
            /// </summary>
            private bool _hasTransitioned;
            private bool _requireType;
            private InterestEventType _requiredType;

            /// <summary>
            /// Sources farther than this many units must pass a line-of-sight raycast; nearer ones
            /// are heard through walls.
            /// </summary>
            private const float OcclusionSoundDistance = 7f;
            private const float OcclusionMinRange = 0.5f;
            private const float MinEventRadius = 0.3f;

            private static readonly LayerMask OcclusionLayerMask = LayerMask.GetMask("Default", "Obstacles");

            public GoatmanAlertInterestEventComponent(
                NpcBehaviour npcBehaviour,
                Action transitionAction,
                float minWaitTime = 1f,
                float instantChargeDistance = 2f)
            {
                _npcBehaviour = npcBehaviour;
                _transitionAction = transitionAction;
                _minWaitTime = minWaitTime;
                _instantChargeDistance = instantChargeDistance;
                _requireType = false;
            }

            /// <summary>
            /// Typed variant: only the None and Vandalized required types are filtered in
            /// FixedUpdateComponent; any other required type accepts every event type.
            /// </summary>
            public GoatmanAlertInterestEventComponent(
                NpcBehaviour npcBehaviour,
                InterestEventType requiredType,
                Action transitionAction,
                float minWaitTime = 1f,
                float instantChargeDistance = 2f) : this(npcBehaviour, transitionAction, minWaitTime, instantChargeDistance)
            {
                _requireType = true;
                _requiredType = requiredType;
            }

            /// <summary>
            /// Returns true when a collider on the Default or Obstacles layers lies between the NPC
            /// and the source. For example, a source 10 units away is raycast over exactly those 10
            /// units.
            /// </summary>
            private bool IsSoundOccluded(Vector3 sourcePosition)
            {
                Vector3 npcPos = _npcBehaviour.transform.position;
                Vector3 toSound = sourcePosition - npcPos;
                float distance = toSound.magnitude;
                
                // Treating very close sources as audible also keeps the division below from
                // dividing by zero or a near-zero length.
                if (distance < OcclusionMinRange)
                    return false;
                
                // Normalizes the direction; the ray length is passed separately as distance.
                toSound /= distance; 
                
                return Physics.Raycast(npcPos, toSound, out _, distance, OcclusionLayerMask);
            }

            public override void OnEnterState(IState fromState = null)
            {
                base.OnEnterState(fromState);
                _enterTime = Time.time;
                _hasTransitioned = false;
            }

            public override void FixedUpdateComponent()
            {
                if (_hasTransitioned)
                    return;

                // Check for interest event
                if (!_npcBehaviour.InterestEventTrigger)
                    return;

                if (!_npcBehaviour.isServer)
                    return;

                var eventCaster = _npcBehaviour.LatestInterestEvent;
                if (eventCaster == null)
                    return;
                
                // Events smaller than MinEventRadius (0.3) are ignored entirely, whatever their
                // distance.
                if (eventCaster.Radius < MinEventRadius)
                    return;

                // Type filter for targeted alert states
                if (_requireType)
                {
                    // A None requirement accepts only untyped events; a Vandalized requirement
                    // accepts only Vandalized events.
                    if (_requiredType == InterestEventType.None && eventCaster.EventType != InterestEventType.None)
                        return;
                        
                    // Vandalized alert must only accept Vandalized events
                    if (_requiredType == InterestEventType.Vandalized && eventCaster.EventType != InterestEventType.Vandalized)
                        return;
                }

                float distance = Vector3.Distance(_npcBehaviour.transform.position, eventCaster.transform.position);
                float elapsedTime = Time.time - _enterTime;

                // Occlusion check for distant sources
                if (distance > OcclusionSoundDistance && IsSoundOccluded(eventCaster.transform.position))
                    return;

                bool shouldTransition = false;

                // Instant charge for close events
                if (distance <= _instantChargeDistance)
                {
                    shouldTransition = true;
                }
                // Delayed charge for distant events
                else if (elapsedTime >= _minWaitTime)
                {
                    shouldTransition = true;
                }

                if (!shouldTransition)
                    return;

                _hasTransitioned = true;
                
                // Special handling for Vandalized targeting
                if (_requireType && _requiredType == InterestEventType.Vandalized)
                {
                    // Get NetId of owner
                    uint ownerNetId = eventCaster.OwnerNetId;
                    // The owner id is cast to int for the player lookup. A zero id, a failed
                    // lookup or a null pawn falls back to targeting the event position instead of
                    // the player.
                    if (ownerNetId != 0 && GameManager.Instance.playersByPlayerId.TryGetValue((int)ownerNetId, out Pawn targetPawn) && targetPawn != null)
                    {
                        _npcBehaviour.targeting.SetTarget(targetPawn.transform);
                    }
                    else
                    {
                        // Fallback: Move to position if pawn not found
                        _npcBehaviour.CurrentTargetPosition = eventCaster.transform.position;
                    }
                }
                else
                {
                    _npcBehaviour.CurrentTargetPosition = eventCaster.transform.position;
                }

                // Invoked after the target is set, so the charging state can read the new target.
                _transitionAction?.Invoke();
            }
        }
    }
}
