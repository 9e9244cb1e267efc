using System.Collections.Generic;

namespace AmbientLightVolumes
{
    // All enabled ambient light volumes; the version changes whenever the set (or an edited volume) changes,
    // so the render pass knows to rebuild its buffer.
    public static class LightVolumeList
    {
        /// <summary>
        /// Every enabled volume appears here once; Add skips null and duplicates without bumping
        /// the version.
        /// </summary>
        private static readonly List<AmbientLightVolume> _volumes = new List<AmbientLightVolume>();
        /// <summary>
        /// Holds the subset whose IsDynamic was true at Add time; later changes to that flag do not
        /// move a volume in or out.
        /// </summary>
        private static readonly List<AmbientLightVolume> _dynamicVolumes = new List<AmbientLightVolume>();

        public static int GlobalVersion { get; private set; }

        public static IReadOnlyList<AmbientLightVolume> GetList()
        {
            return _volumes;
        }

        // The volumes that may change while playing.
        public static IReadOnlyList<AmbientLightVolume> GetDynamicVolumes()
        {
            return _dynamicVolumes;
        }

        public static void Add(AmbientLightVolume volume)
        {
            if (volume == null || _volumes.Contains(volume))
            {
                return;
            }

            _volumes.Add(volume);
            if (volume.IsDynamic)
            {
                _dynamicVolumes.Add(volume);
            }
            GlobalVersion++;
        }

        public static void Remove(AmbientLightVolume volume)
        {
            // Unknown volumes leave both lists and the version untouched.
            if (_volumes.Remove(volume))
            {
                _dynamicVolumes.Remove(volume);
                GlobalVersion++;
            }
        }

        /// <summary>
        /// For edits that keep membership the same but still need the render buffer rebuilt.
        /// </summary>
        public static void MarkDirty()
        {
            GlobalVersion++;
        }
    }
}
