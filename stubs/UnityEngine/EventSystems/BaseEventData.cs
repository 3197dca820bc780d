// A stand-in for the game engine: BaseEventData and PointerEventData, what an event handler is told.
namespace UnityEngine.EventSystems
{
    /// <summary>The data of any UI event.</summary>
    public class BaseEventData
    {
        /// <summary>Event data for the given EventSystem (may be null in the stand-in).</summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    /// <summary>The data of a pointer (mouse or touch) event.</summary>
    public class PointerEventData : BaseEventData
    {
        /// <summary>A mouse button.</summary>
        public enum InputButton
        {
            Left = 0
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        /// <summary>The pointer's position on the screen, in pixels from the bottom-left corner.</summary>
        public Vector2 position { get; set; }

        /// <summary>The movement since the last event, in pixels.</summary>
        public Vector2 delta { get; set; }

        /// <summary>The button that the event concerns.</summary>
        public InputButton button { get; set; }

        /// <summary>The camera of the canvas that was pressed: null for an overlay canvas.</summary>
        public Camera pressEventCamera { get; internal set; }
    }
}
