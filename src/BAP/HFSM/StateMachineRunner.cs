/*
 * Ticks its assigned machine once per Unity frame, or nothing while unset.
 */
using UnityEngine;

namespace BAP.HFSM
{
    public class StateMachineRunner : MonoBehaviour
    {
        public StateMachine Machine { get; set; }

        private void Update()
        {
            Machine?.Tick();
        }
    }
}
