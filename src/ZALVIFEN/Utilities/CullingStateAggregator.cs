using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN.Utilities
{
    // Keeps the distance band each camera reports for one object; the object shows at its nearest band over all cameras.
    public struct CullingStateAggregator
    {
        /// <summary>
        /// Stays null until the first Set, so a default struct works. Every reader checks for null.
        /// </summary>
        private Dictionary<Camera, int> _bandsByCamera;

        public void Set(Camera camera, bool isVisible, int bandIndex, int totalBands)
        {
            if (camera == null)
            {
                return;
            }

            _bandsByCamera ??= new Dictionary<Camera, int>();
            // An invisible report stores totalBands, the culled index. A visible one is clamped
            // into 0..totalBands.
            _bandsByCamera[camera] = isVisible ? Mathf.Clamp(bandIndex, 0, totalBands) : totalBands;
        }

        public bool Remove(Camera camera)
        {
            return camera != null && _bandsByCamera != null && _bandsByCamera.Remove(camera);
        }

        // The nearest band reported by any camera still alive, or culledBandIndex when none sees the object.
        public int GetBestBand(int culledBandIndex)
        {
            if (_bandsByCamera == null || _bandsByCamera.Count == 0)
            {
                return culledBandIndex;
            }

            int best = culledBandIndex;
            List<Camera> destroyed = null;
            foreach (KeyValuePair<Camera, int> pair in _bandsByCamera)
            {
                // Camera's == is true for destroyed cameras, and the stale key is still the
                // original reference, so Remove can drop it. Removal waits until after the loop
                // because changing a dictionary during foreach throws.
                if (pair.Key == null)
                {
                    destroyed ??= new List<Camera>();
                    destroyed.Add(pair.Key);
                    continue;
                }

                if (pair.Value < best)
                {
                    best = pair.Value;
                }
            }

            if (destroyed != null)
            {
                foreach (Camera camera in destroyed)
                {
                    _bandsByCamera.Remove(camera);
                }
            }

            return best;
        }
    }
}
