using UnityEngine;

namespace ZALVIFEN.Utilities
{
    // Something the culling groups track: a position and radius, told per camera whether it is seen and how far away.
    public interface ICullable
    {
        Transform Transform { get; }

        float GetRadius();

        // bandIndex is the distance band the object is in for this camera; totalBands (or more) means culled.
        void SetCullingState(Camera camera, bool isVisible, int bandIndex, int totalBands);

        /// <summary>
        /// Called when a camera stops being tracked, so anything kept for that camera can be
        /// dropped.
        /// </summary>
        void RemoveCameraState(Camera camera, int totalBands);
    }
}
