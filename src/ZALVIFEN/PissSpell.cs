/*
 * Casts a non-instant spell that spawns ChanneledStream objects and, after the base deactivation,
 * plays a deactivation particle effect on every client through a ClientRpc.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class PissSpell : SpawnableObjectSpell<ChanneledStream>
    {
        [Header("FX")]
        [SerializeField] private ParticleSystem _deactivateParticles;

        public override bool IsInstantCast => false;

        public override void OnSpellDeactivate()
        {
            base.OnSpellDeactivate();

            RpcOnSpellDeactivate();
        }

        [ClientRpc]
        public void RpcOnSpellDeactivate()
        {
            if (_deactivateParticles != null)
            {
                _deactivateParticles.Play();
            }
        }
    }
}
