using UnityEngine;

namespace ZALVIFEN
{
    // Marks an object that the shrink spell may shrink, besides pawns, NPCs and breakable props.
    public class ShrinkableObject : MonoBehaviour
    {
    }
}
