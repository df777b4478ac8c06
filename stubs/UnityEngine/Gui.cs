// Stand-in for the Unity engine: immediate-mode GUI that draws nothing and records the texts drawn (GUI.LastDrawn).
using System.Collections.Generic;

namespace UnityEngine;

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

public class GUIContent
{
    public string text;

    public GUIContent() { text = ""; }
    public GUIContent(string text) { this.text = text ?? ""; }

    /// <summary>
    /// A new empty content on each read, where Unity's GUIContent.none is one shared static
    /// instance.
    /// </summary>
    public static GUIContent none => new GUIContent("");
}

public class GUIStyleState
{
    public Texture2D background;
    public Color textColor = Color.black;
}

public class GUIStyle
{
    public GUIStyleState normal = new GUIStyleState();
    public TextAnchor alignment;
    public int fontSize;
    public FontStyle fontStyle;
    public bool wordWrap;

    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
        if (other == null) return;
        normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
        alignment = other.alignment;
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        wordWrap = other.wordWrap;
    }
}

public class GUISkin
{
    public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter, normal = { textColor = Color.white } };
    public GUIStyle label = new GUIStyle { alignment = TextAnchor.UpperLeft, normal = { textColor = Color.white }, wordWrap = true };
}

public static class GUI
{
    static readonly List<string> s_buffer = new List<string>();
    static IReadOnlyList<string> s_lastDrawn = new string[0];

    public static GUISkin skin { get; set; } = new GUISkin();

    /// <summary>Host-read: the non-empty texts (labels, box captions) drawn during the last OnGUI pass.</summary>
    public static IReadOnlyList<string> LastDrawn => s_lastDrawn;

    /// <summary>
    /// Like the other Box and Label overloads, this draws nothing, ignores position and style, and
    /// only records the text. Unity's overloads draw on screen.
    /// </summary>
    public static void Box(Rect position, GUIContent content, GUIStyle style) => Record(content?.text);
    public static void Box(Rect position, string text) => Record(text);
    public static void Label(Rect position, string text, GUIStyle style) => Record(text);
    public static void Label(Rect position, string text) => Record(text);

    static void Record(string text)
    {
        if (!string.IsNullOrEmpty(text)) s_buffer.Add(text);
    }

    internal static void BeginPass() => s_buffer.Clear();

    internal static void EndPass() => s_lastDrawn = s_buffer.ToArray();

    internal static void Reset()
    {
        s_buffer.Clear();
        s_lastDrawn = new string[0];
        skin = new GUISkin();
    }
}
