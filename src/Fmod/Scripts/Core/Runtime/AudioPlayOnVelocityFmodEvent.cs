using UnityEngine;

namespace ZALVIFEN
{
    public class AudioPlayOnVelocityFmodEvent : MonoBehaviour { }
}
