/*
 * Builds the goatman's charge sequence and defines its states. ChargingState runs at chargeSpeed
 * toward the current target position until the distance and angle trigger enqueues AttackState.
 * AttackState keeps chasing for the hitbox cast time, then drops to speed 1 and plays the attack
 * sound. The attack component enqueues RecoveryState when it finishes, and an interruption forces
 * RecoveryState at once. RecoveryState stops the agent, plays its sounds and, after its duration,
 * enqueues Alert.AlertedState. Charging also falls back to Roaming.WanderState when it barely
 * moves over a check interval. The per-step logic in every state runs only on the server.
 */
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN.Npc.Goatman
{
    public static class Charge
    {
        [System.Serializable]
        public class Settings
        {
            [BoxArea] [Space(5)] public ChargingState.Settings _chargingSettings;
            [BoxArea] [Space(5)] public StateNpcAttackComponent.Settings _attackSettings;
            [BoxArea] [Space(5)] public RecoveryState.Settings _recoverySettings;
            [Tooltip("Charge speed while running towards target")]
            public float chargeSpeed = 6f;
            [Tooltip("Attack speed while in attack state")]
            public float attackSpeed = 6f;
            /// <summary>
            /// Decides when Charging hands over to Attack: the distance window, the wait before the
            /// first check and the facing-angle limit.
            /// </summary>
            [BoxArea] [Space(5)] public StateNpcOnTargetPosDistTriggerComponent.Settings distanceToTargetTransitionSettings;
            [BoxArea] [Space(5)] public EventReference attackStartSfx = default;
        }

        public static void Build(GoatmanStateMachine sm, Settings settings)
        {
            // Inside Charge, AttackState names Charge.AttackState, so this trigger enqueues the
            // charge attack, not the player-controlled attack.
            StateNpcOnTargetPosDistTriggerComponent onTargetPosWithinDistanceForMinDurationTrigger =
                new StateNpcOnTargetPosDistTriggerComponent(sm._npcBehaviour, settings.distanceToTargetTransitionSettings,
                    sm.EnqueueTransition<AttackState>);
            // Built without a callback, unlike the Roaming states, which pass a transition to
            // Alert.AlertedState.
            StateNpcOnInterestEventComponent onInterestEventComponent = new StateNpcOnInterestEventComponent(sm._npcBehaviour);
            StateNpcAttackComponent attackComponent = null;

            // Charging state: run towards target at charge speed
            ChargingState chargingState = (ChargingState)new ChargingState(sm, settings._chargingSettings, settings.chargeSpeed)
                .AddComponent(onTargetPosWithinDistanceForMinDurationTrigger)
                .AddComponent(onInterestEventComponent)
                .AddComponent(new StateNpcSprintComponent(sm._npcBehaviour));
            // Each state is built, has its components attached, and is registered with the machine
            // before the next one is created.
            sm.RegisterState(chargingState);

            // Attack state: play vocalization and attack at attack speed
            AttackState attackState = (AttackState)new AttackState(
                settings.attackSpeed,
                settings._attackSettings.hitboxCastTime,
                settings._attackSettings.attackSfxEvent)
            .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings.attackStartSfx))
            .AddComponent(new StateNpcOnInterruptedComponent(sm._npcBehaviour, sm.ForceTransition<RecoveryState>))
            .AddComponent(attackComponent = new StateNpcAttackComponent(sm._npcBehaviour, settings._attackSettings, sm.EnqueueTransition<RecoveryState>));
            sm.RegisterState(attackState);

            // Recovery state: wait for duration to get up, then transition to alerted state
            RecoveryState recoveryState = (RecoveryState)new RecoveryState(settings._recoverySettings)
                .AddComponent(new StateWaitComponent(settings._recoverySettings.duration, sm.EnqueueTransition<Alert.AlertedState>));
            sm.RegisterState(recoveryState);
        }

        public class ChargingState : NpcState
        {
            [System.Serializable]
            public class Settings
            {
                [Tooltip("Run start VO SFX")]
                public EventReference runStartVoSfx = default;
                [Tooltip("Run loop SFX")]
                public EventReference runLoopSfx = default;
                [Tooltip("Animation state for charging (use Move)")]
                public string chargeAnimState = "Move";
                [Tooltip("Time interval to check if stuck")]
                public float stuckCheckInterval = 2f;
                [Tooltip("Minimum distance to move in check interval to not be considered stuck")]
                public float stuckDistanceThreshold = 0.1f;
            }

            private GoatmanStateMachine _stateMachine;
            private Settings _settings;
            private float _chargeSpeed;
            /// <summary>
            /// Agent speed found on entry. It is restored on exit only when the next state is not
            /// AttackState.
            /// </summary>
            private float _originalSpeed;
            /// <summary>
            /// The position and time at the start of the current stuck-check window.
            /// </summary>
            private Vector3 _lastStuckCheckPosition;
            private float _lastStuckCheckTime;

            public ChargingState(GoatmanStateMachine stateMachine, Settings settings, float chargeSpeed)
            {
                _stateMachine = stateMachine;
                _settings = settings;
                _chargeSpeed = chargeSpeed;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                // Clients run only the base enter logic. Animation, agent and sound changes are
                // issued by the server and reach clients through the RPCs.
                if (!isServer) return;

                // Play animation immediately and sync to clients
                npcBehaviour.RpcPlayAnimation(_settings.chargeAnimState);

                // Enable moving for visual animations
                npcBehaviour.IsMoving = true;

                // Enable sprinting for speed visualization
                npcBehaviour.IsSprinting = true;

                // Save original speed and set charge speed
                _originalSpeed = npcBehaviour.Agent.speed;
                npcBehaviour.Agent.speed = _chargeSpeed;
                // Clears any stop left by an earlier state. For example, RecoveryState sets
                // isStopped and never clears it.
                npcBehaviour.Agent.isStopped = false;

                // Initialize stuck detection
                _lastStuckCheckPosition = npcBehaviour.transform.position;
                // Starting the window at entry means the first stuck check happens
                // stuckCheckInterval seconds after the charge begins.
                _lastStuckCheckTime = Time.time;

                // Play SFX
                if (Service.Get(out AudioManager audioManager))
                {
                    // Unassigned events are skipped so no lookup or RPC is made for them.
                    if (!_settings.runStartVoSfx.IsNull)
                    {
                        // The event is turned into an id so the RPC sends an int instead of the
                        // event reference.
                        int runStartSfxId = audioManager.GetEventId(_settings.runStartVoSfx);
                        npcBehaviour.RpcPlaySfxEvent(runStartSfxId, 1f, npcBehaviour.transform.position);
                    }
                    if (!_settings.runLoopSfx.IsNull)
                    {
                        // Started only when a loop event is assigned. ExitState sends the stop RPC
                        // in every case.
                        _stateMachine.RpcStartChargeRunLoopSfx();
                    }
                }
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();
                if (!isServer) return;

                // Check if stuck - if Goatman hasn't moved significantly, transition to Wander
                if (Time.time - _lastStuckCheckTime >= _settings.stuckCheckInterval)
                {
                    Vector3 currentPosition = npcBehaviour.transform.position;
                    float distanceMoved = Vector3.Distance(currentPosition, _lastStuckCheckPosition);

                    if (distanceMoved < _settings.stuckDistanceThreshold)
                    {
                        // A stuck charge gives up and goes to wandering. The return skips this
                        // step's SetDestination.
                        _stateMachine.EnqueueTransition<Roaming.WanderState>();
                        return;
                    }

                    // The window only moves forward when the goatman is not stuck, so each check
                    // measures one interval's movement.
                    _lastStuckCheckPosition = currentPosition;
                    _lastStuckCheckTime = Time.time;
                }

                // Direct movement towards target at charge speed
                Vector3 targetPos = npcBehaviour.CurrentTargetPosition;
                // The destination is refreshed every fixed step so the charge follows a moving
                // target.
                npcBehaviour.Agent.SetDestination(targetPos);
                npcBehaviour.SetDirectionFacing();
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                if (!isServer) return;

                _stateMachine.RpcStopChargeRunLoopSfx();

                // Stop moving animations
                npcBehaviour.IsMoving = false;

                // Stop sprinting animation
                npcBehaviour.IsSprinting = false;

                // Stop all movement before attack
                if (toState is not AttackState)
                {
                    npcBehaviour.Agent.isStopped = true;
                    npcBehaviour.Agent.speed = _originalSpeed;
                }
            }
        }

        public class AttackState : NpcState
        {
            private float _attackSpeed;
            private float _hitboxCastTime;
            private EventReference _attackSfxEvent;
            private float _originalSpeed;
            /// <summary>
            /// Fixed-step time spent in this entry of the attack.
            /// </summary>
            private float _timer;
            /// <summary>
            /// Makes sure the slowdown and the attack sound happen only once per entry.
            /// </summary>
            private bool _hasStopped = false;

            public AttackState(float attackSpeed, float hitboxCastTime, EventReference attackSfxEvent)
            {
                _attackSpeed = attackSpeed;
                _hitboxCastTime = hitboxCastTime;
                _attackSfxEvent = attackSfxEvent;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer) return;

                // Save original speed and set attack speed
                _originalSpeed = npcBehaviour.Agent.speed;
                npcBehaviour.Agent.speed = _attackSpeed;
                npcBehaviour.Agent.isStopped = false;

                // Keep moving animation on during charge attack
                npcBehaviour.IsMoving = true;
                npcBehaviour.IsSprinting = true;

                // Reset on each entry, because the same state instance is reused for every attack.
                _timer = 0f;
                _hasStopped = false;
            }

            public override void FixedUpdateState()
            {
                base.FixedUpdateState();
                if (!isServer) return;

                // Counts fixed-step time, so the cast moment is measured in physics steps rather
                // than frames.
                _timer += Time.fixedDeltaTime;

                // Check if hitbox cast time has passed and not yet stopped
                if (!_hasStopped && _timer >= _hitboxCastTime)
                {
                    // Slow down once the hitbox is cast
                    npcBehaviour.Agent.speed = 1f;
                    _hasStopped = true;

                    // Play charge attack SFX
                    if (Service.Get(out AudioManager audioManager) && !_attackSfxEvent.IsNull)
                    {
                        int sfxId = audioManager.GetEventId(_attackSfxEvent);
                        npcBehaviour.RpcPlaySfxEvent(sfxId, 1f, npcBehaviour.transform.position);
                    }
                    return;
                }

                // Keep setting destination until we've stopped
                if (!_hasStopped)
                {
                    Vector3 targetPos = npcBehaviour.CurrentTargetPosition;
                    npcBehaviour.Agent.SetDestination(targetPos);
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);

                if (!isServer) return;

                // Every exit halts the agent and puts back the speed saved on entry, whichever
                // state comes next.
                npcBehaviour.Agent.isStopped = true;
                npcBehaviour.Agent.speed = _originalSpeed;
                npcBehaviour.IsMoving = false;
                npcBehaviour.IsSprinting = false;
            }
        }

        public class RecoveryState : NpcState
        {
            [System.Serializable]
            public class Settings
            {
                [Tooltip("Duration to recover and get up")]
                public float duration = 2f;
                [Tooltip("Recovery SFX")]
                public EventReference recoverySfx = default;
                [Tooltip("Idle chain SFX")]
                public EventReference idleChainSfx = default;
                [Tooltip("Idle VO SFX")]
                public EventReference idleVoSfx = default;
            }

            private Settings _settings;

            public RecoveryState(Settings settings)
            {
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);

                if (!isServer) return;

                // Play recovery SFX
                if (Service.Get(out AudioManager audioManager))
                {
                    // All three sounds use the position at the moment of entry and can play
                    // together.
                    Vector3 pos = npcBehaviour.transform.position;
                    
                    // Play chained animation SFX on recovery
                    if (!_settings.recoverySfx.IsNull)
                    {
                        int sfxId = audioManager.GetEventId(_settings.recoverySfx);
                        npcBehaviour.RpcPlaySfxEvent(sfxId, 1f, pos);
                    }

                    // Play idle chain SFX
                    if (!_settings.idleChainSfx.IsNull)
                    {
                        int sfxId = audioManager.GetEventId(_settings.idleChainSfx);
                        npcBehaviour.RpcPlaySfxEvent(sfxId, 1f, pos);
                    }

                    // Play idle VO SFX
                    if (!_settings.idleVoSfx.IsNull)
                    {
                        int sfxId = audioManager.GetEventId(_settings.idleVoSfx);
                        npcBehaviour.RpcPlaySfxEvent(sfxId, 1f, pos);
                    }
                }

                // Stop all movement during recovery
                npcBehaviour.Agent.isStopped = true;

                // Turn off moving animations
                npcBehaviour.IsMoving = false;
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                // No movement resume - state remains frozen
            }
        }

        /// <summary>
        /// Calls its transition action on the server once the NPC has been in the state for
        /// minWaitTime, the optional gate allows it, the target is inside the distance window and,
        /// early on, the target is within the facing angle.
        /// </summary>
        public class StateNpcOnTargetPosDistTriggerComponent : StateComponentBase
        {
            [System.Serializable]
            public class Settings
            {
                [Tooltip("Minimum time to wait before triggering transition.")]
                [UnityEngine.Min(0f)]
                public float minWaitTime = 0.5f;

                [Tooltip("Distance range to the target position to be in to trigger the transition.")]
                public global::Utilities.RangeFloat targetDistanceRange = new(0f, 2f);

                /// <summary>
                /// Compared against the angle between the NPC's forward and the direction to the
                /// target. A value of 0 skips the check.
                /// </summary>
                [Tooltip("Minimum angle from the target to trigger the transition. 0 = disabled.")]
                [UnityEngine.Range(0f, 180f)]
                public float minAngleToTargetTrigger = 45f;

                [Tooltip("After this duration, ignore min angle to target check. Used to prevent exploits by constantly rotating around target. 0 = disabled.")]
                [UnityEngine.Min(0f)]
                public float minAngleTriggerMaxDuration = 1f;
            }

            private NpcBehaviour _npcBehaviour;
            private Settings _settings;
            /// <summary>
            /// Optional gate. When null, the trigger never blocks on it.
            /// </summary>
            private System.Func<bool> _canTransitionAction;
            private System.Action _transitionAction;
            /// <summary>
            /// Set on each state entry. Both the wait time and the angle-check window are measured
            /// from it.
            /// </summary>
            private float _enterTime;

            public StateNpcOnTargetPosDistTriggerComponent(NpcBehaviour npcBehaviour, Settings settings, System.Action transitionAction, System.Func<bool> canTransitionAction = null)
            {
                _npcBehaviour = npcBehaviour;
                _settings = settings;
                _canTransitionAction = canTransitionAction;
                _transitionAction = transitionAction;
            }

            public override void OnEnterState(IState fromState = null)
            {
                base.OnEnterState(fromState);
                // Resetting here makes every entry start a new wait and a new angle window.
                _enterTime = Time.time;
            }

            public override void FixedUpdateComponent()
            {
                base.FixedUpdateComponent();

                // Only the server evaluates the trigger, so clients never fire the transition.
                if (!_npcBehaviour.isServer)
                {
                    return;
                }

                // With minWaitTime 0.5, nothing can fire during the first half second after entry.
                if (_settings.minWaitTime > 0 && Time.time - _enterTime < _settings.minWaitTime)
                {
                    return;
                }

                if (_canTransitionAction != null && !_canTransitionAction())
                {
                    return;
                }

                Vector3 targetPos = _npcBehaviour.CurrentTargetPosition;
                Vector3 selfPos = _npcBehaviour.transform.position;

                // Draws the min and max radii around the NPC for debugging. They do not affect the
                // outcome.
                if (_settings.targetDistanceRange.min > 0)
                {
                    DebugExtension.DebugCircle(selfPos, _npcBehaviour.transform.up, UnityEngine.Color.blue, _settings.targetDistanceRange.min, 0f, true);
                }

                if (_settings.targetDistanceRange.max > 0)
                {
                    DebugExtension.DebugCircle(selfPos, _npcBehaviour.transform.up, UnityEngine.Color.red, _settings.targetDistanceRange.max, 0f, true);
                }

                // A full 3D distance, so height differences count.
                float distance = Vector3.Distance(selfPos, targetPos);
                // The window is half-open. With the default 0..2, a distance of 1.9 passes and 2.0
                // blocks. A max of 0 turns the distance check off entirely.
                if (_settings.targetDistanceRange.max > 0 && (distance < _settings.targetDistanceRange.min || distance >= _settings.targetDistanceRange.max))
                {
                    return;
                }

                if (_settings.minAngleToTargetTrigger > 0)
                {
                    // The angle is enforced only during the first minAngleTriggerMaxDuration
                    // seconds after entry, or always when that duration is 0. With the defaults of
                    // 0.5 s wait, 45° and 1 s, the angle limit only matters between 0.5 s and 1 s.
                    if (_settings.minAngleTriggerMaxDuration == 0 || Time.time - _enterTime < _settings.minAngleTriggerMaxDuration)
                    {
                        Vector3 toTarget = (targetPos - selfPos).normalized;
                        if (Vector3.Angle(_npcBehaviour.transform.forward, toTarget) > _settings.minAngleToTargetTrigger)
                        {
                            return;
                        }
                    }
                }

                // Nothing here stops it from firing again on later steps while the conditions
                // still hold.
                _transitionAction();
            }
        }
    }
}
