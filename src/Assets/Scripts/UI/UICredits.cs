using UnityEngine;

namespace ZALVIFEN
{
    public class UICredits : MonoBehaviour { }
}
