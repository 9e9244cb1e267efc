using UnityEngine;

namespace ZALVIFEN
{
    public class TransformScaleAnimation : MonoBehaviour { }
}
