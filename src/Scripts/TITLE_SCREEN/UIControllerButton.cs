using UnityEngine;

namespace ZALVIFEN
{
    public class UIControllerButton : MonoBehaviour { }
}
