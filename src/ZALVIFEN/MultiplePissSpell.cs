/*
 * Casts a channeled spell that spawns several ChanneledStream objects on the server, fanned out
 * from one base pose, and ties its cost and lifetime to a linked PissSpell. Activation sends cast
 * data and a scaled charge-cost interval to the parent. Deactivation restores the parent's
 * interval, deactivates the parent and plays particles on clients. CanCast needs both the parent
 * and this spell idle, off cooldown, with a caster and enough charges, and Update stops the cast
 * once the parent runs dry. Spawning may first wait spellData.spawnDelay, then gives each stream
 * its own yaw and records each initialized stream in activeSpawnedObjects.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class MultiplePissSpell : SpawnableObjectSpell<ChanneledStream>
    {
        [Header("Parent Spell")]
        [SerializeField] private PissSpell parentSpell; // Reference to the PissSpell component
    
        [Header("Multiple Stream Settings")]
        [SerializeField] private GameObject multiplePissSpellObj; // Assign a unique prefab for this spell!
        /// <summary>
        /// Zero or less makes SpawnMultipleStreams log a warning and spawn nothing.
        /// </summary>
        [SerializeField] private int numberOfStreams = 3; // Number of streams to spawn
        /// <summary>
        /// Ignored when useCircularDistribution is set; otherwise the streams span this angle from
        /// edge to edge.
        /// </summary>
        [SerializeField] private float spreadAngle = 30f; // Angle in degrees to spread the streams
        [SerializeField] private float parentSpellCostModifier = 1f; // Multiplier for parent spell charge cost when casting this spell
        [SerializeField] private bool useCircularDistribution = false; // If true, streams are distributed around the full circle
        [SerializeField] private bool useHeadBonePosition = false; // If true, uses the head bone position of the caster instead of the spell's spawn position

        [Header("FX")]
        [SerializeField] private ParticleSystem _deactivateParticles;

        public override bool IsInstantCast => false;

        private void Start()
        {
            if (useHeadBonePosition)
            {
                // OverrideSecret is set from this flag only here at Start.
                OverrideSecret = true;
            }
        }

        public override void OnSpellActivate()
        {
            base.OnSpellActivate();

            if (parentSpell != null)
            {
                // The parent is prepared before its charge interval is overridden.
                parentSpell.SetCastData();

                // With an interval of 0.5 and a modifier of 2, the parent gets 0.25, so it is
                // charged twice as often.
                float parentSpellCostModifiedInterval = spellData.chargeCostUpdateInterval / parentSpellCostModifier;
                parentSpell.SetChargeCostUpdateIntervalOverride(parentSpellCostModifiedInterval);
            }
        }

        public override void OnSpellDeactivate()
        {
            base.OnSpellDeactivate();

            if (parentSpell != null)
            {
                // The override is cleared before the parent is deactivated, so the parent goes
                // back to its own interval.
                parentSpell.ResetChargeCostUpdateIntervalOverride();
                parentSpell.OnSpellDeactivate();
            }

            // Runs after the server-side teardown so each client plays the deactivation particles.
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

        public override bool CanCast()
        {
            // Check if the parent spell can cast
            if (parentSpell != null) 
            {
                // This spell drives the parent, so a casting or cooling-down parent, or one with
                // no caster, blocks it.
                if (parentSpell.IsCasting || parentSpell.IsOnCooldown || parentSpell.CasterIdentity == null)
                    return false;

                // Check if parent spell has enough charges
                if (!parentSpell.HasInfiniteCharges && parentSpell.CurrentCharges <= 0)
                    return false;
            }

            // Standard initial checks
            if (isCasting || IsOnCooldown || !isInitialized || NetworkcasterIdentity == null)
                return false;
                

            // Charges must cover the one-time cost and, when there is a per-second drain, at least
            // one second of it. For example, with 5 charges, a cost of 3 and a drain of 6, the
            // second check fails.
            if (!HasInfiniteCharges)
            {
                int initialCost = spellData.chargePerCast;
                int ongoingCostAmount = spellData.chargeCostPerSecondCast;

                if (currentCharges < initialCost)
                    return false;

                if (ongoingCostAmount > 0 && currentCharges < ongoingCostAmount)
                    return false;
            }

            return true;
        }

        public override void Update()
        {
            base.Update();

            // Only the server ends the cast, and a parent with no charges left ends it even if
            // this spell still has charges of its own.
            if (isServer && isCasting)
            {
                // Check if parent spell has run out of charges
                if (parentSpell != null && 
                    !parentSpell.HasInfiniteCharges && 
                    parentSpell.CurrentCharges <= 0)
                {
                    StopSpell();
                }
            }
        }

        [Server]
        protected override void SpawnObject()
        {
            // Only the SpellData prefab is checked here, while the streams themselves are created
            // from multiplePissSpellObj.
            if (spellData.objectToSpawnPrefab == null)
            {
                Debug.LogError($"[{GetType().Name}] Prefab is not assigned in SpellData!");
                return;
            }

            // Cleared before spawning so the list holds only this cast's streams.
            activeSpawnedObjects.Clear();

            if (spellData.spawnDelay > 0f)
            {
                StartCoroutine(DelayedSpawnMultipleStreams());
            }
            else
            {
                GetSpawnPositionRotation(out var spawnPosition, out var spawnRotation);
                SpawnMultipleStreams(spawnPosition, spawnRotation);
            }
        }

        [Server]
        private IEnumerator DelayedSpawnMultipleStreams()
        {
            yield return new WaitForSeconds(spellData.spawnDelay);

            // The pose is read after the wait, so it reflects the moment of spawning rather than
            // the moment of casting.
            GetSpawnPositionRotation(out var spawnPosition, out var spawnRotation);
            SpawnMultipleStreams(spawnPosition, spawnRotation);
        }

        [Server]
        private void SpawnMultipleStreams(Vector3 basePosition, Quaternion baseRotation)
        {
            if (numberOfStreams <= 0)
            {
                Debug.LogWarning($"[{nameof(MultiplePissSpell)}] numberOfStreams must be greater than 0!");
                return;
            }

            // The head bone replaces the base position only when the caster has a Pawn with a view
            // and a head bone; otherwise the passed position is kept.
            if (useHeadBonePosition && NetworkcasterIdentity.TryGetComponent<Pawn>(out var pawn) && pawn.View != null && pawn.HeadBone != null)
            {
                basePosition = pawn.HeadBone.position + (Vector3.up * .2f); // Offset up a bit
            }

            // Play spawn effect
            RpcPlayEffect(SpellEffectType.Spawn, basePosition, baseRotation);

            // Calculate angle step
            float angleStep;
            float startAngle;
            
            if (useCircularDistribution)
            {
                // Full circle distribution
                angleStep = 360f / numberOfStreams;
                // With 4 streams the step is 90, giving yaws of 0, 90, 180 and 270.
                startAngle = 0f;
            }
            else
            {
                // Forward spread distribution
                float halfSpread = spreadAngle * 0.5f;
                // A spreadAngle of 30 with 3 streams gives a step of 15 and yaws of -15, 0 and 15.
                // A single stream gets a step of 0, which avoids dividing by zero.
                angleStep = (numberOfStreams > 1) ? (spreadAngle / (numberOfStreams - 1)) : 0f;
                startAngle = -halfSpread; // Start at the leftmost position
            }

            for (int i = 0; i < numberOfStreams; i++)
            {
                // Calculate rotation for this stream
                Quaternion localRotOffset = Quaternion.AngleAxis(startAngle + (angleStep * i), Vector3.up);
                // The yaw is applied in the base rotation's local frame, around its up axis.
                Quaternion spawnRotation = baseRotation * localRotOffset;

                GameObject prefabToUse = multiplePissSpellObj;
                // The prefab is checked on each pass, so every stream logs its own warning and
                // none of them spawns.
                if (prefabToUse == null)
                {
                    Debug.LogWarning($"[{GetType().Name}] Prefab for stream {i} is null!");
                    continue;
                }

                GameObject instance = Instantiate(prefabToUse, basePosition, spawnRotation);
                ChanneledStream streamController = instance.GetComponent<ChanneledStream>();

                if (streamController == null)
                {
                    Debug.LogWarning($"[{GetType().Name}] Spawned prefab is missing a ChanneledStream component. Spawned object will not be initialized.");
                    // The object is still spawned on the network, but it is neither initialized
                    // nor tracked in activeSpawnedObjects.
                    NetworkServer.Spawn(instance);
                }
                else
                {
                    // The network spawn comes before Initialize and the offset assignment, so
                    // those run on an object that is already spawned.
                    NetworkServer.Spawn(instance);
            
                    streamController.Initialize(NetworkcasterIdentity, this);
                    // Each stream keeps its own yaw offset relative to the base rotation.
                    streamController.NetworklocalRotationOffset = localRotOffset;
                    activeSpawnedObjects.Add(streamController);

                    // Only streams that implement IChanneledSpellSpawnable are started here.
                    if (streamController is IChanneledSpellSpawnable spawnableObject)
                    {
                        spawnableObject.StartController();
                    }
                }
            }
        }
    }
}
