using System;
using UnityEngine;

namespace ZALVIFEN
{
    // Receives the animation events of the character's clips and passes them on as events; a disabled
    // component passes nothing.
    public class AnimationEvents : MonoBehaviour
    {
        // True for the left foot.
        public event Action<bool> OnFootstep;
        // True when the clip's first sound cue starts, false when it stops (a clap, a stomp).
        public event Action<bool> OnPlay1;

        // Animation event: 0 is the left foot, 1 the right.
        public void Footstep(int foot)
        {
            // Unity still delivers animation events to a disabled component, so this check is what
            // silences it.
            if (!enabled)
                return;

            // Any value other than 0 counts as the right foot.
            OnFootstep?.Invoke(foot == 0);
        }

        // Animation event: non-zero starts the cue, zero stops it.
        public void Play1(int isPlaying)
        {
            if (!enabled)
                return;

            OnPlay1?.Invoke(isPlaying != 0);
        }
    }
}
