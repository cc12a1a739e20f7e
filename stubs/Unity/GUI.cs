// Stand-in for Unity's IMGUI (UnityEngine.IMGUIModule) and Screen: holds state, draws nothing, records the labels and textures of the last Repaint pass.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { Repaint = 7, Layout = 8 }
    public enum FontStyle { Normal, Bold, BoldAndItalic = 3 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter, MiddleRight }
    public enum TextClipping { Overflow }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class GUI
    {
        // Host record (not a Unity API): the text of every Label drawn in the last OnGUI Repaint pass.
        public static List<string> Drawn { get; } = new List<string>();
        // Host record (not a Unity API): every DrawTexture of that pass, with the GUI.color it was drawn in.
        public static List<(Rect rect, Texture image, Color color)> DrawnTextures { get; } = new List<(Rect, Texture, Color)>();

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        static GUISkin skinObj;
        public static GUISkin skin { get => skinObj ? skinObj : (skinObj = new GUISkin()); set => skinObj = value; }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint) Drawn.Add(text);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint) DrawnTextures.Add((position, image, color));
        }

        // Each OnGUI call starts with the default colour and matrix.
        internal static void BeginPass()
        {
            color = Color.white;
            matrix = Matrix4x4.identity;
        }
    }

    public class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
    }
}
