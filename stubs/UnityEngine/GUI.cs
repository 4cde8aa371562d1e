// Stand-in for UnityEngine's immediate-mode GUI: GUI, GUISkin, GUIStyle, GUIUtility, Event (written from the plug-in's callers; not Unity's code). Drawing shows nothing.
using System.Collections.Generic;

namespace UnityEngine;

public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }

public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

public class Event
{
    public EventType type { get; set; } = EventType.Repaint;

    // The event OnGUI is handling; the host may set it before calling OnGUI.
    public static Event current { get; set; } = new Event();
}

public class GUIStyleState
{
    public Color textColor { get; set; } = Color.black;
    public Texture2D background { get; set; }
}

public class GUIStyle
{
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public GUIStyleState normal { get; set; } = new GUIStyleState();

    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
    }
}

public class GUISkin : Object
{
    public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
}

public static class GUI
{
    private static GUISkin defaultSkin;
    private static int labelFrame = -1;

    public static Color color { get; set; } = Color.white;
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    public static GUISkin skin
    {
        get => defaultSkin ? defaultSkin : defaultSkin = new GUISkin();
        set => defaultSkin = value;
    }

    // The texts drawn with Label during the latest frame that drew any, in order, so a host can
    // read what is on screen.
    public static readonly List<string> Labels = new List<string>();

    public static void Label(Rect position, string text, GUIStyle style)
    {
        if (labelFrame != Time.frameCount) { Labels.Clear(); labelFrame = Time.frameCount; }
        Labels.Add(text);
    }

    // The textures drawn during the latest frame that drew any, with the colour each was drawn in.
    public static readonly List<(Texture image, Color color)> Textures = new List<(Texture image, Color color)>();
    private static int textureFrame = -1;

    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill)
    {
        if (textureFrame != Time.frameCount) { Textures.Clear(); textureFrame = Time.frameCount; }
        Textures.Add((image, color));
    }
}

public static class GUIUtility
{
    // Turns later GUI drawing by angle degrees around pivot, in screen coordinates.
    public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
    {
        GUI.matrix = Matrix4x4.Translate(pivotPoint) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle))
            * Matrix4x4.Translate(-pivotPoint) * GUI.matrix;
    }
}
