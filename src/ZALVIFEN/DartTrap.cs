/*
 * Fires a burst of dart hitboxes when triggered. Trigger resets the shot counter and fires once.
 * On the server, FixedUpdate then counts a timer down between shots until count darts have
 * spawned. Each dart is a network-spawned hitbox that carries this trap's damage, push force,
 * lifetime, speed and owner.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class DartTrap : NetworkBehaviour, ITriggereable
    {
        [Header("Hitbox")]
        [SerializeField]
        private GameObject hitboxPrefab;
        [SerializeField]
        private int damage = 25;
        [SerializeField]
        private float pushForce = 10f;
        [SerializeField]
        private float ttl = 0.5f;
        [SerializeField]
        private float speed = 10f;

        [Header("Settings")]
        [SerializeField]
        private int count = 2;
        [SerializeField]
        private float countDelay = 0.5f;

        [Header("FX")]
        [SerializeField]
        private AudioClip shootSfx;

        float timer;
        int currentCount;

        void FixedUpdate()
        {
            if (!isServer)
                return;

            // A timer at zero or below means no shot is pending.
            if (timer <= 0)
                return;

            timer -= Time.fixedDeltaTime;
            // With count 2 and countDelay 0.5, Trigger fires dart one and sets the timer to 0.5.
            // About 0.5 s of fixed steps later, dart two fires. Because 2 is not below 2, the
            // timer is not re-armed and the burst ends.
            if (timer <= 0)
                Shoot();
        }

        public void Shoot()
        {
            currentCount++;
            SpawnDart();
            if (currentCount < count)
                timer = countDelay;
        }

        public void Trigger()
        {
            currentCount = 0;
            timer = 0f;
            Shoot();
        }

        void SpawnDart()
        {
            var hitbox = GameObject.Instantiate(hitboxPrefab, transform.position, transform.rotation);
            var hitboxScript = hitbox.GetComponent<HitboxBase>();
            hitboxScript.damage = damage;
            hitboxScript.doTtl = true;
            hitboxScript.ttl = ttl;
            hitboxScript.pushForce = pushForce;
            hitboxScript.owner = netIdentity;

            hitbox.GetComponent<Rigidbody>().linearVelocity = (transform.forward * speed);

            NetworkServer.Spawn(hitbox);
        }
    }
}
