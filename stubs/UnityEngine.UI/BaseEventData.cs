// Stand-in for Unity's BaseEventData (UnityEngine.EventSystems, Unity UI package).
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }
}
