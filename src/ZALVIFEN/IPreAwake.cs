namespace ZALVIFEN
{
    // A scene singleton that sets itself up (its Instance) before the other scripts of its scene wake.
    public interface IPreAwake
    {
        /// <summary>
        /// Must not rely on other scripts in the scene having woken yet.
        /// </summary>
        void PreAwake();
    }
}
