/*
 * Builds the states used while a player steers the goatman. MovementState applies the player's
 * movement with a speed override and, when attacks are enabled, listens to the controlling pawn's
 * fire input to enqueue AttackState. AttackState plays a start sound, keeps the player move
 * component, and runs an attack component that enqueues MovementState again when it finishes. On
 * the server it starts a coroutine that, after a delay, sets the movement lock and plays a
 * recovery sound. The lock end time and the attacking flag are static, so every goatman in the
 * process shares them.
 */
using UnityEngine;
using FMODUnity;
using Mirror;
using ZALVIFEN;
using ZALVIFEN.Npc.Goatman;

namespace ZALVIFEN.Npc.Goatman
{
    public static class GoatmanPlayerControlled
    {
        [System.Serializable]
        public class Settings
        {
            [BoxArea] [Space(5)] public StateNpcPlayerMoveComponent.Settings moveSettings;
            [BoxArea] [Space(5)] public StateNpcAttackComponent.Settings attackSettings;
            [Tooltip("SFX to play when attack starts")]
            public EventReference attackStartSfx = default;
            [Tooltip("SFX to play when recovering/getting up after attack")]
            public EventReference recoverySfx = default;
            [Tooltip("Enable attack capability when player controlled")]
            public bool enableAttack = true;
            /// <summary>
            /// How long the movement lock lasts once it starts.
            /// </summary>
            [Tooltip("Time to lock movement after attack")]
            public float attackMoveLockDuration = 3f;
            /// <summary>
            /// Passed to AttackState as the delay between the attack starting and the movement lock
            /// starting.
            /// </summary>
            public float attackMoveLockTime = 1f;
            [Tooltip("Override movement speed while player controlled (set to 0 to use default capping)")]
            public float playerControlledSpeed = 5f;
        }

        public class GoatmanPlayerMoveComponent : StateNpcPlayerMoveComponent
        {
            /// <summary>
            /// Hashed once, so the animator parameter is not looked up by string on each entry.
            /// </summary>
            private static readonly int TurnParamHash = Animator.StringToHash("Turn");
            private NpcBehaviour _npc;
            private float _speedOverride;
            private float _originalSpeed;

            public GoatmanPlayerMoveComponent(NpcBehaviour npcBehaviour, StateNpcPlayerMoveComponent.Settings settings, float speedOverride) : base(npcBehaviour, settings)
            {
                _npc = npcBehaviour;
                _speedOverride = speedOverride;
            }

            public override void OnEnterState(IState fromState = null)
            {
                // Captured before the base class runs its enter logic.
                _originalSpeed = _npc.Speed;
                base.OnEnterState(fromState);
                
                // A zero or negative override leaves the current speed unchanged.
                if (_speedOverride > 0f)
                {
                    _npc.Speed = _speedOverride;
                    Debug.Log($"[GoatmanPlayerMoveComponent] Speed override: {_originalSpeed} -> {_speedOverride}");
                }

                // Clear the turn parameter to prevent stuck turning animation
                if (_npc != null && _npc.Animator != null)
                {
                    _npc.Animator.SetFloat(TurnParamHash, 0f);
                }
            }

            public override void FixedUpdateComponent()
            {
                // Respect movement lock after attacks
                if (GoatmanPlayerControlled.IsMoveLocked)
                {
                    return;
                }
                base.FixedUpdateComponent();
            }
            
            public override void OnExitState(IState toState = null)
            {
                // Restores the speed found on entry. Movement and Attack each own an instance of
                // this component, and each saves and restores its own value.
                if (_originalSpeed > 0f)
                {
                    _npc.Speed = _originalSpeed;
                    Debug.Log($"[GoatmanPlayerMoveComponent] Speed restored: {_speedOverride} -> {_originalSpeed}");
                }
                
                base.OnExitState(toState);
            }
        }

        public class MovementState : NpcState
        {
            private GoatmanStateMachine _sm;
            private Settings _settings;
            /// <summary>
            /// The pawn whose fire event was subscribed, kept so ExitState unsubscribes from that
            /// same pawn even if the controlling pawn has changed.
            /// </summary>
            private Pawn _subscribedPawn;

            public MovementState(GoatmanStateMachine sm, Settings settings)
            {
                _sm = sm;
                _settings = settings;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                // Clear any targeting acquired during other states
                if (_sm._npcBehaviour.targeting != null)
                {
                    // Clears any target picked up in other states so the AI targeting does not
                    // keep a target while the player is steering.
                    _sm._npcBehaviour.targeting.SetTarget(null);
                }
                
                // Subscribe to attack input when in movement state
                if (_settings.enableAttack)
                {
                    _subscribedPawn = _sm._npcBehaviour.ControllingPawn;
                    if (_subscribedPawn?.Blackboard != null)
                    {
                        // Removing before adding prevents a duplicate handler when the state is
                        // entered again.
                        _subscribedPawn.Blackboard.OnFireInputPressedEvent -= OnFireInputPressed;
                        _subscribedPawn.Blackboard.OnFireInputPressedEvent += OnFireInputPressed;
                    }
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                
                // Unsubscribe from attack input
                if (_subscribedPawn?.Blackboard != null)
                {
                    _subscribedPawn.Blackboard.OnFireInputPressedEvent -= OnFireInputPressed;
                }
                _subscribedPawn = null;
            }

            private void OnFireInputPressed()
            {
                // Ignore attack input while already attacking or movement is locked
                if (GoatmanPlayerControlled.IsMoveLocked)
                    return;

                // Here AttackState means GoatmanPlayerControlled.AttackState. That state is
                // registered only when enableAttack is true, which is the same condition checked
                // here.
                if (_settings.enableAttack && stateMachine.CurrentState is not AttackState)
                {
                    stateMachine.EnqueueTransition<AttackState>();
                }
            }
        }

        public class AttackState : NpcState
        {
            private GoatmanStateMachine _sm;
            private float _moveLockDuration;
            private float _moveLockDelay;
            private EventReference _recoverySfx;

            public AttackState(GoatmanStateMachine sm, float moveLockDuration, float moveLockDelay, EventReference recoverySfx)
            {
                _sm = sm;
                _moveLockDuration = moveLockDuration;
                _moveLockDelay = moveLockDelay;
                _recoverySfx = recoverySfx;
            }

            public override void EnterState(IState fromState)
            {
                base.EnterState(fromState);
                
                // Lock other attacks while attack animation is happening (non-synced, state-based)
                GoatmanPlayerControlled.SetAttacking(true);
                
                // Only movement lock and SFX on server
                if (!isServer) return;

                // Start coroutine to apply move lock after delay
                _sm.StartCoroutine(DelayedMoveLock());
                Debug.Log($"[GoatmanPlayerControlled] Attack started, movement lock will apply after {_moveLockDelay}s for {_moveLockDuration}s");
            }

            private System.Collections.IEnumerator DelayedMoveLock()
            {
                // For example, with a delay of 1 s and a duration of 3 s, an attack starting at t
                // = 10 locks movement from t = 11 to t = 14.
                yield return new WaitForSeconds(_moveLockDelay);
                GoatmanPlayerControlled.SetMoveLock(_moveLockDuration);
                Debug.Log($"[GoatmanPlayerControlled] Movement locked for {_moveLockDuration} seconds");
                
                // Play recovery SFX if assigned (syncs to all clients)
                if (!_recoverySfx.IsNull && Service.Get(out AudioManager audioManager))
                {
                    int recoverySfxId = audioManager.GetEventId(_recoverySfx);
                    // Sent through the GameManager RPC at the goatman's position at the time the
                    // lock starts.
                    GameManager.Instance.RpcPlaySfxEvent(recoverySfxId, 1f, _sm._npcBehaviour.transform.position);
                }
            }

            public override void ExitState(IState toState)
            {
                base.ExitState(toState);
                
                // Unlock attacking when exiting attack state
                GoatmanPlayerControlled.SetAttacking(false);
            }
        }

        /// <summary>
        /// Static and shared by every goatman. The initial value of 0 means unlocked until
        /// SetMoveLock is first called.
        /// </summary>
        private static float _moveLockEndTime = 0f;
        public static bool IsMoveLocked => UnityEngine.Time.time < _moveLockEndTime;
        
        private static bool _isAttacking = false;
        public static bool IsAttacking => _isAttacking;

        public static void SetMoveLock(float duration)
        {
            // Replaces the end time instead of extending it, so a later call with a shorter
            // duration can end the lock sooner.
            _moveLockEndTime = UnityEngine.Time.time + duration;
        }

        public static void SetAttacking(bool attacking)
        {
            _isAttacking = attacking;
        }

        /// <summary>
        /// chargeRecoverySfx is used only as a fallback for an unassigned recovery sound.
        /// </summary>
        public static void Build(GoatmanStateMachine sm, Settings settings, EventReference? chargeRecoverySfx = null)
        {
            // Movement state: WASD control with speed override
            MovementState movementState = (MovementState)new MovementState(sm, settings)
                .AddComponent(new GoatmanPlayerMoveComponent(sm._npcBehaviour, settings.moveSettings, settings.playerControlledSpeed));
            
            sm.RegisterState(movementState);

            // Attack state: for player-controlled attack with SFX
            if (settings.enableAttack)
            {
                // For example, if settings.recoverySfx is unassigned and a charge recovery sound
                // is passed in, the charge one is used. Otherwise the settings value is used, even
                // when it is unassigned.
                EventReference recoverySfxToUse = settings.recoverySfx.IsNull && chargeRecoverySfx.HasValue 
                    ? chargeRecoverySfx.Value 
                    : settings.recoverySfx;
                    
                AttackState attackState = (AttackState)new AttackState(sm, settings.attackMoveLockDuration, settings.attackMoveLockTime, recoverySfxToUse)
                    .AddComponent(new StateSfxEventComponent(sm._npcBehaviour, settings.attackStartSfx))
                    .AddComponent(new GoatmanPlayerMoveComponent(sm._npcBehaviour, settings.moveSettings, settings.playerControlledSpeed))
                    .AddComponent(new StateNpcAttackComponent(sm._npcBehaviour, settings.attackSettings, sm.EnqueueTransition<MovementState>));
                
                sm.RegisterState(attackState);
            }
        }
    }
}
