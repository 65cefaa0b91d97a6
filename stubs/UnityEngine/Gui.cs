// Stand-in for Unity's IMGUI: GUI.Label and GUI.DrawTexture draw onto the stand-in screen, which
// keeps what the last Repaint drew; GUIStyle measures text from its length and font size.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, Repaint = 7, Layout = 8 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Event
    {
        public EventType type;
        public static Event current { get; internal set; }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor = new Color(0, 0, 0, 1);
    }

    public class GUIStyle
    {
        public int fontSize;
        public bool wordWrap, richText = true;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText;
            alignment = other.alignment; fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>Width from the longest line, height from the line count.</summary>
        public Vector2 CalcSize(GUIContent c)
        {
            var lines = (c.text ?? "").Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = System.Math.Max(longest, l.Length);
            float size = fontSize > 0 ? fontSize : 13;
            return new Vector2(longest * size * 0.55f, lines.Length * size * 1.3f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 13, normal = new GUIStyleState { textColor = Color.white } };
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color = Color.white;

        /// <summary>
        /// Keeps only the text, the style's text colour and GUI.color's alpha. Unity also applies
        /// the style's alignment, wrapping, rich text and font style, and tints by all of
        /// GUI.color.
        /// </summary>
        public static void Label(Rect where, GUIContent content, GUIStyle style) =>
            Screen.Draw(new Screen.Drawn { Text = content.text, Color = style.normal.textColor, Alpha = color.a, Where = where });

        public static void DrawTexture(Rect where, Texture image) =>
            Screen.Draw(new Screen.Drawn { Where = where, Alpha = color.a });
    }

    public static class Screen
    {
        /// <summary>One thing drawn: a label's text and colour, or a texture (Text null).</summary>
        public sealed class Drawn
        {
            public string Text;
            public Color Color;
            public float Alpha;
            public Rect Where;
        }

        /// <summary>
        /// These are fixed values. Unity reports the size of the actual window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;

        static List<Drawn> _current = new List<Drawn>();

        /// <summary>What the last Repaint drew.</summary>
        public static IReadOnlyList<Drawn> Shown { get; private set; } = new List<Drawn>();

        internal static void BeginRepaint() => _current = new List<Drawn>();
        internal static void EndRepaint() => Shown = _current;
        internal static void Draw(Drawn d) => _current.Add(d);
    }
}
