using System;
using System.Collections.Generic;

namespace BAP.HFSM
{
    // The handle a state gives its behaviours: fires the state's transitions and holds the machine in
    // the state's enter or exit until the added interceptors let it through.
    public class StateTrigger
    {
        private readonly StateMachine _machine;
        private readonly byte _stateId;
        private readonly List<Func<bool>> _enterInterceptors = new List<Func<bool>>();
        private readonly List<Func<bool>> _exitInterceptors = new List<Func<bool>>();

        public byte StateId => _stateId;

        internal StateTrigger(StateMachine machine, byte stateId)
        {
            _machine = machine;
            _stateId = stateId;
        }

        // Ignored unless this trigger's state is the machine's current state.
        public void Fire(byte trigger)
        {
            _machine.Fire(this, trigger);
        }

        public void AddEnterInterceptor(Func<bool> canContinue)
        {
            if (canContinue != null)
                _enterInterceptors.Add(canContinue);
        }

        public void AddExitInterceptor(Func<bool> canContinue)
        {
            if (canContinue != null)
                _exitInterceptors.Add(canContinue);
        }

        internal bool EnterBlocked => Blocked(_enterInterceptors);
        internal bool ExitBlocked => Blocked(_exitInterceptors);

        internal void ClearInterceptors()
        {
            _enterInterceptors.Clear();
            _exitInterceptors.Clear();
        }

        private static bool Blocked(List<Func<bool>> interceptors)
        {
            interceptors.RemoveAll(passes => passes());
            return interceptors.Count > 0;
        }
    }
}
