/*
 * Makes a grabbable prop hover and degrade when hit hard, with the server deciding all state
 * changes. On the server, collision impulses move the orb from Floating to Disabled or Broken and
 * switch off its hover. Changing the synced state runs the hook, which sends client RPCs that
 * spawn effects and swap the orb's look. Height keeping runs only on the server, so physics
 * authority stays in one place.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class FloatingOrb : PhysicsPropInteractable
    {
        [SerializeField] private Renderer orbRenderer;
        [SerializeField] private HeightMaintainer heightMaintainer;
        [Header("Impact Settings")]
        [SerializeField] private float breakImpactThreshold = 15f;
        [SerializeField] private float disableImpactThreshold = 8f;
        [SerializeField] private float invulnerabilityTime = 0.5f;

        [Header("Visual Effects")]
        [SerializeField] private GameObject breakVFX;
        [SerializeField] private GameObject disableVFX;
        [SerializeField] private Material disabledMaterial;

        private enum OrbState { Floating, Disabled, Broken }
        /// <summary>
        /// Setting this on the server is the only path to the RPCs, because OnOrbStateChanged sends
        /// them only where isServer is true.
        /// </summary>
        [SyncVar(hook = nameof(OnOrbStateChanged))] private OrbState currentState;

        /// <summary>
        /// The start time of the current invulnerability window; it starts at zero, so the first
        /// hit is handled once Time.time reaches invulnerabilityTime.
        /// </summary>
        private float lastImpactTime = 0;

        protected override void Awake()
        {
            base.Awake();
            if (heightMaintainer == null)
            {
                heightMaintainer = GetComponent<HeightMaintainer>();
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            heightMaintainer.enabled = true;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // A host passes isServer, so its server-side enabling from OnStartServer is kept.
            if (!isServer)
            {
                heightMaintainer.enabled = false;
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (!isServer) return;
            // Hits inside the window are ignored, including any that would have been strong enough
            // to break the orb.
            if (Time.time < lastImpactTime + invulnerabilityTime) return;

            float impactForce = collision.impulse.magnitude;

            // With the default values, an impulse of 10 disables a floating orb, an impulse of 20
            // breaks a floating or disabled orb, and an impulse of 10 on a disabled orb changes
            // nothing.
            if (impactForce >= breakImpactThreshold && currentState != OrbState.Broken) BreakOrb();
            else if (impactForce >= disableImpactThreshold && currentState == OrbState.Floating) DisableOrb();
            
            // Every hit that gets past the window check restarts it, even one too weak to change
            // state.
            lastImpactTime = Time.time;
        }

        [Server]
        private void BreakOrb()
        {
            currentState = OrbState.Broken;
            heightMaintainer.enabled = false;
        }

        [Server]
        private void DisableOrb()
        {
            currentState = OrbState.Disabled;
            heightMaintainer.enabled = false;
        }

        [ClientRpc]
        private void RpcBreakOrb()
        {
            if (breakVFX != null)
            {
                VfxManager.Instance.SpawnVfx(breakVFX, transform.position, transform.rotation);
            }

            if (orbRenderer != null)
            {
                orbRenderer.enabled = false;
            }
            
            // Turns off this component's callbacks on the client; the object and its collider stay
            // active.
            enabled = false;
        }

        [ClientRpc]
        private void RpcDisableOrb()
        {
            if (disableVFX != null)
            {
                VfxManager.Instance.SpawnVfx(disableVFX, transform.position, transform.rotation);
            }

            if (orbRenderer != null && disabledMaterial != null)
            {
                orbRenderer.material = disabledMaterial;
            }
        }

        private void OnOrbStateChanged(OrbState oldState, OrbState newState)
        {

            if (isServer)
            {
                if (newState == OrbState.Broken)
                {
                    RpcBreakOrb();
                }
                else if (newState == OrbState.Disabled)
                {
                    RpcDisableOrb();
                }
            }
        }

        public override void HandleGrab(NetworkIdentity identity)
        {
            if (currentState == OrbState.Broken) return; // Cannot pick up broken orbs, only disabled ones
            base.HandleGrab(identity);
        }

        public override void ReleaseGrab(NetworkIdentity identity)
        {
            base.ReleaseGrab(identity);
            // Disabled orbs can still be carried and used
        }
    }
}
