using UnityEngine;

namespace ZALVIFEN
{
    public class RenderTMPToTexture : MonoBehaviour { }
}
