namespace BAP.HFSM
{
    // A piece of work attached to a state: entered in declaration order when the state is entered,
    // exited in reverse order when it is left.
    public abstract class StateBehaviour
    {
        public StateTrigger Trigger { get; internal set; }

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }
    }
}
