/*
 * A toggleable fire aura that the server runs as a damage-over-time loop. A cast while the spell
 * is active ends it. Otherwise the spell spends charges, resets its timers, tells clients to
 * attach the lasting VFX and runs the first tick at once. On the server, FixedUpdate advances the
 * elapsed and tick timers and runs one tick per interval; each tick spawns a networked hitbox
 * around the caster and hurts the caster. The spell ends on recast, when the duration runs out or
 * when the caster is missing or dead.
 */
using Mirror;
using UnityEngine;
using FMODUnity;

namespace ZALVIFEN
{
    public class FireSelfSpell : Spell
    {
        [Header("Fire Self Settings")]
        [Tooltip("Total duration of the spell effect")]
        [SerializeField] private float duration = 5f;

        [Tooltip("Time between each tick (hitbox spawn)")]
        [SerializeField] private float tickInterval = 1f;

        [Tooltip("Self-damage dealt to the caster per tick")]
        [SerializeField] private int selfDamagePerTick = 5;

        [Tooltip("Damage dealt by the hitbox to others")]
        [SerializeField] private int hitboxDamage = 15;

        [Tooltip("Push force applied by hitbox")]
        [SerializeField] private float hitboxPushForce = 5f;

        [Tooltip("How long the hitbox stays active")]
        [SerializeField] private float hitboxTTL = 0.5f;

        [Tooltip("How long the VFX lasts")]
        [SerializeField] private float vfxDuration = 1f;

        [Tooltip("Time after spell ends before destroying duration VFX")]
        [SerializeField] private float durationVFXDestroyDelay = 2f;

        [Header("Offset Settings")]
        [Tooltip("Position offset for hitbox/VFX spawn (relative to caster)")]
        [SerializeField] private Vector3 spawnOffset = Vector3.zero;

        [Header("Hitbox Settings")]
        [Tooltip("Hitbox prefab to spawn at caster position")]
        [SerializeField]
        private GameObject hitboxPrefab;

        [Header("Visual Effects")]
        [Tooltip("VFX to spawn at caster position each tick")]
        [SerializeField]
        private GameObject tickVFX;

        [Tooltip("VFX that follows the player for the duration (must have ParticleSystem)")]
        [SerializeField]
        private GameObject durationVFX;
        [Tooltip("VFX that follows the player for the duration (must have ParticleSystem)")]
        
        [SerializeField]
        private GameObject durationLightVFX;

        [Header("Audio")]
        [Tooltip("Sound to play on each fire tick")]
        [SerializeField]
        private EventReference fireTickEvent;

        // --- State ---
        private float elapsedTime;
        private float timeSinceLastTick;
        private bool spellActive;
        private GameObject activeDurationVFX;
        private GameObject activeDurationLightVFX;

        public override bool IsInstantCast => true;

        [Server]
        public override void CastSpell()
        {
            // Recasting works as an off switch; CanCast returns true for an active spell, so
            // stopping needs no charges and ignores cooldown.
            if (spellActive)
            {
                // End spell early if already active
                EndSpell();
                return;
            }

            if (!CanCast()) return;

            StartSpell();
        }

        [Server]
        private void StartSpell()
        {
            if (!HasInfiniteCharges)
            {
                int cost = spellData.chargePerCast;
                // The clamp keeps charges from going negative, which matters when ForceStartSpell
                // starts the spell without the charge check in CanCast.
                int newCharges = Mathf.Max(0, currentCharges - cost);
                SetCurrentCharges(newCharges);
            }

            spellActive = true;
            elapsedTime = 0f;
            timeSinceLastTick = 0f;

            // Spawn duration VFX if configured
            if (durationVFX != null)
            {
                RpcSpawnDurationVFX();
            }

            // Visual effect on start
            GetSpawnPositionRotation(out Vector3 spawnPos, out Quaternion spawnRot);
            RpcPlayEffect(SpellEffectType.Cast, spawnPos, spawnRot);

            // Perform first tick immediately
            PerformTick();
            // The next tick therefore comes one full tickInterval after the start.
            timeSinceLastTick = 0f;
        }

        [Server]
        public void ForceStartSpell()
        {
            if (spellActive) return;
            StartSpell();
        }

        [Server]
        private void EndSpell()
        {
            if (!spellActive) return;

            spellActive = false;

            // Stop duration VFX
            RpcDestroyDurationVFX();

            // lastCastTime is stamped when the effect ends, not when it starts.
            lastCastTime = NetworkTime.time;

            // Regeneration is re-based here, taking a snapshot of the current charges and the
            // time, only when charges are below the maximum.
            if (!HasInfiniteCharges && IsRegenerationEnabled && currentCharges < MaxCharges)
            {
                regenerationStartTime = NetworkTime.time;
                chargesAtRegenStart = currentCharges;
            }

            SvUpdateOwnerState();
        }

        public override bool CanCast()
        {
            if (spellActive) return true; // Can always stop the spell

            if (IsOnCooldown || !isInitialized || casterIdentity == null) return false;

            if (!HasInfiniteCharges)
            {
                int chargeCost = spellData.chargePerCast;
                if (currentCharges < chargeCost) return false;
            }

            if (casterPawn == null || casterPawn.IsDead) return false;

            return true;
        }

        private void FixedUpdate()
        {
            if (!isServer || !spellActive) return;

            // Both timers only advance on the server. With the defaults (5 s duration, 1 s
            // interval), ticks run at about 0, 1, 2, 3 and 4 s. At about 5 s the duration check
            // comes first and ends the spell before a sixth tick.
            elapsedTime += Time.fixedDeltaTime;
            timeSinceLastTick += Time.fixedDeltaTime;

            // Check if duration expired
            if (elapsedTime >= duration)
            {
                EndSpell();
                return;
            }

            // Perform tick logic
            if (timeSinceLastTick >= tickInterval)
            {
                PerformTick();
                // Subtracting instead of zeroing carries the leftover time forward, so ticks do
                // not drift late. Only one tick runs per FixedUpdate, so an interval shorter than
                // the fixed step cannot keep up.
                timeSinceLastTick -= tickInterval;
            }
        }

        [Server]
        private void PerformTick()
        {
            // Ends the aura as soon as the caster is missing or dead, so no hitbox or self-damage
            // follows.
            if (casterPawn == null || casterPawn.IsDead)
            {
                EndSpell();
                return;
            }

            // Spawn hitbox at caster position with offset
            if (hitboxPrefab != null)
            {
                Vector3 spawnPos = casterPawn.transform.position + spawnOffset;
                Quaternion spawnRot = casterPawn.transform.rotation;

                // The hitbox is skipped when no prefab is set, but the self-damage below still
                // applies.
                ApplyTickDamage(spawnPos, spawnRot);
            }

            // Apply self-damage to the caster
            if (selfDamagePerTick > 0 && casterPawn.Hurtbox != null)
            {
                // The caster is hurt directly through its Hurtbox with zero push and a null
                // source, rather than by the aura's own hitbox.
                casterPawn.Hurtbox.OnHit(selfDamagePerTick, 0, Vector3.zero, null);
            }
        }
        

        [Server]
        private void ApplyTickDamage(Vector3 position, Quaternion rotation)
        {
            // Instantiate and spawn the hitbox prefab
            GameObject spawnedHitbox = GameObject.Instantiate(hitboxPrefab, position, rotation);

            // Configure the hitbox component
            if (spawnedHitbox.TryGetComponent<HitboxBase>(out var hitboxComponent))
            {
                hitboxComponent.doTtl = true;
                hitboxComponent.ttl = hitboxTTL;
                hitboxComponent.damage = hitboxDamage;
                hitboxComponent.pushForce = hitboxPushForce;
                hitboxComponent.owner = casterIdentity;
                // The caster is excluded here because the self-damage per tick is applied on its
                // own in PerformTick.
                hitboxComponent.allowSelfHit = false; // Don't hurt the caster with their own hitbox
            }
            else
            {
                Debug.LogWarning($"FireSelfSpell: {spellData.spellName} - hitboxPrefab doesn't have a HitboxBase component!");
            }

            NetworkServer.Spawn(spawnedHitbox);

            // Visual effect on each tick
            RpcOnTickFX(position, rotation);
        }

        [ClientRpc]
        private void RpcOnTickFX(Vector3 position, Quaternion rotation)
        {
            // Spawn tick VFX
            if (tickVFX != null && VfxManager.Instance != null)
            {
                // Each tick's VFX is handed to the VfxManager with a lifetime of vfxDuration;
                // clients without a manager skip it.
                VfxManager.Instance.SpawnVfx(tickVFX, position, rotation, null, vfxDuration);
            }

            // Play audio
            if (!fireTickEvent.IsNull && Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(fireTickEvent, position);
            }
        }

        [ClientRpc]
        private void RpcSpawnDurationVFX()
        {
            // Spawn persistent VFX that follows the player (parented)
            if (durationVFX != null && casterPawn != null)
            {
                Vector3 spawnPos = casterPawn.transform.position;
                activeDurationVFX = Instantiate(durationVFX, spawnPos, casterPawn.transform.rotation);
                activeDurationVFX.transform.SetParent(casterPawn.transform);
            }

            if (durationLightVFX != null && casterPawn != null)
            {
                Vector3 spawnPos = casterPawn.transform.position;
                activeDurationLightVFX = Instantiate(durationLightVFX, spawnPos, casterPawn.transform.rotation);
                activeDurationLightVFX.transform.SetParent(casterPawn.transform);
            }
        }

        [ClientRpc]
        private void RpcDestroyDurationVFX()
        {
            if (activeDurationVFX != null)
            {
                // Stop emission on all ParticleSystems
                var particleSystems = activeDurationVFX.GetComponentsInChildren<ParticleSystem>();
                foreach (var ps in particleSystems)
                {
                    ps.Stop();
                }

                Destroy(activeDurationVFX, durationVFXDestroyDelay);
                activeDurationVFX = null;
            }
            
            if (activeDurationLightVFX != null)
            {
                // The light effect is removed at once, with no fade delay.
                Destroy(activeDurationLightVFX);
            }
        }
    }
}
