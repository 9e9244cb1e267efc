using UnityEngine;

namespace ZALVIFEN
{
    public class FollowTransformSmooth : MonoBehaviour { }
}
