/*
 * The server decides when the prop breaks, from collision impacts or applied damage, and can also
 * force or fall-zone removals. A break runs local events, tells clients through an RPC, and then
 * destroys the networked object. Clients spawn VFX, play the sound and release the gibs. A
 * fall-zone removal raises only its own static event and skips all client effects.
 */
using System;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    // A physics prop that breaks when it hits something hard enough or runs out of health.
    // The server decides; every client plays the break effects and detaches the gibs.
    public class NetworkPhysicsPropDestroy : NetworkBehaviour
    {
        [Header("Destroy Settings")]
        [Tooltip("Relative impact speed at which the prop breaks")]
        [Min(0f)] public float impactThreshold = 8f;
        /// <summary>
        /// Copied into _currentHealth in Awake; that is the only place health is set or restored.
        /// </summary>
        [SerializeField, Min(1)] private int health = 1;
        [Tooltip("Cannot be broken by impacts or damage, only by a forced destroy")]
        public bool invincible;
        [SerializeField] private bool countTowardsTasks = true;
        [Tooltip("Seconds after spawning during which the prop cannot break")]
        [SerializeField, Min(0f)] private float spawnInvulnerableDuration = 1f;

        [Header("Gibs")]
        [SerializeField] private Rigidbody[] gibs = new Rigidbody[0];
        [SerializeField] private float gibForce = 3f;
        [SerializeField] private float gibLifetime = 5f;
        public bool doGibsDetachSync = true;

        [Header("FX")]
        public GameObject[] destroyPrefabVfx = new GameObject[0];
        public EventReference sfxEventDestroy;

        public static event Action<NetworkPhysicsPropDestroy, NetworkIdentity> OnPropDestroyed;
        public static event Action<NetworkPhysicsPropDestroy> OnFallZoneDestroyed;

        public event Action<NetworkPhysicsPropDestroy> OnDestroyed;
        public event Action<NetworkPhysicsPropDestroy> ClOnDestroyEvent;

        private int _currentHealth;
        private float _invulnerableUntil;
        private bool _isDestroyed;

        public bool CountTowardsTasks
        {
            get => countTowardsTasks;
            set => countTowardsTasks = value;
        }

        /// <summary>
        /// A count rather than a flag, so several callers can each hold the prop invulnerable
        /// independently.
        /// </summary>
        public int InvulnerableLocks { get; set; }

        /// <summary>
        /// A forced SvDoDestroy ignores all three conditions. Damage and impacts respect them.
        /// </summary>
        public bool IsInvulnerable => invincible || InvulnerableLocks > 0 || Time.time < _invulnerableUntil;

        private void Awake()
        {
            _currentHealth = health;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            TrySetInvulnerableTime();
        }

        public void TrySetInvulnerableTime()
        {
            // Max never shortens a window that is already running. For example, a window to t=10
            // stays at 10 when this runs at t=5 with a 1 s duration.
            _invulnerableUntil = Mathf.Max(_invulnerableUntil, Time.time + spawnInvulnerableDuration);
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Only the server evaluates impacts; on clients this returns at once.
            if (!isServer || _isDestroyed || IsInvulnerable)
            {
                return;
            }

            // A puppet prop that is physics-invulnerable or not in its Idle state ignores impacts.
            if (TryGetComponent(out NetworkPuppetProp puppetProp) && (puppetProp.IsPhysicsInvulnerable || puppetProp.CurrentState.state != PropState.Idle))
            {
                return;
            }

            Vector3 relativeVelocity = collision.relativeVelocity;
            if (relativeVelocity.magnitude >= impactThreshold)
            {
                // Gibs are launched against the relative velocity. For example, a hit with
                // relative velocity (0,0,10) sends them along -Z.
                SvDoDestroy(-relativeVelocity.normalized);
            }
        }

        [Server]
        public void ApplyDamage(int damage)
        {
            if (_isDestroyed || damage <= 0 || IsInvulnerable)
            {
                return;
            }

            // Example: with health 3, damage 2 leaves 1, and a second hit of 2 takes it to -1 and
            // breaks the prop.
            _currentHealth -= damage;
            if (_currentHealth <= 0)
            {
                // A damage break passes a zero direction, so the gibs start with no velocity.
                SvDoDestroy(Vector3.zero);
            }
        }

        [Server]
        public void SvDoDestroy(Vector3 direction, bool forceDestroy = false, NetworkIdentity destroyer = null)
        {
            if (_isDestroyed || (!forceDestroy && IsInvulnerable))
            {
                return;
            }

            DestroyProp(direction, destroyer, true);
        }

        [Server]
        public void SvFallZoneDestroy()
        {
            if (_isDestroyed)
            {
                return;
            }

            OnFallZoneDestroyed?.Invoke(this);
            DestroyProp(Vector3.zero, null, false);
        }

        private void DestroyProp(Vector3 direction, NetworkIdentity destroyer, bool broken)
        {
            // Set first so that a re-entrant destroy raised from the events below returns early.
            _isDestroyed = true;

            if (TryGetComponent(out NetworkPuppetProp puppetProp))
            {
                puppetProp.ServerHandleDestroy();
            }

            OnDestroyed?.Invoke(this);
            // Only real breaks of counting props reach OnPropDestroyed. Fall-zone removals never
            // do.
            if (broken && countTowardsTasks)
            {
                OnPropDestroyed?.Invoke(this, destroyer);
            }

            if (broken)
            {
                // Position and rotation travel as arguments, so clients place the effects where
                // the prop was even though the object is destroyed right after.
                RpcOnDestroyed(transform.position, transform.rotation, direction, doGibsDetachSync);
            }

            NetworkServer.Destroy(gameObject);
        }

        [ClientRpc]
        private void RpcOnDestroyed(Vector3 position, Quaternion rotation, Vector3 direction, bool detachGibs)
        {
            // Raised on each client before any effects spawn.
            ClOnDestroyEvent?.Invoke(this);

            foreach (GameObject vfx in destroyPrefabVfx)
            {
                if (vfx != null && VfxManager.Instance != null)
                {
                    VfxManager.Instance.SpawnVfx(vfx, position, rotation);
                }
            }

            if (!sfxEventDestroy.IsNull && Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(sfxEventDestroy, position);
            }

            if (detachGibs)
            {
                DetachGibs(direction);
            }
        }

        private void DetachGibs(Vector3 direction)
        {
            foreach (Rigidbody gib in gibs)
            {
                if (gib == null)
                {
                    continue;
                }

                // Each gib is unparented with its world pose kept, so it stays behind when the
                // prop object is destroyed. It is then removed after gibLifetime seconds.
                gib.transform.SetParent(null, true);
                gib.gameObject.SetActive(true);
                gib.isKinematic = false;
                gib.linearVelocity = direction * gibForce;
                Destroy(gib.gameObject, gibLifetime);
            }
        }
    }
}
