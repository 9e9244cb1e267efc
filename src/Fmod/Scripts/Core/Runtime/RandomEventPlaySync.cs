using UnityEngine;

namespace ZALVIFEN
{
    public class RandomEventPlaySync : MonoBehaviour { }
}
