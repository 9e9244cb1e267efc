/*
 * Writes a fixed message to the Unity console each time the state is entered.
 */
using UnityEngine;

namespace BAP.HFSM
{
    public class LogOnEnter : StateBehaviour
    {
        private readonly string _message;

        public LogOnEnter(string message)
        {
            _message = message;
        }

        public override void OnEnter()
        {
            Debug.Log(_message);
        }
    }
}
