using UnityEngine;

namespace ZALVIFEN
{
    public class VFXWaitForSimPosition : MonoBehaviour { }
}
