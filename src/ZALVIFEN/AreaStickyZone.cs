/*
 * A networked sphere zone that catches rigidbodies and grows under a stream, driven by Mirror on
 * the server with FMOD audio on the clients. Trigger callbacks feed EnterZone and ExitZone, which
 * keep _rbInZone in step with IRigidbodyDragTracker, per-body VFX, the pawn's airMovementLocks and
 * the local player's snapshot. Each FixedUpdate flushes bodies that went invalid. On the server it
 * also runs the TTL countdown, which shrinks the zone, and stops the loop sound. Stream hits call
 * IncreaseScale until the explosion threshold is reached. A caster blacklist is filled through
 * AddBlacklistByIdentity and cleared again once the zone latches onto its first contact.
 */
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Acts as its own drag source: EnterZone and ExitZone register and unregister bodies with
    /// IRigidbodyDragTracker under this instance.
    /// </summary>
    public class AreaStickyZone : StreamInteractable, IRigidbodyDragTracker
    {
        [Header("Slow Zone")]
        [SerializeField] float dragModifier = 5f;
        /// <summary>
        /// IsOnParentableLayer tests the entrant's layer bit against this mask, and only the
        /// first-contact parenting in EnterZone consults it.
        /// </summary>
        [SerializeField] private LayerMask parentableLayerMask = 1 << 8; // Pawn layer by default; assign physics prop layers
        /// <summary>
        /// An entrant on these layers takes the static path in OnTriggerEnter, which detaches the
        /// follow target instead of parenting to it.
        /// </summary>
        [SerializeField] private LayerMask wallLayer = 1 << 10; // Assign in inspector
        /// <summary>
        /// Compared against each entry's sfxCdTimer before an enter or exit sound plays.
        /// </summary>
        [SerializeField] private float sfxCooldown = 0.2f;

        [Header("Scale Growth Settings")]
        [SerializeField] private float scaleIncreaseSpeed = 0.1f;
        /// <summary>
        /// Subtracted once per fixed step after the TTL runs out, and once more in a step where the
        /// held prop's grabber is airborne.
        /// </summary>
        [SerializeField] private float scaleDecreaseSpeed = 0.02f;
        /// <summary>
        /// Multiplies growth while shrinking is set, so growth during an airborne grab runs at one
        /// fifth by default.
        /// </summary>
        [SerializeField] private float shrinkIncreaseMultiplier = 0.2f;
        /// <summary>
        /// The clamp for currentScale and the denominator of every fill and volume ratio.
        /// </summary>
        [SerializeField] private float scaleCap = 10f;
        /// <summary>
        /// The zone explodes when currentScale reaches initialScale plus this. With the defaults, 1
        /// + 9 = 10.
        /// </summary>
        [SerializeField] private float explosionScale = 9f;
        /// <summary>
        /// Sampled at currentScale / scaleCap. The default falls from 1 to 0, so growth slows as
        /// the zone fills.
        /// </summary>
        [SerializeField] private AnimationCurve scaleSpeedCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        /// <summary>
        /// Resolved once in Awake into _fillParameterId.
        /// </summary>
        [SerializeField] private string fillParameterName = "piss fill"; // FMOD parameter name for 0-1 fill

        [Header("TTL Settings")]
        [SerializeField] private float initialTtl = 15f;
        /// <summary>
        /// DecreaseScale destroys the networked object once the scale is at or below this.
        /// </summary>
        [SerializeField] private float destroyScale = 0.05f;

        /// <summary>
        /// Target is set when the zone latches onto a rigidbody and cleared on wall or immovable
        /// contact.
        /// </summary>
        [SerializeField] private FollowTransformAndRotation _followTransform;
        [SerializeField] private bool parentOnFirstContact;
        /// <summary>
        /// Also lets pawns enter the zone before it has latched.
        /// </summary>
        [SerializeField] private bool allowParentToPawns;

        [Header("FX")]
        [SerializeField] private GameObject inZoneVfx;
        [SerializeField] private EventReference enterExitEvent;
        [SerializeField] private EventReference snapshotEvent;
        [SerializeField] private EventReference startScaleSfx;
        [SerializeField] private EventReference scaleLoopSfx;
        [SerializeField] private EventReference explosionSfx;
        [SerializeField] private GameObject destroyVfxPrefab;
        /// <summary>
        /// When null, reaching the explosion threshold destroys the zone with no effects.
        /// </summary>
        [SerializeField] private NetworkIdentity explosionPrefab;
        
        /// <summary>
        /// Server-side scale. It is written to transform.localScale on all three axes.
        /// </summary>
        private float currentScale = 1f;
        private float currentTtl;
        /// <summary>
        /// Set by AddBlacklistByIdentity on the server and on clients. Also passed to
        /// NpcBehaviour.OnAggro.
        /// </summary>
        private NetworkIdentity _casterIdentity;
        private SphereCollider _sphereCollider;
        
        [SyncVar, HideInInspector]
        public bool hasParentedToFirstContact;
        private PhysicsPropInteractable _parentedPhysicsProp;
        /// <summary>
        /// True after latching onto a pawn. EnterZone then refuses every layer-8 rigidbody.
        /// </summary>
        [SyncVar] private bool pawnParent;
        
        public float DragModifier => dragModifier;

        /// <summary>
        /// A key being present means the body is tracked. Each value holds its VFX, pawn, snapshot
        /// flag and sound cooldown.
        /// </summary>
        private Dictionary<Rigidbody, InZoneData> _rbInZone = new Dictionary<Rigidbody, InZoneData>();
        /// <summary>
        /// EnterZone rejects these bodies. Holds the latch target and the caster's bodies until
        /// they are removed.
        /// </summary>
        private HashSet<Rigidbody> _blacklistedRigidbodies = new HashSet<Rigidbody>();
        /// <summary>
        /// Scratch list, because ExitZone removes dictionary entries and cannot run while the keys
        /// are being enumerated. It is cleared after each use.
        /// </summary>
        private List<Rigidbody> _toRemove = new List<Rigidbody>();
        
        private float initialScale = 1f;
        private bool shrinking;
        /// <summary>
        /// One handle shared by all entries, set only through the local player's entry.
        /// </summary>
        private EventInstance _activeSnapshot;
        private EventInstance _scaleLoopInstance;
        /// <summary>
        /// Server flag recording whether the start RPC has been sent. It keeps IncreaseScale from
        /// sending a new start each hit.
        /// </summary>
        private bool _scaleLoopPlaying;
        private PARAMETER_ID _fillParameterId;
        /// <summary>
        /// -1 means the zone has never grown, and the FixedUpdate stop check is skipped in that
        /// case.
        /// </summary>
        private float _lastIncreaseScaleTime = -1f;

        private void Awake()
        {
            // Resolve FMOD parameter ID for ADSR / fill
            if (!scaleLoopSfx.IsNull && !string.IsNullOrEmpty(fillParameterName))
            {
                // Looks up only the description, without creating an instance. The cached ID lets
                // FixedUpdate set the parameter by ID each step. If the lookup is skipped, the ID
                // stays at its default.
                var desc = RuntimeManager.GetEventDescription(scaleLoopSfx);
                if (desc.isValid())
                {
                    desc.getParameterDescriptionByName(fillParameterName, out var pdesc);
                    _fillParameterId = pdesc.id;
                }
            }
        }

        private void Start()
        {
            // Adds a random 0 to 1 second spread, so 15 becomes anywhere from 15 to 16. Zones
            // created together then start shrinking on different steps.
            currentTtl = initialTtl + UnityEngine.Random.Range(0f, 1f);
            // Cached for UpdateLocalSnapshotSfx, which does nothing without it.
            _sphereCollider = GetComponent<SphereCollider>();
        }

        public void OnTriggerEnter(Collider other)
        {
            // Skip wall-ignore colliders and disabled zones
            if (!enabled) return;
            // Other trigger volumes never count as contact.
            if (other.isTrigger) return;
            if (other.CompareTag("IgnoreCollision") || other.CompareTag("EntityBlocker")) return;

            // Determine tag immovability first
            bool isImmovableTagged = false;
            // The tag is read from the rigidbody's transform when the collider has one, otherwise
            // from the collider's own transform.
            if ((other.attachedRigidbody != null ? other.attachedRigidbody.transform : other.transform).TryGetComponent<TaggableObject>(out var tagObj))
            {
                isImmovableTagged = tagObj.HasTag(TagReferences.ImmovableTag);
            }

            bool alreadyParentedToPhysicsProp = _parentedPhysicsProp != null;
            bool onWallLayer = IsOnWallLayer(other.gameObject);

            // Ignore wall/immovable entrants once we're parented to a physics prop (avoid wall re-parent after prop exit)
            if (alreadyParentedToPhysicsProp && (onWallLayer || isImmovableTagged)) return;

            // While latched to an immovable, ignore further immovable/wall entrants so we don't reposition after exit
            if (isImmovableTagged && hasParentedToFirstContact) return;

            // Normal dynamic entity path
            if (other.attachedRigidbody != null && !isImmovableTagged)
            {
                // Movable, untagged bodies stop here and never reach the wall path.
                EnterZone(other.attachedRigidbody, other);
                return;
            }

            // Static/immovable/wall path (only if not already latched to immovable)
            if (onWallLayer || (isImmovableTagged && !hasParentedToFirstContact))
            {
                // Runs on every peer. The state changes below happen on the server only.
                _followTransform.Target = null;
                if (isServer)
                {
                    hasParentedToFirstContact = true;
                    // Bumps the visible scale by 0.1 but leaves currentScale unchanged. The next
                    // IncreaseScale or DecreaseScale write replaces the bump.
                    transform.localScale = new Vector3(currentScale+0.1f,currentScale+0.1f,currentScale+0.1f);
                    OnParentedToFirstContact();
                }
            }
        }

        public void OnTriggerStay(Collider other)
        {
            if (!enabled) return; // honor disabled colliders
            if(other.isTrigger) return;
            if(other.CompareTag("IgnoreCollision") || other.CompareTag("EntityBlocker")) return;
            if (other.attachedRigidbody != null)
            {
                // Runs every physics step, and the ContainsKey check in EnterZone makes repeats
                // no-ops. It also re-admits a body once its blacklist entry expires through
                // RemoveBlacklistAfterDelay.
                EnterZone(other.attachedRigidbody, other);
            }
        }

        public void OnTriggerExit(Collider other)
        {
            // Trigger colliders are ignored except those on a Pawn, so a pawn's trigger leaving
            // still counts as an exit.
            if (other.isTrigger && !other.TryGetComponent<Pawn>(out _)) return;
            if(other.CompareTag("IgnoreCollision") || other.CompareTag("EntityBlocker")) return;

            if (other.attachedRigidbody != null)
            {
                ExitZone(other.attachedRigidbody);
            }
        }

        private void FixedUpdate()
        {
            // Changes are deferred to _toRemove while the keys are enumerated.
            foreach (var rb in _rbInZone.Keys)
            {
                if (rb == null)
                {
                    _toRemove.Add(rb);
                    continue;
                }
                // Deactivated bodies, and bodies with collisions turned off, are treated as having
                // left.
                if(!rb.gameObject.activeInHierarchy || !rb.detectCollisions)
                {
                    _toRemove.Add(rb);
                    continue;
                }
                
                var data = _rbInZone[rb];
                // InZoneData is a class, so this increment persists in the dictionary entry.
                data.sfxCdTimer += Time.fixedDeltaTime;
                
                if (isClient)
                    UpdateLocalSnapshotSfx(data);
            }

            // Update FMOD parameter each frame during clients (including hosts)
            if (isClient && _scaleLoopInstance.isValid())
            {
                // For example, a local scale of 5 with a cap of 10 sends 0.5.
                float normalized = transform.localScale.x / scaleCap;
                _scaleLoopInstance.setParameterByID(_fillParameterId, normalized);
            }
            
            // Deferred exits, including pawn-layer bodies queued by EnterZone when the zone
            // latches onto a pawn.
            if (_toRemove.Count > 0)
            {
                foreach (var rb in _toRemove)
                {
                    if(rb != null)
                        ExitZone(rb);
                }
                _toRemove.Clear();
            }
            // Everything below changes authoritative state, so only the server runs it.
            if (!isServer)
                return;
            // Stop loop when no longer increasing scale (with small grace to avoid flapping)
            if (_scaleLoopPlaying && _lastIncreaseScaleTime >= 0f && Time.time - _lastIncreaseScaleTime > 0.1f)
            {
                // IncreaseScale stamps the time on each hit. After more than 0.1 s without a hit,
                // the loop fades on clients. Clearing the flag lets the next hit restart it.
                RpcStopScaleLoopSfxFade();
                _scaleLoopPlaying = false;
            }

            // Auto-shrink over time
            currentTtl -= Time.fixedDeltaTime;
            // Once expired, the zone shrinks every step. For example, at 0.02 per step, going from
            // scale 1 to 0.05 takes 48 steps, which is 0.96 s at a 0.02 s fixed step.
            if (currentTtl <= 0f)
            {
                DecreaseScale();
            }

            // Parented physics props shrink while the grabbing player is airborne
            if (_parentedPhysicsProp != null)
            {
                // A positive GrabbingPlayerId means the prop is held.
                if (_parentedPhysicsProp.GrabbingPlayerId > 0)
                {
                    if (GameManager.Instance.playersByPlayerId.TryGetValue((int)_parentedPhysicsProp.GrabbingPlayerId, out var pawn))
                    {
                        // All three conditions must hold. airMovementLocks is the counter
                        // EnterZone raises for pawns inside zones.
                        if (pawn.ControllerStateMachine.machineStarted && !pawn.ControllerStateMachine.GroundingComponent.IsGrounded && pawn.ControllerStateMachine.JumpComponent.airMovementLocks > 0)
                        {
                            // Also slows IncreaseScale for as long as it stays set. If the
                            // grabber's pawn is not found, the flag keeps its previous value.
                            shrinking = true;
                            DecreaseScale();
                        }
                        else
                            shrinking = false;
                    }
                }
                else
                {
                    shrinking = false;
                }
            }
        }

        private void EnterZone(Rigidbody rb, Collider hitCollider = null)
        {
            // Check if this rigidbody should be whitelisted
            if (rb == null) return;

            // Duplicates and blacklisted bodies are rejected before any side effect runs.
            if (_rbInZone.ContainsKey(rb) || _blacklistedRigidbodies.Contains(rb))
                return;

            var taggable = rb.GetComponent<TaggableObject>();
            // After latching onto a pawn, all pawn-layer bodies are refused.
            if (pawnParent && rb.gameObject.layer == 8)
                return;

            // Skip if this is the caster or part of the caster's hierarchy
            if (!hasParentedToFirstContact && _casterIdentity != null &&
                rb.transform.IsChildOf(_casterIdentity.transform))
                return;

            // Before latching, the caster's own hierarchy and pawns are refused, unless
            // allowParentToPawns is set. Latching lifts both refusals.
            if (!hasParentedToFirstContact && !allowParentToPawns && rb.TryGetComponent<Pawn>(out _))
                return;

            // Server-only effects: the defaced tag, NPC aggro, the scale bump and parenting.
            // Clients skip straight to tracking.
            if (isServer)
            {
                if (taggable != null) taggable.AddTag(TagReferences.DefacedTag);

                if (rb.TryGetComponent<NpcBehaviour>(out var npc))
                {
                    npc.OnAggro(_casterIdentity);
                }

                transform.localScale = new Vector3(currentScale+0.1f,currentScale+0.1f,currentScale+0.1f);

                // Only parent if this object's layer is included in the parentable mask
                if (parentOnFirstContact && !hasParentedToFirstContact
                    && IsOnParentableLayer(rb.gameObject))
                {
                    bool isPawn = rb.TryGetComponent<Pawn>(out var p);
                    if (!isPawn || allowParentToPawns)
                    {
                        hasParentedToFirstContact = true;
                        // The latch target is blacklisted, so it never becomes a tracked, slowed
                        // body of its own zone.
                        _blacklistedRigidbodies.Add(rb); 
                        if (isPawn)
                        {
                            pawnParent = true;
                            // Pawn-layer bodies already inside are queued and leave in the next
                            // FixedUpdate.
                            foreach (var otherRb in _rbInZone.Keys)
                            {
                                if(otherRb != null && otherRb.gameObject.layer == 8)
                                    _toRemove.Add(otherRb);
                            }
                        }
                        
                        // The hit collider's transform is preferred, which can be a child of the
                        // rigidbody.
                        Transform targetTransform = hitCollider != null ? hitCollider.transform : rb.transform;
                        SetupFollowTransform(targetTransform);
                    
                        // Store reference for local snapshot disabling (typically only prop or wall)
                        _parentedPhysicsProp = rb.GetComponent<PhysicsPropInteractable>();
                        OnParentedToFirstContact();
                        // After latching, a target that is not an NPC returns untracked. An NPC
                        // target falls through and is tracked as well.
                        if (!rb.TryGetComponent<NpcBehaviour>(out _))
                            return;
                    }
                }
            }

            // Clients reach this line too, so tracking, VFX and air locks run on every peer.
            IRigidbodyDragTracker.Add(this, rb);
            var data = new InZoneData();
            if (isClient && inZoneVfx != null)
            {
                GameObject fx = GameManager.SpawnPrefab(inZoneVfx, rb.transform.position, rb.transform.rotation, rb.transform);

                if (rb.TryGetComponent<Collider>(out var collider))
                {
                    // Scaled by the diagonal of the world bounds. For example, a 1×2×2 box gives
                    // sqrt(9) = 3.
                    fx.transform.localScale = Vector3.one * collider.bounds.size.magnitude;
                }
                else
                {
                    fx.transform.localScale = Vector3.one;
                }

                data.vfxInstance = fx;
            }

            if (rb.TryGetComponent<Pawn>(out var pawnComponent))
            {
                data.pawn = pawnComponent;

                if (pawnComponent.ControllerStateMachine.machineStarted)
                {
                    // ExitZone checks the same machineStarted condition before decrementing.
                    pawnComponent.ControllerStateMachine.JumpComponent.airMovementLocks++;
                }

                // A fresh entry's timer starts at 1, so the first enter sound plays whenever
                // sfxCooldown is 1 or less.
                if (isClient && data.sfxCdTimer >= sfxCooldown)
                {
                    float scaleRatio = transform.localScale.x / scaleCap;
                    // The volume has a 0.2 floor. For example, scale 1 with a cap of 10 gives 0.1,
                    // which is raised to 0.2.
                    float volume = Mathf.Max(0.2f, scaleRatio);
                    if (Service.Get<AudioManager>(out var audioManager))
                    {
                        audioManager.PlayEvent(enterExitEvent, rb.transform.position, volume);
                        data.sfxCdTimer = 0;
                    }
                }
            }

            _rbInZone[rb] = data;
        }
        
        private void ExitZone(Rigidbody rb)
        {
            // A destroyed Rigidbody compares equal to null under Unity's overload but still works
            // as a key, so its entry is dropped.
            if (rb == null)
            {
                _rbInZone.Remove(rb);
                return;
            }

            // Untracked bodies return here, which makes repeated exits harmless.
            if (!_rbInZone.TryGetValue(rb, out var data))
                return;

            if (data.pawn != null && data.pawn.ControllerStateMachine.machineStarted)
            {
                // Balances the increment made in EnterZone.
                data.pawn.ControllerStateMachine.JumpComponent.airMovementLocks--;
            }

            IRigidbodyDragTracker.Remove(this, rb);

            if (isClient)
            {
                GameManager.DespawnPrefabInstance(data.vfxInstance, 0);
            
                // Only the local player's entry can own the shared snapshot.
                if(data.pawn != null && data.pawn.isLocalPlayer && data.playingSnapshot && _activeSnapshot.isValid())
                {
                    _activeSnapshot.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    _activeSnapshot.release();
                }

                // The exit sound shares the cooldown with the enter sound. Since playing the enter
                // sound resets the timer to 0, an exit within sfxCooldown of it stays silent.
                if (data.pawn != null && data.sfxCdTimer >= sfxCooldown)
                {
                    float scaleRatio = transform.localScale.x / scaleCap;
                    float volume = Mathf.Max(0.2f, scaleRatio);
                    if (Service.Get<AudioManager>(out var audioManager))
                    {
                        audioManager.PlayEvent(enterExitEvent, rb.transform.position, volume);
                    }
                }
            }

            _rbInZone.Remove(rb);
        }

        private void OnDisable()
        {
            if (_rbInZone.Count > 0)
            {
                // Keys are copied first, because ExitZone removes entries from _rbInZone.
                _toRemove.AddRange(_rbInZone.Keys);
                foreach (var rb in _toRemove)
                {
                    ExitZone(rb);
                }
                _toRemove.Clear();
            }
            
            IRigidbodyDragTracker.Clear(this);

            if (_scaleLoopInstance.isValid())
            { 
                // Stops immediately rather than fading, since the component is going inactive.
                _scaleLoopInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                _scaleLoopInstance.release();
            }
        }
        
        private void UpdateLocalSnapshotSfx(InZoneData data)
        {
            if (data.pawn == null || !data.pawn.isLocalPlayer) return;

            SphereCollider col = _sphereCollider;
            if (col == null) return;
            
            // Tests the sphere's axis-aligned bounding box, so points in its corners outside the
            // sphere still count as inside.
            bool isInside = col.bounds.Contains(data.pawn.LookOrigin); 

            if (isInside && !data.playingSnapshot)
            {
                // Creates a new instance each time the look origin enters, overwriting the shared
                // handle.
                FMOD.Studio.EventInstance newInst = RuntimeManager.CreateInstance(snapshotEvent);
                if (newInst.isValid())
                {
                    newInst.start();
                    _activeSnapshot = newInst;
                    data.playingSnapshot = true;
                }
            }
            else if (!isInside && data.playingSnapshot)
            {
                if (_activeSnapshot.isValid())
                {
                    _activeSnapshot.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    _activeSnapshot.release();
                }
                data.playingSnapshot = false;
            }
        }
        
        private bool IsOnParentableLayer(GameObject obj)
        {
            // For example, layer 8 gives 1 << 8 = 256, which matches the default mask of 256.
            return (parentableLayerMask.value & (1 << obj.layer)) != 0;
        }
        
        private bool IsOnWallLayer(GameObject obj)
        {
            return Utilities.Utility.MaskContainsLayer(wallLayer, obj.layer);
        }

        private void SetupFollowTransform(Transform targetTransform)
        {
            // The offset is taken at latch time, so the zone keeps its current world offset from
            // the target.
            Vector3 worldOffset = transform.position - targetTransform.position;

            _followTransform.Target = targetTransform;
            _followTransform.SetOffset(worldOffset);
        }

        /// <summary>
        /// An IEnumerator does nothing until it is iterated, so this must be run as a coroutine.
        /// The body is blacklisted at once and released after the delay.
        /// </summary>
        public IEnumerator RemoveBlacklistAfterDelay(Rigidbody rb, float delay)
        {
            _blacklistedRigidbodies.Add(rb);
            yield return new WaitForSeconds(delay);
            _blacklistedRigidbodies.Remove(rb);
        }
        
        public void AddBlacklist(Rigidbody rb)
        {
            // Stays blacklisted until RemoveCasterFromBlacklist or RemoveBlacklistAfterDelay
            // removes it.
            _blacklistedRigidbodies.Add(rb);
        }

        [ClientRpc]
        void RpcAddBlacklistByIdentity(NetworkIdentity identity)
        {
            if (identity == null) return;

            // Mirrors the server-side method, so clients apply the same caster checks in
            // EnterZone.
            _casterIdentity = identity;
            Rigidbody[] rbs = identity.GetComponentsInChildren<Rigidbody>();
            foreach (Rigidbody rb in rbs)
            {
                _blacklistedRigidbodies.Add(rb);
            }
        }
        
        [Server]
        public void AddBlacklistByIdentity(NetworkIdentity identity)
        {
            if (identity == null) return;

            _casterIdentity = identity;
            Rigidbody[] rbs = identity.GetComponentsInChildren<Rigidbody>();
            foreach (Rigidbody rb in rbs)
            {
                _blacklistedRigidbodies.Add(rb);
            }
            
            // The server fills its own set first, then has clients build identical sets from the
            // same identity.
            RpcAddBlacklistByIdentity(identity);
        }

        [ClientRpc]
        private void RpcRemoveCasterFromBlacklist(NetworkIdentity identity)
        {
            RemoveCasterFromBlacklist(identity);
        }

        private void RemoveCasterFromBlacklist(NetworkIdentity identity)
        {
            if (identity == null) return;

            Rigidbody[] rbs = identity.GetComponentsInChildren<Rigidbody>();
            foreach (Rigidbody rb in rbs)
            {
                _blacklistedRigidbodies.Remove(rb);
            }
        }

        [Server]
        private void OnParentedToFirstContact()
        {
            // Clears the caster on the server and on clients, so after latching the caster can be
            // caught like anyone else.
            RemoveCasterFromBlacklist(_casterIdentity);
            RpcRemoveCasterFromBlacklist(_casterIdentity);
        }

        [Server]
        public override void OnStreamHit(NetworkIdentity casterIdentity, RaycastHit hit, ChanneledStreamView streamVFX)
        {
            // Each call grows the zone once, so the growth rate follows how often stream hits
            // arrive.
            base.OnStreamHit(casterIdentity, hit, streamVFX);
            IncreaseScale();
        }

        [Server]
        public void SetInitialScale(float initScale)
        {
            // The explosion threshold is measured from this value. For example, 0.5 gives a
            // threshold of 9.5.
            currentScale = initScale;
            initialScale = initScale;
        }

        [Server]
        private void IncreaseScale()
        {

            _lastIncreaseScaleTime = Time.time;

            // Start loop SFX if not already playing
            if (!_scaleLoopPlaying && !scaleLoopSfx.IsNull)
            {
                RpcStartScaleLoopSfx();
                _scaleLoopPlaying = true;
            }

            float scaleRatio = currentScale / scaleCap;
            float speedMultiplier = scaleSpeedCurve.Evaluate(scaleRatio);
            float shrinkCondition = shrinking ? shrinkIncreaseMultiplier : 1;
            // For example, scale 4 with a cap of 10 gives a ratio of 0.4. The default curve
            // returns 0.6, so the zone grows 0.06, or 0.012 while shrinking.
            float increaseAmount = scaleIncreaseSpeed * speedMultiplier * shrinkCondition;

            currentScale = Mathf.Min(currentScale + increaseAmount, scaleCap);

            if (currentScale >= initialScale + explosionScale)
            {
                // Instant destroyvfx
                if (explosionPrefab != null)
                {
                    // Stop loop & play instant destroy FX
                    if (_scaleLoopPlaying)
                    {
                        // Stops the loop at once before the object is destroyed.
                        RpcStopScaleLoopSfxImmediate();
                        _scaleLoopPlaying = false;
                    }
                    // Effects are broadcast through GameManager, since this object is destroyed
                    // right after.
                    GameManager.Instance.RpcSpawnVfx(VfxManager.Instance.GetVfxId(destroyVfxPrefab), transform.position);
                    if(!explosionSfx.IsNull && Service.Get<AudioManager>(out var audioManager))
                    {
                        int explosionSfxId = audioManager.GetEventId(explosionSfx);
                        GameManager.Instance.RpcPlaySfxEvent(explosionSfxId, transform.position);
                    }
                    GameManager.SpawnNetworkPrefab(explosionPrefab,transform.position, transform.rotation, true);
                }
                // Destroys the zone even when no explosion prefab is assigned.
                NetworkServer.Destroy(gameObject);
                return;
            }
        
            transform.localScale = new Vector3(currentScale, currentScale, currentScale);
            // Extends the TTL by a frame's delta for each hit, which pushes back the start of
            // shrinking.
            currentTtl += Time.deltaTime; // allow held stream to refresh TTL if exposure continues
        }

        [Server]
        private void DecreaseScale()
        {
            // Clamps at 0, then destroys once the scale reaches destroyScale.
            currentScale = Mathf.Max(currentScale-scaleDecreaseSpeed, 0);
            transform.localScale = new Vector3(currentScale, currentScale, currentScale);
            
            if (currentScale <= destroyScale)
            {
                NetworkServer.Destroy(gameObject);
            }
        }
        
        /// <summary>
        /// A reference type, so changes made through a dictionary lookup persist in the entry.
        /// </summary>
        class InZoneData
        {
            public GameObject vfxInstance;
            public Pawn pawn;
            public bool playingSnapshot;
            /// <summary>
            /// Starts at 1, so the first sound is not held back by the cooldown.
            /// </summary>
            public float sfxCdTimer = 1f;
        }

        [ClientRpc]
        public void RpcHasParented()
        {
        }

        // RPC: start scale loop SFX on clients
        [ClientRpc]
        private void RpcStartScaleLoopSfx()
        {
            // Plays the start one-shot and creates the loop instance on each client.
            if (Service.Get<AudioManager>(out var audioManager))
            {
                if(!startScaleSfx.IsNull)
                    audioManager.PlayEvent(startScaleSfx, transform.position, 1.0f, true, transform, true);
                // The validity check keeps a second start from stacking a duplicate loop.
                if (!scaleLoopSfx.IsNull && !_scaleLoopInstance.isValid())
                {
                    _scaleLoopInstance = audioManager.PlayLoopingEvent(scaleLoopSfx, transform.position, 1.0f, true, transform, true);
                }
            }
        }

        // RPC: immediate stop (used when exploding)
        [ClientRpc]
        private void RpcStopScaleLoopSfxImmediate()
        {
            // Used on explosion, just before the object is destroyed.
            if (_scaleLoopInstance.isValid())
            {
                _scaleLoopInstance.stop(STOP_MODE.IMMEDIATE);
                _scaleLoopInstance.release();
            }
        }

        // RPC: fade stop (used when server decides to stop)
        [ClientRpc]
        private void RpcStopScaleLoopSfxFade()
        {
            // Fades out, so a pause between stream hits sounds smooth.
            if (_scaleLoopInstance.isValid())
            {
                _scaleLoopInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                _scaleLoopInstance.release();
            }
        }
    }
}
