/*
 * A spell object that is started and stopped while channeling.
 */
namespace ZALVIFEN
{
    public interface IChanneledSpellSpawnable : ISpellSpawnable
    {
        void StartController();
        void StopController();
    }
}
