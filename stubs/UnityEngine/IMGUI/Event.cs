// Stand-in for Unity's UnityEngine.Event and EventType: the one event of the current OnGUI pass. Its type,
// button and mouse position come from IMGUIRecorder (a queued action or a plain Repaint); mousePosition is
// given in the current GUI space (window, then scroll-view content), as Unity's GUIClip does.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public sealed class Event
    {
        private static readonly Event s_Current = new Event();

        public static Event current => s_Current;

        public EventType type { get; private set; } = EventType.Repaint;
        public EventType rawType { get; private set; } = EventType.Repaint;
        public int button { get; private set; }

        public Vector2 mousePosition
        {
            get { return new Vector2(IMGUIRecorder.mouse.x - IMGUIRecorder.clip.x, IMGUIRecorder.mouse.y - IMGUIRecorder.clip.y); }
        }

        public void Use()
        {
            type = EventType.Used;
        }

        internal void Set(EventType eventType, int mouseButton)
        {
            type = eventType;
            rawType = eventType;
            button = mouseButton;
        }
    }
}
