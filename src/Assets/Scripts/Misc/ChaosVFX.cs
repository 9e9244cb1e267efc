using UnityEngine;

namespace ZALVIFEN
{
    public class ChaosVFX : MonoBehaviour { [System.Serializable] public class Configuration { } public class Pool { } }
}
