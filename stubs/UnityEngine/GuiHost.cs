// Stand-in for the Unity engine (UnityEngine): the host side of IMGUI (event queue, OnGUI dispatch, what was drawn); no renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>A control drawn at the last Repaint: its text (or tooltip) and its visible rect in
    /// screen pixels, y from the top.</summary>
    public readonly struct GuiRecord
    {
        public readonly string Kind;
        public readonly string Text;
        public readonly Rect ScreenRect;
        public readonly bool Enabled;

        public GuiRecord(string kind, string text, Rect screenRect, bool enabled)
        {
            Kind = kind; Text = text; ScreenRect = screenRect; Enabled = enabled;
        }
    }

    /// <summary>
    /// Runs the OnGUI methods once a frame like Unity: each queued input event goes, after a Layout
    /// event, to the owners from the topmost (lowest GUI.depth) down until one uses it; then every owner
    /// gets Layout and Repaint, back to front. Positions are screen pixels with y from the top.
    /// </summary>
    public static class GuiHost
    {
        private static readonly List<Event> Queue = new List<Event>();
        private static readonly Dictionary<object, int> Depths = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        private static readonly Dictionary<object, int> Serials = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        private static Vector2 _mouse;
        private static List<GuiRecord> _drawing = new List<GuiRecord>();

        public static IReadOnlyList<GuiRecord> LastRepaint { get; private set; } = Array.Empty<GuiRecord>();

        public static void QueueMouseDown(Vector2 pos, int button) => Queue.Add(new Event { type = EventType.MouseDown, screenMouse = pos });
        public static void QueueMouseUp(Vector2 pos, int button) => Queue.Add(new Event { type = EventType.MouseUp, screenMouse = pos });
        public static void QueueMouseDrag(Vector2 pos, Vector2 delta)
            => Queue.Add(new Event { type = EventType.MouseDrag, screenMouse = pos, screenDelta = delta, isDrag = true });
        /// <summary>delta as Unity's Event.delta for the wheel: y > 0 scrolls down, in steps of 20 GUI units.</summary>
        public static void QueueScroll(Vector2 pos, Vector2 delta) => Queue.Add(new Event { type = EventType.ScrollWheel, screenMouse = pos, screenDelta = delta });
        public static void TypeText(string text) => Queue.Add(new Event { type = EventType.KeyDown, chars = text });
        public static void QueueKey(string keyName) => Queue.Add(new Event { type = EventType.KeyDown, key = keyName });

        internal static void Add(GuiRecord record) => _drawing.Add(record);

        public static void RunFrame(IReadOnlyList<(object Owner, Action OnGui)> guis)
        {
            // Back to front: greater depth first, equal depths in the given order.
            var order = guis.OrderByDescending(g => Depth(g.Owner)).ToList();
            Event[] events = Queue.ToArray();
            Queue.Clear();
            foreach (Event queued in events)
            {
                if (queued.type == EventType.KeyDown) queued.screenMouse = _mouse;
                else _mouse = queued.screenMouse;
                bool used = false;
                for (int i = order.Count - 1; i >= 0 && !used; i--)
                {
                    Event e = queued.Copy();
                    Call(order[i], e, EventType.Layout);
                    Call(order[i], e, queued.type);
                    used = e.type == EventType.Used;
                }
                // A release ends any press, and a press on no control drops the keyboard focus.
                if (queued.type == EventType.MouseUp) GUIUtility.hotControl = 0;
                if (queued.type == EventType.MouseDown && !used) GUIUtility.keyboardControl = 0;
            }

            order = guis.OrderByDescending(g => Depth(g.Owner)).ToList();
            _drawing = new List<GuiRecord>();
            foreach (var g in order)
            {
                var e = new Event { screenMouse = _mouse };
                Call(g, e, EventType.Layout);
                Call(g, e, EventType.Repaint);
            }
            LastRepaint = _drawing;
            Event.current = null;
        }

        private static int Depth(object owner) => Depths.TryGetValue(owner, out int d) ? d : 0;

        private static void Call((object Owner, Action OnGui) g, Event e, EventType type)
        {
            if (!Serials.TryGetValue(g.Owner, out int serial)) Serials[g.Owner] = serial = Serials.Count + 1;
            e.type = type;
            Event.current = e;
            GUI.BeginCall(Depth(g.Owner));
            GUIUtility.BeginCall(serial);
            GUILayoutUtility.BeginCall(type == EventType.Layout);
            try
            {
                g.OnGui();
            }
            catch (Exception ex)
            {
                // GUIUtility.ExitGUI ends the call quietly; other faults are logged, like Unity.
                Exception inner = ex is TargetInvocationException { InnerException: not null } t ? t.InnerException : ex;
                if (!(inner is ExitGUIException)) Debug.LogError(inner);
            }
            if (type == EventType.Layout) GUILayoutUtility.EndLayout();
            Depths[g.Owner] = GUI.depth;
        }
    }
}
