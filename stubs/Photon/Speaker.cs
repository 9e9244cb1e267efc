// Stand-in for Photon Voice's Speaker component (Photon.Voice.Unity). No remote audio reaches this process.
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Speaker : MonoBehaviour
    {
        public bool IsPlaying => false;
    }
}
