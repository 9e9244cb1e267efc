// Stand-in for Mirror's NetworkAnimator (Mirror): keeps the Animator whose parameters it would sync.
using UnityEngine;

namespace Mirror
{
    public class NetworkAnimator : NetworkBehaviour
    {
        public Animator animator;

        public void SetTrigger(int hash)
        {
            if (animator != null)
            {
                animator.SetTrigger(hash);
            }
        }
    }
}
