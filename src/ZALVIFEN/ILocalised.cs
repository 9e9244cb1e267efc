namespace ZALVIFEN
{
    // Registered with the LocalisationManager; Localise runs on registering and again whenever the language changes.
    public interface ILocalised
    {
        /// <summary>
        /// Must be safe to run repeatedly, because it runs again on every language change.
        /// </summary>
        void Localise(Translator translator);
    }
}
