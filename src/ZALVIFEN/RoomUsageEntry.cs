namespace ZALVIFEN
{
    /// <summary>
    /// How many earlier dungeons used a room prefab, by the deterministic hash of its name.
    /// </summary>
    [System.Serializable]
    public struct RoomUsageEntry
    {
        /// <summary>
        /// Matched by a hash of the prefab name, so a renamed prefab starts a fresh count.
        /// </summary>
        public int prefabHash;
        public int count;
    }
}
