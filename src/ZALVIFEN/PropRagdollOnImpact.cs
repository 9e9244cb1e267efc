/*
 * Ragdolls a player whose non-trigger collider hits this prop, but only on the server and only
 * while the component is enabled. After ttl seconds FixedUpdate disables it, unless ttl is 0.
 * During the first noImpactThresholdDuration seconds any contact counts; afterwards the relative
 * speed must exceed impactThreshold, unless that is 0. A hit also tells every client to play the
 * impact sound.
 */
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class PropRagdollOnImpact : NetworkBehaviour
    {
        [SerializeField] [Min(0)] private float impactThreshold = 10f;
        [Tooltip("Enabled during this time. If 0, will never disable.")]
        [SerializeField] [Min(0)] private float ttl = 1f;
        [Tooltip("No impact threshold duration since start. If 0, does nothing.")]
        [SerializeField] [Min(0)] private float noImpactThresholdDuration = 1f;
        [SerializeField] private EventReference impactEvent;

        private float startTime;
        
        private void Start()
        {
            if (!isServer)
            {
                // Clients never run this logic; only the server's startTime is set.
                enabled = false;
                return;
            }
            
            startTime = Time.time;
        }

        private void FixedUpdate()
        {
            if (!isServer)
            {
                return;
            }

            // Example: with ttl 1 and a start at 5 s, the component disables itself at the first
            // physics step at or after 6 s.
            if (ttl == 0f || Time.time < startTime + ttl)
            {
                return;
            }

            enabled = false;
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Unity still delivers collision messages to disabled components, so this check is
            // what ends the active window.
            if (!enabled)
            {
                return;
            }
            
            if (!isServer)
            {
                return;
            }

            if (collision.collider.isTrigger)
            {
                return;
            }

            if (!collision.collider.TryGetComponent(out Pawn pawn))
            {
                return;
            }
            
            // ignore threshold duration
            if (noImpactThresholdDuration != 0f && Time.time < startTime + noImpactThresholdDuration)
            {
                
            }
            else if (impactThreshold != 0f && collision.relativeVelocity.magnitude <= impactThreshold)
            {
                // After the grace period, with a threshold of 10, an impact at 8 units/s is
                // ignored and one at 12 units/s ragdolls.
                return;
            }
            
            // Called with the default value of its argument.
            pawn.SvSetRagdoll(default);

            if (!impactEvent.IsNull)
            {
                // The RPC is sent only when an event is assigned.
                RpcPlayImpactEvent();
            }
        }
        
        [ClientRpc]
        private void RpcPlayImpactEvent()
        {
            // If no AudioManager service is registered on a client, that client plays no sound.
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(impactEvent, transform.position, 1f, true, null, true);
            }
        }
    }
}
