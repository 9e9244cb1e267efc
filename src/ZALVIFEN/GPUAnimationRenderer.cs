using UnityEngine;

namespace ZALVIFEN
{
    public class GPUAnimationRenderer : MonoBehaviour { public struct EntityData { } }
}
