// Stand-in for Unity's UI event handler interfaces (UnityEngine.EventSystems, Unity UI package).
namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }
}
