/*
 * Places a mine in front of the caster on the server and detonates it when asked. Activation takes
 * a point a fixed distance ahead along the caster's flattened facing and drops a ray onto static
 * or prop layers to find the surface. It spawns the mine there and tells its MineTrigger either to
 * follow a prop's rigidbody or to stay frozen. The trigger is handed this spell and can later call
 * TriggerExplosion, which broadcasts VFX and sound through GameManager and spawns the explosion
 * prefab.
 */
using UnityEngine;
using Mirror;
using FMODUnity;

namespace ZALVIFEN
{
    public class MineSpell : Spell
    {
        [Header("Mine Settings")]
        [Tooltip("Mine prefab to spawn (must have MineTrigger component)")]
        [SerializeField] private NetworkIdentity minePrefab;

        [Header("Explosion Settings")]
        [Tooltip("VFX to spawn when mine explodes")]
        [SerializeField] private GameObject explosionVfxPrefab;
        [Tooltip("Explosion hitbox/effect prefab to spawn")]
        [SerializeField] private NetworkIdentity explosionPrefab;

        [Header("Audio")]
        [Tooltip("Sound to play when mine is placed")]
        [SerializeField] private EventReference placementSfx;
        [Tooltip("Sound to play when mine explodes")]
        [SerializeField] private EventReference explosionSfx;

        [Header("Placement Settings")]
        [Tooltip("Distance in front of the caster to spawn the mine")]
        [SerializeField] private float spawnDistance = 2f;
        [Tooltip("Offset from ground level")]
        [SerializeField] private Vector3 spawnOffset = Vector3.zero;

        [Header("Sticky Behavior")]
        [Tooltip("Layers that cause the mine to stay stationary (Default, Obstacle)")]
        [SerializeField] private LayerMask staticLayers = 1025; // Default (1) + Obstacle (1024)

        [Tooltip("Layers that the mine will parent/follow (Prop layer)")]
        [SerializeField] private LayerMask propLayers = 256; // Prop (8)

        [Tooltip("How far down to raycast to find a surface")]
        [SerializeField] private float groundCheckDistance = 10f;
        [Tooltip("Height offset above the raycast spawn point")]
        [SerializeField] private float raycastStartHeight = 2f;

        public override bool IsInstantCast => true;

        // Expose explosion prefab and sound so MineTrigger can call them on the server
        public GameObject ExplosionVfxPrefab => explosionVfxPrefab;
        public NetworkIdentity ExplosionPrefab => explosionPrefab;
        public EventReference ExplosionSfx => explosionSfx;

        public override void OnSpellActivate()
        {
            base.OnSpellActivate();

            // Mines always spawn with identity rotation, so the caster's facing only affects where
            // the mine lands, not how it is turned.
            Quaternion casterRotation = Quaternion.identity;

            // Spawn mine at the calculated position
            SpawnMine(Vector3.zero, casterRotation);

            // SpawnMine ignores its position argument and casts its own ray, so the sound's
            // position comes from a fresh call to the same calculation. With no caster pawn, that
            // position is the world origin.
            if (!placementSfx.IsNull)
            {
                CalculateSpawnPositionAndSurface(out Vector3 pos, out _, out _);
                RpcPlayPlacementSound(pos);
            }

            // The spell ends within the same activation call, after the mine and the placement
            // sound have been dispatched.
            OnSpellDeactivate();
        }

        /// <summary>
        /// Finds where a mine should land. Example with spawnDistance 2, zero offset and
        /// raycastStartHeight 2: a caster at the origin looking up and forward has its forward
        /// flattened to (0,0,1), giving (0,0,2). The ray starts at (0,2,2) and, with
        /// groundCheckDistance 10, finds surfaces down to y = -8. A miss leaves the mine floating
        /// at (0,0,2).
        /// </summary>
        [Server]
        private void CalculateSpawnPositionAndSurface(out Vector3 position, out RaycastHit hitInfo, out bool hitSomething)
        {
            hitSomething = false;
            hitInfo = new RaycastHit();

            // Without a caster pawn, the outputs report no hit and the world origin.
            if (casterPawn == null)
            {
                position = Vector3.zero;
                return;
            }

            // Get the caster's forward direction (horizontal only)
            Vector3 forward = casterPawn.transform.forward;
            // Dropping the vertical part keeps the mine a fixed horizontal distance away however
            // far the caster looks up or down. If forward points straight up, the zeroed vector
            // normalizes to zero and the mine is placed at the caster's own position.
            forward.y = 0;
            forward.Normalize();

            // Calculate initial spawn position
            Vector3 spawnPos = casterPawn.transform.position + forward * spawnDistance;
            spawnPos += spawnOffset;
            
            // Raycast from above the spawn position to find the surface
            LayerMask combinedMask = staticLayers | propLayers;
            if (Physics.Raycast(
                spawnPos + Vector3.up * raycastStartHeight,
                Vector3.down,
                out hitInfo,
                groundCheckDistance,
                combinedMask))
            {
                hitSomething = true;
                position = hitInfo.point; // Exact impact point
            }
            else
            {
                // No surface found, spawn in the air
                position = spawnPos;
            }
        }

        /// <summary>
        /// Spawns and configures the mine. Initialize, which receives the caster identity and this
        /// spell, runs before the attach or freeze call. A missing prefab or a spawned object
        /// without a MineTrigger leaves no configured mine.
        /// </summary>
        [Server]
        private void SpawnMine(Vector3 position, Quaternion rotation)
        {
            if (minePrefab == null)
            {
                Debug.LogError("[MineSpell] Mine prefab is not assigned!");
                return;
            }

            // Recalculate hit info locally to determine parenting
            CalculateSpawnPositionAndSurface(out Vector3 spawnPos, out RaycastHit hitInfo, out bool hitSomething);

            // Spawn the mine
            GameObject mineObj = GameManager.SpawnNetworkPrefab(minePrefab, spawnPos, rotation, true);

            if (mineObj != null)
            {
                MineTrigger trigger = mineObj.GetComponent<MineTrigger>();
                if (trigger != null)
                {
                    trigger.Initialize(NetworkcasterIdentity, this);

                    if (hitSomething)
                    {
                        // Tests the hit collider's layer bit against the prop mask. For example,
                        // layer 8 gives bit 256, which matches the default prop mask.
                        bool hitProp = (propLayers.value & (1 << hitInfo.collider.gameObject.layer)) != 0;

                        // A prop collider with no attached rigidbody falls through to freezing,
                        // the same as a static surface.
                        if (hitProp && hitInfo.collider.attachedRigidbody != null)
                        {
                            // Sticky behavior: Parent to the prop
                            trigger.AttachToProp(hitInfo.collider.attachedRigidbody.transform, spawnPos);
                        }
                        else
                        {
                            // Hit a static layer: Freeze in place and stay stationary
                            trigger.FreezeInPlace();
                        }
                    }
                    else
                    {
                        // No surface hit (in air), freeze wherever it ended up
                        trigger.FreezeInPlace();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on every client. Each client looks up its own AudioManager and plays nothing if
        /// none is registered.
        /// </summary>
        [ClientRpc]
        private void RpcPlayPlacementSound(Vector3 position)
        {
            if (placementSfx.IsNull) return;
            
            AudioManager audioManager;
            if (Service.Get(out audioManager))
            {
                audioManager.PlayEvent(placementSfx, position);
            }
        }

        /// <summary>
        /// Server entry point for a detonation. VFX is sent as an id from VfxManager and sound as
        /// an id from AudioManager, so clients resolve the assets by id. Each of the three parts is
        /// skipped on its own when its asset or service is missing.
        /// </summary>
        [Server]
        public void TriggerExplosion(Vector3 position, Quaternion rotation)
        {
            // Spawn VFX
            if (explosionVfxPrefab != null && VfxManager.Instance != null)
            {
                GameManager.Instance.RpcSpawnVfx(VfxManager.Instance.GetVfxId(explosionVfxPrefab), position);
            }

            // Play explosion sound on all clients
            if (!explosionSfx.IsNull && Service.Get(out AudioManager audioManager))
            {
                int eventId = audioManager.GetEventId(explosionSfx);
                GameManager.Instance.RpcPlaySfxEvent(eventId, position);
            }

            // Spawn Explosion (hitbox/effect)
            if (explosionPrefab != null)
            {
                GameManager.SpawnNetworkPrefab(explosionPrefab, position, rotation, true);
            }
        }

        /// <summary>
        /// Casting requires no cooldown, an initialized spell, a caster identity, enough charges
        /// unless charges are infinite, and a living caster pawn. Example: chargePerCast 2 with 1
        /// current charge returns false.
        /// </summary>
        public override bool CanCast()
        {
            if (IsOnCooldown || !isInitialized || NetworkcasterIdentity == null)
                return false;

            if (!HasInfiniteCharges)
            {
                int requiredCharges = spellData.chargePerCast;
                if (currentCharges < requiredCharges)
                {
                    return false;
                }
            }

            if (casterPawn == null || casterPawn.IsDead)
                return false;

            return true;
        }
    }
}
