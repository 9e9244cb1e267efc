using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    // The effects a tag spawns on a tagged object, with the instances spawned for it so they can be removed with the tag.
    public class VfxOverride
    {
        public readonly GameplayTag tag;
        public readonly TagVfxMapping mapping;
        public readonly int priority;
        /// <summary>
        /// These lists are filled by whoever spawns the effects, so they can be removed along with
        /// the tag.
        /// </summary>
        public readonly List<GameObject> vfxInstances = new List<GameObject>();
        public readonly List<GameObject> lightInstances = new List<GameObject>();

        public VfxOverride(GameplayTag tag, TagVfxMapping mapping)
        {
            this.tag = tag;
            this.mapping = mapping;
            // A null tag gets priority 0.
            priority = tag != null ? tag.Priority : 0;
        }
    }
}
