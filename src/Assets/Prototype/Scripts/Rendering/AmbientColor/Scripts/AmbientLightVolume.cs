using UnityEngine;

namespace AmbientLightVolumes
{
    public class AmbientLightVolume : MonoBehaviour { public enum VolumeShape { Box, SignedDistanceField } }
}
