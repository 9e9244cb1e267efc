namespace ZALVIFEN
{
    // The tags that game code applies and checks by name. Each resolves to the loaded tag asset of
    // that name, or to a plain tag of that name made on first use.
    public static class TagReferences
    {
        private static GameplayTag _burningTag;
        private static GameplayTag _frozenTag;

        public static GameplayTag BurningTag
        {
            get
            {
                if (_burningTag == null)
                {
                    _burningTag = TagRegistry.GetOrCreate("Burning");
                    // Burning and Frozen exclude each other. Each getter stores its field before
                    // calling the other, so the second getter finds the first already set and the
                    // mutual calls end.
                    AddConflict(_burningTag, FrozenTag);
                }
                return _burningTag;
            }
        }

        public static GameplayTag FrozenTag
        {
            get
            {
                if (_frozenTag == null)
                {
                    _frozenTag = TagRegistry.GetOrCreate("Frozen");
                    AddConflict(_frozenTag, BurningTag);
                }
                return _frozenTag;
            }
        }

        /// <summary>
        /// These are not cached; every read goes through TagRegistry.GetOrCreate.
        /// </summary>
        public static GameplayTag BurntTag => TagRegistry.GetOrCreate("Burnt");
        public static GameplayTag ImmovableTag => TagRegistry.GetOrCreate("Immovable");
        public static GameplayTag MovedTag => TagRegistry.GetOrCreate("Moved");
        public static GameplayTag DefacedTag => TagRegistry.GetOrCreate("Defaced");
        public static GameplayTag ShrunkTag => TagRegistry.GetOrCreate("Shrunk");

        private static void AddConflict(GameplayTag tag, GameplayTag other)
        {
            // The Contains check keeps repeated calls from listing the same conflict twice.
            if (tag != null && other != null && !tag.ConflictingTags.Contains(other))
                tag.ConflictingTags.Add(other);
        }
    }
}
