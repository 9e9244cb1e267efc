/*
 * Revives dead Pawns that enter this trigger, on the server only, optionally capped at maxRevives,
 * and optionally removes itself after ttl seconds of fixed updates. Removal first asks clients to
 * unparent detachVfx, then destroys the networked object.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
	public class HitboxRevive : NetworkBehaviour
	{
		#region Inspector

		[Header("Settings")]
		[Tooltip("If true, the hitbox will be destroyed after ttl duration.")]
		[SerializeField]
		public bool doTtl = false;

		[SerializeField, Min(0)]
		public float ttl = 0;

		[Tooltip("If true, the hitbox direction will be its transform forward. Else, it will be the direction from the hitbox to the target.")]
		[SerializeField, SyncVar]
		public bool isDirectional = false;

		[Header("References")]
		[SerializeField]
		private Transform detachVfx = null;

		[Header("Revive Settings")]
		[SerializeField, Min(1)]
		public int maxRevives = 1;

		[SerializeField]
		public bool doMaxRevives = false;

		#endregion

		#region Fields

		private float ttlTimer = 0;
		private int currentRevives = 0;

		#endregion

		#region Methods

		#region Collisions

		public void OnTriggerEnter(Collider other)
		{
			if (!isServer)
			{
				return;
			}

			// With doMaxRevives off, maxRevives is ignored and revives are unlimited;
			// currentRevives only counts actual revives, not living Pawns that enter.
			if (doMaxRevives && currentRevives >= maxRevives)
			{
				return;
			}

			if (other.TryGetComponent(out Pawn pawn))
			{
				if (pawn.IsDead)
				{
					pawn.Hurtbox.SvDoRevive();
					currentRevives++;
				}
			}
		}

		#endregion

		#region Lifecycle

		private void FixedUpdate()
		{
			if (isServer)
			{
				if (doTtl)
				{
					ttlTimer += Time.fixedDeltaTime;

					// A ttl of 0 destroys the hitbox on the first server fixed step.
					if (ttlTimer >= ttl)
					{
						DestroyHitbox();
					}
				}
			}
		}

		#endregion

		#region Destruction

		public void DestroyHitbox()
		{
			// detachVfx is unparented before NetworkServer.Destroy, so as a root object it is not
			// destroyed along with this hitbox.
			RpcOnDestroy();
			if (isClient)
			{
				ClOnDestroy();
			}

			NetworkServer.Destroy(gameObject);
		}

		[ClientRpc]
		private void RpcOnDestroy()
		{
			ClOnDestroy();
		}

		[Client]
		private void ClOnDestroy()
		{
			if (detachVfx != null)
			{
				detachVfx.parent = null;
			}
		}
		#endregion
		#endregion
	}
}
