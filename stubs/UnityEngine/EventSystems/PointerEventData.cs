// Stand-in for the Unity engine (not Unity's code): UnityEngine.EventSystems.PointerEventData.
namespace UnityEngine.EventSystems
{
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem)
            : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
    }
}
