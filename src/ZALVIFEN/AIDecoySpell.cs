/*
 * Runs a spell, on the server, that spawns an AI-driven copy of the caster, walks it along the
 * caster's aim direction, and keeps pulling nearby NPC aggro onto it. SpawnObject clears the
 * previous decoy and resets state. OnObjectInitialized then wires the new pawn's death, ragdoll
 * and hit events and places a movement target. Update steps through a start delay, a lifetime, a
 * movement phase and periodic aggro scans. A hit makes the decoy explode and briefly swaps nearby
 * NPCs for stationary emoting decoys; death, ragdoll, hit and timeout all end in DestroyDecoy, and
 * OnDestroy restores any NPCs still swapped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class AIDecoySpell : SpawnableObjectSpell<PawnAIFollower>
    {
        [Header("AI Decoy Settings")]
        [SerializeField] private float decoyDuration = 5f;
        [SerializeField] private float decoyStartDelay = 2f;
        /// <summary>
        /// The target is placed this far ahead of the decoy's current position on every frame, so
        /// it acts as a point that keeps moving ahead; how far the decoy actually walks depends on
        /// movementDuration and pawn speed.
        /// </summary>
        [SerializeField] private float movementDistance = 8f;
        /// <summary>
        /// Both timers advance on the same frames and the lifetime check returns first, so the
        /// stop-and-emote branch in Update is reached only when this is below decoyDuration; with 5
        /// and 5 the decoy is destroyed on the frame it would stop.
        /// </summary>
        [SerializeField] private float movementDuration = 5f;

        [Header("Emote Settings")]
        [SerializeField] private int emoteId = 2;
        
        [Header("Explosion On Hit Settings")]
        [SerializeField] private GameObject explosionVfxPrefab;
        /// <summary>
        /// Spawned as a network object at the decoy's position and rotation when the decoy is hit.
        /// </summary>
        [SerializeField] private NetworkIdentity explosionPrefab;
        [SerializeField] private EventReference explosionSfx;
        
        [Header("Aggro Settings")]
        [SerializeField] private float aggroRadius = 10f;
        [SerializeField] private float aggroCheckInterval = 1f;
        [SerializeField] private float explosionNpcDetectionRadius = 5f; // Radius for NPC detection after explosion
        /// <summary>
        /// For this long each frame snaps the hidden NPC to its stationary decoy, after which the
        /// decoy is destroyed and the NPC is toggled back on.
        /// </summary>
        [SerializeField] private float enemyTransformDuration = 5f; // Duration for NPCs to stay transformed into decoys after explosion
        /// <summary>
        /// The NPC is registered as converted at once and hidden only after this delay, so with the
        /// defaults it reappears about 0.2 + 5 = 5.2 seconds after the explosion.
        /// </summary>
        [SerializeField] private float decoySpawnDelay = 0.2f; // Delay between converting NPC and spawning decoy

        [SerializeField] private float emotePlayDelay = 0.1f; // Delay before playing emote after spawning

        /// <summary>
        /// NPCs currently hidden behind a stationary decoy; each is removed when restored, and any
        /// still listed are restored in OnDestroy.
        /// </summary>
        private List<NpcBehaviour> _convertedNpcs = new List<NpcBehaviour>();
        /// <summary>
        /// Stationary decoys still alive, so OnDestroy can remove the ones whose routines did not
        /// finish.
        /// </summary>
        private List<GameObject> _spawnedStationaryDecoys = new List<GameObject>();
        /// <summary>
        /// NPCs aggroed by the current moving decoy; cleared on spawn and on destroy, so
        /// OnNpcAggroedByDecoy fires once per NPC per decoy.
        /// </summary>
        private HashSet<NpcBehaviour> _aggroedNpcs = new HashSet<NpcBehaviour>();
        /// <summary>
        /// Kept from initialization so stationary decoys spawned after the moving decoy is gone can
        /// still be initialized with the caster and copy its costume.
        /// </summary>
        private NetworkIdentity _cachedCasterIdentity;
        private Pawn _decoyPawn;
        private AIInputProvider _aiInput;
        /// <summary>
        /// Plain GameObject with no NetworkIdentity, created on the server and handed to the
        /// follower as its external target.
        /// </summary>
        private Transform _movementTarget;
        private Vector3 _movementDirection;
        private float _decoyTimer = 0f;
        private float _startDelayTimer = 0f;
        private float _movementTimer = 0f;
        private float _aggroCheckTimer = 0f;
        /// <summary>
        /// _decoyActive gates all of Update; _decoyStarted marks that the start delay has passed;
        /// _hasStopped and _hasPlayedEmote make the stop and the emote happen once.
        /// </summary>
        private bool _decoyActive = false;
        private bool _decoyStarted = false;
        private bool _hasPlayedEmote = false;
        private bool _hasStopped = false;

        // Overlap buffer used for periodic and explosion detection (doubles in size on overflow)
        private Collider[] _hitColliders = new Collider[32];

        /// <summary>
        /// Static, so subscribers receive first-time aggro notices from every instance of this
        /// spell.
        /// </summary>
        public static event Action<NpcBehaviour> OnNpcAggroedByDecoy; // Event fired when an NPC is aggroed by decoy for first time
        
        public override bool IsInstantCast => true;

        [Server]
        protected override void SpawnObject()
        {
            // Returns early with a warning when the server isn't running; the same guard opens
            // each server method below.
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.AIDecoySpell::SpawnObject()' called when server was not active"); return;}
            // Check for ghost AI pawns and clean them up
            PawnAIFollower existingDecoy = activeSpawnedObject;
            // Only one moving decoy per spell: recasting drops the previous one's items and
            // destroys it before the new spawn.
            if (existingDecoy != null)
            {
                existingDecoy.DropAllItemsAndClearTargets();
                NetworkServer.Destroy(existingDecoy.gameObject);
            }
            
            // Reset state
            _decoyActive = false;
            _decoyStarted = false;
            _decoyTimer = 0f;
            _startDelayTimer = 0f;
            _movementTimer = 0f;
            _aggroCheckTimer = 0f;
            _hasPlayedEmote = false;
            _hasStopped = false;
            // Clearing the aggro set lets the first-aggro event fire again for NPCs already pulled
            // by the old decoy.
            _aggroedNpcs.Clear();
            
            // Spawning happens only after the reset so timers and flags from the previous decoy
            // aren't carried over.
            base.SpawnObject();
        }

        [Server]
        protected override void OnObjectInitialized(PawnAIFollower aiDecoy)
        {
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.AIDecoySpell::OnObjectInitialized(ZALVIFEN.PawnAIFollower)' called when server was not active"); return;}
            // The spawned follower is expected to carry a Pawn; there is no null check before its
            // events are used.
            _decoyPawn = aiDecoy.GetComponent<Pawn>();
            _cachedCasterIdentity = NetworkcasterIdentity;

            // These subscriptions are removed again in DestroyDecoy and the death handler, so a
            // destroyed pawn no longer calls into this spell.
            _decoyPawn.OnIsDeadChangedEvent += OnDecoyDeath;
            _decoyPawn.Blackboard.OnRagdollModeChangedEvent += OnDecoyRagdollModeChanged;
            if (_decoyPawn.Hurtbox != null)
                _decoyPawn.Hurtbox.HitEvent += OnDecoyHit;
            
            // Ensure ExternalControlEnabled is set to true for server-side control
            aiDecoy.ExternalControlEnabled = true;

            _aiInput = _decoyPawn.GetComponent<AIInputProvider>();
            // With pathfinding off the follower heads straight for the movement target.
            _aiInput.UsePathfinding = false;
            _aiInput.StoppingDistance = 0.1f; // Very small stopping distance to prevent premature arrival

            // Create or reuse movement target GameObject
            if (_movementTarget == null)
            {
                // Created once and reused across casts until DestroyDecoy or OnDestroy destroys
                // it.
                GameObject targetGO = new GameObject("DecoyMovementTarget");
                _movementTarget = targetGO.transform;
            }
            
            // Get caster pawn to copy costume and set movement direction
            Pawn casterPawn = (_cachedCasterIdentity != null) 
                ? _cachedCasterIdentity.GetComponent<Pawn>() 
                : null;
            
            // Without a caster pawn there is no costume copy and the decoy walks along its own
            // forward vector.
            if (casterPawn != null)
            {
                // Copy costume from caster
                _decoyPawn.PawnMaterial.ApplyCostume(casterPawn.CostumeId);
                
                // Set movement direction forward relative to where caster is looking
                Vector3 lookingDirection = casterPawn.transform.forward;
                if (casterPawn.Blackboard != null)
                {
                    // Check if aiming at a target position
                    if (casterPawn.Blackboard.AimTargetPosition.HasValue)
                    {
                        // The vertical part is zeroed after normalizing, so the result is shorter
                        // than 1 when aiming up or down: an aim point 3 up and 4 ahead gives (0,
                        // 0.6, 0.8), then (0, 0, 0.8), putting the target 8 × 0.8 = 6.4 ahead.
                        lookingDirection = (casterPawn.Blackboard.AimTargetPosition.Value - casterPawn.transform.position).normalized;
                        lookingDirection.y = 0f; // Keep movement horizontal
                    }
                }
                _movementDirection = lookingDirection;
            }
            else
            {
                // Fallback: use decoy's forward direction
                _movementDirection = _decoyPawn.transform.forward;
            }
            
            // Set up movement target position
            _movementTarget.position = _decoyPawn.transform.position + (_movementDirection * movementDistance);
            // From here Update drives the decoy, beginning with the start delay because
            // _decoyStarted is false.
            _decoyActive = true;
            _decoyStarted = false; // Will start moving after delay
            _decoyTimer = 0f;
            _startDelayTimer = 0f;
            _movementTimer = 0f;
            _aggroCheckTimer = 0f;
            _hasPlayedEmote = false;
            _hasStopped = false;
            
            Debug.Log($"[AI Decoy Spell] Decoy initialized successfully");
        }

        [Server]
        private void DestroyDecoy()
        {
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.AIDecoySpell::DestroyDecoy()' called when server was not active"); return;}
            // Shared end path for death, ragdoll, hit, timeout, lost reference and spell
            // destruction.
            PawnAIFollower aiDecoy = activeSpawnedObject;
            if (aiDecoy != null)
            {
                aiDecoy.DropAllItemsAndClearTargets();
                NetworkServer.Destroy(aiDecoy.gameObject);
            }

            // Clear the Pawn reference (it was destroyed with the decoy)
            if (_decoyPawn != null)
            {
                // Unsubscribing before dropping the reference; removing a handler that was already
                // removed is a no-op, so reaching here from the death handler is harmless.
                _decoyPawn.OnIsDeadChangedEvent -= OnDecoyDeath;
                _decoyPawn.Blackboard.OnRagdollModeChangedEvent -= OnDecoyRagdollModeChanged;
                if (_decoyPawn.Hurtbox != null)
                    _decoyPawn.Hurtbox.HitEvent -= OnDecoyHit;
                // With this null, Update, OnDecoyHit and CheckForNearbyNPCs all return early.
                _decoyPawn = null;
            }
            
            if (_movementTarget != null)
            {
                // The next OnObjectInitialized creates a fresh target because this reference is
                // cleared.
                UnityEngine.Object.Destroy(_movementTarget.gameObject);
                _movementTarget = null;
            }

            // Clear all state
            _decoyActive = false;
            _decoyStarted = false;
            _decoyTimer = 0f;
            _startDelayTimer = 0f;
            _movementTimer = 0f;
            _aggroCheckTimer = 0f;
            _hasPlayedEmote = false;
            _hasStopped = false;
            _aggroedNpcs.Clear();
            
            Debug.Log($"[AI Decoy Spell] Decoy destroyed successfully");
        }
        
        /// <summary>
        /// Acts only on the change to dead; a change back to alive is ignored.
        /// </summary>
        private void OnDecoyDeath(bool oldValue, bool newValue)
        {
            if (newValue) // Decoy died
            {
                if (_decoyPawn != null)
                {
                    _decoyPawn.OnIsDeadChangedEvent -= OnDecoyDeath;
                    _decoyPawn.Blackboard.OnRagdollModeChangedEvent -= OnDecoyRagdollModeChanged;
                    if (_decoyPawn.Hurtbox != null)
                        _decoyPawn.Hurtbox.HitEvent -= OnDecoyHit;
                }
                DestroyDecoy();
            }
        }

        /// <summary>
        /// Any switch into ragdoll, such as from a hit or explosion, ends the decoy the same way
        /// death does.
        /// </summary>
        private void OnDecoyRagdollModeChanged(bool oldValue, bool newValue)
        {
            if (newValue) // Ragdoll triggered (e.g. from a hit or explosion)
            {
                if (_decoyPawn != null)
                    _decoyPawn.Blackboard.OnRagdollModeChangedEvent -= OnDecoyRagdollModeChanged;
                DestroyDecoy();
            }
        }

        [Server]
        private void OnDecoyHit()
        {
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.AIDecoySpell::OnDecoyHit()' called when server was not active"); return;}
            if (_decoyPawn == null) return;
            
            Vector3 decoyPosition = _decoyPawn.transform.position;
            Quaternion decoyRotation = _decoyPawn.transform.rotation;
            
            if (explosionVfxPrefab != null)
            {
                // The VFX is sent by id through a GameManager RPC rather than spawned locally.
                GameManager.Instance.RpcSpawnVfx(
                    VfxManager.Instance.GetVfxId(explosionVfxPrefab),
                    decoyPosition);
            }
            
            // Sound plays only when an event reference is assigned and an AudioManager service can
            // be resolved.
            if (!explosionSfx.IsNull && Service.Get<AudioManager>(out AudioManager audioManager))
            {
                int soundEventHash = audioManager.GetEventId(explosionSfx);
                GameManager.Instance.RpcPlaySfxEvent(soundEventHash, decoyPosition);
            }
            
            if (explosionPrefab != null)
            {
                GameManager.SpawnNetworkPrefab(
                    explosionPrefab, 
                    decoyPosition, 
                    decoyRotation,
                    true);
            }
            
            // Convert nearby NPCs to decoys
            int explosionCount = Physics.OverlapSphereNonAlloc(
                decoyPosition,
                explosionNpcDetectionRadius,
                _hitColliders,
                TagLayerManager.EntityMask,
                QueryTriggerInteraction.Ignore);
            
            // Resize buffer if it was full - results may have been clipped
            if (explosionCount == _hitColliders.Length)
            {
                // Growing the buffer helps the next query only, for example from 32 to 64 slots.
                Array.Resize(ref _hitColliders, _hitColliders.Length * 2);
            }
            
            for (int i = 0; i < explosionCount; i++)
            {
                // Only colliders whose own GameObject has an NpcBehaviour are converted.
                if (_hitColliders[i].TryGetComponent<NpcBehaviour>(out NpcBehaviour npcBehaviour))
                {
                    // Convert NPC to decoy
                    ConvertNpcToDecoy(npcBehaviour);
                }
            }
            
            Debug.Log($"[AI Decoy Spell] Decoy hit, spawned explosion");
            // Destroying the decoy does not stop the conversion routines, because they run on this
            // spell, not on the decoy.
            DestroyDecoy();
        }
        
        [Server]
        private void ConvertNpcToDecoy(NpcBehaviour npcBehaviour)
        {
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.AIDecoySpell::ConvertNpcToDecoy(ZALVIFEN.NpcBehaviour)' called when server was not active"); return;}
            if (npcBehaviour == null) return;
            
            // Start coroutine for delayed conversion
            StartCoroutine(ConvertNpcToDecoyRoutine(npcBehaviour));
        }
        
        [Server]
        private IEnumerator ConvertNpcToDecoyRoutine(NpcBehaviour npcBehaviour)
        {
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Collections.IEnumerator ZALVIFEN.AIDecoySpell::ConvertNpcToDecoyRoutine(ZALVIFEN.NpcBehaviour)' called when server was not active"); yield break;}
            if (npcBehaviour == null) yield break;
            
            // Store NPC position and rotation before toggling
            Vector3 npcPosition = npcBehaviour.transform.position;
            Quaternion npcRotation = npcBehaviour.transform.rotation;
            
            _convertedNpcs.Add(npcBehaviour);
            
            Debug.Log($"[AI Decoy Spell] Converted NPC {npcBehaviour.gameObject.name} to decoy");
            
            // Wait a short delay to ensure NPC is fully initialized and stationary
            yield return new WaitForSeconds(decoySpawnDelay);
            
            // Toggle off the NPC
            if (npcBehaviour != null && npcBehaviour.npcToggler != null)
            {
                npcBehaviour.npcToggler.Toggle(false);
            }
            
            // Spawn stationary decoy at the NPC's original position and rotation
            GameObject spawnedDecoy = SpawnStationaryDecoyAtPosition(npcPosition, npcRotation);
            if (spawnedDecoy != null)
            {
                _spawnedStationaryDecoys.Add(spawnedDecoy);
            }
            
            // Keep the NPC locked to the decoy's position while the NPC is toggled off.
            float elapsed = 0f;
            // One iteration per frame, adding that frame's deltaTime until the total reaches
            // enemyTransformDuration.
            while (elapsed < enemyTransformDuration)
            {
                elapsed += Time.deltaTime;
                if (npcBehaviour != null && spawnedDecoy != null)
                {
                    // Follows the decoy rather than a fixed point, so the NPC reappears wherever
                    // the decoy ended up.
                    npcBehaviour.transform.position = spawnedDecoy.transform.position;
                }
                yield return null;
            }
            
            // Destroy the spawned decoy after delay
            if (spawnedDecoy != null)
            {
                _spawnedStationaryDecoys.Remove(spawnedDecoy);
                NetworkServer.Destroy(spawnedDecoy);
                Debug.Log($"[AI Decoy Spell] Destroyed stationary decoy after {enemyTransformDuration} seconds");
            }
            
            // Restore the NPC
            if (npcBehaviour != null && npcBehaviour.npcToggler != null)
            {
                // The NPC leaves the list only on this branch; a destroyed NPC stays listed and is
                // skipped by the null check in OnDestroy.
                _convertedNpcs.Remove(npcBehaviour);
                npcBehaviour.npcToggler.Toggle(true);
                // Called right after re-enabling, in the same order OnDestroy uses for leftover
                // NPCs.
                npcBehaviour.npcToggler.SvDisableNavigation(true);
                Debug.Log($"[AI Decoy Spell] NPC {npcBehaviour.gameObject.name} restored after {enemyTransformDuration} seconds");
            }
        }
        
        [Server]
        private GameObject SpawnStationaryDecoyAtPosition(Vector3 position, Quaternion rotation)
        {
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'UnityEngine.GameObject ZALVIFEN.AIDecoySpell::SpawnStationaryDecoyAtPosition(UnityEngine.Vector3,UnityEngine.Quaternion)' called when server was not active"); return default;}
            // Uses the spell's spawn prefab, so a stationary decoy is built from
            // spellData.objectToSpawnPrefab.
            if (spellData.objectToSpawnPrefab == null)
            {
                Debug.LogError($"[AI Decoy Spell] No prefab to spawn for stationary decoy!");
                return null;
            }
            
            // Instantiate the decoy at the NPC's position and rotation
            GameObject spawnedDecoyObject = UnityEngine.Object.Instantiate(spellData.objectToSpawnPrefab, position, rotation);
            
            // Get the PawnAIFollower component
            PawnAIFollower decoyAIFollower = spawnedDecoyObject.GetComponent<PawnAIFollower>();
            // Without a follower the object is still network-spawned and returned, but gets no
            // costume, emote or control setup.
            if (decoyAIFollower == null)
            {
                Debug.LogWarning($"[AI Decoy Spell] Spawned prefab is missing PawnAIFollower component.");
                NetworkServer.Spawn(spawnedDecoyObject);
                return spawnedDecoyObject;
            }
            
            // Spawned on the network before Initialize and the setup below run.
            NetworkServer.Spawn(spawnedDecoyObject);
            
            // Initialize the decoy
            decoyAIFollower.Initialize(_cachedCasterIdentity, this);
            
            // Get the Pawn component for the decoy
            Pawn decoyPawn = decoyAIFollower.GetComponent<Pawn>();
            // Everything below needs the Pawn; without it the decoy is spawned but left
            // unconfigured.
            if (decoyPawn != null)
            {
                // Copy costume from caster
                if (_cachedCasterIdentity != null)
                {
                    Pawn casterPawn = _cachedCasterIdentity.GetComponent<Pawn>();
                    if (casterPawn != null)
                    {
                        decoyPawn.PawnMaterial.ApplyCostume(casterPawn.CostumeId);
                    }
                }
                
                // Ensure externally controlled for stationary decoy
                decoyAIFollower.ExternalControlEnabled = true;
                
                // Disable pathfinding so it stays stationary
                AIInputProvider decoyAIInput = decoyPawn.GetComponent<AIInputProvider>();
                if (decoyAIInput != null)
                {
                    decoyAIInput.UsePathfinding = false;
                }
                
                // Set target to null so it stays stationary
                decoyAIFollower.SetExternalTarget(null);
                
                // Delay emote playing to ensure decoy is fully spawned and stationary
                StartCoroutine(PlayEmoteAfterDelay(decoyPawn));
            }
            
            // The returned object is what the conversion routine tracks and later destroys.
            Debug.Log($"[AI Decoy Spell] Spawned stationary decoy at {position}");
            return spawnedDecoyObject;
        }
        
        [Server]
        private IEnumerator PlayEmoteAfterDelay(Pawn pawn)
        {
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Collections.IEnumerator ZALVIFEN.AIDecoySpell::PlayEmoteAfterDelay(ZALVIFEN.Pawn)' called when server was not active"); yield break;}
            yield return new WaitForSeconds(emotePlayDelay);
            
            if (pawn != null)
            {
                PawnEmotes decoyEmotes = pawn.GetComponent<PawnEmotes>();
                if (decoyEmotes != null)
                {
                    decoyEmotes.PlayEmote(emoteId);
                }
            }
        }

        [Server]
        private void CheckForNearbyNPCs()
        {
            if (!NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.AIDecoySpell::CheckForNearbyNPCs()' called when server was not active"); return;}
            if (_decoyPawn == null) return;
            Collider[] hitColliders = _hitColliders;
            
            int hitCount = Physics.OverlapSphereNonAlloc(_decoyPawn.transform.position, aggroRadius, hitColliders,
                TagLayerManager.EntityMask,
                QueryTriggerInteraction.Ignore);

            if (hitCount == hitColliders.Length)
            {
                Array.Resize(ref _hitColliders, _hitColliders.Length * 2);
            }
            
            for (int i = 0; i < hitCount; i++)
            {
                if (hitColliders[i].TryGetComponent<NpcBehaviour>(out NpcBehaviour npcBehaviour))
                {
                    // Get the decoy's NetworkIdentity to use as Target
                    NetworkIdentity decoyIdentity = _decoyPawn.GetComponent<NetworkIdentity>();
                    // Checked inside the loop for each NPC hit, since OnAggro needs the decoy's
                    // NetworkIdentity as the target.
                    if (decoyIdentity != null)
                    {
                        // Every scan re-aggroes every NPC in range; only the event below is
                        // limited to the first time.
                        npcBehaviour.OnAggro(decoyIdentity);
                        
                        // Track if this NPC was just aggroed for the first time
                        if (_aggroedNpcs.Add(npcBehaviour))
                        {
                            OnNpcAggroedByDecoy?.Invoke(npcBehaviour);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The base update runs on every instance; everything after it is server-only.
        /// </summary>
        public override void Update()
        {
            base.Update();

            if (!isServer) return;

            if (!_decoyActive) return;
            
            // Check if decoy still exists
            if (_decoyPawn == null)
            {
                Debug.LogWarning($"[AI Decoy Spell] Decoy reference lost, cleaning up");
                DestroyDecoy();
                return;
            }
            
            // Check if decoy is dead
            if (_decoyPawn.IsDead)
            {
                Debug.Log($"[AI Decoy Spell] Decoy is dead, destroying");
                DestroyDecoy();
                return;
            }

            // Update start delay timer
            if (!_decoyStarted)
            {
                // Until this reaches decoyStartDelay the decoy stands still and no aggro scans
                // run.
                _startDelayTimer += Time.deltaTime;
                if (_startDelayTimer >= decoyStartDelay)
                {
                    _decoyStarted = true;
                    Debug.Log($"[AI Decoy Spell] Decoy started moving");
                }
                else
                {
                    // Wait for delay before starting
                    return;
                }
            }

            // Update overall decoy timer
            _decoyTimer += Time.deltaTime;

            // Check if decoy duration has expired
            if (_decoyTimer >= decoyDuration)
            {
                // Checked before movement, so on the frame the lifetime ends no target update or
                // emote happens.
                Debug.Log($"[AI Decoy Spell] Decoy duration expired, destroying");
                DestroyDecoy();
                return;
            }

            // Get decoy reference
            PawnAIFollower aiDecoy = activeSpawnedObject;
            
            // Movement, aggro scans and the stop all pause while any of these references is
            // missing; the lifetime still runs.
            if (_aiInput != null && _movementTarget != null && aiDecoy != null)
            {
                // Update movement timer
                _movementTimer += Time.deltaTime;

                // Check for nearby NPCs periodically
                _aggroCheckTimer += Time.deltaTime;
                // Resetting to zero drops the overshoot: a frame reaching 1.02 restarts from 0, so
                // scans come slightly less often than the interval.
                if (_aggroCheckTimer >= aggroCheckInterval)
                {
                    _aggroCheckTimer = 0f;
                    CheckForNearbyNPCs();
                }

                // Check if movement duration has ended
                if (_movementTimer >= movementDuration && !_hasStopped)
                {
                    // One-way: later frames skip both branches, so the decoy stays put until it is
                    // destroyed.
                    _hasStopped = true;
                    
                    // Set target to null so decoy stays in place
                    aiDecoy.SetExternalTarget(null);
                    
                    // Play emote once after movement ends
                    if (!_hasPlayedEmote)
                    {
                        _hasPlayedEmote = true;
                        PawnEmotes decoyEmotes = _decoyPawn.GetComponent<PawnEmotes>();
                        if (decoyEmotes != null)
                        {
                            decoyEmotes.PlayEmote(emoteId);
                        }
                    }
                }
                else if (!_hasStopped)
                {
                    // Continue moving forward until movement duration ends
                    Vector3 currentPosition = _decoyPawn.transform.position;
                    // Re-placed ahead every frame so the follower never reaches the target while
                    // it is moving.
                    _movementTarget.position = currentPosition + (_movementDirection * movementDistance);
                    aiDecoy.SetExternalTarget(_movementTarget);
                }
            }
        }

        /// <summary>
        /// Runs on clients too; the movement target and active-decoy checks come first, and
        /// restoring NPCs and destroying stationary decoys happen only on the server.
        /// </summary>
        private void OnDestroy()
        {
            // Clean up movement target if destroyed while spell is active
            if (_movementTarget != null)
            {
                UnityEngine.Object.Destroy(_movementTarget.gameObject);
            }
            
            // Clean up decoy if spell is destroyed while decoy is still active
            if (_decoyActive)
            {
                Debug.LogWarning($"[AI Decoy Spell] Spell destroyed while decoy was active, cleaning up");
                DestroyDecoy();
            }
            
            // Clean up any remaining converted NPCs and decoys if spell is destroyed
            if (isServer)
            {
                // Restore any remaining converted NPCs
                foreach (NpcBehaviour npc in _convertedNpcs)
                {
                    // Restores with the same two calls the conversion routine uses, for NPCs whose
                    // routines stopped with the spell.
                    if (npc != null && npc.npcToggler != null)
                    {
                        npc.npcToggler.Toggle(true);
                        npc.npcToggler.SvDisableNavigation(true);
                        Debug.Log($"[AI Decoy Spell] OnDestroy: Restored NPC {npc.gameObject.name}");
                    }
                }
                _convertedNpcs.Clear();
                
                // Destroy any remaining stationary decoys
                foreach (GameObject decoy in _spawnedStationaryDecoys)
                {
                    if (decoy != null)
                    {
                        NetworkServer.Destroy(decoy);
                        Debug.Log($"[AI Decoy Spell] OnDestroy: Destroyed stationary decoy");
                    }
                }
                _spawnedStationaryDecoys.Clear();
            }
        }

        /// <summary>
        /// The GameObject is destroyed but the reference is left set here.
        /// </summary>
        private void OnDisable()
        {
            // Clean up movement target when spell is disabled
            if (_movementTarget != null)
            {
                UnityEngine.Object.Destroy(_movementTarget.gameObject);
            }
        }

        public override bool Weaved() { return true; }
    }
}
