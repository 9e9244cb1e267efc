using UnityEngine;

namespace ZALVIFEN
{
    public class UIGameWin : MonoBehaviour { }
}
