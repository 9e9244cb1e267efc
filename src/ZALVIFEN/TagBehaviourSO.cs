using UnityEngine;

namespace ZALVIFEN
{
    // What a tag does to the object that carries it. A tickable behaviour also ticks on the server
    // every TickInterval seconds; after MaxTicks ticks (0: never) the tag is removed.
    public abstract class TagBehaviourSO : ScriptableObject
    {
        [Header("Ticking")]
        [SerializeField] private bool _isTickable;
        [SerializeField] private float _tickInterval = 1f;
        /// <summary>
        /// Example: with an interval of 1 and a MaxTicks of 5, the tag is removed after about 5
        /// seconds of ticks.
        /// </summary>
        [SerializeField] private int _maxTicks;

        public bool IsTickable => _isTickable;
        public float TickInterval => _tickInterval;
        public int MaxTicks => _maxTicks;

        public virtual void OnTagAdded(GameplayTag tag, TaggableObject target)
        {
        }

        public virtual void OnTagRemoved(GameplayTag tag, TaggableObject target)
        {
        }

        /// <summary>
        /// Empty by default, so a tickable behaviour without an override only counts ticks toward
        /// MaxTicks.
        /// </summary>
        public virtual void SvOnTick(TaggableObject target)
        {
        }
    }
}
