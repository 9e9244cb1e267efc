using UnityEngine;

namespace ZALVIFEN
{
    public class UIWriteBook : MonoBehaviour { }
}
