using UnityEngine;

namespace ZALVIFEN
{
    // Tells the audio manager how blocked a sound at a world position is from the listener (0 clear, 1 fully blocked).
    public interface IAudioOcclusionProvider
    {
        /// <summary>
        /// Takes a world-space position and returns one occlusion value for it.
        /// </summary>
        float GetOcclusion(Vector3 position);
    }
}
