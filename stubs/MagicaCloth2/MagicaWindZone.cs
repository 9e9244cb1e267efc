// Stand-in for MagicaCloth2's wind zone component (MagicaWindZone): keeps its wind strength.
using UnityEngine;

namespace MagicaCloth2
{
    public class MagicaWindZone : MonoBehaviour
    {
        public float main = 5f;
    }
}
