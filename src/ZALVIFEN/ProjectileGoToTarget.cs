/*
 * Flies a spell projectile toward an assigned Transform each frame and then removes itself.
 * Callers set Target, Speed, Duration and HealAmount, and Start records the spawn time. Update
 * ends the flight when the duration runs out, when the target is gone, or when the projectile
 * comes within reachDistance. On arrival, the server applies HealAmount to the target's Pawn
 * hurtbox. Each of these exits calls DestroySelf, whose isDestroying guard makes the sound and
 * particle cleanup run once.
 */
using UnityEngine;
using Mirror;
using FMODUnity;

namespace ZALVIFEN
{
    /// <summary>
    /// Projectile that moves to a target position during spell casting.
    /// Handles movement, particle effects, and heal application when reaching the target.
    /// </summary>
    public class ProjectileGoToTarget : MonoBehaviour
    {
        [Header("Movement Settings")]
        [SerializeField] private float speed = 5f;
        /// <summary>
        /// Seconds after Start before the flight ends, whether or not the target was reached.
        /// </summary>
        [SerializeField] private float duration = 5f;
        /// <summary>
        /// MoveTowards never overshoots, so a still target is always reached eventually.
        /// </summary>
        [SerializeField] private float reachDistance = 0.1f;
        [SerializeField] private float particleSystemDestroyDelay = 3f;

        [Header("Particle System")]
        [SerializeField] private ParticleSystem particleSystemComponent;

        [Header("Audio")]
        [SerializeField] private EventReference destroySfxEvent;

        private Transform target;
        private float spawnTime;
        private bool hasReachedTarget;
        /// <summary>
        /// Destroy is deferred to the end of the frame, so this flag stops Update from acting on an
        /// object that is already being removed.
        /// </summary>
        private bool isDestroying;
        /// <summary>
        /// A value of zero or less means no heal is applied on arrival.
        /// </summary>
        private int healAmount;

        public Transform Target
        {
            get => target;
            set => target = value;
        }

        public float Speed
        {
            get => speed;
            set => speed = value;
        }

        public float Duration
        {
            get => duration;
            set => duration = value;
        }

        public int HealAmount
        {
            get => healAmount;
            set => healAmount = value;
        }

        private void Start()
        {
            spawnTime = Time.time;
        }

        private void Update()
        {
            if (isDestroying)
                return;

            // Check if duration expired
            if (Time.time - spawnTime >= duration)
            {
                DestroySelf();
                return;
            }

            // Check if target exists
            if (target == null || hasReachedTarget)
            {
                DestroySelf();
                return;
            }

            Vector3 targetPosition = target.position;

            // Check if we've reached the target
            if (Vector3.Distance(transform.position, targetPosition) <= reachDistance)
            {
                hasReachedTarget = true;
                // Snap to the exact target so the destroy sound and the detached particles start
                // there.
                transform.position = targetPosition;

                // Apply healing on server when reaching target
                if (NetworkServer.active && healAmount > 0 && target != null)
                {
                    Pawn targetPawn = target.GetComponent<Pawn>();
                    if (targetPawn != null && targetPawn.Hurtbox != null)
                    {
                        targetPawn.Hurtbox.SvApplyHeal(healAmount);
                    }
                }

                DestroySelf();
                return;
            }

            // Move towards target
            float step = speed * Time.deltaTime;
            // The step scales with frame time: a speed of 5 at a deltaTime of 0.02 moves 0.1 units
            // per frame.
            transform.position = Vector3.MoveTowards(transform.position, targetPosition, step);
        }

        private void DestroySelf()
        {
            if (isDestroying)
                return;

            isDestroying = true;

            // Play destroy sound on clients
            if (Service.Get(out AudioManager audioManager) && NetworkClient.active && !destroySfxEvent.IsNull)
            {
                // This plays only where a client is active and the event reference is set.
                audioManager.PlayEvent(destroySfxEvent, transform.position);
            }

            // Stop and cleanup particle system
            if (particleSystemComponent != null)
            {
                particleSystemComponent.Stop();

                // Detach and destroy particle system with delay
                particleSystemComponent.transform.SetParent(null);
                // The particle system is detached first so that destroying the projectile does not
                // take it along; it then lingers for particleSystemDestroyDelay seconds.
                Destroy(particleSystemComponent.gameObject, particleSystemDestroyDelay);
            }

            // Destroy the projectile object
            Destroy(gameObject);
        }
    }
}
