/*
 * Moves a networked projectile on the server each physics tick and turns its trigger contacts into
 * wall or target hits. Initialize records the caster and owning spell, and on the server mirrors
 * both to clients by RPC. Fire then sets the start point, normalized direction and velocity; only
 * after it does FixedUpdate advance the projectile, add gravity, and enforce the lifetime and
 * travel-distance limits. OnTriggerEnter filters contacts, resolves the hit object's
 * NetworkIdentity and routes by layer mask to OnWallHit or the subclass's OnTargetHit. Piercing
 * and the ShouldDestroy hooks decide when DestroySelf plays the destroy effect and removes the
 * object over the network, and the shared hasHit flag then blocks further server movement and
 * hits.
 */
using FMODUnity;
using Mirror;
using RootMotion.Dynamics;
using UnityEngine;
using UnityEngine.Serialization;

namespace ZALVIFEN
{
    public abstract class BaseProjectile : NetworkBehaviour, IInstantSpellSpawnable, ISpellSpawnable
    {
        [SerializeField] protected ProjectileData projectileData;
        [SerializeField] protected SpellData spellData;
        [SerializeField] protected GameplayTag spellTag;

        [Tooltip("If true, obstacle hits will be processed after all collision events for this tick.\nUse to prioritize entity hits over obstacle hits when both are detected in the same tick.")]
        [SerializeField] protected bool delayProcessObstacles;

        [Space(10f)]
        [Tooltip("Duration for the projectile until destroying itself. If 0, ttl is disabled.")]
        [SerializeField]
        [Min(0f)]
        public float ttl = 5f;

        protected NetworkIdentity Caster;
        protected Spell OwnerSpell;
        protected Vector3 startPosition;
        protected float spawnTime;
        protected bool hasHit;
        protected bool hasBeenFired;
        protected bool stopMoving;
        /// <summary>
        /// Counts targets already passed through; Fire resets it to 0 so each shot gets its full
        /// pierce allowance.
        /// </summary>
        private int pierceCount;
        protected Vector3 velocity;
        public bool ignoreCaster;
        /// <summary>
        /// Holds one deferred wall contact for the next FixedUpdate. A later wall contact before
        /// then overwrites the collider, so only the last one seen reaches OnWallHit.
        /// </summary>
        protected bool hitObstacleFlag;
        protected Collider hitObstacleFlagCollider;

        protected Vector3 Direction { get; set; }

        public ProjectileData ProjectileData => projectileData;

        protected abstract void OnTargetHit(Collider target, Rigidbody targetRigidbody, NetworkIdentity targetIdentity);

        public virtual void Initialize(NetworkIdentity caster, Spell ownerSpell)
        {
            hasBeenFired = false;
            Caster = caster;
            OwnerSpell = ownerSpell;
            // Fire sets spawnTime again, so ttl and spawnInvulnerability count from the later of
            // Initialize and Fire.
            spawnTime = Time.time;
            Direction = transform.forward;

            // Only the server sends these RPCs; clients learn Caster and OwnerSpell through them
            // rather than through their own Initialize call.
            if (isServer)
            {
                RpcSetCaster(caster);
                RpcSetOwnerSpell(ownerSpell);
            }
        }

        [ClientRpc]
        protected virtual void RpcSetCaster(NetworkIdentity caster)
        {
            Caster = caster;
        }

        [ClientRpc]
        protected virtual void RpcSetOwnerSpell(Spell ownerSpell)
        {
            OwnerSpell = ownerSpell;
        }

        public virtual void Fire(Vector3 direction)
        {
            hasBeenFired = true;
            startPosition = transform.position;
            Direction = direction.normalized;
            spawnTime = Time.time;
            pierceCount = 0;
            // Example: direction (0,0,2) normalizes to (0,0,1), and with speed 20 the velocity is
            // (0,0,20) units per second.
            velocity = Direction * projectileData.speed;

            // A zero direction has no look rotation, so rotation is left unchanged in that case.
            if (Direction != Vector3.zero)
            {
                transform.rotation = Quaternion.LookRotation(Direction);
            }
        }

        protected virtual void FixedUpdate()
        {
            // Clients do no simulation and only keep Direction in line with the transform the
            // network replicates.
            if (!isServer)
            {
                Direction = transform.forward;
                return;
            }

            // A ttl of 0 turns the lifetime off. Example: ttl 5 with spawnTime 10 destroys the
            // projectile on the first server tick at or after time 15.
            if (ttl != 0f && Time.time - spawnTime >= ttl)
            {
                DestroySelf();
                return;
            }

            // The ttl check above still runs for unfired or stopped projectiles, so they expire in
            // place.
            if (hasHit || !hasBeenFired || stopMoving)
            {
                return;
            }

            // A target hit would already have set hasHit and returned above, so a wall contact
            // deferred from an earlier tick only counts when no target ended the projectile first.
            if (delayProcessObstacles && !hasHit && hitObstacleFlag)
            {
                OnWallHit(hitObstacleFlagCollider);
                hitObstacleFlag = false;
                hitObstacleFlagCollider = null;

                // If ShouldDestroyOnWallHit returned false, hasHit stays false and the projectile
                // keeps moving this tick.
                if (hasHit)
                {
                    return;
                }
            }

            if (projectileData == null)
            {
                Debug.LogError($"[{GetType().Name}] ProjectileData is not assigned!");
                return;
            }

            if (projectileData.gravity > 0f)
            {
                // Example: gravity 9.81 with fixedDeltaTime 0.02 lowers the vertical speed by
                // 0.1962 each tick.
                velocity += Vector3.down * (projectileData.gravity * Time.fixedDeltaTime);
            }

            transform.position += velocity * Time.fixedDeltaTime;

            if (velocity != Vector3.zero)
            {
                Direction = velocity.normalized;
                transform.rotation = Quaternion.LookRotation(Direction);
            }

            // Measures straight-line distance from the Fire position, so on an arcing path the
            // chord is compared, not the path length.
            if (Vector3.Distance(startPosition, transform.position) >= projectileData.maxTravelDistance)
            {
                DestroySelf();
            }
        }

        protected virtual void OnTriggerEnter(Collider other)
        {
            if (projectileData == null)
            {
                return;
            }

            // Trigger colliders are ignored unless tagged TriggerPhysical.
            if (other.isTrigger && !other.CompareTag("TriggerPhysical"))
            {
                return;
            }

            if (other.gameObject.CompareTag("IgnoreCollision"))
            {
                return;
            }

            if (isServer)
            {
                // Server-side hits are ignored before Fire, after a hit, and during the first
                // spawnInvulnerability seconds after spawnTime.
                if (hasHit || Time.time - spawnTime < projectileData.spawnInvulnerability || !hasBeenFired)
                {
                    return;
                }

                if (Caster != null && other.transform.IsChildOf(Caster.transform) && ignoreCaster)
                {
                    return;
                }
            }

            // Try to get NetworkIdentity from object, its puppet root or its parent
            NetworkIdentity targetIdentity = other.GetComponent<NetworkIdentity>();
            // Lookup order is the collider itself, then the root of a PuppetMaster's target
            // hierarchy, then the nearest parent identity.
            if (targetIdentity == null)
            {
                if (other.transform.root.TryGetComponent<PuppetMaster>(out PuppetMaster puppetMaster))
                {
                    targetIdentity = puppetMaster.targetRoot.root.GetComponent<NetworkIdentity>();
                }
                else
                {
                    targetIdentity = other.GetComponentInParent<NetworkIdentity>();
                }
            }

            // Example: layer 8 gives bit 256, and a mask containing layer 8 makes the AND
            // non-zero. Walls are tested first, so a layer in both masks counts as a wall.
            int layerBit = 1 << other.gameObject.layer;

            if ((layerBit & projectileData.wallLayer) != 0)
            {
                if (isServer)
                {
                    if (delayProcessObstacles)
                    {
                        hitObstacleFlag = true;
                        hitObstacleFlagCollider = other;
                        return;
                    }

                    OnWallHit(other);
                }
            }
            else if ((layerBit & projectileData.targetLayer) != 0)
            {
                Rigidbody targetRigidbody = other.attachedRigidbody;
                if (targetRigidbody == null)
                {
                    return;
                }

                // OnTargetHit runs on server and clients alike; impact effects, piercing and
                // destruction below are server-only.
                OnTargetHit(other, targetRigidbody, targetIdentity);

                if (isServer)
                {
                    if (OwnerSpell != null)
                    {
                        OwnerSpell.RpcPlayEffect(SpellEffectType.Impact, transform.position, transform.rotation);
                    }

                    // Example: with maxPierceCount 2, the first two targets only increment the
                    // count and the third reaches the destroy check.
                    if (projectileData.enablePiercing && pierceCount < projectileData.maxPierceCount)
                    {
                        pierceCount++;
                        return;
                    }

                    if (ShouldDestroyOnTargetHit())
                    {
                        // hasHit is set before destruction so further trigger events in the same
                        // tick are ignored.
                        hasHit = true;
                        DestroySelf();
                    }
                }
            }
        }

        protected virtual bool ShouldDestroyOnTargetHit() => true;

        protected virtual bool ShouldDestroyOnWallHit() => true;

        protected virtual void OnWallHit(Collider wall)
        {
            if (!isServer)
            {
                return;
            }

            if (OwnerSpell != null)
            {
                OwnerSpell.RpcPlayEffect(SpellEffectType.Impact, transform.position, transform.rotation);
            }

            if (ShouldDestroyOnWallHit())
            {
                hasHit = true;
                DestroySelf();
            }
        }

        [Server]
        protected virtual void DestroySelf()
        {
            if (OwnerSpell != null)
            {
                OwnerSpell.RpcPlayEffect(SpellEffectType.Destroy, transform.position, transform.rotation);
            }

            NetworkServer.Destroy(gameObject);
        }
    }
}
