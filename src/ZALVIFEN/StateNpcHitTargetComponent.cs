/*
 * Runs a single timed melee attack on the server. Entering the state resets the hit bookkeeping
 * and plays the attack animation on clients through an RPC. Each fixed tick then adds to a timer
 * until hitCastTime is reached, and at that point the current target pawn is hit once. Leaving the
 * state starts the cooldown, which IsInCooldown and IsAbleToAttack expose to whatever decides when
 * to enter again.
 */
using System;
using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    public class StateNpcHitTargetComponent : StateComponentBase
    {
        [Serializable]
        public class Settings
        {
            public bool forceRagdoll = false;
            public bool setSkeletonOnKill = false;
            public EventReference attackSfxEvent;
            public EventReference hitSfxEvent;
            public GameObject hitVfxPrefab;

            public float hitCastTime = 0.5f;
            public float attackDuration = 1f;
            public float attackCooldown = 2f;

            [Header("Hit Settings")]
            public int damage = 50;
            public float pushForce = 25f;

            [Header("FX")]
            public string attackAnimName = "Attack";
        }

        NpcBehaviour _npcBehaviour;
        Settings _settings;

        /// <summary>
        /// Seconds of fixed ticks since entry, compared with hitCastTime.
        /// </summary>
        float hitboxCastTime = 0f;

        /// <summary>
        /// Stops FixedUpdateComponent after the hit moment, so each entry applies at most one hit.
        /// </summary>
        bool appliedHit = false;

        float cdFinishedTime = 0f;

        public StateNpcHitTargetComponent(NpcBehaviour npcBehaviour, Settings settings)
        {
            _npcBehaviour = npcBehaviour;
            _settings = settings;
        }

        /// <summary>
        /// Example: exiting at t = 10 with attackCooldown 2 sets 12, so IsInCooldown stays true
        /// while Time.time is below 12.
        /// </summary>
        public bool IsInCooldown => cdFinishedTime > Time.time;
        public bool IsAbleToAttack => !IsInCooldown;

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            if (!_npcBehaviour.isServer)
                return;

            appliedHit = false;
            hitboxCastTime = 0;

            _npcBehaviour.RpcPlayAnimation(_settings.attackAnimName);
        }

        public override void FixedUpdateComponent()
        {
            base.FixedUpdateComponent();

            if (!_npcBehaviour.isServer)
                return;

            if (appliedHit)
                return;

            // Example: hitCastTime 0.5 with a fixedDeltaTime of 0.02 reaches the threshold on the
            // 25th tick.
            hitboxCastTime += Time.fixedDeltaTime;
            if (hitboxCastTime >= _settings.hitCastTime)
            {
                if (_npcBehaviour.CurrentTargetPawn != null)
                    ApplyHit(_npcBehaviour.CurrentTargetPawn);

                // Set even when there is no target pawn, so a target that shows up later in the
                // same entry is not hit.
                appliedHit = true;
            }
        }

        public override void OnExitState(IState toState = null)
        {
            base.OnExitState(toState);

            if (!_npcBehaviour.isServer)
                return;

            cdFinishedTime = Time.time + _settings.attackCooldown;
        }

        void ApplyHit(Pawn targetPawn)
        {
            if (targetPawn == null || targetPawn.Hurtbox == null)
                return;

            // Avoid hurting target pawn if npc is shrunk
            if (_npcBehaviour.IsShrunk)
                return;

            // Apply dammage to pawn.
            targetPawn.Hurtbox.OnHit(
                _settings.damage,
                _settings.pushForce,
                _npcBehaviour.transform.forward,
                null,
                _settings.forceRagdoll,
                true,
                _settings.setSkeletonOnKill);

            // Play vfx at target pos.
            if (_settings.hitVfxPrefab != null)
            {
                // The prefab is turned into an id through VfxManager so the RPC can send it to
                // clients. The sound below uses the same pattern through AudioManager.
                GameManager.Instance.RpcSpawnVfx(
                    VfxManager.Instance.GetVfxId(_settings.hitVfxPrefab),
                    targetPawn.transform.position);
            }

            // Play sfx at target pos.
            if (!_settings.hitSfxEvent.IsNull && Service.Get(out AudioManager audioManager))
            {
                GameManager.Instance.RpcPlaySfxEvent(
                    audioManager.GetEventId(_settings.hitSfxEvent),
                    targetPawn.transform.position);
            }
        }
    }
}
