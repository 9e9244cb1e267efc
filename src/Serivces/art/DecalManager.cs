using UnityEngine;

namespace ZALVIFEN
{
    public class DecalManager : Mirror.NetworkBehaviour { }
}
