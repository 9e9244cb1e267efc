using UnityEngine;

namespace ZALVIFEN.Utilities
{
    public class LightFlicker : MonoBehaviour { }
}
