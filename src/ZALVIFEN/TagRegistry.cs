using UnityEngine;

namespace ZALVIFEN
{
    // Every loaded GameplayTag by its ID, the bit it takes in a TaggableObject's synced bitmask.
    public static class TagRegistry
    {
        /// <summary>
        /// Matches the 64 bits of the ulong bitmask in TaggableObject, so a tag's ID doubles as its
        /// bit index.
        /// </summary>
        public const int MaxTags = 64;

        private static readonly GameplayTag[] _tags = new GameplayTag[MaxTags];

        public static void Register(GameplayTag tag)
        {
            if (tag == null)
                return;

            int id = tag.TagID;
            if (id >= 0 && id < MaxTags && _tags[id] == tag)
                return;

            // An ID out of range, or a slot held by a different tag, makes the tag take the lowest
            // free slot instead. This rewrites the tag's own ID, so every bitmask must be built
            // after registration.
            if (id < 0 || id >= MaxTags || (_tags[id] != null && _tags[id] != tag))
            {
                id = FindFreeID();
                if (id < 0)
                {
                    Debug.LogError($"[TagRegistry] No free ID left for tag {tag.name}; at most {MaxTags} tags");
                    return;
                }
                tag.AssignID(id);
            }

            _tags[id] = tag;
        }

        public static void Unregister(GameplayTag tag)
        {
            if (tag is null)
                return;

            int id = tag.TagID;
            // Clears the slot only if this exact instance holds it, so unregistering a tag that
            // was moved off a slot leaves the new holder alone.
            if (id >= 0 && id < MaxTags && ReferenceEquals(_tags[id], tag))
                _tags[id] = null;
        }

        public static GameplayTag GetTagByID(int id)
        {
            if (id < 0 || id >= MaxTags)
                return null;
            return _tags[id];
        }

        /// <summary>
        /// Linear scan in ID order; if two registered tags share a name, the lower ID wins.
        /// </summary>
        public static GameplayTag GetTagByName(string tagName)
        {
            for (int i = 0; i < MaxTags; i++)
            {
                if (_tags[i] != null && _tags[i].name == tagName)
                    return _tags[i];
            }
            return null;
        }

        public static GameplayTag GetOrCreate(string tagName)
        {
            GameplayTag tag = GetTagByName(tagName);
            if (tag != null)
                return tag;

            // The new instance is not registered here, so until Register is called it has no slot
            // and AddTag ignores it.
            tag = ScriptableObject.CreateInstance<GameplayTag>();
            tag.name = tagName;
            return tag;
        }

        private static int FindFreeID()
        {
            for (int i = 0; i < MaxTags; i++)
            {
                if (_tags[i] == null)
                    return i;
            }
            return -1;
        }
    }
}
