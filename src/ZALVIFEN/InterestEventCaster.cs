/*
 * A short-lived trigger volume that announces an event of one type: any collider entering it is
 * searched, first on its own object and then at its hierarchy root, for an IInterestEventListener,
 * which receives this caster. The radius sets the object's uniform scale. With doTtl on, a
 * countdown in FixedUpdate hands the object to GameManager.DespawnPrefabInstance when it runs out.
 */
using FMODUnity;
using Mirror;
using UnityEngine;
using static Utilities.Utility;

namespace ZALVIFEN
{
    public class InterestEventCaster : MonoBehaviour
    {
        [SerializeField]
        private InterestEventType eventType;

        public InterestEventType EventType { get => eventType; set => eventType = value; }

        [SerializeField]
        private float radius = 1;

        public float Radius
        {
            get => radius;
            set
            {
                radius = value;
                // Scale follows radius, so a radius of 3 gives a local scale of (3, 3, 3) and
                // everything under this transform is sized with it.
                transform.localScale = Vector3.one * radius;
            }
        }

        [SerializeField]
        private bool doTtl = true;

        [SerializeField]
        private float ttl = 0.1f;

        public float Ttl { get => ttl; set => ttl = value; }
        public bool DoTtl { get => doTtl; set => doTtl = value; }

        private uint ownerNetId;
        public uint OwnerNetId { get => ownerNetId; set => ownerNetId = value; }

        private void OnValidate()
        {
            transform.localScale = Vector3.one * Radius;
        }

        private void FixedUpdate()
        {
            if (!doTtl) return;
            // ttl is used up in place and is not restored here; with the default 0.1 and a 0.02 s
            // fixed step, the caster lasts about five steps.
            ttl -= Time.fixedDeltaTime;
            if (ttl <= 0)
            {
                Despawn();
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // The root lookup lets a listener on the top object of a hierarchy hear hits on the
            // colliders of its child objects.
            if (other.TryGetComponent<IInterestEventListener>(out var listener)
                || other.transform.root.TryGetComponent(out listener))
            {
                listener.OnInterestEvent(this);
            }
        }

        public void Despawn()
        {
            DoTtl = true;
            GameManager.DespawnPrefabInstance(gameObject);
        }

        private void OnDrawGizmos()
        {
            // transparent color depending on event type
            switch (eventType)
            {
                case InterestEventType.Vandalized:
                    Gizmos.color = Color.magenta.alpha(0.1f);
                    break;
                default:
                    Gizmos.color = Color.green.alpha(0.1f);
                    break;
            }
            Gizmos.DrawSphere(transform.position, radius);
        }
    }
}
