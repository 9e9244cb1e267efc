using System.Collections.Generic;

namespace ZALVIFEN
{
    // Which of an object's tags must go when a tag is added: a tag conflicts with another when
    // either (or one of its parents) lists the other (or one of its parents) as conflicting.
    public static class TagConflictManager
    {
        public static List<GameplayTag> GetConflictingTags(GameplayTag tag, IReadOnlyList<GameplayTag> activeTags)
        {
            var conflicts = new List<GameplayTag>();
            if (tag == null || activeTags == null)
                return conflicts;

            for (int i = 0; i < activeTags.Count; i++)
            {
                GameplayTag active = activeTags[i];
                // Skips null entries and the tag itself, so adding a tag again never removes the
                // tag.
                if (active == null || active == tag)
                    continue;

                // Both directions are checked, so a conflict listed on only one of the two tags
                // still counts.
                if (Conflicts(tag, active) || Conflicts(active, tag))
                    conflicts.Add(active);
            }
            return conflicts;
        }

        public static bool Conflicts(GameplayTag tag, GameplayTag other)
        {
            // Conflicts listed on any ancestor of tag also apply to tag.
            for (GameplayTag source = tag; source != null; source = source.Parent)
            {
                foreach (GameplayTag conflicting in source.ConflictingTags)
                {
                    // IsOrDescendsFrom lets one listed conflict cover its whole subtree. other
                    // must not be null; GetConflictingTags filters nulls out first.
                    if (conflicting != null && other.IsOrDescendsFrom(conflicting))
                        return true;
                }
            }
            return false;
        }
    }
}
