using UnityEngine;

namespace ZALVIFEN
{
    public class RenderObjectToDiffuseNormal : MonoBehaviour { }
}
