// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, styles): nothing is drawn or laid out.
// Each OnGUI pass records what it would draw (labels, buttons, text fields, sliders, boxes,
// textures with GUI.color), and a button, field or slider returns the click, text or value the
// host queued for it before the pass.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Bold = 1 }

    public enum TextAnchor { UpperCenter = 1, MiddleCenter = 4 }

    /// <summary>One thing an OnGUI pass drew. Kind is "Label", "Button", "TextField", "Slider",
    /// "Box" or "Texture"; Rect is only known for boxes and textures (layout is not computed).</summary>
    public sealed record GuiItem(string Kind, string Text, float Value, Rect Rect, Color Color);

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fixedHeight = other.fixedHeight;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyleState normal { get; set; } = new();
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new() { wordWrap = true, richText = true };
        public GUIStyle button { get; set; } = new() { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new() { alignment = TextAnchor.UpperCenter };
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new("");
        public string text { get; set; }
        public GUIContent(string text) => this.text = text;
    }

    public sealed class GUILayoutOption { }

    public static class GUIUtility
    {
        // The clipboard, empty here.
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new();
        public static Color color { get; set; } = Color.white;

        static readonly object Gate = new();
        static List<GuiItem> _drawing = new();
        static IReadOnlyList<GuiItem> _lastPass = Array.Empty<GuiItem>();

        // Inputs queued by the host for the next pass, and those the current pass may consume.
        static List<string> _queuedClicks = new(), _clicks = new();
        static Dictionary<int, string> _queuedTexts = new(), _texts = new();
        static Dictionary<int, float> _queuedSliders = new(), _sliders = new();
        static int _textOrdinal, _sliderOrdinal;

        /// <summary>What the last complete OnGUI pass drew, in draw order.</summary>
        public static IReadOnlyList<GuiItem> LastPass
        {
            get { lock (Gate) return _lastPass; }
        }

        /// <summary>In the next pass the first button with exactly this label returns true, once.</summary>
        public static void QueueClick(string exactLabel)
        {
            lock (Gate) _queuedClicks.Add(exactLabel);
        }

        /// <summary>In the next pass the n-th text field (from 0, in draw order) returns this text, once.</summary>
        public static void QueueText(int ordinal, string text)
        {
            lock (Gate) _queuedTexts[ordinal] = text;
        }

        /// <summary>In the next pass the n-th horizontal slider returns this value, clamped to its range.</summary>
        public static void QueueSlider(int ordinal, float value)
        {
            lock (Gate) _queuedSliders[ordinal] = value;
        }

        internal static void BeginPass()
        {
            lock (Gate)
            {
                (_clicks, _queuedClicks) = (_queuedClicks, new List<string>());
                (_texts, _queuedTexts) = (_queuedTexts, new Dictionary<int, string>());
                (_sliders, _queuedSliders) = (_queuedSliders, new Dictionary<int, float>());
            }
            _drawing = new List<GuiItem>();
            _textOrdinal = _sliderOrdinal = 0;
            // As in the engine, each pass starts untinted.
            color = Color.white;
        }

        internal static void EndPass()
        {
            lock (Gate) _lastPass = _drawing.AsReadOnly();
            // Inputs this pass did not use are dropped, not carried to the next one.
            _clicks.Clear();
            _texts.Clear();
            _sliders.Clear();
        }

        static void Record(string kind, string text, float value, Rect rect) =>
            _drawing.Add(new GuiItem(kind, text, value, rect, color));

        internal static void RecordLayout(string kind, string text, float value = 0f) =>
            Record(kind, text, value, new Rect(0f, 0f, 0f, 0f));

        internal static bool TakeClick(string label) => _clicks.Remove(label);

        internal static string TakeText(string text)
        {
            int n = _textOrdinal++;
            return _texts.Remove(n, out var queued) ? queued : text;
        }

        internal static float TakeSlider(float value, float left, float right)
        {
            int n = _sliderOrdinal++;
            if (!_sliders.Remove(n, out var queued)) return value;
            return Math.Clamp(queued, Math.Min(left, right), Math.Max(left, right));
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style) =>
            Record("Box", content?.text ?? "", 0f, position);

        public static void DrawTexture(Rect position, Texture image) =>
            Record("Texture", image?.name ?? "", 0f, position);
    }

    public static class GUILayout
    {
        // Layout is not computed, so areas, groups, spacing and scrolling only keep the calls valid.
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static GUILayoutOption Width(float width) => new();
        public static GUILayoutOption Height(float height) => new();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.RecordLayout("Label", text ?? "");

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.RecordLayout("Button", text ?? "");
            return GUI.TakeClick(text ?? "");
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            var result = GUI.TakeText(text ?? "");
            GUI.RecordLayout("TextField", result);
            return result;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            float result = GUI.TakeSlider(value, leftValue, rightValue);
            GUI.RecordLayout("Slider", "", result);
            return result;
        }
    }
}
