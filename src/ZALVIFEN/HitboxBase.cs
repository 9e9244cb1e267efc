/*
 * On the server, each trigger entry runs TryHit. TryHit drops colliders outside hitLayers and
 * resolves the collider to a pawn, else an NPC, else an attached rigidbody. It then hands the
 * target to OnPawnHit, OnNpcHit or OnPropHit and finally calls the virtual OnTargetHit. The shared
 * _hitTargets set makes each resolved target count once until a subclass calls ClearHitTargets.
 * DestroyHitbox runs once, whether the lifetime or other code calls it: it unparents the detach
 * VFX on clients, then destroys the networked object.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    // A damaging volume spawned by attacks, explosions and traps. On the server, whatever enters it is hit
    // once: pawns through their hurtbox (which applies the damage, status, push and ragdoll), NPCs, and
    // breakable props; loose rigidbodies are pushed away. With doTtl it removes itself after ttl seconds.
    public class HitboxBase : NetworkBehaviour
    {
        /// <summary>
        /// Everything a pawn hurtbox needs to apply one hit. BuildHitInfo fills a fresh copy from
        /// the current fields each time, so a change to damage or status between hits takes effect
        /// on the next one.
        /// </summary>
        [System.Serializable]
        public struct HitInfo
        {
            public int damage;
            public float impactForce;
            public bool isDirectional;
            public Transform sourceTransform;
            public StatusSO status;
            public bool forceRagdoll;
            public bool preventHitInvulnerabilityTimer;
            public bool setSkeletonOnKill;
            public uint ownerNetId;
        }

        #region Inspector
        [Header("Lifetime")]
        [Tooltip("If true, the hitbox will be destroyed after ttl duration.")]
        [SerializeField]
        public bool doTtl = false;

        [SerializeField, Min(0)]
        public float ttl = 0;

        [Header("Hit")]
        [SerializeField, SyncVar]
        public int damage = 10;

        [Tooltip("Breakable props whose impact threshold is at most this are destroyed. 0 leaves props whole.")]
        [SerializeField, Min(0)]
        public int propDamage = 0;

        [SerializeField, SyncVar]
        public float pushForce = 10f;

        [Tooltip("If true, the hit direction is the hitbox's forward. Else, it is the direction from the hitbox to the target.")]
        [SerializeField, SyncVar]
        public bool isDirectional = false;

        [SerializeField]
        public bool forceRagdoll = false;

        [SerializeField]
        public bool preventHitInvulnerabilityTimer = false;

        [SerializeField]
        public bool setSkeletonOnKill = false;

        [SerializeField]
        public StatusSO status = null;

        [Tooltip("If true, the hitbox also hits the one who made it.")]
        [SerializeField]
        public bool allowSelfHit = false;

        [Header("Targets")]
        [SerializeField]
        public bool hitPawns = true;

        [SerializeField]
        public bool hitNpcs = true;

        [SerializeField]
        public bool hitProps = true;

        /// <summary>
        /// Checked in TryHit as a bit mask of layer indices. A collider on layer 8 passes only if
        /// bit 256 is set, and the default ~0 sets every bit.
        /// </summary>
        [SerializeField]
        private LayerMask hitLayers = ~0;

        [Header("References")]
        [SerializeField]
        private Transform detachVfx = null;
        #endregion

        // Whoever made the hitbox: it is not hit unless allowSelfHit, and kills are credited to it.
        [HideInInspector]
        public NetworkIdentity owner;

        /// <summary>
        /// Holds the pawn, NPC or rigidbody each hit resolved to, not the collider, so a target
        /// with several colliders is hit once. HashSet.Add returning false is the duplicate test.
        /// </summary>
        private readonly HashSet<Object> _hitTargets = new HashSet<Object>();
        private float _ttlTimer;
        /// <summary>
        /// Set by DestroyHitbox. It stops further hits and lifetime checks while the networked
        /// object is still being removed.
        /// </summary>
        private bool _destroyed;

        public int Networkdamage
        {
            get => damage;
            set => damage = value;
        }

        public float NetworkpushForce
        {
            get => pushForce;
            set => pushForce = value;
        }

        public bool NetworkisDirectional
        {
            get => isDirectional;
            set => isDirectional = value;
        }

        #region Lifecycle
        private void FixedUpdate()
        {
            // Only the server counts the lifetime. With ttl 0 the hitbox is destroyed in its first
            // fixed step, since the timer is then already >= 0.
            if (isServer)
                UpdateTtl(Time.fixedDeltaTime);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!isServer)
                return;

            TryHit(other);
        }

        protected void UpdateTtl(float deltaTime)
        {
            if (!doTtl || _destroyed)
                return;

            _ttlTimer += deltaTime;
            if (_ttlTimer >= ttl)
                DestroyHitbox();
        }
        #endregion

        #region Hits
        // Hits what the collider belongs to, once per target. Returns whether something was hit.
        protected bool TryHit(Collider other)
        {
            // Layer test: layer 3 gives 1 << 3 = 8, so the collider passes only when hitLayers has
            // bit 8 set.
            if (other == null || _destroyed || ((1 << other.gameObject.layer) & hitLayers.value) == 0)
                return false;

            // Pawns are resolved first, then NPCs, then plain rigidbodies. Once a pawn or NPC is
            // found, a rejection returns false without falling through to the later kinds.
            Pawn pawn = FindTarget<Pawn>(other);
            if (pawn != null)
            {
                // The Add comes last, so a pawn turned away by the other checks is not recorded
                // and can still be hit later.
                if (!hitPawns || pawn.Hurtbox == null || !CanHit(pawn.netIdentity) || !_hitTargets.Add(pawn))
                    return false;

                OnPawnHit(pawn.Hurtbox);
                OnTargetHit(pawn.gameObject);
                return true;
            }

            NpcBehaviour npc = FindTarget<NpcBehaviour>(other);
            if (npc != null)
            {
                if (!hitNpcs || !CanHit(npc.netIdentity) || !_hitTargets.Add(npc))
                    return false;

                OnNpcHit(npc);
                if (pushForce > 0f)
                    npc.AddForce(HitDirection(npc.transform.position) * pushForce);

                OnTargetHit(npc.gameObject);
                return true;
            }

            Rigidbody body = other.attachedRigidbody;
            // For props, self-hit is judged by hierarchy: any rigidbody under the owner's
            // transform is skipped unless allowSelfHit is set.
            if (body == null || !hitProps || (owner != null && !allowSelfHit && body.transform.IsChildOf(owner.transform)) || !_hitTargets.Add(body))
                return false;

            OnPropHit(body);
            OnTargetHit(body.gameObject);
            return true;
        }

        protected void OnPawnHit(PawnHurtbox hurtbox)
        {
            if (hurtbox == null)
                return;

            // The same scaled force goes into HitInfo and, for a forced ragdoll, into the ragdoll
            // velocity along the hit direction.
            float impactForce = pushForce * Pawn.MassCorrectedForce;
            Vector3 direction = HitDirection(hurtbox.transform.position);

            bool hit = hurtbox.OnHitboxHit(BuildHitInfo(impactForce));
            if (hit && forceRagdoll && hurtbox.TryGetComponent(out Pawn pawn))
                pawn.SvTransferRagdollVelocity(direction * impactForce);
        }

        protected void OnNpcHit(NpcBehaviour npcBehaviour)
        {
            if (npcBehaviour == null)
                return;

            // Without an owner, the hitbox's own identity is passed as the source; destroyed props
            // follow the same rule.
            NetworkIdentity source = owner != null ? owner : netIdentity;
            npcBehaviour.OnHit(damage, HitDirection(npcBehaviour.transform.position), forceRagdoll, source);
        }

        protected void OnPropHit(Rigidbody body)
        {
            Vector3 direction = HitDirection(body.position);

            // A prop breaks when its threshold is at most propDamage. With propDamage 5, threshold
            // 5 breaks and threshold 6 is only pushed. A broken prop gets no push.
            if (propDamage > 0 && body.TryGetComponent(out NetworkPhysicsPropDestroy propDestroy) && propDestroy.impactThreshold <= propDamage)
            {
                propDestroy.SvDoDestroy(direction, true, owner != null ? owner : netIdentity);
                return;
            }

            // Kinematic bodies are skipped because forces do not move them. Impulse applies
            // pushForce as one instant momentum change, so heavier bodies move less.
            if (pushForce > 0f && !body.isKinematic)
                body.AddForce(direction * pushForce, ForceMode.Impulse);
        }

        // Called after each target is hit.
        protected virtual void OnTargetHit(GameObject target)
        {
        }

        // Lets every target be hit again (for hitboxes that hit repeatedly).
        protected void ClearHitTargets()
        {
            _hitTargets.Clear();
        }

        public HitInfo BuildHitInfo(float impactForce)
        {
            return new HitInfo
            {
                damage = damage,
                impactForce = impactForce,
                isDirectional = isDirectional,
                sourceTransform = transform,
                status = status,
                forceRagdoll = forceRagdoll,
                preventHitInvulnerabilityTimer = preventHitInvulnerabilityTimer,
                setSkeletonOnKill = setSkeletonOnKill,
                ownerNetId = owner != null ? owner.netId : 0,
            };
        }

        protected Vector3 HitDirection(Vector3 targetPosition)
        {
            if (isDirectional)
                return transform.forward;

            // Example: a hitbox at (0,0,0) and a target at (3,0,4) give (0.6,0,0.8). Closer than
            // about 0.03 units, the direction is taken as up instead of normalizing a near-zero
            // offset.
            Vector3 direction = targetPosition - transform.position;
            return direction.sqrMagnitude < 0.001f ? Vector3.up : direction.normalized;
        }

        private bool CanHit(NetworkIdentity identity)
        {
            return allowSelfHit || owner == null || identity != owner;
        }

        private static T FindTarget<T>(Collider other) where T : Component
        {
            // A component on the collider's rigidbody object wins over one found by walking up
            // from the collider itself.
            if (other.attachedRigidbody != null && other.attachedRigidbody.TryGetComponent(out T onBody))
                return onBody;

            return other.GetComponentInParent<T>();
        }
        #endregion

        #region Destruction
        public void DestroyHitbox()
        {
            if (_destroyed)
                return;

            _destroyed = true;

            // Unparenting the VFX before the hitbox object is destroyed keeps it from going down
            // with it. A host also calls ClOnDestroy directly.
            RpcOnDestroy();
            if (isClient)
                ClOnDestroy();

            NetworkServer.Destroy(gameObject);
        }

        [ClientRpc]
        private void RpcOnDestroy()
        {
            ClOnDestroy();
        }

        [Client]
        private void ClOnDestroy()
        {
            if (detachVfx != null)
                detachVfx.parent = null;
        }
        #endregion
    }
}
