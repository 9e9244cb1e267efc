using UnityEngine;

namespace ZALVIFEN
{
    public class UberLitUIGraphic : MonoBehaviour { }
}
