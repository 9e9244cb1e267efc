/*
 * Raises impact events on network clients when this object hits something hard enough on an
 * allowed layer. Collisions must pass the layer mask, the kinematic and tag checks, a one-second
 * grace window after enabling and an impulse threshold. Triggers use the same filters except the
 * grace window and threshold, and only when they are allowed.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using Utilities;

namespace ZALVIFEN
{
    public class PhysicsCollisionEvent : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField, Min(0f)] private float impactThreshold = 5f;
        [SerializeField] private LayerMask impactLayerMask;
        [SerializeField] private bool allowTriggerEvents;
        [Space(5f)]
        [SerializeField] private UnityEvent OnImpact;

        public Action<Collision> OnImpactAction;
        public Action<Collider> OnTriggerAction;

        private float invulnerableTime = 0f;

        private void Start()
        {
            if (!NetworkClient.active)
            {
                // Handlers re-check NetworkClient.active, because Unity still sends collision and
                // trigger messages to disabled components.
                enabled = false;
            }
        }

        private void OnEnable()
        {
            // Impacts are ignored for one second plus one physics step after enabling.
            invulnerableTime = Time.time + (Time.fixedDeltaTime) + 1f;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!allowTriggerEvents) return;

            if (!NetworkClient.active) return;

            if (!impactLayerMask.MaskContainsLayer(other.gameObject.layer)) return;

            if (other.attachedRigidbody != null && other.attachedRigidbody.isKinematic) return;

            if (other.gameObject.CompareTag("IgnoreCollision")) return;

            OnTriggerAction?.Invoke(other);
        }

        private void OnCollisionEnter(Collision other)
        {
            if (!NetworkClient.active) return;

            if (Time.time < invulnerableTime) return;

            if (!impactLayerMask.MaskContainsLayer(other.gameObject.layer)) return;

            if (other.rigidbody != null && other.rigidbody.isKinematic) return;

            if (other.gameObject.CompareTag("IgnoreCollision")) return;

            // Collision.impulse is the total impulse of the contact, so light touches below the
            // threshold are dropped.
            if (other.impulse.magnitude < impactThreshold) return;

            // The inspector event fires first, then the code action with the collision details.
            OnImpact?.Invoke();
            OnImpactAction?.Invoke(other);
        }
    }
}
