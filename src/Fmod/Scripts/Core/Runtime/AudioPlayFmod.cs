using UnityEngine;

namespace ZALVIFEN
{
    public class AudioPlayFmod : MonoBehaviour { }
}
