using UnityEngine;

namespace AmbientLightVolumes
{
    public struct AmbientVolumeData { }
}
