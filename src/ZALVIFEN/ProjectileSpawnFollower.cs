/*
 * A projectile that, when fired on the server with spawnOnStart and a follower prefab set, spawns
 * a networked follower at a random uniform scale and links it to itself. An AreaStickyZone on the
 * follower blacklists the caster and receives the same initial scale, and a
 * FollowTransformAndRotation on it is pointed at this transform. On the server, target hits only
 * raise a static event when the target has an NpcBehaviour. Triggers from other
 * ProjectileSpawnFollower instances are ignored.
 */
using UnityEngine;
using Mirror;
using System;
using Utilities;

namespace ZALVIFEN
{
    /// <summary>
    /// Projectile that spawns a follower object which travels along with it.
    /// </summary>
    public class ProjectileSpawnFollower : BaseProjectile
    {
        [Header("Follower Settings")]
        [SerializeField] private NetworkIdentity followerPrefab;
        [SerializeField] private Vector3 followerOffset = Vector3.zero;
        [SerializeField] private bool spawnOnStart = true;
        [SerializeField] private RangeFloat minMaxSize;
        
        private GameObject spawnedFollower;

        /// <summary>
        /// Static, so subscribers hear about NPC hits from every instance; it is raised only on the
        /// server.
        /// </summary>
        public static event Action<ProjectileSpawnFollower, NpcBehaviour> OnTargetHitNpcAction;

        public override void Fire(Vector3 direction)
        {
            base.Fire(direction);   
            
            if (spawnOnStart && followerPrefab != null)
            {
                if (isServer)
                {
                    // Spawn position is the projectile position plus offset
                    Vector3 spawnPosition = transform.position + followerOffset;

                    // One size is drawn from minMaxSize and used both for the follower's
                    // localScale and for the sticky zone's initial scale.
                    float randomSize = UnityEngine.Random.Range(minMaxSize.min, minMaxSize.max);
                    
                    // Spawn the follower prefab 
                    spawnedFollower = GameManager.SpawnNetworkPrefab(followerPrefab, spawnPosition, transform.rotation);
                    spawnedFollower.transform.localScale = new Vector3(randomSize, randomSize, randomSize);

                    if (spawnedFollower != null && spawnedFollower.TryGetComponent<AreaStickyZone>(out var stickyZone))
                    {
                        stickyZone.AddBlacklistByIdentity(Caster);
                        stickyZone.SetInitialScale(randomSize);
                    }

                    if (spawnedFollower != null && spawnedFollower.TryGetComponent<FollowTransformAndRotation>(out var followScript))
                    {
                        followScript.Target = this.transform;
                    }
                }
            }
        }
        
        protected override void OnTargetHit(Collider target, Rigidbody targetRigidbody, NetworkIdentity targetIdentity)
        {
            if (!isServer) return;
      
            if (targetIdentity != null && targetIdentity.TryGetComponent<NpcBehaviour>(out var npc))
            {
                OnTargetHitNpcAction?.Invoke(this, npc);
            }

        }

        protected override void OnTriggerEnter(Collider other)
        {
            // Another ProjectileSpawnFollower is ignored here, before the base trigger handling
            // runs.
            if (other.TryGetComponent<ProjectileSpawnFollower>(out ProjectileSpawnFollower instance))
                return;

            base.OnTriggerEnter(other);
        }

        protected override void OnWallHit(Collider wall)
        {
            base.OnWallHit(wall);
        }
    }
}
