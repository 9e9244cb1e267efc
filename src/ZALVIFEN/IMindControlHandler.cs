using Mirror;

namespace ZALVIFEN
{
    // Told by a mind control trigger which npc it touched.
    public interface IMindControlHandler
    {
        /// <summary>
        /// The trigger is passed along so the handler can tell which one fired.
        /// </summary>
        void OnMindControlTriggered(NetworkIdentity targetIdentity, MindControlOnTrigger trigger);
    }
}
