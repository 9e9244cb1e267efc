using UnityEngine;

namespace ZALVIFEN
{
    // A material a tag puts on a tagged object, ranked by the tag's priority.
    public class MaterialOverride
    {
        public readonly GameplayTag tag;
        public readonly Material material;
        public readonly int priority;

        public MaterialOverride(GameplayTag tag, Material material)
        {
            this.tag = tag;
            this.material = material;
            // A null tag gives priority 0.
            priority = tag != null ? tag.Priority : 0;
        }
    }
}
