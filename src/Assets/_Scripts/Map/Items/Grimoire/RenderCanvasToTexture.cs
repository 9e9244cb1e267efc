using UnityEngine;

namespace ZALVIFEN
{
    public class RenderCanvasToTexture : MonoBehaviour { }
}
