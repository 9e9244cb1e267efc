using UnityEngine;

namespace ZALVIFEN
{
    public class VFXTether : MonoBehaviour { }
}
