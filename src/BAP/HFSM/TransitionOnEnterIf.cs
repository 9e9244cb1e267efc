/*
 * Fires a fixed trigger on entering the state only when the condition returns true at that moment;
 * a null condition never fires.
 */
using System;

namespace BAP.HFSM
{
    public class TransitionOnEnterIf : StateBehaviour
    {
        private readonly byte _trigger;
        private readonly Func<bool> _condition;

        public TransitionOnEnterIf(byte trigger, Func<bool> condition)
        {
            _trigger = trigger;
            _condition = condition;
        }

        public override void OnEnter()
        {
            if (_condition != null && _condition())
                Trigger.Fire(_trigger);
        }
    }
}
