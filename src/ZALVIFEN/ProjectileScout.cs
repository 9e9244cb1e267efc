using UnityEngine;
using Mirror;

namespace ZALVIFEN
{
    public class ProjectileScout : BaseProjectile
    {
        [Header("Scout Projectile Settings")] 
        [SerializeField] private float pushForce = 10f;

        private void Awake()
        {
            // The caster is not excluded, so this projectile can hit whoever fired it.
            ignoreCaster = false;
        }

        protected override void OnTargetHit(Collider target, Rigidbody targetRigidbody, NetworkIdentity targetIdentity)
        {
            // Ragdoll and push are applied only on the server; clients return early.
            if (!isServer) return;

            // Ragdoll hit pawns
            if (targetIdentity != null && targetIdentity.TryGetComponent<Pawn>(out var pawn))
            {
                if (!pawn.IsDead && pawn.ControllerStateMachine != null)
                {
                    // Server-driven ragdoll (no knockback direction available here)
                    pawn.SvSetRagdoll(Vector3.zero);
                }
            }

            // Apply a small push away from the projectile
            if (targetRigidbody != null)
            {
                // If the target and projectile share a position, normalizing gives a zero vector
                // and no push is applied.
                var pushDir = (target.transform.position - transform.position).normalized;
                targetRigidbody.AddForce(pushDir * pushForce, ForceMode.Impulse);
            }
        }

        [Server]
        protected override void DestroySelf()
        {
            // Play impact VFX at the projectile's position when destroyed by scout
            if (OwnerSpell != null)
            {
                // The impact effect is played before the server destroys the object.
                OwnerSpell.RpcPlayEffect(SpellEffectType.Impact, transform.position, transform.rotation);
            }

            NetworkServer.Destroy(gameObject);
        }
    }
}
