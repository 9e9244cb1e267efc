namespace ZALVIFEN
{
    // Something a pressure plate, lever or interactable sets off.
    public interface ITriggereable
    {
        /// <summary>
        /// Takes no arguments, so the trigger passes no context.
        /// </summary>
        void Trigger();
    }
}
