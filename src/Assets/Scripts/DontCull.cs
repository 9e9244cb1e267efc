using UnityEngine;

namespace ZALVIFEN
{
    public class DontCull : MonoBehaviour { }
}
