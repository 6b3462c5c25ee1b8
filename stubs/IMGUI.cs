/*
 * Stand-in for Unity's immediate-mode GUI, which can't run here. Nothing is rendered: on a Repaint
 * event each control is recorded in Drawn with its text and screen rectangle, and on mouse events
 * the controls answer as Unity's do. Inside GUI.Window the event's mouse position is made local
 * through GUI.matrix and the window position; Button and Toggle take a left press inside them,
 * HorizontalSlider a press or a drag that began inside it, DragWindow a drag that began inside its
 * strip. GUILayout stacks rows inside BeginArea. One window at a time, as the plug-in draws.
 */
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown,
        MouseUp,
        MouseDrag,
        Repaint,
        Used
    }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type;
        public int button;
        public Vector2 mousePosition;
        /// <summary>How far the mouse moved since the last event.</summary>
        public Vector2 delta;

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft,
        MiddleCenter
    }

    public enum TextClipping
    {
        Overflow,
        Clip
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState onHover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public int fontSize;
        public bool wordWrap;
        public TextAnchor alignment;
        public TextClipping clipping;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            onNormal = Copy(other.onNormal);
            hover = Copy(other.hover);
            onHover = Copy(other.onHover);
            active = Copy(other.active);
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            clipping = other.clipping;
        }

        static GUIStyleState Copy(GUIStyleState state)
        {
            return new GUIStyleState { background = state.background, textColor = state.textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle window = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    /// <summary>Host side: one control as the last Repaint drew it.</summary>
    public sealed class DrawnControl
    {
        public readonly string Kind;
        public readonly string Text;
        public readonly Rect Screen;

        public DrawnControl(string kind, string text, Rect screen)
        {
            Kind = kind;
            Text = text;
            Screen = screen;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>Host side: filled by Repaint events; the host clears it before each one.</summary>
        public static readonly List<DrawnControl> Drawn = new List<DrawnControl>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>The window being drawn, in GUI space, and where the last left press began in it.</summary>
        static Vector2 _origin;
        static Vector2 _press = new Vector2(float.NaN, float.NaN);
        static Vector2 _move;

        /// <summary>
        /// Calls the window function at once, inside this call. Unity queues window functions and
        /// runs them after the OnGUI that declares them.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Event e = Event.current;
            Vector2 screenMouse = e.mousePosition, screenDelta = e.delta;
            Vector2 gui = ToGui(screenMouse, true);
            e.mousePosition = new Vector2(gui.x - clientRect.x, gui.y - clientRect.y);
            e.delta = ToGui(screenDelta, false);
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                _press = e.mousePosition;
            }
            _origin = new Vector2(clientRect.x, clientRect.y);
            _move = Vector2.zero;
            Record("window", text, new Rect(0, 0, clientRect.width, clientRect.height));
            try
            {
                func(id);
            }
            finally
            {
                e.mousePosition = screenMouse;
                e.delta = screenDelta;
                _origin = Vector2.zero;
            }
            clientRect.x += _move.x;
            clientRect.y += _move.y;
            return clientRect;
        }

        public static void DragWindow(Rect position)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDrag && e.button == 0 && position.Contains(_press))
            {
                _move = new Vector2(_move.x + e.delta.x, _move.y + e.delta.y);
                e.Use();
            }
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("button", text, position);
            return Pressed(position);
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            Record("toggle", text + (value ? " [on]" : " [off]"), position);
            return Pressed(position) ? !value : value;
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("label", text, position);
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Event e = Event.current;
            bool press = e.type == EventType.MouseDown && position.Contains(e.mousePosition);
            bool drag = e.type == EventType.MouseDrag && position.Contains(_press);
            if (e.button == 0 && (press || drag))
            {
                float t = Mathf.Clamp01((e.mousePosition.x - position.x) / position.width);
                value = leftValue + (rightValue - leftValue) * t;
                e.Use();
            }
            Record("slider", value.ToString("0.###", CultureInfo.InvariantCulture), position);
            return value;
        }

        public static void DrawTexture(Rect position, Texture2D image)
        {
        }

        public static void Box(Rect position, GUIContent content)
        {
        }

        /// <summary>
        /// Returns true on the left press itself. Unity's Button and Toggle take the press, then
        /// report the click on the release inside the control.
        /// </summary>
        static bool Pressed(Rect position)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                e.Use();
                return true;
            }
            return false;
        }

        static void Record(string kind, string text, Rect r)
        {
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(_origin.x + r.x, _origin.y + r.y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(_origin.x + r.x + r.width, _origin.y + r.y + r.height, 0f));
            Drawn.Add(new DrawnControl(kind, text, new Rect(a.x, a.y, b.x - a.x, b.y - a.y)));
        }

        /// <summary>Screen to GUI space through the inverse of the matrix's x/y part.</summary>
        static Vector2 ToGui(Vector2 p, bool point)
        {
            Matrix4x4 m = matrix;
            float dx = point ? p.x - m.m03 : p.x, dy = point ? p.y - m.m13 : p.y;
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            return new Vector2((m.m11 * dx - m.m01 * dy) / det, (m.m00 * dy - m.m10 * dx) / det);
        }
    }

    public static class GUILayout
    {
        const float RowHeight = 22f;
        const float Spacing = 2f;
        static Rect _area;
        static float _y;
        static Vector2 _scroll;

        public static void BeginArea(Rect screenRect)
        {
            _area = screenRect;
            _y = 0f;
            _scroll = Vector2.zero;
        }

        public static void EndArea()
        {
        }

        /// <summary>
        /// Unity draws a clipped view with scroll bars here. This only shifts later rows up and
        /// left by the scroll position.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition)
        {
            _scroll = scrollPosition;
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            _scroll = Vector2.zero;
        }

        public static void Label(string text, GUIStyle style)
        {
            GUI.Label(NextRow(), text, style);
        }

        public static bool Button(string text, GUIStyle style)
        {
            return GUI.Button(NextRow(), text, style);
        }

        /// <summary>
        /// Unity's GUILayout first sizes rows from their content in a Layout event. Here every row
        /// spans the area's full width and is a fixed 22 pixels high, with 2 pixels of spacing.
        /// </summary>
        static Rect NextRow()
        {
            var row = new Rect(_area.x - _scroll.x, _area.y + _y - _scroll.y, _area.width, RowHeight);
            _y += RowHeight + Spacing;
            return row;
        }
    }
}
