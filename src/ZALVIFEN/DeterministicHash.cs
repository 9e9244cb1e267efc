namespace ZALVIFEN
{
    // Same value on every machine and run, unlike string.GetHashCode (FNV-1a over the UTF-16 code units).
    public static class DeterministicHash
    {
        private const uint OffsetBasis = 2166136261;
        private const uint Prime = 16777619;

        /// <summary>
        /// Each char is fed as two bytes, low byte first. The result matches FNV-1a over the
        /// little-endian UTF-16 bytes.
        /// </summary>
        public static int GetStringHash(string value)
        {
            uint hash = OffsetBasis;
            if (value != null)
            {
                foreach (char c in value)
                {
                    hash ^= (byte)c;
                    hash *= Prime;
                    hash ^= (byte)(c >> 8);
                    hash *= Prime;
                }
            }

            // This reinterprets the bits, so hashes above int.MaxValue come out negative.
            return unchecked((int)hash);
        }
    }
}
