// Stand-in of the game engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin):
// nothing is drawn and no control is pressed; each call hands back the value it was given.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }

        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
            // border, margin and padding are shared with other rather than copied, so changing one
            // style's padding also changes the other's; Unity's copy constructor gives an
            // independent copy.
            border = other.border;
            margin = other.margin;
            padding = other.padding;
            fontSize = other.fontSize;
            richText = other.richText;
        }

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public bool richText { get; set; }

        /// <summary>A size from the character count: no font is measured here.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var size = fontSize > 0 ? fontSize : 12;
            var text = content?.text ?? "";
            return new Vector2(text.Length * size * 0.6f + padding.left + padding.right, size * 1.2f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        readonly Dictionary<string, GUIStyle> m_Styles = new Dictionary<string, GUIStyle>();

        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };

        public GUIStyle GetStyle(string styleName)
        {
            switch (styleName.ToLowerInvariant())
            {
                case "box": return box;
                case "button": return button;
                case "label": return label;
            }
            if (!m_Styles.TryGetValue(styleName, out var style))
                m_Styles[styleName] = style = new GUIStyle { name = styleName };
            return style;
        }
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, GUIContent content) { }
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// Always false in this stub, since no control is ever pressed; Unity's GUI.Button returns
        /// true on the frame it is clicked. The RepeatButton overloads below are likewise always
        /// false, where Unity's return true while held.
        /// </summary>
        public static bool Button(Rect position, string text) => false;
        public static bool Button(Rect position, Texture image) => false;
        public static bool Button(Rect position, GUIContent content) => false;
        public static bool Button(Rect position, string text, GUIStyle style) => false;
        public static bool RepeatButton(Rect position, string text) => false;
        public static bool RepeatButton(Rect position, Texture image) => false;
        public static bool RepeatButton(Rect position, GUIContent content) => false;
        /// <summary>
        /// Toggle, Toolbar, SelectionGrid, the sliders and BeginScrollView hand back the value
        /// passed in, so a caller's state never changes here; Unity returns the new state,
        /// selection, value or scroll position after user input.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text) => value;
        public static bool Toggle(Rect position, bool value, Texture image) => value;
        public static bool Toggle(Rect position, bool value, GUIContent content) => value;
        public static int Toolbar(Rect position, int selected, string[] texts) => selected;
        public static int Toolbar(Rect position, int selected, Texture[] images) => selected;
        public static int Toolbar(Rect position, int selected, GUIContent[] contents) => selected;
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) => selected;
        public static int SelectionGrid(Rect position, int selected, Texture[] images, int xCount) => selected;
        public static int SelectionGrid(Rect position, int selected, GUIContent[] contents, int xCount) => selected;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) => value;
        /// <summary>
        /// The text comes back unedited in this stub; Unity returns the field's text after the user
        /// types into it.
        /// </summary>
        public static string TextField(Rect position, string text) => text;
        public static string TextArea(Rect position, string text) => text;
        public static void SetNextControlName(string name) { }
        public static string GetNameOfFocusedControl() => "";
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void Label(string text) { }
    }
}

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    /// <summary>A GUI event: the player loop sends a repaint a frame, carrying the modifier keys held (Input).</summary>
    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; } = EventType.Layout;
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool command { get; set; }
        public bool capsLock { get; set; }
    }
}
