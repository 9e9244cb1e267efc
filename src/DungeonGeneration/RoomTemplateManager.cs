using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DungeonGeneration
{
    /// <summary>
    /// Builds templates from the generator settings and keeps the normal, loop and dead-end pools.
    /// It orders candidates by weighted random draws from the blueprint's random.
    /// </summary>
    public class RoomTemplateManager
    {
        private readonly DungeonBlueprint blueprint;
        private readonly List<RoomTemplate> roomTemplates;
        private readonly List<RoomTemplate> loopRoomTemplates;
        private readonly List<RoomTemplate> deadendRoomTemplates;
        /// <summary>
        /// Keyed by prefab, so each prefab has exactly one template instance. Flags set on it, like
        /// IsStructural, are seen by every pool.
        /// </summary>
        private readonly Dictionary<GameObject, RoomTemplate> roomTemplateCache = new Dictionary<GameObject, RoomTemplate>();

        // Weight adjustment constants
        private const float AVOID_TEMPLATE_WEIGHT_MULTIPLIER = 0.15f; // Reduce weight to 15% for consecutive same type
        private const float HISTORY_PENALTY_PER_USE = 0.8f; // Each environmental use reduces weight to 80%
        private const int HISTORY_PENALTY_CAP = 5; // Max penalty stacks after this many uses

        public RoomTemplateManager(DungeonBlueprint blueprint, SpecialRoomManager specialRoomManager)
        {
            this.blueprint = blueprint;
            roomTemplates = new List<RoomTemplate>();
            loopRoomTemplates = new List<RoomTemplate>();
            deadendRoomTemplates = new List<RoomTemplate>();

            int excludedSpecialCount = 0;
            // Both plain and layout rooms go into the same main pool.
            InitializeTemplatesFromList(blueprint.generatorSettings.possibleRooms, roomTemplates, specialRoomManager, ref excludedSpecialCount);
            InitializeTemplatesFromList(blueprint.generatorSettings.possibleLayoutRooms, roomTemplates, specialRoomManager, ref excludedSpecialCount);
            InitializeTemplatesFromList(blueprint.generatorSettings.possibleLoopRooms, loopRoomTemplates, specialRoomManager, ref excludedSpecialCount);
            InitializeTemplatesFromList(blueprint.generatorSettings.deadendRooms, deadendRoomTemplates, specialRoomManager, ref excludedSpecialCount);
        }

        /// <summary>
        /// Filters one prefab list (possible / layout / loop / deadend) into a shared template list.
        /// Any prefab that has a RoomPlacementRule is a special placement-rule room
        /// and must never enter the weighted spawn pools — otherwise layout can drop extra copies.
        /// </summary>
        private void InitializeTemplatesFromList(List<GameObject> prefabs, List<RoomTemplate> targetList, SpecialRoomManager specialRoomManager, ref int excludedCount)
        {
            if (prefabs == null) return;

            // A prefab listed twice is added twice and so gets two draws in selection.
            foreach (var prefab in prefabs)
            {
                // Null entries in the settings lists are skipped.
                if (prefab == null) continue;

                if (specialRoomManager.FindExistingRoomPlacementRule(prefab) != null)
                {
                    excludedCount++;
                    continue;
                }

                // Add to appropriate templates list
                targetList.Add(GetOrCreateRoomTemplate(prefab));
            }
        }

        public RoomTemplate GetOrCreateRoomTemplate(GameObject prefab)
        {
            // A null prefab gives null and is never cached.
            if (prefab == null) return null;

            // Check cache first - fast path for spawn room selection performance
            if (roomTemplateCache.TryGetValue(prefab, out var cachedTemplate))
            {
                return cachedTemplate;
            }

            // Not cached, create new template
            var layoutData = prefab.GetComponent<LayoutRoomData>();
            var roomData = prefab.GetComponent<RoomData>();
            RoomTemplate newTemplate = null;

            // When a prefab has both components, the layout data wins.
            if (layoutData != null)
            {
                newTemplate = new RoomTemplate(layoutData);
            }
            else if (roomData != null)
            {
                newTemplate = new RoomTemplate(roomData);
            }

            // Cache the newly created template
            if (newTemplate != null)
            {
                // A prefab with neither component gives null and is not cached, so each call looks
                // it up again.
                roomTemplateCache[prefab] = newTemplate;
            }

            return newTemplate;
        }

        public RoomTemplate GetTemplateFromDoor(IDoor door)
        {
            if (door is OpenDoor openDoor)
            {
                // OpenDoor has direct reference to its RoomTemplate
                return openDoor.PlacedParentRoom.RoomTemplate;
            }
            else if (door is Door doorComponent)
            {
                // Keyed by the game object of the door's parent RoomData. For a spawned room that
                // is the instance, which gets its own cached template.
                var parentGameObject = doorComponent.parent.gameObject;
                return GetOrCreateRoomTemplate(parentGameObject);
            }
            // Any other kind of door gives null.
            return null;
        }

        public List<RoomTemplate> GetRoomTemplates()
        {
            // The live pool lists are returned, so a caller that changes them changes the pools.
            return roomTemplates;
        }

        public List<RoomTemplate> GetLoopRoomTemplates()
        {
            return loopRoomTemplates;
        }

        public List<RoomTemplate> GetDeadendRoomTemplates()
        {
            return deadendRoomTemplates;
        }

        /// <summary>
        /// Weighted selection from a list of special room rules.
        /// Calculates tier probability weights and returns rules ordered by weight.
        /// </summary>
        /// <param name="rules">List of special room rules to select from</param>
        /// <param name="avoidTemplate">Template to avoid for consecutive selection prevention</param>
        /// <returns>Rules ordered by weighted selection</returns>
        public List<RoomPlacementRule> GetWeightedSpecialRoomSelection(List<RoomPlacementRule> rules, RoomTemplate avoidTemplate = null)
        {
            if (rules == null || rules.Count == 0)
            {
                return new List<RoomPlacementRule>();
            }

            // Get templates from rules
            var ruleToTemplate = new Dictionary<RoomPlacementRule, RoomTemplate>(rules.Count);
            // Rules whose prefab gives no template are dropped. A rule listed twice collapses into
            // one entry.
            for (int i = 0; i < rules.Count; i++)
            {
                var template = GetOrCreateRoomTemplate(rules[i].roomPrefab);
                if (template != null)
                {
                    ruleToTemplate[rules[i]] = template;
                }
            }

            // Filter and weight rules based on tier and other criteria
            var weightedRules = new List<(RoomPlacementRule rule, float weight)>(ruleToTemplate.Count);
            foreach (var kvp in ruleToTemplate)
            {
                var rule = kvp.Key;
                var template = kvp.Value;

                float weight = CalculateRoomWeight(template, avoidTemplate);
                // A weight of zero or less leaves the rule out of the normal draw.
                if (weight <= 0f)
                {
                    if (template.DebugPlacements)
                    {
                        DungeonDebug.LogPlacementRejection(
                            template.OriginalPrefab != null ? template.OriginalPrefab.name : template.RoomType,
                            "Excluded from special-room candidate list (weight 0: tier/avoid/history)");
                    }
                    continue;
                }

                weightedRules.Add((rule, weight));
            }

            // If all weights are zero or negative, allow fallback selection (avoid deadlock)
            if (weightedRules.Count == 0)
            {
                // The fallback ignores tier, so rules invalid for this level can be returned
                // rather than none at all.
                weightedRules.Clear();
                foreach (var kvp in ruleToTemplate)
                {
                    float weight = CalculateFallbackWeight(kvp.Value, avoidTemplate);
                    weightedRules.Add((kvp.Key, weight));
                }
            }

            // Sort by template ID and perform weighted selection
            weightedRules.Sort((a, b) => ruleToTemplate[a.rule].TemplateID.CompareTo(ruleToTemplate[b.rule].TemplateID));
            // The sort above puts the candidates in TemplateID order instead of dictionary order
            // before the seeded draw.
            return PerformGenericWeightedSelection(weightedRules).Select(x => x.item).ToList();
        }

        public float GetTierProbability(RoomTier tier)
        {
            // No tier, or a negative dungeon level, gives full weight.
            if (tier == null || blueprint.dungeonLevel < 0)
            {
                return 1f;
            }

            var dungeonLevel = (float) blueprint.dungeonLevel;
            // Outside the tier's level range the weight is zero, which excludes the room.
            if (dungeonLevel < tier.startLevel || dungeonLevel > tier.endLevel)
            {
                return 0f;
            }

            var levelRange = tier.endLevel - tier.startLevel;
            // Maps the level to 0..1 across the tier. Start 2, end 6, level 4 gives 0.5, and a
            // one-level tier is sampled at 0.5. A curve value of zero or less excludes the room.
            var normalizedLevel = levelRange > 0 ? (dungeonLevel - tier.startLevel) / levelRange : 0.5f;
            return tier.probabilityCurve.Evaluate(normalizedLevel);
        }

        public float CalculateRoomWeight(RoomTemplate room, RoomTemplate avoidTemplate = null)
        {
            if (room == null) return 0f;

            float weight;
            // A negative dungeon level turns the tier system off, and every room starts at weight
            // 1.
            if (blueprint.dungeonLevel >= 0)
            {
                weight = GetTierProbability(room.RoomTier);
                if (weight <= 0f) return 0f; // Room not valid for this level
            }
            else { weight = 1f; } // Default weight when no tier system

            // Room type diversity bias: reduce weight for same room type as previous
            if (avoidTemplate != null && room.RoomType == avoidTemplate.RoomType)
            {
                // A room of the same type as the previous one keeps 15%, so weight 0.8 becomes
                // 0.12.
                weight *= AVOID_TEMPLATE_WEIGHT_MULTIPLIER;
            }

            // Environmental history penalty: prevent thematic repetition across dungeon runs
            weight = ApplyHistoryPenalty(weight, room);

            return weight;
        }

        /// <summary>
        /// Applies environmental history penalty based on how many times this room has been used.
        /// This prevents thematic repetition.
        /// Uses an exponential decay: weight * (HISTORY_PENALTY_PER_USE ^ usageCount)
        /// Capped at HISTORY_PENALTY_CAP to prevent extreme penalties that stop all progression.
        /// </summary>
        /// <param name="weight">The base weight to adjust</param>
        /// <param name="room">The room template to check history for</param>
        /// <returns>Adjusted weight with history penalty applied</returns>
        private float ApplyHistoryPenalty(float weight, RoomTemplate room)
        {
            if (room == null || blueprint.RoomUsageHistory == null)
                return weight;

            // Structural rooms (layout/loop/deadends) must ignore history decay.
            // Otherwise repeated high-usage selections can collapse structural options.
            if (room.IsStructural)
                return weight;

            // Get usage count for this room
            if (!blueprint.RoomUsageHistory.TryGetValue(room.PrefabNameHash, out int usageCount))
                return weight; // No history, no penalty

            // A recorded count of zero or less applies no penalty.
            if (usageCount <= 0)
                return weight;

            // Apply exponential decay based on usage count, capped at HISTORY_PENALTY_CAP
            int cappedUsageCount = Mathf.Min(usageCount, HISTORY_PENALTY_CAP);
            // Three uses give 0.8^3 = 0.512. Counts of 5 and above stop at 0.8^5 ≈ 0.328, so
            // history alone never brings a weight to zero.
            float historyPenalty = Mathf.Pow(HISTORY_PENALTY_PER_USE, cappedUsageCount);

            float adjustedWeight = weight * historyPenalty;

            return adjustedWeight;
        }

        /// <summary>
        /// Calculates a weight for rooms when all primary rooms were filtered out.
        /// </summary>
        private float CalculateFallbackWeight(RoomTemplate room, RoomTemplate avoidTemplate)
        {
            // Calculate base weight with avoid multiplier
            float weight = (avoidTemplate != null && room.RoomType == avoidTemplate.RoomType)
                ? AVOID_TEMPLATE_WEIGHT_MULTIPLIER
                : 1f;

            // Apply history penalty to fallback rooms as well
            // This prevents repetition even in edge cases where we must use fallback
            weight = ApplyHistoryPenalty(weight, room);

            // Always positive, at least 0.15 * 0.328 ≈ 0.049. Tier is ignored here.
            return weight;
        }

        public List<(RoomTemplate, float)> GetRoomsWithWeights(List<RoomTemplate> rooms, RoomTemplate avoidTemplate = null)
        {
            if (rooms == null || rooms.Count == 0)
            {
                return new List<(RoomTemplate, float)>();
            }

            var weightedRooms = new List<(RoomTemplate, float)>();

            foreach (var room in rooms)
            {
                float weight = CalculateRoomWeight(room, avoidTemplate);
                // Rooms at zero or less are left out; the fallback below covers the case where all
                // of them are.
                if (weight > 0f)
                {
                    weightedRooms.Add((room, weight));
                }
                else if (room.DebugPlacements)
                {
                    DungeonDebug.LogPlacementRejection(
                        room.OriginalPrefab != null ? room.OriginalPrefab.name : room.RoomType,
                        "Excluded from candidate list (weight 0: tier/avoid/history)");
                }
            }

            // If all weights are zero or negative, allow fallback selection
            if (weightedRooms.Count == 0)
            {
                // Only reached when every room was excluded. The whole list then comes back with
                // tier ignored.
                foreach (var room in rooms)
                {
                    float weight = CalculateFallbackWeight(room, avoidTemplate);
                    weightedRooms.Add((room, weight));
                }
            }

            return PerformGenericWeightedSelection(weightedRooms);
        }

        /// <summary>
        /// Returns every item once, drawn without replacement. Each draw picks an item with
        /// probability weight / remaining total.
        /// </summary>
        private List<(T item, float weight)> PerformGenericWeightedSelection<T>(List<(T item, float weight)> weightedItems)
        {
            if (weightedItems == null || weightedItems.Count == 0)
                return new List<(T, float)>();

            var orderedRooms = new List<(T item, float weight)>(weightedItems.Count);
            var remaining = new List<(T item, float weight)>(weightedItems);
            float totalWeight = 0f;

            for (int i = 0; i < remaining.Count; i++)
            {
                totalWeight += remaining[i].weight;
            }

            // Repeatedly pick weighted random rooms until none remain
            while (remaining.Count > 0)
            {
                // Subtracting weights one by one can leave the total at zero or below while items
                // remain. Those are then shuffled uniformly.
                if (totalWeight <= 0f)
                {
                    // Fallback to uniform shuffle if something is off.
                    Shuffle(remaining, blueprint.random);
                    orderedRooms.AddRange(remaining);
                    break;
                }

                // Weights 1 and 3 give a total of 4. A value of 2.5 passes cumulative 1 and stops
                // at 4, so index 1 is picked.
                float randomValue = (float)blueprint.random.NextDouble() * totalWeight;
                float cumulative = 0f;
                // Defaults to the last item in case rounding leaves randomValue above the final
                // cumulative.
                int chosenIndex = remaining.Count - 1;

                for (int i = 0; i < remaining.Count; i++)
                {
                    cumulative += remaining[i].weight;
                    if (randomValue <= cumulative)
                    {
                        chosenIndex = i;
                        break;
                    }
                }

                var chosen = remaining[chosenIndex];

                // Additional randomness: if multiple rooms have the exact same weight,
                // occasionally pick a different one to increase randomness
                var sameWeightIndices = new List<int>();
                for (int i = 0; i < remaining.Count; i++)
                {
                    // Ties use Mathf.Approximately, not exact equality.
                    if (Mathf.Approximately(remaining[i].weight, chosen.weight))
                    {
                        sameWeightIndices.Add(i);
                    }
                }

                // Picking uniformly among equal weights keeps each item's chance the same. It does
                // draw one more number from the seeded random.
                if (sameWeightIndices.Count > 1)
                {
                    // Pick a random room from those with the same weight
                    int randomIndex = blueprint.random.Next(0, sameWeightIndices.Count);
                    chosenIndex = sameWeightIndices[randomIndex];
                    chosen = remaining[chosenIndex];
                }

                orderedRooms.Add(chosen);
                // The total is reduced along with the removal, so the next draw covers only the
                // remaining items.
                totalWeight -= chosen.weight;
                remaining.RemoveAt(chosenIndex);
            }

            return orderedRooms;
        }

        // Helper Fisher‑Yates shuffle
        private static void Shuffle<T>(IList<T> list, System.Random random)
        {
            var n = list.Count;
            while (n > 1)
            {
                n--;
                // Next's upper bound is exclusive, so k runs over 0..n and an element may stay
                // where it is.
                int k = random.Next(0, n + 1);
                (list[k], list[n]) = (list[n], list[k]);
            }
        }
    }
}
