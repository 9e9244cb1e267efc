using UnityEngine;

namespace ZALVIFEN
{
    // Marks an object that the trade spell may swap places with, besides pawns, NPCs and breakable props.
    public class SwappableObject : MonoBehaviour
    {
    }
}
