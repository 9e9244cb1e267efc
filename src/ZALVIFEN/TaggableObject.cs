/*
 * Keeps a set of gameplay tags on a networked object as a 64-bit mask in a Mirror SyncVar. Each
 * set bit is a tag ID that TagRegistry turns back into a GameplayTag. The server changes tags only
 * through AddTag and RemoveTag. These run the behaviours of the tag and of its parent chain before
 * flipping the bit. Clients replay the tags that appeared or vanished by diffing the old and new
 * mask in the SyncVar hook. On the server, Update fires tickable behaviours on timers and can
 * remove a tag once its tick cap is reached. The rest of the class keeps per-tag material,
 * emission overlay, VFX and audio loop overrides in lists sorted by ascending priority.
 */
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using FMODUnity;
using System.Runtime.CompilerServices;
using Utilities;

namespace ZALVIFEN
{
    /// <summary>
    /// Only one instance per GameObject is allowed. The static scratch lists below are shared by
    /// every instance, so their contents are valid only until the next call that fills the same
    /// list.
    /// </summary>
    [DisallowMultipleComponent]
    public class TaggableObject : NetworkBehaviour
    {
        // Cache lists to avoid allocations during tag processing
        private static readonly List<GameplayTag> _tempTagsList = new List<GameplayTag>(16);
        /// <summary>
        /// Second scratch list, so the SyncVar hook can hold the old and the new tag sets at the
        /// same time and diff them.
        /// </summary>
        private static readonly List<GameplayTag> _tempTagsList2 = new List<GameplayTag>(16);
        /// <summary>
        /// Timer keys to delete are collected here first, because removing entries from _tickTimers
        /// while enumerating it would throw.
        /// </summary>
        private static readonly List<(GameplayTag tag, TagBehaviourSO behavior)> _keysToRemoveCache = new List<(GameplayTag, TagBehaviourSO)>(8);
        /// <summary>
        /// Filled by ProcessTagAdded and ProcessTagRemoved.
        /// </summary>
        private static readonly List<TagBehaviourSO> _tempBehaviorsList = new List<TagBehaviourSO>(8);
        /// <summary>
        /// Separate from _tempBehaviorsList, so that if a tick callback leads to AddTag or
        /// RemoveTag, those calls refill the other list and not the one Update is walking.
        /// </summary>
        private static readonly List<TagBehaviourSO> _tickBehaviorsList = new List<TagBehaviourSO>(8);

        /// <summary>
        /// Bit i set means the tag with TagID i is present. For example, tags with IDs 0 and 3 give
        /// 0b1001 = 9. IDs outside 0..63 cannot be stored. The hook runs on clients when the synced
        /// value changes.
        /// </summary>
        [SyncVar(hook = nameof(OnTagsBitmaskChanged))]
        private ulong tagsBitmask;

        [Header("Preset Tags")]
        [SerializeField] private GameplayTag[] _presetTags = new GameplayTag[0];
        /// <summary>
        /// Guards ApplyPresetTags so presets are added at most once per instance.
        /// </summary>
        private bool _presetTagsApplied = false;

        [Header("Blacklisted Tags")]
        [SerializeField] private GameplayTag[] _blacklistedTags = new GameplayTag[0];

        /// <summary>
        /// Cached decoded form of tagsBitmask, ordered by ascending TagID. It is rebuilt lazily by
        /// the Tags getter.
        /// </summary>
        private List<GameplayTag> _activeTags = new List<GameplayTag>();
        /// <summary>
        /// Starts true, so the first read of Tags builds the list from whatever mask is already
        /// set.
        /// </summary>
        private bool _tagsDirty = true;

        // Time-based behavior tracking
        private Dictionary<(GameplayTag tag, TagBehaviourSO behavior), float> _tickTimers =
            new Dictionary<(GameplayTag, TagBehaviourSO), float>();
        /// <summary>
        /// Number of ticks fired per (tag, behaviour) pair, compared against MaxTicks. Each entry
        /// is created and reset together with its _tickTimers entry.
        /// </summary>
        private Dictionary<(GameplayTag tag, TagBehaviourSO behavior), int> _tickCounts =
            new Dictionary<(GameplayTag, TagBehaviourSO), int>();

        // Material overrides
        private Dictionary<Renderer, Material[]> originalMaterials = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Kept sorted by ascending priority. A new entry goes after existing entries of equal
        /// priority.
        /// </summary>
        private List<MaterialOverride> activeMaterialOverrides = new List<MaterialOverride>(8);
        private List<EmissionOverlayOverride> activeEmissionOverlayOverrides = new List<EmissionOverlayOverride>(8);
        /// <summary>
        /// Set once InitializeMaterialInstances has recorded originalMaterials. The apply and
        /// revert methods depend on that map.
        /// </summary>
        private bool materialsInitialized = false;


        // Vfx Override
        private List<VfxOverride> activeVfxOverrides = new List<VfxOverride>(4);

        // Audio override
        private List<AudioLoopOverride> activeAudioLoopOverrides = new List<AudioLoopOverride>(4);

        /// <summary>
        /// The returned list is the same instance that gets refilled in place. A caller holding it
        /// sees its contents change after the next read that follows an AddTag or RemoveTag.
        /// </summary>
        public IReadOnlyList<GameplayTag> Tags
        {
            get
            {
                if (_tagsDirty)
                    UpdateActiveTagsList();
                return _activeTags;
            }
        }

        // Events
        public static event Action<TaggableObject, GameplayTag, GameplayTag> OnTagModified;

        /// <summary>
        /// Index into Tags of the tag to remove at the end of the current Update. A value of -1
        /// means none.
        /// </summary>
        int nextTagToRemove = -1;

        private void Awake()
        {
            InitializeMaterialInstances();
        }

        /// <summary>
        /// Server-only ticking. Example: with TickInterval 1 and MaxTicks 3, a tag added at t=0
        /// gets its first timer at 1 from ProcessTagAdded, ticks near t=1, 2 and 3, and is removed
        /// on the third tick. Each next tick time is measured from the frame that fired, so frame
        /// lateness adds up.
        /// </summary>
        private void Update()
        {
            // Only process logic on server
            if (!isServer)
                return;

            // Each frame, check and process time-based tag behaviors
            float currentTime = Time.time;
            nextTagToRemove = -1; // Reset any pending removals

            // Tags.Count is read again on every pass, so a tick that changes the tag set changes
            // how far this loop runs.
            for (int i = 0; i < Tags.Count; i++)
            {
                // Behaviours come from the tag and all its parents, so a parent's tickable
                // behaviour ticks once per present child tag. Each tick is keyed by that child
                // tag.
                var tag = Tags[i];

                // Check each behavior for this tag
                GetAllBehaviorsForTag(tag, _tickBehaviorsList);
                for (int j = 0; j < _tickBehaviorsList.Count; j++)
                {
                    var behavior = _tickBehaviorsList[j];

                    // Skip if not tickable
                    if (behavior == null || !behavior.IsTickable)
                        continue;

                    // Timers are keyed by the present tag, not by the tag that owns the behaviour.
                    // ProcessTagRemoved therefore clears them by matching the first key item.
                    var key = (tag, behavior);

                    // Initialize timers if needed
                    if (!_tickTimers.ContainsKey(key))
                    {
                        // Covers pairs with no timer yet. The first tick is scheduled one interval
                        // from now rather than firing at once.
                        _tickTimers[key] = currentTime + behavior.TickInterval;
                        _tickCounts[key] = 0;
                    }

                    // Check if it's time to tick
                    if (currentTime >= _tickTimers[key])
                    {
                        // Process the tick (call SvOnTick on server)
                        behavior.SvOnTick(this);

                        // Update next tick time
                        _tickTimers[key] = currentTime + behavior.TickInterval;

                        // Increment tick counter
                        _tickCounts[key]++;

                        // Check if max ticks reached
                        if (behavior.MaxTicks > 0 && _tickCounts[key] >= behavior.MaxTicks)
                        {
                            // Mark tag for removal after iteration is complete
                            nextTagToRemove = i;
                            // Only the inner loop stops. A later tag in the outer loop that also
                            // hits its cap overwrites nextTagToRemove, so at most one tag is
                            // removed per frame.
                            break; // Stop checking further behaviors
                        }
                    }
                }
            }

            // Handle any tag removals after the loop is complete
            if (nextTagToRemove != -1)
            {
                // Removal waits until after the loop so the indices used above stay valid.
                // RemoveTag also drops every timer and count keyed by this tag.
                RemoveTag(Tags[nextTagToRemove]);
            }
        }

        /// <summary>
        /// Replays on pure clients the tags already present in the mask when the object spawns. The
        /// host skips this because the server path already ran ProcessTagAdded for them.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();

            // An empty mask has nothing to replay.
            if (tagsBitmask != 0 && !isServer)
            {
                ProcessInitialTags();
            }
        }

        /// <summary>
        /// Presets are added here, on the server only. The resulting mask change reaches clients
        /// through the SyncVar.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();

            // Apply preset tags on server
            ApplyPresetTags();
        }

        /// <summary>
        /// Does not touch _tagsDirty. The Tags cache is built from tagsBitmask on first read
        /// anyway.
        /// </summary>
        private void ProcessInitialTags()
        {
            GetTagsFromBitmask(tagsBitmask, _tempTagsList);

            foreach (var tag in _tempTagsList)
            {
                ProcessTagAdded(tag);
            }
        }

        [Server]
        private void ApplyPresetTags()
        {
            // Returns when presets were already applied or none are configured.
            if (_presetTagsApplied || _presetTags == null || _presetTags.Length == 0)
                return;

            // Add each preset tag to this entity
            foreach (var tag in _presetTags)
            {
                if (tag != null)
                {
                    // Presets go through AddTag, so blacklist, ID range and conflict rules apply.
                    // A preset that conflicts with an earlier preset removes it.
                    AddTag(tag);
                }
            }

            _presetTagsApplied = true;
        }

        /// <summary>
        /// Example: old 0b0110 and new 0b0011 give a removal of ID 2, an addition of ID 0, and no
        /// call for ID 1. Removals run before additions.
        /// </summary>
        private void OnTagsBitmaskChanged(ulong oldBitmask, ulong newBitmask)
        {
            // Server sides logic manually added. The server class branches to local logic.
            if (isServer)
                return;

            // Tags whose IDs have no registry entry are dropped by GetTagsFromBitmask, so they
            // never reach the process methods here.
            GetTagsFromBitmask(oldBitmask, _tempTagsList);
            GetTagsFromBitmask(newBitmask, _tempTagsList2);

            foreach (var oldTag in _tempTagsList)
            {
                if (!_tempTagsList2.Contains(oldTag))
                    ProcessTagRemoved(oldTag);
            }

            foreach (var newTag in _tempTagsList2)
            {
                if (!_tempTagsList.Contains(newTag))
                    ProcessTagAdded(newTag);
            }

            // The hook only marks the cache stale. Tags re-decodes the mask on its next read.
            _tagsDirty = true;
        }

        /// <summary>
        /// Clears the output list, then scans all 64 bit positions. The result is ordered by TagID,
        /// and bits with no registered tag are skipped silently.
        /// </summary>
        private void GetTagsFromBitmask(ulong bitmask, List<GameplayTag> tags)
        {
            tags.Clear();
            for (int i = 0; i < 64; i++)
            {
                // 1UL keeps the shift 64-bit. An int shift would wrap its count at 32 and test the
                // wrong bit for IDs 32 and above.
                if ((bitmask & (1UL << i)) != 0)
                {
                    GameplayTag tag = TagRegistry.GetTagByID(i);
                    if (tag != null)
                        tags.Add(tag);
                }
            }
        }

        private void UpdateActiveTagsList()
        {
            // Refills the existing _activeTags list rather than allocating a new one.
            GetTagsFromBitmask(tagsBitmask, _activeTags);
            _tagsDirty = false;
        }

        /// <summary>
        /// Runs on the server from AddTag and on clients from the hook or from ProcessInitialTags.
        /// It calls OnTagAdded on every behaviour of the tag and its parents, then (re)starts their
        /// tick timers. It returns false only for a null tag.
        /// </summary>
        private bool ProcessTagAdded(GameplayTag tag)
        {
            if (tag == null) return false;

            GetAllBehaviorsForTag(tag, _tempBehaviorsList);

            foreach (var behavior in _tempBehaviorsList)
            {
                if (behavior == null)
                    continue;

                // Apply the behaviors
                behavior.OnTagAdded(tag, this);

                if (behavior.IsTickable)
                {
                    // Timers start on clients too, but only the server's Update reads them.
                    // Existing entries for the pair are overwritten, so re-adding a tag restarts
                    // its tick count at zero.
                    _tickTimers[(tag, behavior)] = Time.time + behavior.TickInterval;
                    _tickCounts[(tag, behavior)] = 0;
                }
            }

            // The event arguments are (object, added tag, removed tag), so null in the last slot
            // marks an addition.
            OnTagModified?.Invoke(this, tag, null);
            return true;
        }

        /// <summary>
        /// Mirror of ProcessTagAdded. It calls OnTagRemoved on the same behaviour set, then deletes
        /// every timer and count keyed by this tag. It returns false only for a null tag.
        /// </summary>
        private bool ProcessTagRemoved(GameplayTag tag)
        {
            if (tag == null) return false;

            GetAllBehaviorsForTag(tag, _tempBehaviorsList);

            foreach (var behavior in _tempBehaviorsList)
            {
                if (behavior == null)
                    continue;

                // Apply the behaviors
                behavior.OnTagRemoved(tag, this);
            }

            // The list is static and shared, so it is cleared before each use.
            _keysToRemoveCache.Clear();
            foreach (var kvp in _tickTimers)
            {
                if (kvp.Key.Item1 == tag)
                {
                    _keysToRemoveCache.Add(kvp.Key);
                }
            }

            foreach (var key in _keysToRemoveCache)
            {
                _tickTimers.Remove(key);
                _tickCounts.Remove(key);
            }

            // Null in the added slot marks a removal.
            OnTagModified?.Invoke(this, null, tag);
            return true;
        }

        /// <summary>
        /// Clears the output list, then appends the tag's own behaviours, then those of its parent,
        /// grandparent and so on. A behaviour listed on both a child and a parent appears twice.
        /// The parent chain must end in null, or this loop never stops.
        /// </summary>
        private void GetAllBehaviorsForTag(GameplayTag tag, List<TagBehaviourSO> behaviors)
        {
            behaviors.Clear();

            if (tag.Behaviors != null)
                behaviors.AddRange(tag.Behaviors);

            GameplayTag parentTag = tag.Parent;
            while (parentTag != null)
            {
                if (parentTag.Behaviors != null)
                    behaviors.AddRange(parentTag.Behaviors);

                parentTag = parentTag.Parent;
            }
        }

        /// <summary>
        /// The order matters: blacklist check, ID range check, skip if already present, remove
        /// conflicting tags, run the added logic, and only then set the bit. During OnTagAdded,
        /// HasTag for this tag is still false. Setting the SyncVar on the server is what propagates
        /// the change to clients.
        /// </summary>
        [Server]
        public void AddTag(GameplayTag tag)
        {
            if (tag == null) return;

            // Check if tag is blacklisted
            if (_blacklistedTags != null && _blacklistedTags.Length > 0)
            {
                // Matches with ==, so only an entry equal to this tag object blocks it, not its
                // parent or children.
                if (Array.Exists(_blacklistedTags, t => t == tag))
                {
                    return; // Tag is blacklisted, skip adding
                }
            }

            int id = tag.TagID;
            // IDs outside 0..63 have no bit in the mask, so such tags are ignored.
            if (id < 0 || id >= 64) return;

            ulong mask = 1UL << id;
            if ((tagsBitmask & mask) == 0)
            {
                // First, remove any conflicting tags
                foreach (var conflictingTag in TagConflictManager.GetConflictingTags(tag, Tags))
                {
                    if (conflictingTag != null)
                        RemoveTag(conflictingTag);
                }

                // Process tag added logic on the server
                if (ProcessTagAdded(tag))
                {
                    // Update bitmask after processing logic
                    tagsBitmask = tagsBitmask | mask;
                    // Marks the cache stale so the next Tags read includes the new tag.
                    _tagsDirty = true;
                }
            }
        }

        /// <summary>
        /// The bit is cleared only after ProcessTagRemoved. During the OnTagRemoved callbacks,
        /// HasTag for this tag still returns true.
        /// </summary>
        [Server]
        public void RemoveTag(GameplayTag tag)
        {
            if (tag == null) return;

            int id = tag.TagID;
            if (id < 0 || id >= 64) return;

            ulong mask = 1UL << id;
            if ((tagsBitmask & mask) != 0)
            {
                // Process tag removed logic on the server
                if (ProcessTagRemoved(tag))
                {
                    // Update bitmask after processing logic
                    tagsBitmask = tagsBitmask & ~mask;
                    _tagsDirty = true;
                }
            }
        }

        /// <summary>
        /// Reads the synced mask directly rather than the cache, so it also works on clients. It
        /// returns false for null tags and for IDs outside 0..63.
        /// </summary>
        public bool HasTag(GameplayTag tag)
        {
            if (tag == null) return false;

            int id = tag.TagID;
            if (id < 0 || id >= 64) return false;

            ulong mask = 1UL << id;
            return (tagsBitmask & mask) != 0;
        }

        /// <summary>
        /// Runs from Awake and again lazily from the apply methods. For each renderer in this
        /// object and its children, it stores a copy of the current materials array as the
        /// originals. It then gives the renderer fresh Material copies of its shared materials.
        /// </summary>
        public void InitializeMaterialInstances()
        {
            if (materialsInitialized)
                return;

            // Find all renderers in this object and its children
            Renderer[] renderers = GetComponentsInChildren<Renderer>();
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;

                // Store original materials
                Material[] originals = renderer.materials.Clone() as Material[];

                if (originals != null)
                {
                    originalMaterials[renderer] = originals;
                }
                else
                {
                    Debug.LogWarning($"[TaggableObject] Failed to clone materials for renderer on {renderer.gameObject.name}");
                    continue;
                }

                // Create instances only for non-null renderer's materials. (sometimes pixelized shader can produce null materials)
                Material[] sharedMaterials = renderer.sharedMaterials;
                Material[] instanceMaterials = new Material[sharedMaterials.Length];
                for (int i = 0; i < sharedMaterials.Length; i++)
                {
                    if (sharedMaterials[i] != null)
                    {
                        instanceMaterials[i] = new Material(sharedMaterials[i]);
                    }
                    else
                    {
                        instanceMaterials[i] = null;
                    }
                }

                // Assign instanced materials to renderer
                renderer.materials = instanceMaterials;
            }

            materialsInitialized = true;
        }

        /// <summary>
        /// Puts the stored original arrays back on their renderers. It does nothing before
        /// initialisation.
        /// </summary>
        public void RevertAllMaterials()
        {
            if (!materialsInitialized)
                return;

            foreach (var kvp in originalMaterials)
            {
                if (kvp.Key != null && originalMaterials.ContainsKey(kvp.Key))
                {
                    kvp.Key.materials = originalMaterials[kvp.Key];
                }
            }
        }

        /// <summary>
        /// Keeps at most one material override per tag, replacing an earlier one. Example:
        /// priorities [1,3,3,5] plus a new 3 give insertIndex 3 and the result [1,3,3,new 3,5].
        /// </summary>
        public void AddMaterialOverride(GameplayTag tag, Material material)
        {
            if (tag == null || material == null)
                return;



            // Remove existing override for same tag
            for (int i = activeMaterialOverrides.Count - 1; i >= 0; i--)
            {
                if (activeMaterialOverrides[i].tag == tag)
                {
                    activeMaterialOverrides.RemoveAt(i);
                    break;
                }
            }

            // Add new override at correct priority position
            var newOverride = new MaterialOverride(tag, material);
            int insertIndex = 0;
            for (int i = 0; i < activeMaterialOverrides.Count; i++)
            {
                if (newOverride.priority >= activeMaterialOverrides[i].priority)
                    insertIndex = i + 1;
                else
                    break;
            }
            activeMaterialOverrides.Insert(insertIndex, newOverride);

            // Apply highest priority material
            ApplyAllMaterials();
        }

        public void RemoveMaterialOverride(GameplayTag tag)
        {
            if (tag == null)
                return;

            for (int i = activeMaterialOverrides.Count - 1; i >= 0; i--)
            {
                if (activeMaterialOverrides[i].tag == tag)
                {
                    activeMaterialOverrides.RemoveAt(i);
                    break;
                }
            }

            // When the last override goes, the originals are restored instead of reapplying.
            if (activeMaterialOverrides.Count == 0)
            {
                RevertAllMaterials();
            }
            else
            {
                ApplyAllMaterials();
            }
        }

        /// <summary>
        /// Rebuilds every renderer from its stored originals. If any override exists, every slot is
        /// set to the material of activeMaterialOverrides[0], including slots whose original was
        /// null. With no overrides, the originals are copied back unchanged.
        /// </summary>
        public void ApplyAllMaterials()
        {
            if (!materialsInitialized)
            {
                InitializeMaterialInstances();
            }

            // Apply the override materials to all renderers
            foreach (var kvp in originalMaterials)
            {
                if (kvp.Key == null)
                    continue;

                // Create material array for this renderer
                List<Material> materialList = new List<Material>(originalMaterials[kvp.Key]);

                // Apply materials based on the sorted priority list
                for (int j = 0; j < materialList.Count && activeMaterialOverrides.Count > 0; j++)
                {
                    // Index 0 holds the entry with the lowest priority value, because inserts keep
                    // the list in ascending order.
                    materialList[j] = activeMaterialOverrides[0].material;
                }

                // Assign the materials to the renderer
                kvp.Key.materials = materialList.ToArray();
            }
        }

        /// <summary>
        /// Same one-per-tag, priority-ordered insertion as AddMaterialOverride. An overlay without
        /// a texture is ignored.
        /// </summary>
        public void AddEmissionOverlayOverride(GameplayTag tag, TagVisualEffectMapping.EmissionOverlay emissionOverlay)
        {
            if (tag == null || emissionOverlay == null || emissionOverlay.texture == null)
                return;

            // Remove existing override for same tag
            for (int i = activeEmissionOverlayOverrides.Count - 1; i >= 0; i--)
            {
                if (activeEmissionOverlayOverrides[i].tag == tag)
                {
                    activeEmissionOverlayOverrides.RemoveAt(i);
                    break;
                }
            }

            // Add new override at correct priority position
            var newOverride = new EmissionOverlayOverride(tag, emissionOverlay);
            int insertIndex = 0;
            for (int i = 0; i < activeEmissionOverlayOverrides.Count; i++)
            {
                if (newOverride.priority >= activeEmissionOverlayOverrides[i].priority)
                    insertIndex = i + 1;
                else
                    break;
            }
            activeEmissionOverlayOverrides.Insert(insertIndex, newOverride);

            // Apply highest priority emission overlay
            ApplyAllEmissionOverlays();
        }

        public void RemoveEmissionOverlayOverride(GameplayTag tag)
        {
            if (tag == null)
                return;

            for (int i = activeEmissionOverlayOverrides.Count - 1; i >= 0; i--)
            {
                if (activeEmissionOverlayOverrides[i].tag == tag)
                {
                    activeEmissionOverlayOverrides.RemoveAt(i);
                    break;
                }
            }

            // An empty list is handled here, because ApplyAllEmissionOverlays returns early
            // without clearing anything when there are no overrides.
            if (activeEmissionOverlayOverrides.Count == 0)
            {
                RevertAllEmissionOverlays();
            }
            else
            {
                ApplyAllEmissionOverlays();
            }
        }

        /// <summary>
        /// Clears the overlay keyword, texture and colour on the stored original materials, then
        /// puts those arrays back on the renderers.
        /// </summary>
        public void RevertAllEmissionOverlays()
        {
            if (!materialsInitialized)
                return;

            foreach (var kvp in originalMaterials)
            {
                if (kvp.Key != null && originalMaterials.ContainsKey(kvp.Key))
                {
                    Material[] materials = originalMaterials[kvp.Key];
                    // Reset emission overlay data
                    for (int i = 0; i < materials.Length; i++)
                    {
                        Material mat = materials[i];
                        if (mat == null)
                            continue;
                        mat.DisableKeyword("_EMISSIONOVERLAY_ON");
                        mat.SetTexture("_EmissionOverlayTexture", null);
                        mat.SetColor("_EmissionOverlayColor", Color.clear);
                    }
                    kvp.Key.materials = materials;
                }
            }
        }

        // Tags should be finite and mutually exclusive when they use similar overlay data
        // A material whose overlay data slot is already in use is skipped and logged.
        public void ApplyAllEmissionOverlays()
        {
            // Uses only the first entry of the sorted list, and writes its overlay values into
            // each material slot that exposes _EmissionOverlayTexture.
            if (!materialsInitialized)
            {
                InitializeMaterialInstances();
            }

            // With no overrides nothing is changed. Clearing is left to RevertAllEmissionOverlays.
            if (activeEmissionOverlayOverrides.Count == 0)
                return;

            // Get the first emission overlay in the list
            var highestPriorityOverride = activeEmissionOverlayOverrides[0];

            // Apply the emission overlay to all renderers
            foreach (var kvp in originalMaterials)
            {
                if (kvp.Key == null)
                    continue;

                // Create a copy of original materials array for this renderer
                List<Material> currentMaterials = new List<Material>(originalMaterials[kvp.Key]);

                // Puts the stored original materials back on the renderer first. This also
                // replaces any material override set by ApplyAllMaterials.
                kvp.Key.materials = currentMaterials.ToArray();

                for (int i = 0; i < kvp.Key.materials.Length; i++)
                {
                    Material currentMaterial = kvp.Key.materials[i];
                    if (currentMaterial == null || !currentMaterial.HasProperty("_EmissionOverlayTexture"))
                    {
                        continue;
                    }
                    // A material whose keyword is already on keeps the overlay values written
                    // earlier until RevertAllEmissionOverlays clears the keyword.
                    if (currentMaterial.IsKeywordEnabled("_EMISSIONOVERLAY_ON"))
                    {
                        Debug.Log($"[TaggableObject] Emission overlay data already in use for material {currentMaterial.name} on {kvp.Key.gameObject.name}");
                        continue;
                    }
                    currentMaterial.SetTexture("_EmissionOverlayTexture", highestPriorityOverride.emissionOverlay.texture);
                    currentMaterial.SetColor("_EmissionOverlayColor", highestPriorityOverride.emissionOverlay.color);
                    currentMaterial.SetTextureScale("_EmissionOverlayTexture", highestPriorityOverride.emissionOverlay.tiling);
                    currentMaterial.SetTextureOffset("_EmissionOverlayTexture", highestPriorityOverride.emissionOverlay.offset);
                    currentMaterial.SetFloat("_EmissionOverlayNoiseIntensity", highestPriorityOverride.emissionOverlay.noiseAlphaIntensity);
                    // Noise scale and speed are written only when intensity is positive. Otherwise
                    // the material keeps whatever values it had.
                    if (highestPriorityOverride.emissionOverlay.noiseAlphaIntensity > 0)
                    {
                        currentMaterial.SetFloat("_EmissionOverlayNoiseScale", highestPriorityOverride.emissionOverlay.noiseAlphaScale);
                        currentMaterial.SetVector("_EmissionOverlayNoiseSpeed", highestPriorityOverride.emissionOverlay.noiseAlphaSpeed);
                    }
                    currentMaterial.EnableKeyword("_EMISSIONOVERLAY_ON");
                }
            }
        }

        /// <summary>
        /// One VFX set per tag. Adding again for the same tag despawns the previous instances
        /// first. Every override in the list spawns its own effects; priority only decides list
        /// order.
        /// </summary>
        public void AddVfxOverride(GameplayTag tag, TagVfxMapping mapping)
        {
            if (tag == null || mapping == null || mapping.vfxPrefab == null)
                return;

            // Remove existing VFX for same tag
            for (int i = activeVfxOverrides.Count - 1; i >= 0; i--)
            {
                if (activeVfxOverrides[i].tag == tag)
                {
                    // Remove VFX objects
                    DestroyVfxForOverride(activeVfxOverrides[i]);
                    activeVfxOverrides.RemoveAt(i);
                    break;
                }
            }

            // Create new VFX override
            var newOverride = new VfxOverride(tag, mapping);

            // Find insertion point to maintain priority ordering
            int insertIndex = 0;
            for (int i = 0; i < activeVfxOverrides.Count; i++)
            {
                if (newOverride.priority >= activeVfxOverrides[i].priority)
                    insertIndex = i + 1;
                else
                    break;
            }
            activeVfxOverrides.Insert(insertIndex, newOverride);

            // Spawn the VFX
            SpawnVfxForOverride(newOverride);
        }

        public void RemoveVfxOverride(GameplayTag tag)
        {
            if (tag == null)
                return;

            for (int i = activeVfxOverrides.Count - 1; i >= 0; i--)
            {
                if (activeVfxOverrides[i].tag == tag)
                {
                    var vfxOverride = activeVfxOverrides[i];
                    // Remove VFX objects before removing from list
                    DestroyVfxForOverride(vfxOverride);
                    activeVfxOverrides.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Spawns VFX scattered over a collider when spawnRandomlyOverCollider is set, otherwise a
        /// single instance. It then adds a light if the mapping has one.
        /// </summary>
        private void SpawnVfxForOverride(VfxOverride vfxOverride)
        {
            if (vfxOverride.mapping.vfxPrefab == null)
                return;

            if (vfxOverride.mapping.spawnRandomlyOverCollider)
            {
                // Spawn multiple VFX within collider bounds based on volume
                SpawnMultipleVfx(vfxOverride);
            }
            else
            {
                // Spawn a single VFX at the target location
                SpawnSingleVfx(vfxOverride);
            }

            if (vfxOverride.mapping.lightPrefab != null)
            {
                // Spawn light if specified
                SpawnLightForOverride(vfxOverride);
            }
        }

        /// <summary>
        /// positionOffset is added in world space. rotationOffset is applied after the object's
        /// rotation, in its local frame. The light is parented to this object only when
        /// parentToTarget is set.
        /// </summary>
        private void SpawnLightForOverride(VfxOverride vfxOverride)
        {
            // Calculate position and rotation
            Vector3 position = transform.position + vfxOverride.mapping.positionOffset;
            Quaternion rotation = transform.rotation * Quaternion.Euler(vfxOverride.mapping.rotationOffset);

            // Determine parent if needed
            Transform parent = vfxOverride.mapping.parentToTarget ? transform : null;

            // Spawn the light using the game manager
            var lightInstance = GameManager.SpawnPrefab(
                vfxOverride.mapping.lightPrefab, position, rotation, parent);

            if (lightInstance != null)
            {
                vfxOverride.lightInstances.Add(lightInstance);
            }
        }

        /// <summary>
        /// A non-zero autoDestroyDelay is passed on with 0.5 s added (for example 2 becomes 2.5).
        /// Zero is passed on as 0.
        /// </summary>
        private void SpawnSingleVfx(VfxOverride vfxOverride)
        {
            // Calculate position and rotation
            Vector3 position = transform.position + vfxOverride.mapping.positionOffset;
            Quaternion rotation = transform.rotation * Quaternion.Euler(vfxOverride.mapping.rotationOffset);

            // Determine parent if needed
            Transform parent = vfxOverride.mapping.parentToTarget ? transform : null;

            // Spawn the VFX using the VfxManager
            GameObject vfxInstance = VfxManager.Instance.SpawnVfx(
                vfxOverride.mapping.vfxPrefab, position, rotation, parent, vfxOverride.mapping.autoDestroyDelay != 0 ? vfxOverride.mapping.autoDestroyDelay + 0.5f : 0f);
            // Stretches and recentres the effect on the world bounds from GetWorldBounds. This
            // replaces the offset position computed above.
            if (vfxOverride.mapping.scaleToCollidersBounds)
            {
                Bounds bounds = transform.GetWorldBounds(false);
                vfxInstance.transform.localScale = bounds.size;
                vfxInstance.transform.position = bounds.center;
            }
            if (vfxInstance != null)
            {
                vfxOverride.vfxInstances.Add(vfxInstance);
            }
        }

        /// <summary>
        /// Uses the first Collider found on this object or its children. If it is missing or
        /// disabled, it spawns a single VFX. Count = min(maxVfxInstances, max(1, round(volume /
        /// minVolumeForMultipleSpawns))). Example: a 2x2x2 bounds (volume 8) with minimum 3 gives
        /// round(2.67) = 3, capped by a max of 5 to 3.
        /// </summary>
        private void SpawnMultipleVfx(VfxOverride vfxOverride)
        {
            // Find collider to determine spawn bounds
            Collider collider = GetComponentInChildren<Collider>();
            if (collider == null || !collider.enabled)
            {
                // Fall back to single VFX if no collider found
                SpawnSingleVfx(vfxOverride);
                return;
            }

            // Calculate volume of collider
            float volume = collider.bounds.size.x * collider.bounds.size.y * collider.bounds.size.z;

            // Calculate number of VFX instances to spawn based on volume
            int instanceCount = Mathf.Min(
                vfxOverride.mapping.maxVfxInstances,
                Mathf.Max(1, Mathf.RoundToInt(volume / vfxOverride.mapping.minVolumeForMultipleSpawns))
            );

            // Spawn VFX instances at random positions within the collider
            for (int i = 0; i < instanceCount; i++)
            {
                // Generate random position within collider bounds
                Vector3 randomPosition = GetRandomPositionWithinCollider(collider);

                // Apply rotation offset if needed
                Quaternion rotation = transform.rotation * Quaternion.Euler(vfxOverride.mapping.rotationOffset);

                // Determine parent if needed
                Transform parent = vfxOverride.mapping.parentToTarget ? transform : null;

                // Spawn the VFX using the VfxManager
                GameObject vfxInstance = VfxManager.Instance.SpawnVfx(
                    vfxOverride.mapping.vfxPrefab, randomPosition, rotation, parent, vfxOverride.mapping.autoDestroyDelay != 0 ? vfxOverride.mapping.autoDestroyDelay + 0.5f : 0f);

                if (vfxInstance != null)
                {
                    vfxOverride.vfxInstances.Add(vfxInstance);
                }
            }
        }

        /// <summary>
        /// Picks a random point for one spawn, using the collider's shape where it is a box, sphere
        /// or capsule, and the world bounds otherwise.
        /// </summary>
        private Vector3 GetRandomPositionWithinCollider(Collider collider)
        {
            // Handle different collider types
            if (collider is BoxCollider box)
            {
                // Get box dimensions and transform
                Vector3 center = box.transform.TransformPoint(box.center);
                // Box size is scaled by lossyScale, so the sampled range matches the box's scaled
                // extent.
                Vector3 size = Vector3.Scale(box.size, box.transform.lossyScale);

                // Generate random point within box
                Vector3 randomOffset = new Vector3(
                    UnityEngine.Random.Range(-size.x * 0.5f, size.x * 0.5f),
                    UnityEngine.Random.Range(-size.y * 0.5f, size.y * 0.5f),
                    UnityEngine.Random.Range(-size.z * 0.5f, size.z * 0.5f)
                );

                return center + randomOffset;
            }
            else if (collider is SphereCollider sphere)
            {
                // Get sphere parameters
                Vector3 center = sphere.transform.TransformPoint(sphere.center);
                // Only the x component of the scale sets the radius. Sampling repeats in the
                // enclosing cube until the point lies inside the sphere. For a zero radius the
                // first sample is the centre and the loop ends.
                float radius = sphere.radius * sphere.transform.lossyScale.x;

                // Generate random point within sphere
                Vector3 randomDir;
                do
                {
                    randomDir = new Vector3(
                        UnityEngine.Random.Range(-radius, radius),
                        UnityEngine.Random.Range(-radius, radius),
                        UnityEngine.Random.Range(-radius, radius)
                    );
                } while (randomDir.sqrMagnitude > radius * radius);

                return center + randomDir;
            }
            else if (collider is CapsuleCollider capsule)
            {
                // Get capsule parameters
                Vector3 center = capsule.transform.TransformPoint(capsule.center);
                // The radius comes from the x scale and the height from the y scale. Points are
                // drawn from a cylinder of full height, rejecting those outside the xz circle. The
                // rounded ends are not excluded.
                float radius = capsule.radius * capsule.transform.lossyScale.x;
                float height = capsule.height * capsule.transform.lossyScale.y;

                // Generate random point within capsule (approximation)
                Vector3 randomPoint;
                do
                {
                    randomPoint = new Vector3(
                        UnityEngine.Random.Range(-radius, radius),
                        UnityEngine.Random.Range(-height * 0.5f, height * 0.5f),
                        UnityEngine.Random.Range(-radius, radius)
                    );
                } while (randomPoint.x * randomPoint.x + randomPoint.z * randomPoint.z > radius * radius);

                return center + randomPoint;
            }
            else
            {
                // Generic fallback - use bounds
                Bounds bounds = collider.bounds;
                Vector3 randomOffset = new Vector3(
                    UnityEngine.Random.Range(-bounds.extents.x * 0.8f, bounds.extents.x * 0.8f),
                    UnityEngine.Random.Range(-bounds.extents.y * 0.8f, bounds.extents.y * 0.8f),
                    UnityEngine.Random.Range(-bounds.extents.z * 0.8f, bounds.extents.z * 0.8f)
                );

                return bounds.center + randomOffset;
            }
        }

        /// <summary>
        /// VFX instances are handed back to VfxManager with a 2-second delay. Lights are destroyed
        /// at once. Both lists are emptied, so a second call does nothing.
        /// </summary>
        private void DestroyVfxForOverride(VfxOverride vfxOverride)
        {
            // Destroy all VFX instances for this override directly
            foreach (var vfxInstance in vfxOverride.vfxInstances)
            {
                if (vfxInstance != null)
                {
                    VfxManager.Instance.DespawnVfx(vfxInstance, 2f);
                }
            }
            vfxOverride.vfxInstances.Clear();

            // Clean up any light instances.
            foreach (var lightInstance in vfxOverride.lightInstances)
            {
                if (lightInstance != null)
                {
                    Destroy(lightInstance);
                }
            }
            vfxOverride.lightInstances.Clear();
        }

        /// <summary>
        /// At most one loop per tag. An existing loop for the tag is stopped and destroyed before
        /// the new one starts. A null event reference is ignored.
        /// </summary>
        public void AddAudioLoopOverride(GameplayTag tag, FMODUnity.EventReference loopEvent, float volume = 1f)
        {
            if (tag == null || loopEvent.IsNull)
                return;

            // Remove existing override for same tag
            for (int i = activeAudioLoopOverrides.Count - 1; i >= 0; i--)
            {
                if (activeAudioLoopOverrides[i].tag == tag)
                {
                    // Destroy audio objects
                    DestroyAudioLoopForOverride(activeAudioLoopOverrides[i]);
                    activeAudioLoopOverrides.RemoveAt(i);
                    break;
                }
            }

            // Create new audio loop override
            var newOverride = new AudioLoopOverride(tag, loopEvent, volume);

            // Find insertion point to maintain priority ordering
            int insertIndex = 0;
            for (int i = 0; i < activeAudioLoopOverrides.Count; i++)
            {
                if (newOverride.priority >= activeAudioLoopOverrides[i].priority)
                    insertIndex = i + 1;
                else
                    break;
            }
            activeAudioLoopOverrides.Insert(insertIndex, newOverride);

            // Spawn the audio loop
            SpawnAudioLoopForOverride(newOverride);
        }

        public void RemoveAudioLoopOverride(GameplayTag tag)
        {
            if (tag == null)
                return;

            for (int i = activeAudioLoopOverrides.Count - 1; i >= 0; i--)
            {
                if (activeAudioLoopOverrides[i].tag == tag)
                {
                    var audioLoop = activeAudioLoopOverrides[i];
                    // Destroy audio objects before removing from list
                    DestroyAudioLoopForOverride(audioLoop);
                    activeAudioLoopOverrides.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Creates a child GameObject at this object's position and rotation, adds AudioPlayFmod,
        /// and sets the event before DoStart. The references are stored so
        /// DestroyAudioLoopForOverride can stop them later.
        /// </summary>
        private void SpawnAudioLoopForOverride(AudioLoopOverride audioLoopOverride)
        {
            if (audioLoopOverride == null || audioLoopOverride.loopEvent.IsNull)
                return;

            // Create an audio child object
            GameObject audioChild = new GameObject("AudioChild");
            audioChild.transform.SetParent(transform);
            audioChild.transform.position = transform.position;
            audioChild.transform.rotation = transform.rotation;

            // Add AudioPlayFmod component
            var audioPlayFmod = audioChild.AddComponent<AudioPlayFmod>();
            audioPlayFmod.SetFollowEvent(audioLoopOverride.loopEvent);

            // Store references
            audioLoopOverride.audioChild = audioChild;
            audioLoopOverride.audioPlayFmod = audioPlayFmod;

            // Start the audio
            audioPlayFmod.DoStart();
        }

        /// <summary>
        /// Stops the FMOD player, destroys the child object, then nulls both references, so calling
        /// this twice is harmless.
        /// </summary>
        private void DestroyAudioLoopForOverride(AudioLoopOverride audioLoopOverride)
        {
            if (audioLoopOverride.audioPlayFmod != null)
            {
                audioLoopOverride.audioPlayFmod.DoDestroy(false);
            }

            if (audioLoopOverride.audioChild != null)
            {
                Destroy(audioLoopOverride.audioChild);
            }

            audioLoopOverride.audioChild = null;
            audioLoopOverride.audioPlayFmod = null;
        }

        /// <summary>
        /// Despawns all spawned VFX and lights and stops every audio loop before the object goes
        /// away. It then empties the material override list, the stored originals and the tick
        /// state.
        /// </summary>
        private void OnDestroy()
        {
            // Clean up any spawned VFX and audio
            foreach (var vfxOverride in activeVfxOverrides)
            {
                DestroyVfxForOverride(vfxOverride);
            }
            activeVfxOverrides.Clear();

            foreach (var audioLoop in activeAudioLoopOverrides)
            {
                DestroyAudioLoopForOverride(audioLoop);
            }
            activeAudioLoopOverrides.Clear();

            activeMaterialOverrides.Clear();
            originalMaterials?.Clear();
            _tickTimers.Clear();
            _tickCounts.Clear();
        }
    }
}
