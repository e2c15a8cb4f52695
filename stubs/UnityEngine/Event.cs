// Stand-in for the Unity engine (not Unity's code): UnityEngine.Event. The GUI event of the moment. Event.current is
// settable: the frame loop (or a test) sets it before calling OnGUI, as Unity does.
namespace UnityEngine
{
    public sealed class Event
    {
        public Event()
        {
            type = EventType.Layout;
        }

        public Event(Event other)
        {
            type = other.type;
            rawType = other.rawType;
            keyCode = other.keyCode;
            character = other.character;
            mousePosition = other.mousePosition;
            delta = other.delta;
            button = other.button;
            shift = other.shift;
            control = other.control;
            alt = other.alt;
            command = other.command;
        }

        public static Event current { get; set; }

        private EventType m_Type;

        /// <summary>The type; Use() turns it into Used while rawType keeps the original.</summary>
        public EventType type
        {
            get => m_Type;
            set
            {
                m_Type = value;
                if (value != EventType.Used) rawType = value;
            }
        }

        public EventType rawType { get; private set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool command { get; set; }

        public void Use()
        {
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout)
            {
                Debug.LogWarning("Event.Use() should not be called for events of type " + m_Type);
            }
            m_Type = EventType.Used;
        }

        public override string ToString() => "Event:" + m_Type + (m_Type == EventType.KeyDown || m_Type == EventType.KeyUp ? " " + keyCode : string.Empty);
    }
}
