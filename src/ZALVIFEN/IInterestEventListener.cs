namespace ZALVIFEN
{
    // Hears the interest events (noises, vandalism) whose sphere it enters.
    public interface IInterestEventListener
    {
        /// <summary>
        /// Gets the caster itself, so the listener can read the event from it.
        /// </summary>
        void OnInterestEvent(InterestEventCaster eventCaster);
    }
}
