namespace ZALVIFEN
{
    /// <summary>
    /// Where a spell's object appears relative to the caster.
    /// </summary>
    public enum SpawnLocation
    {
        /// <summary>
        /// Falls back to the caster-based pose when the wand or its VFX tip is missing.
        /// </summary>
        WandVFXTip,
        WandTip,
        OnCaster
    }
}
