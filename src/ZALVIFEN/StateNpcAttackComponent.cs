/*
 * Runs one attack per state entry. Entering on the server, outside cooldown, starts the attack.
 * FixedUpdateComponent then advances a fixed-step clock that casts the hitbox once and afterwards
 * reports completion. Leaving the state arms the cooldown. The cooldown end time persists across
 * entries, while the per-attack flags are cleared on every enter. The cooldown is set only in
 * OnExitState, so it starts only once the state machine actually leaves the state.
 */
using System;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    // The npc's attack: plays the attack animation, casts a networked hitbox after the cast time and
    // reports the attack as spent when its duration is over. An attack still cooling down is undone (or,
    // with no undo, spent at once).
    public class StateNpcAttackComponent : StateComponentBase
    {
        [Serializable]
        public class Settings
        {
            public EventReference attackSfxEvent;
            public string attackAnimName = "Attack";

            [Header("Timing")]
            public float hitboxCastTime = 0.5f;
            public float attackDuration = 1f;
            public float attackCooldown = 2f;

            [Header("Hitbox")]
            public GameObject hitbox;
            public Transform firingPoint;
            public float ttl = 0.2f;
            public int damage = 50;
            public float pushForce = 25f;
        }

        private readonly NpcBehaviour _npcBehaviour;
        private readonly Settings _settings;
        /// <summary>
        /// Invoked once per finished attack. It is also the fallback when an attack is refused
        /// during cooldown and no undo action was given.
        /// </summary>
        private readonly Action _exhaustComplete;
        private readonly Action _attackUndone;

        private float _attackTime;
        private float _cdFinishedTime;
        private bool _attacking;
        private bool _hitboxCast;
        private bool _exhausted;

        public StateNpcAttackComponent(NpcBehaviour npcBehaviour, Settings settings, Action exhaustComplete, Action attackUndone = null)
        {
            _npcBehaviour = npcBehaviour;
            _settings = settings ?? new Settings();
            _exhaustComplete = exhaustComplete;
            _attackUndone = attackUndone;
        }

        /// <summary>
        /// Compared with Time.time and starting at 0, so a new component is not in cooldown.
        /// </summary>
        public bool IsInCooldown => _cdFinishedTime > Time.time;
        public bool IsAbleToAttack => !IsInCooldown;
        public bool IsAttacking => _attacking;

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            // Cleared before the server check, so on clients the attack stays inactive and
            // FixedUpdateComponent returns at once.
            _attacking = false;
            _hitboxCast = false;
            _exhausted = false;
            _attackTime = 0f;

            if (_npcBehaviour == null || !_npcBehaviour.isServer)
                return;

            // A refused attack leaves _attacking false, so the exit that follows does not push the
            // cooldown further out.
            if (IsInCooldown)
            {
                (_attackUndone ?? _exhaustComplete)?.Invoke();
                return;
            }

            _attacking = true;

            if (_npcBehaviour.CurrentTarget != null)
                _npcBehaviour.SetDirectionLookAt(_npcBehaviour.CurrentTarget.position);

            if (!string.IsNullOrEmpty(_settings.attackAnimName))
                _npcBehaviour.RpcPlayAnimation(_settings.attackAnimName);
        }

        public override void FixedUpdateComponent()
        {
            base.FixedUpdateComponent();

            if (!_attacking || _exhausted)
                return;

            _attackTime += Time.fixedDeltaTime;

            if (!_hitboxCast && _attackTime >= _settings.hitboxCastTime)
            {
                _hitboxCast = true;
                CastHitbox();
            }

            // Max keeps completion from coming before the cast: with hitboxCastTime 0.5 and
            // attackDuration 0.3, the attack ends at 0.5, in the same tick as the cast.
            if (_hitboxCast && _attackTime >= Mathf.Max(_settings.attackDuration, _settings.hitboxCastTime))
            {
                _exhausted = true;
                _exhaustComplete?.Invoke();
            }
        }

        public override void OnExitState(IState toState = null)
        {
            base.OnExitState(toState);

            // Cooldown counts from leaving the state, not from the attack's start: with
            // attackCooldown 2 and an exit at 10 s, entries are refused until 12 s.
            if (_attacking)
                _cdFinishedTime = Time.time + _settings.attackCooldown;

            _attacking = false;
        }

        private void CastHitbox()
        {
            // With no prefab, or with the npc shrunk, nothing is cast, yet the attack still
            // completes on schedule.
            if (_settings.hitbox == null || _npcBehaviour.IsShrunk)
                return;

            // Without a firing point, the hitbox appears at the npc's own position and rotation.
            Transform firePoint = _settings.firingPoint != null ? _settings.firingPoint : _npcBehaviour.transform;
            GameObject hitboxObj = UnityEngine.Object.Instantiate(_settings.hitbox, firePoint.position, firePoint.rotation);

            HitboxHit hitbox = hitboxObj.GetComponent<HitboxHit>();
            if (hitbox != null)
            {
                hitbox.doTtl = true;
                hitbox.ttl = _settings.ttl;
                hitbox.Networkdamage = _settings.damage;
                hitbox.NetworkpushForce = _settings.pushForce;
                hitbox.owner = _npcBehaviour.netIdentity;
            }

            // Spawned only after the hitbox fields are set, so the spawned object already carries
            // the configured damage and push force.
            NetworkServer.Spawn(hitboxObj);
        }
    }
}
