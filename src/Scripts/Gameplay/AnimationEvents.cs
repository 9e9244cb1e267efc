using System;
using UnityEngine;

namespace ZALVIFEN
{
    // Receives the animation events of a character's animator and passes them on as C# events (footsteps, emote sounds).
    // A disabled component passes nothing on.
    public class AnimationEvents : MonoBehaviour
    {
        // Argument: true for the left foot.
        public event Action<bool> OnFootstep;

        // Argument: true when the emote's first sound starts, false when it stops.
        public event Action<bool> OnPlay1;

        public void FootstepLeft()
        {
            RaiseFootstep(true);
        }

        public void FootstepRight()
        {
            RaiseFootstep(false);
        }

        public void Play1Start()
        {
            RaisePlay1(true);
        }

        public void Play1Stop()
        {
            RaisePlay1(false);
        }

        private void RaiseFootstep(bool leftFoot)
        {
            if (enabled)
            {
                OnFootstep?.Invoke(leftFoot);
            }
        }

        private void RaisePlay1(bool isPlaying)
        {
            if (enabled)
            {
                OnPlay1?.Invoke(isPlaying);
            }
        }
    }
}
