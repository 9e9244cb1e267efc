/*
 * Writes the message given at construction to the Unity console each time its state is entered.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public class StateLogOnEnterComponent : StateComponentBase
    {
        private readonly string _message;

        public StateLogOnEnterComponent(string message)
        {
            _message = message;
        }

        public override void OnEnterState(IState fromState = null)
        {
            base.OnEnterState(fromState);

            Debug.Log(_message);
        }
    }
}
