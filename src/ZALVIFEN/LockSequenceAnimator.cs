/*
 * Drives one Animator through four named states. The lock and unlock sequences start at their
 * beginning, and the resting poses jump to their end.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Plays a door lock's lock/unlock sequence (key turning, slider moving) on its Animator,
    // or snaps it to its resting locked/unlocked pose.
    public class LockSequenceAnimator : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Animator animator;

        [Header("Sequence States")]
        [SerializeField] private string lockSequenceState = "Lock";
        [SerializeField] private string unlockSequenceState = "Unlock";

        [Header("Resting States")]
        [SerializeField] private string lockedState = "Locked";
        [SerializeField] private string unlockedState = "Unlocked";

        private void Awake()
        {
            if (animator == null)
            {
                // The search includes this object itself as well as its children.
                animator = GetComponentInChildren<Animator>();
            }
        }

        public void Lock()
        {
            // A normalized time of 0 plays the sequence from its first frame.
            PlayState(lockSequenceState, 0f);
        }

        public void Unlock()
        {
            PlayState(unlockSequenceState, 0f);
        }

        public void SetLockedState()
        {
            // A normalized time of 1 jumps straight to the state's last frame, so no transition is
            // visible.
            PlayState(lockedState, 1f);
        }

        public void SetUnlockedState()
        {
            PlayState(unlockedState, 1f);
        }

        private void PlayState(string stateName, float normalizedTime)
        {
            if (animator != null && !string.IsNullOrEmpty(stateName))
            {
                // States play on layer 0. A missing animator or an empty state name makes the call
                // do nothing.
                animator.Play(stateName, 0, normalizedTime);
            }
        }
    }
}
