using UnityEngine;

namespace ZALVIFEN
{
    [System.Serializable] public class InfoStatus { }
}
