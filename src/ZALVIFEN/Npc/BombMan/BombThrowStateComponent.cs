using System;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN.Npc.BombMan {

    /// <summary>
    /// Drives a single bomb throw for the state it is attached to. On enter, on the server, it aims
    /// along the controlling pawn's aim direction or at the current target, starts the throw
    /// animation and resets its timer. Fixed updates count up to bombThrowTime and then call
    /// ThrowBomb once, which spawns the bomb, picks a fuse length and pushes it toward the target.
    /// On exit it records when the cooldown ends; FollowState reads IsInCooldown and CanThrow to
    /// decide whether to attack.
    /// </summary>
    public class BombThrowStateComponent : StateComponentBase {
        [Serializable]
        public class BombThrowSettings {
            [Header("Bomb Settings")]
            public GameObject bombPrefab;
            public Transform throwPoint;
        
            [Header("Animation")]
            public string animationStateName;

            [Header("Audio")]
            public EventReference castSfxEvent;
            public EventReference throwSfxEvent;
        
            [Header("Settings")]
            public float throwCooldown = 3f;
            public float bombThrowTime = 0.5f;
            public float recoveryDuration = 0.5f;
            public float throwForceByDistance = 0.5f;
            public float maxThrowForce = 15f;
            /// <summary>
            /// Treated as a probability by comparing it with Random.value: at 0.2, about one bomb
            /// in five gets the 2 s fuse and the rest get 5 s.
            /// </summary>
            public float shortTimerChange = 0.2f;
            public float shortTimerDuration = 2f;
            public float longTimerDuration = 5f;
        }
        
        private BombManStateMachine _stateMachine;
        private BombThrowSettings _settings;

        /// <summary>
        /// Holds the time the cooldown ends, not the time of the throw; at 0 the first throw is
        /// never blocked.
        /// </summary>
        private float lastThrowTime;
        /// <summary>
        /// Set once per entry, so the bomb is thrown at most once for each time the state is
        /// entered.
        /// </summary>
        private bool hasThrownBomb;
        private float bombThrowTime;

        public BombThrowStateComponent(BombManStateMachine stateMachine, BombThrowSettings settings) {
            _stateMachine = stateMachine;
            _settings = settings;
        }
        
        public bool IsInCooldown => lastThrowTime > Time.time;
        public bool CanThrow => !_stateMachine._npcBehaviour.IsShrunk;

        #region IStateComponent
        
        public override void OnEnterState(IState fromState = null) {
            base.OnEnterState(fromState);

            if (!_stateMachine.isServer) return;
            
            // Update aiming direction from player if available
            if (_stateMachine._npcBehaviour.ControllingPawn != null && 
                _stateMachine._npcBehaviour.ControllingPawn.Blackboard != null) {
                
                Vector3 playerAimDir = _stateMachine._npcBehaviour.ControllingPawn.Blackboard.AimDirection;
                // Aim vectors with a squared length of 0.1 or less, which is a length of about
                // 0.32 or less, are ignored and the previous facing is kept.
                if (playerAimDir.sqrMagnitude > 0.1f) {
                    // Drops the vertical part so the NPC only turns around the Y axis.
                    Vector3 horizontalAimDir = new Vector3(playerAimDir.x, 0, playerAimDir.z).normalized;
                    _stateMachine._npcBehaviour.CurrentTargetDirection = horizontalAimDir;
                }
            }
            else if (_stateMachine._npcBehaviour.targeting != null) {
                _stateMachine._npcBehaviour.SetDirectionLookAt(_stateMachine._npcBehaviour.CurrentTargetPosition);
            }
            
            hasThrownBomb = false;
            bombThrowTime = 0f;
            _stateMachine._npcBehaviour.RpcPlayAnimation(_settings.animationStateName);
        }
        
        public override void FixedUpdateComponent() {
            base.FixedUpdateComponent();
            
            // Only the server counts or throws, and it stops once the throw has been attempted.
            if (!_stateMachine.isServer || hasThrownBomb) return;
            
            // With fixedDeltaTime at 0.02 and bombThrowTime at 0.5, the throw comes on the 25th
            // physics step after entering.
            bombThrowTime += Time.fixedDeltaTime;
            if (bombThrowTime >= _settings.bombThrowTime) {
                ThrowBomb();
                // Set even when ThrowBomb returns early, so a blocked throw is not tried again
                // until the next entry.
                hasThrownBomb = true;
            }
        }
        
        public override void OnExitState(IState toState = null) {
            base.OnExitState(toState);
            
            if (!_stateMachine.isServer) return;
            
            // The cooldown starts at exit, not at the throw: leaving at t=10 with throwCooldown 3
            // keeps IsInCooldown true until t=13.
            lastThrowTime = Time.time + _settings.throwCooldown;
        }
        
        #endregion
        
        private void ThrowBomb() {
            if (!CanThrow) {
                Debug.Log("[NpcBombMan] Cannot throw bomb");
                return;
            }
            
            if (_settings.bombPrefab == null) {
                return;
            }
            
            Vector3 targetLocation;
            
            // Use player's look direction if available
            if (_stateMachine._npcBehaviour.ControllingPawn != null && 
                _stateMachine._npcBehaviour.ControllingPawn.Blackboard != null) {
                
                // Throw in the direction the player is looking
                float throwDistance = 10f;
                Vector3 aimDir = _stateMachine._npcBehaviour.ControllingPawn.Blackboard.AimDirection;
                
                // Calculate target position in the aim direction
                targetLocation = _settings.throwPoint.position + aimDir * throwDistance;
            }
            else {
                // AI controlled - use predicted position
                targetLocation = _stateMachine._npcBehaviour.CurrentTargetPosition;
            }

            GameObject bombInstance = UnityEngine.Object.Instantiate(_settings.bombPrefab, 
                _settings.throwPoint.position, Quaternion.identity);
            // The bomb is spawned on the network before its fuse and owner are set.
            NetworkServer.Spawn(bombInstance);

            if (bombInstance.TryGetComponent(out TimedBomb timedBomb)) {
                float bombTimer = UnityEngine.Random.value < _settings.shortTimerChange
                    ? _settings.shortTimerDuration
                    : _settings.longTimerDuration;

                // Passes the machine's network identity as the second argument along with the
                // chosen fuse length.
                timedBomb.InitializeBomb(bombTimer, _stateMachine.netIdentity);

                if (bombInstance.transform.TryGetComponent(out Rigidbody rb)) {
                    // Adding Vector3.up before normalizing tilts the throw upward; for a level
                    // target 4 units ahead, (4, 1, 0) normalizes to about (0.97, 0.24, 0).
                    Vector3 throwDirection = (targetLocation 
                        - _settings.throwPoint.position + Vector3.up).normalized;
                    // Distance is measured from the NPC's transform, not the throw point, then
                    // scaled and capped: 20 units times 0.5 gives an impulse of 10, while 40 units
                    // would give 20 and is capped to 15.
                    float throwForce = Mathf.Min(Vector3.Distance(targetLocation,
                        _stateMachine.transform.position) * _settings.throwForceByDistance, _settings.maxThrowForce);

                    rb.AddForce(throwDirection * throwForce, ForceMode.Impulse);
                }
            }

        }
    }
}
