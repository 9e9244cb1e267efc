using UnityEngine;

namespace ZALVIFEN
{
    public class LineRenderer3DV2 : MonoBehaviour { }
}
