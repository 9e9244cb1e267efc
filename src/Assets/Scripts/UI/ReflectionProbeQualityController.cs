using UnityEngine;

namespace ZALVIFEN
{
    public class ReflectionProbeQualityController : MonoBehaviour { }
}
