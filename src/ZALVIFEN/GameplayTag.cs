/*
 * A tag asset that registers itself with TagRegistry when loaded and unregisters when destroyed.
 * Parent links form a hierarchy that IsOrDescendsFrom walks. A tag left at ID -1 gets its bit from
 * the registry through AssignID.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "NewGameplayTag", menuName = "ZALVIFEN/Tags/Gameplay Tag")]
    public class GameplayTag : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Bit of the tag in a TaggableObject's bitmask (0-63). -1 lets the registry pick a free one.")]
        [SerializeField] private int _tagID = -1;
        [SerializeField] private GameplayTag _parent;
        [Tooltip("Rank of this tag's material, overlay, vfx and audio overrides on an object: lower ranks come first")]
        [SerializeField] private int _priority;

        [Header("Behaviours")]
        [SerializeField] private List<TagBehaviourSO> _behaviors = new List<TagBehaviourSO>();

        [Header("Conflicts")]
        [Tooltip("Tags removed from an object when this tag is added to it.")]
        [SerializeField] private List<GameplayTag> _conflictingTags = new List<GameplayTag>();

        public int TagID => _tagID;
        public GameplayTag Parent
        {
            get => _parent;
            set => _parent = value;
        }
        public int Priority => _priority;
        public List<TagBehaviourSO> Behaviors => _behaviors;
        public List<GameplayTag> ConflictingTags => _conflictingTags;

        /// <summary>
        /// True for the tag itself and for any ancestor reached through the parent chain. It
        /// returns false when other is null, because the loop ends before reaching null.
        /// </summary>
        public bool IsOrDescendsFrom(GameplayTag other)
        {
            for (GameplayTag tag = this; tag != null; tag = tag._parent)
            {
                if (tag == other)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Internal, so only code in this assembly, such as the registry, can set the bit.
        /// </summary>
        internal void AssignID(int id)
        {
            _tagID = id;
        }

        /// <summary>
        /// OnEnable runs when the asset loads, so each loaded tag registers without a scene
        /// reference.
        /// </summary>
        private void OnEnable()
        {
            TagRegistry.Register(this);
        }

        private void OnDestroy()
        {
            TagRegistry.Unregister(this);
        }
    }
}
