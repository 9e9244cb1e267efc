using UnityEngine;

namespace ZALVIFEN
{
    public class AnimationEvents : MonoBehaviour { }
}
