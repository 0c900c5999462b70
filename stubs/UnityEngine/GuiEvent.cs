// Stand-in for the Unity engine (UnityEngine): IMGUI events and control ids; no renderer, only what the game calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    /// <summary>
    /// The mouse is kept in screen pixels (y from the top); mousePosition reads it in the current GUI
    /// space, through the inverse of GUI.matrix and the group offsets. A drag delta is turned the same
    /// way; a scroll-wheel delta is given as is.
    /// </summary>
    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        internal Vector2 screenMouse;
        internal Vector2 screenDelta;
        internal string chars;   // text typed (KeyDown)
        internal string key;     // key name (KeyDown)
        internal bool isDrag;

        public Vector2 mousePosition
        {
            get => GUI.ToGui(screenMouse);
            set => screenMouse = GUI.ToScreen(value);
        }

        public Vector2 delta
        {
            get => isDrag ? GUI.ToGuiVector(screenDelta) : screenDelta;
            set => screenDelta = isDrag ? GUI.ToScreenVector(value) : value;
        }

        internal Event Copy() => (Event)MemberwiseClone();

        public void Use() { type = EventType.Used; }

        public EventType GetTypeForControl(int controlID)
        {
            int hot = GUIUtility.hotControl;
            bool mouse = type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;
            if (mouse && hot != 0 && hot != controlID) return EventType.Ignore;
            if (type == EventType.KeyDown && GUIUtility.keyboardControl != controlID) return EventType.Ignore;
            return type;
        }
    }

    internal sealed class ExitGUIException : Exception { }

    public class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        // Ids depend on the owner, the hint and how many ids that hint already got in this OnGUI
        // call, so a control keeps its id from one event (and frame) to the next.
        private static readonly Dictionary<int, int> HintCounts = new Dictionary<int, int>();
        private static int _owner;

        internal static void BeginCall(int ownerSerial) { _owner = ownerSerial; HintCounts.Clear(); }

        public static int GetControlID(int hint, FocusType focus, Rect position)
        {
            HintCounts.TryGetValue(hint, out int n);
            HintCounts[hint] = n + 1;
            int id = unchecked((((_owner * 397) ^ hint) * 397) ^ (n * 7919)) & 0x7fffffff;
            return id == 0 ? 1 : id;
        }

        public static void ExitGUI() { throw new ExitGUIException(); }
    }
}
