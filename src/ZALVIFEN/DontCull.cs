using UnityEngine;

namespace ZALVIFEN
{
    // Marks an object the culling manager must never cull.
    [DisallowMultipleComponent]
    public class DontCull : MonoBehaviour
    {
    }
}
