namespace ZALVIFEN
{
    // Follows a timed sequence: told its progress (0 to 1) as the sequence plays.
    public interface ISequenceListener
    {
        /// <summary>
        /// Called repeatedly as the sequence advances.
        /// </summary>
        void SetProgress(float progress);
    }
}
