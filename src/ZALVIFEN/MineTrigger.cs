using Mirror;
using FMODUnity;
using UnityEngine;
using FMOD.Studio;

namespace ZALVIFEN
{
	/// <summary>
	/// Mine trigger that detects nearby objects and triggers explosion effects.
	/// </summary>
	public class MineTrigger : NetworkBehaviour, IStreamInteractable<NetworkIdentity>
	{
		#region Inspector

		[Header("Trigger Settings")]
		[Tooltip("Time after spawning before the mine is armed (prevents self-triggering)")]
		[SerializeField]
		private float armDelay = 0.5f;

		[Tooltip("Layers that can trigger the mine explosion")]
		[SerializeField]
		private LayerMask triggerLayers = ~0;

		[Header("Sticky Behavior")]
		[Tooltip("FollowTransformAndRotation component for following props")]
		[SerializeField]
		private FollowTransformAndRotation followTransform;

		[Header("Visual Feedback")]
		[Tooltip("Optional: Renderer to change color when armed")]
		[SerializeField]
		private Renderer armedIndicator;

		[Tooltip("Color when armed")]
		[SerializeField]
		private Color armedColor = Color.red;

		[Tooltip("Color when not armed")]
		[SerializeField]
		private Color unarmedColor = Color.green;

		[Header("Settings")]
		[Tooltip("Destroy the mine after exploding")]
		[SerializeField]
		private bool destroyOnExplode = true;

		[Tooltip("Radius to trigger other mines in a chain reaction")]
		[SerializeField]
		private float explosionRadius = 3.5f;

		[Tooltip("Time to live - mine will timeout and destroy after this duration")]
		[SerializeField, Min(0)]
		private float ttl = 30f;

		[Header("Timeout")]
		[Tooltip("VFX to spawn when mine times out (before it hasn't exploded)")]
		[SerializeField]
		private GameObject timeoutVfx;

		[Header("SFX Events")]
		[Tooltip("SFX event to play when the mine spawns")]
		[SerializeField]
		private EventReference spawnSfx;

		[Tooltip("SFX event to loop while the mine is active (armed)")]
		[SerializeField]
		private EventReference loopSfx;

		[Tooltip("SFX event to play when the mine explodes")]
		[SerializeField]
		private EventReference explosionSfx;

		#endregion

		#region Fields

		private NetworkIdentity ownerIdentity;
		private MineSpell ownerSpell;
		private float spawnTime;
		private bool isArmed;
		private bool hasExploded;
		private bool isFrozen;
		private bool hasTimedOut;
		private Transform attachedProp;
		private EventInstance loopSfxInstance;

		#endregion

		#region Lifecycle

		private void Awake()
		{
			if (followTransform == null)
			{
				followTransform = GetComponent<FollowTransformAndRotation>();
			}
		}

		private void Start()
		{
			// Arming and ttl are both timed from spawnTime, which Initialize also sets; whichever
			// of the two runs last decides the start.
			spawnTime = Time.time;
			UpdateArmedIndicator();

			// Play spawn sound effect
			if (isServer && !spawnSfx.IsNull && Service.Get<AudioManager>(out AudioManager audioManager))
			{
				int sfxEventId = audioManager.GetEventId(spawnSfx);
				// -1 means the event is not registered with the AudioManager, so nothing is sent.
				if (sfxEventId != -1)
				{
					GameManager.Instance.RpcPlaySfxEvent(sfxEventId, transform.position);
				}
			}
		}

		public void Initialize(NetworkIdentity owner, MineSpell spell)
		{
			ownerIdentity = owner;
			ownerSpell = spell;
			spawnTime = Time.time;
		}

		public bool Enabled => true;

		/// <summary>
		/// Only the server detonates; the armed state is not checked, so a stream can set off a
		/// mine before armDelay has passed.
		/// </summary>
		public void OnStreamHit(NetworkIdentity casterIdentity, RaycastHit hit, ChanneledStreamView streamVFX)
		{
			if (isServer)
			{
				Explode();
			}
		}

		/// <summary>
		/// Freeze the mine in place so it can't be picked up or moved
		/// </summary>
		public void FreezeInPlace()
		{
			isFrozen = true;

			// Disable follow transform so mine stays in current position
			if (followTransform != null)
			{
				followTransform.Target = null;
				followTransform.enabled = false;
			}

			RpcSetFrozen(true);
		}

		/// <summary>
		/// Attach the mine to a prop so it moves with the prop
		/// </summary>
		public void AttachToProp(Transform propTransform, Vector3 minePosition)
		{
			attachedProp = propTransform;
			isFrozen = false; // Allow it to follow the prop

			// Blacklisted before parenting so the prop's own colliders never count as a trigger.
			BlacklistPropColliders(propTransform);

			// Keep the mine at its current world position and let it move with the prop
			transform.SetParent(propTransform, true); // Use worldPositionStays = true to preserve world position

			// Disable FollowTransformAndRotation so it doesn't fight with the parent constraint
			if (followTransform != null)
			{
				followTransform.Target = null;
				followTransform.enabled = false;
			}

			// Notify clients about the attachment
			if (propTransform.TryGetComponent<NetworkIdentity>(out NetworkIdentity propIdentity))
			{
				RpcAttachToProp(propIdentity);
			}
		}

		[ClientRpc]
		private void RpcSetFrozen(bool frozen)
		{
			isFrozen = frozen;
			if (followTransform != null && frozen)
			{
				followTransform.Target = null;
				followTransform.enabled = false;
			}
		}

		[ClientRpc]
		private void RpcAttachToProp(NetworkIdentity propNetId)
		{
			// The prop identity can arrive null on a client, in which case the attach is skipped
			// there.
			if (propNetId == null) return;

			attachedProp = propNetId.transform;

			BlacklistPropColliders(propNetId.transform);

			// Keep the mine at its current world position and let it move with the prop
			transform.SetParent(propNetId.transform, true); // Use worldPositionStays = true to preserve world position

			// Disable FollowTransformAndRotation so it doesn't fight with the parent constraint
			if (followTransform != null)
			{
				followTransform.Target = null;
				followTransform.enabled = false;
			}
		}

		private void FixedUpdate()
		{
			if (!isServer || hasExploded) return;

			// Check if attached prop is destroyed
			if (!ReferenceEquals(attachedProp, null) && attachedProp == null)
			{
				// Prop was destroyed, explode at current position
				Explode();
				return;
			}

			// Check if mine should be armed
			if (!isArmed && Time.time >= spawnTime + armDelay)
			{
				isArmed = true;
				RpcSetArmed(true);
			}

			// Check timeout
			if (ttl > 0 && Time.time >= spawnTime + ttl)
			{
				Timeout();
				return;
			}
		}

		private void OnTriggerEnter(Collider other)
		{
			// Clients never detonate; only the server reacts to contacts.
			if (!isServer || !isArmed || hasExploded) return;

			// Ignore triggers (colliders marked as trigger)
			if (other.isTrigger)
			{
				return;
			}

			// If the attached prop has child colliders, ignore those specific colliders
			if (blacklistedColliders.Contains(other))
			{
				return;
			}

			// Check layer mask
			if ((triggerLayers.value & (1 << other.gameObject.layer)) == 0)
			{
				return;
			}

			Debug.Log("MineTrigger: OnTriggerEnter: " + other.gameObject.name);
			Explode();
		}

		/// <summary>
		/// Holds only the current prop's colliders; each attach replaces the set.
		/// </summary>
		private System.Collections.Generic.HashSet<Collider> blacklistedColliders = new System.Collections.Generic.HashSet<Collider>();

		private void BlacklistPropColliders(Transform propTransform)
		{
			blacklistedColliders.Clear();
			// Inactive colliders are included so ones enabled later are still ignored.
			foreach (var col in propTransform.GetComponentsInChildren<Collider>(includeInactive: true))
			{
				blacklistedColliders.Add(col);
			}
		}
		#endregion

		#region Explosion

		[Server]
		public void Explode()
		{
			// Set before the chain reaction so a neighbour that reaches back to this mine in
			// TriggerNearbyMines returns at once instead of recursing forever.
			if (hasExploded) return;

			hasExploded = true;

			// Store position before destroying
			Vector3 explosionPosition = transform.position;
			Quaternion explosionRotation = transform.rotation;

			// Play explosion sound effect (center)
			if (!explosionSfx.IsNull && Service.Get<AudioManager>(out AudioManager audioManager))
			{
				int sfxEventId = audioManager.GetEventId(explosionSfx);
				if (sfxEventId != -1)
				{
					GameManager.Instance.RpcPlaySfxEvent(sfxEventId, explosionPosition);
				}
			}

			// Trigger other mines in the radius
			TriggerNearbyMines(explosionPosition);

			// Trigger explosion on owner spell so it can handle hitbox, portal, and cleanup
			if (ownerSpell != null)
			{
				ownerSpell.TriggerExplosion(explosionPosition, explosionRotation);
			}
			else
			{
				Debug.LogWarning("[MineTrigger] Owner spell reference lost, explosion may not spawn properly");
			}

			// Notify clients (but don't spawn effect, spell handles it)
			RpcOnExplode(explosionPosition);

			// When kept alive, hasExploded stays true, so FixedUpdate, OnTriggerEnter and later
			// Explode calls all do nothing.
			if (destroyOnExplode)
			{
				NetworkServer.Destroy(gameObject);
			}
		}

		[Server]
		private void TriggerNearbyMines(Vector3 explosionPosition)
		{
			// Find all MineTrigger components in the explosion radius
			Collider[] colliders = Physics.OverlapSphere(explosionPosition, explosionRadius);

			foreach (Collider col in colliders)
			{
				// Skip self
				if (col.gameObject == gameObject) continue;

				// Check if it's another MineTrigger
				MineTrigger otherMine = col.GetComponentInParent<MineTrigger>();
				// GetComponentInParent also finds mines hit through child colliders; the != this
				// check catches this mine's own child colliders. Detonation is recursive and depth
				// first across the whole chain.
				if (otherMine != null && otherMine != this && !otherMine.hasExploded)
				{
					// Trigger the other mine
					otherMine.Explode();
				}
			}
		}

		[ClientRpc]
		private void RpcOnExplode(Vector3 position)
		{
		}

		#endregion

		#region Timeout and Destroy

		/// <summary>
		/// A timeout never reaches the owner spell, so no explosion hitbox is produced, only the
		/// VFX and the destroy.
		/// </summary>
		private void Timeout()
		{
			// Prevent multiple calls
			if (hasExploded || hasTimedOut || !isServer) return;
			hasTimedOut = true;

			// Spawn timeout VFX on all clients
			if (timeoutVfx != null)
			{
				int vfxId = VfxManager.Instance.GetVfxId(timeoutVfx);
				if (vfxId != -1)
				{
					// Server-side call needs to be routed through GameManager's RPC so all clients see it
					GameManager.Instance.RpcSpawnVfx(vfxId, transform.position);
				}
			}

			NetworkServer.Destroy(gameObject);
		}

		[ClientRpc]
		private void RpcSetArmed(bool armed)
		{
			isArmed = armed;
			UpdateArmedIndicator();

			// Sync loop SFX based on armed state
			if (armed)
			{
				StartLoopSfx();
			}
			else
			{
				StopLoopSfx();
			}
		}

		private void UpdateArmedIndicator()
		{
			if (armedIndicator != null)
			{
				// Renderer.material gives this renderer its own material copy, so other mines
				// sharing it keep their colour.
				armedIndicator.material.color = isArmed ? armedColor : unarmedColor;
			}
		}

		private void StartLoopSfx()
		{
			if (loopSfx.IsNull) return;
			// Any running loop is stopped first so arming again never leaves two instances
			// playing.
			StopLoopSfx();

			if (Service.Get<AudioManager>(out AudioManager audioManager))
			{
				// Only creates if not already valid
				if (!loopSfxInstance.isValid())
				{
					loopSfxInstance = audioManager.PlayLoopingEvent(loopSfx, transform.position, 1f, true, transform, true);
				}
			}
		}

		private void StopLoopSfx()
		{
			if (loopSfxInstance.isValid())
			{
				loopSfxInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				loopSfxInstance.release();
				// Clearing the handle makes isValid false, which StartLoopSfx relies on to create
				// a new instance.
				loopSfxInstance.clearHandle();
			}
		}

		private void OnDestroy()
		{
			// Also runs when the destroy reaches clients, so the looping sound never outlives the
			// mine.
			StopLoopSfx();
		}
		#endregion
	}
}
