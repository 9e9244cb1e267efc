using UnityEngine;

namespace AmbientLightVolumes
{
    public static class LightVolumeList { }
}
