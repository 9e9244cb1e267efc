/*
 * Builds one placement rule for each room prefab in the generator settings that carries room
 * rules, then tracks how often each rule, and each category of rules, has been placed. The
 * constructor first builds the rules and their category groups, then seeds every per-rule count at
 * zero. Selection filters rules by count limits, build progress and node depth, then hands the
 * survivors to the template manager for a weighted ordering. Placement and backtracking move the
 * counts up and down, snapshots copy and restore them, and a final check compares them with the
 * minimums.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace DungeonGeneration
{
    public class SpecialRoomManager
    {
        private readonly DungeonBlueprint blueprint;

        /// <summary>
        /// Used to find the template of the room owning a door and to weight-order the candidate
        /// rules.
        /// </summary>
        private readonly RoomTemplateManager templateManager;

        // Dynamic special room rules built from room prefabs
        private readonly List<RoomPlacementRule> dynamicSpecialRoomRules = new List<RoomPlacementRule>();
        /// <summary>
        /// Maps each prefab object to the rule built from it. A prefab that is in none of the six
        /// settings lists, or that has no room rules, has no entry.
        /// </summary>
        private readonly Dictionary<GameObject, RoomPlacementRule> ruleCache = new Dictionary<GameObject, RoomPlacementRule>();

        // Special room tracking
        private readonly Dictionary<RoomPlacementRule, int> specialRoomPlacementCounts = new Dictionary<RoomPlacementRule, int>();
        /// <summary>
        /// Groups rules by category name, in prefab-name order. The first rule of each group
        /// supplies the category's minimum.
        /// </summary>
        private readonly Dictionary<string, List<RoomPlacementRule>> categoryRules = new Dictionary<string, List<RoomPlacementRule>>();
        /// <summary>
        /// One shared count per category, raised by a placement of any of its rules.
        /// </summary>
        private readonly Dictionary<string, int> categoryPlacementCounts = new Dictionary<string, int>();

        public SpecialRoomManager(DungeonBlueprint blueprint, RoomTemplateManager templateManager)
        {
            this.blueprint = blueprint;
            this.templateManager = templateManager;

            // Tracking must run second because it seeds counts for the rules and categories that
            // the build step has just filled in.
            BuildDynamicSpecialRoomRules();
            InitializeSpecialRoomTracking();
        }

        public SpecialRoomState GetStateSnapshot()
        {
            // Both dictionaries are copied, so later placements do not change the snapshot. The
            // keys are still the same rule objects.
            return new SpecialRoomState
            {
                placementCounts = new Dictionary<RoomPlacementRule, int>(specialRoomPlacementCounts),
                categoryCounts = new Dictionary<string, int>(categoryPlacementCounts),
            };
        }

        public void RestoreFromSnapshotData(SpecialRoomState state)
        {
            // The live dictionaries are cleared and refilled rather than replaced. A null map in
            // the state leaves that dictionary empty.
            specialRoomPlacementCounts.Clear();
            if (state.placementCounts != null)
            {
                foreach (var kvp in state.placementCounts)
                    specialRoomPlacementCounts[kvp.Key] = kvp.Value;
            }

            categoryPlacementCounts.Clear();
            if (state.categoryCounts != null)
            {
                foreach (var kvp in state.categoryCounts)
                    categoryPlacementCounts[kvp.Key] = kvp.Value;
            }
        }

        public RoomPlacementRule TrySelectSpecialRoomRule(IDoor targetDoor)
        {
            // Returns null in three cases: there are no rules, no rule passes the filters, or the
            // weighting leaves nothing.
            if (dynamicSpecialRoomRules.Count == 0)
            {
                return null;
            }

            // Depth stays 0 for a door that is not an OpenDoor or has no parent node. Any rule
            // with a positive minDistanceFromSpawn is then rejected.
            var nodeDepth = 0;
            if (targetDoor is OpenDoor openDoor && openDoor.ParentNode != null)
            {
                nodeDepth = openDoor.ParentNode.Depth;
            }

            // Build candidate rules using allocation-light filtering and avoid LINQ ToList()
            var possibleRules = new List<RoomPlacementRule>(dynamicSpecialRoomRules.Count);
            for (int i = 0; i < dynamicSpecialRoomRules.Count; i++)
            {
                var rule = dynamicSpecialRoomRules[i];
                if (CanPlaceSpecialRoom(rule, nodeDepth))
                {
                    possibleRules.Add(rule);
                }
            }

            if (possibleRules.Count == 0)
            {
                return null;
            }

            // The door's own room template is the avoid template. Candidates of the same room type
            // have their weight cut to 15%.
            var preferredTemplate = templateManager.GetTemplateFromDoor(targetDoor);
            var orderedRules = templateManager.GetWeightedSpecialRoomSelection(possibleRules, preferredTemplate);
            if (orderedRules.Count == 0)
            {
                DungeonDebug.LogWarning($"SpecialRoomManager: No special rooms available for tier filtering at level {blueprint.dungeonLevel}");
                return null;
            }

            // The list is a weighted random ordering, so taking its head amounts to a single
            // weighted draw.
            return orderedRules[0];
        }

        public void UpdateSpecialRoomPlacement(RoomPlacementRule rule)
        {
            if (rule == null) return;

            // The indexer requires an existing entry. The category count, seeded for every
            // category, rises alongside the rule count.
            specialRoomPlacementCounts[rule]++;

            // Track category placements
            if (!string.IsNullOrEmpty(rule.category))
            {
                categoryPlacementCounts[rule.category]++;
            }
        }

        /// <summary>
        /// Decrements placement counts for a special room rule.
        /// Used when backtracking removes a special room from the dungeon.
        /// </summary>
        /// <param name="rule">The room placement rule to decrement</param>
        public void DecrementSpecialRoomPlacement(RoomPlacementRule rule)
        {
            if (rule == null) return;

            // Decrement global special room count
            if (specialRoomPlacementCounts.ContainsKey(rule) && specialRoomPlacementCounts[rule] > 0)
            {
                specialRoomPlacementCounts[rule]--;
            }

            // Decrement category count if applicable
            if (!string.IsNullOrEmpty(rule.category) &&
                categoryPlacementCounts.ContainsKey(rule.category) &&
                categoryPlacementCounts[rule.category] > 0)
            {
                categoryPlacementCounts[rule.category]--;
            }
        }

        public bool AreAllRequiredSpecialRoomsPlaced()
        {
            // With no rules, there is nothing to require, so the check passes.
            if (dynamicSpecialRoomRules == null || dynamicSpecialRoomRules.Count == 0)
            {
                return true;
            }

            bool allRequirementsMet = true;

            // Check category-level requirements
            foreach (var category in categoryRules.Keys.OrderBy(c => c))
            {
                var rules = categoryRules[category];
                if (rules.Count == 0) continue;

                // The category minimum comes from the rule whose prefab name sorts first. If that
                // rule's minCount is 2 and the category count is 1, the check fails.
                var firstRule = rules[0];
                int currentCount = categoryPlacementCounts.ContainsKey(category) ? categoryPlacementCounts[category] : 0;

                if (firstRule.minCount > 0 && currentCount < firstRule.minCount)
                {
                    DungeonDebug.LogWarning($"❌ Category requirement NOT MET: '{category}' - Required: {firstRule.minCount}, Placed: {currentCount}");
                    allRequirementsMet = false;
                }
            }

            // Check individual special room requirements (for non-category rules)
            foreach (var rule in dynamicSpecialRoomRules)
            {
                // Skip if this rule belongs to a category (already checked)
                if (!string.IsNullOrEmpty(rule.category))
                {
                    continue;
                }

                int currentCount = specialRoomPlacementCounts.ContainsKey(rule) ? specialRoomPlacementCounts[rule] : 0;
                if (rule.minCount > 0 && currentCount < rule.minCount)
                {
                    DungeonDebug.LogWarning($"❌ Special room requirement NOT MET: {rule.roomPrefab.name} - Required: {rule.minCount}, Placed: {currentCount}");
                    allRequirementsMet = false;
                }
            }

            return allRequirementsMet;
        }

        /// <summary>
        /// Accounts for all pre-placed special rooms by incrementing their counts.
        /// This should be called after initial rooms are placed but before dungeon generation begins.
        /// </summary>
        public void AccountForPrePlacedRooms()
        {
            // Account for pre-placed special rooms
            var orderedRooms = blueprint.roomsById.Values.OrderBy(r => r.RoomId);
            // Rooms are visited in id order so that counts and logs come out the same on every
            // run.
            foreach (var room in orderedRooms)
            {
                if (room.IsSpecialRoom)
                {
                    // Takes the first rule, in prefab-name order, whose RoomData roomType or
                    // LayoutRoomData specialRoomType matches. If several rules share a type, only
                    // that first one is counted.
                    RoomPlacementRule rule = dynamicSpecialRoomRules.Find(r =>
                        r.roomPrefab.GetComponent<RoomData>()?.roomType == room.SpecialRoomType ||
                        r.roomPrefab.GetComponent<LayoutRoomData>()?.specialRoomType == room.SpecialRoomType);
                    if (rule != null)
                    {
                        UpdateSpecialRoomPlacement(rule);
                        DungeonDebug.Log($"SpecialRoomManager: Accounted for pre-placed special room {room.RoomTemplate.RoomType} of type {room.SpecialRoomType}");
                    }
                }
            }
        }

        public IEnumerable<GameObject> GetLayoutRoomsFromRules()
        {
            // Deferred query yielding the prefabs of rules whose prefab has a LayoutRoomData
            // component.
            return dynamicSpecialRoomRules
                .Where(r => r.roomPrefab != null && r.roomPrefab.GetComponent<LayoutRoomData>() != null)
                .Select(r => r.roomPrefab);
        }

        /// <summary>
        /// Checks if a room prefab belongs to the special / layout placement-rule system (same as dynamicSpecialRoomRules).
        /// </summary>
        public RoomPlacementRule FindExistingRoomPlacementRule(GameObject roomPrefab)
        {
            if (roomPrefab == null)
                return null;

            // A miss leaves the rule null, which is what callers test for.
            ruleCache.TryGetValue(roomPrefab, out var rule);
            return rule;
        }

        /// <summary>
        /// Gets all special room placement rules that require minimum counts (for entrance/spawn requirements).
        /// </summary>
        /// <returns>List of placement rules with minCount > 0</returns>
        public List<RoomPlacementRule> GetRequiredSpecialRoomRules()
        {
            var requiredRules = new List<RoomPlacementRule>();

            foreach (var rule in dynamicSpecialRoomRules)
            {
                // Category membership is ignored here. The result is in prefab-name order.
                if (rule.minCount > 0)
                {
                    requiredRules.Add(rule);
                }
            }

            return requiredRules;
        }

        // ===== HELPER METHODS =====
        private bool CanPlaceSpecialRoom(RoomPlacementRule rule, int nodeDepth)
        {
            // A negative ratio turns this gate off. Example: ratio 0.5 with a target of 30 rounds
            // to 15, so while 14 rooms are placed the rule is rejected.
            if (rule.attemptPlaceAfterRatio >= 0f)
            {
                var currentCount = blueprint.PlacedRoomCount;
                var targetRooms = blueprint.generatorSettings.GetRoomTarget(blueprint.dungeonLevel).targetCount;
                var minRooms = Mathf.RoundToInt(rule.attemptPlaceAfterRatio * targetRooms);

                if (currentCount < minRooms)
                {
                    return false;
                }
            }

            // Check category-level limits first if a category is specified
            if (!string.IsNullOrEmpty(rule.category))
            {
                // First, check if this specific rule has already placed
                int specificRuleCount = specialRoomPlacementCounts[rule];
                // Each rule in a category can be placed at most once. The rule's own maxCount then
                // caps the total across the category: with maxCount 2 and three rules, the third
                // is rejected once two others are placed.
                if (specificRuleCount > 0)
                {
                    return false; // This rule already placed, skip to prevent duplicates
                }

                // Then check category limit
                var currentCategoryCount = categoryPlacementCounts.ContainsKey(rule.category) ? categoryPlacementCounts[rule.category] : 0;
                if (currentCategoryCount >= rule.maxCount)
                {
                    return false;
                }
            }
            else
            {
                // Check individual room limits only for non-category rules
                if (specialRoomPlacementCounts[rule] >= rule.maxCount)
                {
                    return false;
                }
            }

            // The depth bounds are inclusive. A maxDistanceFromSpawn of -1 means there is no upper
            // bound.
            if (nodeDepth < rule.minDistanceFromSpawn)
            {
                return false;
            }

            if (rule.maxDistanceFromSpawn != -1 && nodeDepth > rule.maxDistanceFromSpawn)
            {
                return false;
            }

            return true;
        }

        // ===== INITIALIZATION =====
        private void BuildDynamicSpecialRoomRules()
        {
            // Both collections are cleared, so a rebuild starts from nothing.
            dynamicSpecialRoomRules.Clear();
            ruleCache.Clear();

            // Combine all room prefabs from generator settings
            var allRoomPrefabs = new HashSet<GameObject>();

            // Add regular rooms
            if (blueprint.generatorSettings.possibleRooms != null)
            {
                // The HashSet collapses a prefab listed in several settings lists into a single
                // rule.
                allRoomPrefabs.UnionWith(blueprint.generatorSettings.possibleRooms);
            }

            // Add layout rooms
            if (blueprint.generatorSettings.possibleLayoutRooms != null)
            {
                allRoomPrefabs.UnionWith(blueprint.generatorSettings.possibleLayoutRooms);
            }

            // Add loop rooms
            if (blueprint.generatorSettings.possibleLoopRooms != null)
            {
                allRoomPrefabs.UnionWith(blueprint.generatorSettings.possibleLoopRooms);
            }

            // Add deadend rooms
            if (blueprint.generatorSettings.deadendRooms != null)
            {
                allRoomPrefabs.UnionWith(blueprint.generatorSettings.deadendRooms);
            }

            // Add spawn rooms
            if (blueprint.generatorSettings.spawnRooms != null)
            {
                allRoomPrefabs.UnionWith(blueprint.generatorSettings.spawnRooms);
            }

            // Add spawn layout rooms
            if (blueprint.generatorSettings.spawnLayoutRooms != null)
            {
                allRoomPrefabs.UnionWith(blueprint.generatorSettings.spawnLayoutRooms);
            }

            // Build rules from all room prefabs (sorted alphabetically for deterministic ordering)
            foreach (var roomPrefab in allRoomPrefabs.OrderBy(r => r?.name ?? ""))
            {
                // Null entries sort under the empty name and are skipped here.
                if (roomPrefab == null) continue;

                // Get RoomRules from either RoomData or LayoutRoomData
                var rules = roomPrefab.GetComponent<RoomData>()?.RoomRules;
                // Rules on RoomData win. LayoutRoomData rules are used only when RoomData is
                // missing or its rules are null.
                rules ??= roomPrefab.GetComponent<LayoutRoomData>()?.roomRules;

                if (rules != null)
                {
                    // Any prefab with non-null rules becomes a rule, whichever list it came from,
                    // including the spawn lists.
                    var rule = new RoomPlacementRule(roomPrefab, rules);
                    dynamicSpecialRoomRules.Add(rule);
                    ruleCache[roomPrefab] = rule; // Cache the rule
                }
            }

            // Sort by room prefab name (already deterministic, but keeping for consistency)
            dynamicSpecialRoomRules.Sort((a, b) => string.Compare(a.roomPrefab?.name ?? "", b.roomPrefab?.name ?? "", System.StringComparison.Ordinal));

            // Build category groupings
            BuildCategoryRules();

            DungeonDebug.Log($"SpecialRoomManager: Built {dynamicSpecialRoomRules.Count} dynamic special room rules from room prefabs");
        }

        private void BuildCategoryRules()
        {
            categoryRules.Clear();
            // Category counts are cleared together with the groups, so a rebuild cannot keep
            // counts for categories that no longer exist.
            categoryPlacementCounts.Clear();

            foreach (var rule in dynamicSpecialRoomRules)
            {
                if (!string.IsNullOrEmpty(rule.category))
                {
                    if (!categoryRules.ContainsKey(rule.category))
                    {
                        categoryRules[rule.category] = new List<RoomPlacementRule>();
                    }
                    categoryRules[rule.category].Add(rule);
                    // Repeated for every rule in the category, but each write only sets the same
                    // zero.
                    categoryPlacementCounts[rule.category] = 0;
                }
            }

            DungeonDebug.Log($"SpecialRoomManager: Built {categoryRules.Count} category groups");
        }

        private void InitializeSpecialRoomTracking()
        {
            specialRoomPlacementCounts.Clear();
            foreach (var rule in dynamicSpecialRoomRules)
            {
                // Placement counts restart at zero for every rule.
                specialRoomPlacementCounts[rule] = 0;
            }

            // Initialize category counts (sorted alphabetically for deterministic ordering)
            foreach (var category in categoryRules.Keys.OrderBy(c => c))
            {
                // Overwrites the zeros BuildCategoryRules already wrote, so the category counts
                // also start at zero.
                categoryPlacementCounts[category] = 0;
            }
        }


        /// <summary>
        /// Holds copied counts for GetStateSnapshot and RestoreFromSnapshotData. Either field may
        /// be null, and restoring then leaves that map empty.
        /// </summary>
        public struct SpecialRoomState
        {
            public Dictionary<RoomPlacementRule, int> placementCounts;
            public Dictionary<string, int> categoryCounts;
        }
    }

}
