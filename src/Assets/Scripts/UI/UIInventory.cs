using UnityEngine;

namespace ZALVIFEN
{
    public class UIInventory : MonoBehaviour { }
}
