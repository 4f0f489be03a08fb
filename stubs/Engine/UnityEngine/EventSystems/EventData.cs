// Engine stand-in: the event data of UnityEngine.EventSystems (BaseEventData, PointerEventData, RaycastResult).
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            currentEventSystem = eventSystem;
        }

        public EventSystem currentEventSystem { get; private set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        // Screen position of the pointer, in pixels from the bottom left corner.
        public Vector2 position { get; set; }

        public Vector2 pressPosition { get; set; }

        // Movement of the pointer since the last event.
        public Vector2 delta { get; set; }

        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }
}
