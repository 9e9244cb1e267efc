using UnityEngine;

namespace ZALVIFEN
{
    public class VelocitySfxFmodEvent : MonoBehaviour { }
}
