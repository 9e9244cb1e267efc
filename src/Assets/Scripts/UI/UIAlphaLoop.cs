using UnityEngine;

namespace ZALVIFEN
{
    public class UIAlphaLoop : MonoBehaviour { }
}
