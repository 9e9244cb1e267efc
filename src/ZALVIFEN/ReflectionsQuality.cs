namespace ZALVIFEN
{
    // Quality of the reflection probes, chosen in the graphics settings.
    public enum ReflectionsQuality
    {
        /// <summary>
        /// Values double as indices into probe arrays, so keep this order.
        /// </summary>
        Off,
        Low,
        Medium,
        High
    }
}
