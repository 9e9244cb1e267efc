/*
 * Holds tunable projectile settings kept as an asset and read from a prefab's BaseProjectile.
 * SpawnableObjectSpell reads it at cast time in a fixed order. It first rolls chanceForMultiShot
 * to choose a projectile count. It then computes yaw spread angles, adds a random pitch to each
 * shot, and fires the shots one after another, waiting projectileFireDelay between them.
 */
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// ScriptableObject containing projectile movement data that can be reused across different projectiles
    /// </summary>
    [CreateAssetMenu(fileName = "New Projectile Data", menuName = "Spells/Projectile Data")]
    public class ProjectileData : ScriptableObject
    {
        [Header("Movement Settings")]
        [Tooltip("Speed of the projectile")]
        public float speed = 20f;
        
        [Tooltip("Gravity force applied to the projectile. Higher values make projectiles fall faster")]
        [Min(0f)]
        public float gravity = 0f;
        
        [Tooltip("Maximum distance the projectile can travel")]
        public float maxTravelDistance = 30f;

        [Tooltip("Time after spawn where the projectile is invulnerable to collisions")]
        public float spawnInvulnerability = 0.1f;

        [Header("Piercing Settings")]
        [Tooltip("Whether the projectile should pierce through targets")]
        public bool enablePiercing = false;
        
        [Tooltip("Maximum number of targets the projectile can pierce through")]
        public int maxPierceCount = 1;

        /// <summary>
        /// Only read when the multi-shot roll succeeds; otherwise a single projectile fires. The
        /// upper bound is inclusive (the code passes max + 1 to the integer Random.Range), so
        /// projectileCount 2 and max 4 gives 2, 3 or 4.
        /// </summary>
        [Tooltip("Maximum number of projectiles to spawn. If 0, uses projectileCount as exact count. If > 0, randomly generates between projectileCount and maxProjectileCount")]
        [Min(0f)]
        public int maxProjectileCount = 0;

        /// <summary>
        /// Used only when more than one projectile fires. With an even spread, 3 projectiles at 15
        /// degrees get yaws of -7.5, 0 and 7.5.
        /// </summary>
        [Tooltip("Spread angle in degrees for multiple projectiles")]
        [Range(0f, 180f)]
        public float spreadAngle = 15f;
        
        [Tooltip("Whether to use random spread instead of even distribution")]
        public bool useRandomSpread = false;
        
        /// <summary>
        /// Each projectile, including a single shot, gets its own uniform roll within this range.
        /// </summary>
        [Tooltip("Random vertical angle variation in degrees. Applies random pitch rotation from -verticalDegreeRandomness to +verticalDegreeRandomness")]
        [Range(0f, 90f)]
        public float verticalDegreeRandomness = 0f;
        
        /// <summary>
        /// No wait follows the last projectile in a group.
        /// </summary>
        [Tooltip("Delay between firing multiple projectiles")]
        [Min(0f)]
        public float projectileFireDelay = 0.05f;

        /// <summary>
        /// At 0 the roll is skipped entirely, so projectileCount is ignored.
        /// </summary>
        [Tooltip("Chance for multiple shots (0-1, where 1 = 100% chance)")]
        [Range(0f, 1f)]
        public float chanceForMultiShot = 0.2f;

        [Header("Multiple Projectile Settings")]
        [Tooltip("Number of projectiles to spawn from this projectile data")]
        [Min(1)]
        public int projectileCount = 1;

        [Header("Collision Settings")]
        [Tooltip("Layers that the projectile can hit as targets")]
        public LayerMask targetLayer;
        
        [Tooltip("Layers that the projectile treats as walls/obstacles")]
        public LayerMask wallLayer;
    }
}
