using UnityEngine;

namespace ZALVIFEN
{
    public class FmodEventFader : MonoBehaviour { }
}
