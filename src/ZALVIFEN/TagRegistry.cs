using UnityEngine;

namespace ZALVIFEN
{
    // Every loaded GameplayTag by its ID, the bit it takes in a TaggableObject's synced bitmask.
    public static class TagRegistry
    {
        public const int MaxTags = 64;

        private static readonly GameplayTag[] _tags = new GameplayTag[MaxTags];

        public static void Register(GameplayTag tag)
        {
            if (tag == null)
                return;

            int id = tag.TagID;
            if (id >= 0 && id < MaxTags && _tags[id] == tag)
                return;

            if (id < 0 || id >= MaxTags || (_tags[id] != null && _tags[id] != tag))
            {
                id = FindFreeID(tag.name);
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
            if (id >= 0 && id < MaxTags && ReferenceEquals(_tags[id], tag))
                _tags[id] = null;
        }

        public static GameplayTag GetTagByID(int id)
        {
            if (id < 0 || id >= MaxTags)
                return null;
            return _tags[id];
        }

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

            tag = ScriptableObject.CreateInstance<GameplayTag>();
            tag.name = tagName;
            // Registered unnamed on creation: register again by its name.
            Unregister(tag);
            tag.AssignID(-1);
            Register(tag);
            return tag;
        }

        // The first free ID from the one the name hashes to, so that a tag takes the same bit on every machine
        // whatever order the tags load in (names that hash to the same ID still go by load order).
        private static int FindFreeID(string tagName)
        {
            int start = (int)((uint)DeterministicHash.GetStringHash(tagName) % MaxTags);
            for (int i = 0; i < MaxTags; i++)
            {
                int id = (start + i) % MaxTags;
                if (_tags[id] == null)
                    return id;
            }
            return -1;
        }
    }
}
