/*
 * Fires a fixed trigger on the state's own handle as soon as the state is entered.
 */
namespace BAP.HFSM
{
    public class TransitionOnEnter : StateBehaviour
    {
        private readonly byte _trigger;

        public TransitionOnEnter(byte trigger)
        {
            _trigger = trigger;
        }

        public override void OnEnter()
        {
            Trigger.Fire(_trigger);
        }
    }
}
