using UnityEngine;

namespace ZALVIFEN
{
    public class UIDemoScreen : MonoBehaviour { }
}
