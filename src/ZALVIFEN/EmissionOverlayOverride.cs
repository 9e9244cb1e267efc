namespace ZALVIFEN
{
    // An emission overlay a tag puts on a tagged object's materials, ranked by the tag's priority.
    public class EmissionOverlayOverride
    {
        public readonly GameplayTag tag;
        public readonly TagVisualEffectMapping.EmissionOverlay emissionOverlay;
        public readonly int priority;

        public EmissionOverlayOverride(GameplayTag tag, TagVisualEffectMapping.EmissionOverlay emissionOverlay)
        {
            this.tag = tag;
            this.emissionOverlay = emissionOverlay;
            // A null tag ranks at priority 0. The priority is copied once here, so later changes
            // to the tag's Priority are not seen.
            priority = tag != null ? tag.Priority : 0;
        }
    }
}
