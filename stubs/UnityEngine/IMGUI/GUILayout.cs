// Stand-in for Unity's UnityEngine.GUILayout and GUILayoutOption: each call lays its control out in a simple
// rect and records it through IMGUIRecorder (nothing is drawn); a control aimed at by the queued action
// reacts (button pressed, toggle flipped, text typed, slider set, toolbar option chosen).
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Each GUILayout call becomes an IMGUIRecorder record, and Hit decides whether the queued
    /// action lands on it; unlike Unity, the style arguments of labels, boxes, buttons and groups
    /// are ignored.
    /// </summary>
    public sealed class GUILayoutOption
    {
        internal readonly int kind;
        internal readonly float value;

        internal GUILayoutOption(int kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(IMGUIRecorder.OptWidth, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(IMGUIRecorder.OptHeight, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(IMGUIRecorder.OptExpand, expand ? 1f : 0f);

        /// <summary>
        /// The layout options are dropped here, whereas Unity uses them to size the window.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            return IMGUIRecorder.Window(id, screenRect, func, text, GUI.skin.window);
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return IMGUIRecorder.Window(id, screenRect, func, text, style);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => IMGUIRecorder.BeginGroup(true, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => IMGUIRecorder.BeginGroup(true, options);
        public static void EndHorizontal() => IMGUIRecorder.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => IMGUIRecorder.BeginGroup(false, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => IMGUIRecorder.BeginGroup(false, options);
        public static void EndVertical() => IMGUIRecorder.EndGroup();
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => IMGUIRecorder.BeginScroll(scrollPosition, options);
        public static void EndScrollView() => IMGUIRecorder.EndGroup();
        public static void Space(float pixels) => IMGUIRecorder.Space(pixels);

        /// <summary>
        /// Empty here, so nothing is pushed apart; in Unity this space grows to fill the group.
        /// </summary>
        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, params GUILayoutOption[] options) => IMGUIRecorder.Add("Label", text, null, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => IMGUIRecorder.Add("Label", text, null, options);
        public static void Box(string text, params GUILayoutOption[] options) => IMGUIRecorder.Add("Box", text, null, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => IMGUIRecorder.Add("Box", text, null, options);
        public static void Box(Texture image, params GUILayoutOption[] options) => IMGUIRecorder.Add("Box", IMGUIRecorder.ImageText(image), null, options);
        public static bool Button(string text, params GUILayoutOption[] options) => Press("Button", text, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Press("Button", text, options);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => Press("Button", IMGUIRecorder.ImageText(image), options);
        /// <summary>
        /// Returns true only on the pass the queued click lands in, not on every frame the button
        /// is held as in Unity.
        /// </summary>
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => Press("RepeatButton", text, options);

        private static bool Press(string kind, string text, GUILayoutOption[] options)
        {
            return IMGUIRecorder.Hit(IMGUIRecorder.Add(kind, text, null, options)) != null;
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            IMGUIControl c = IMGUIRecorder.Add("Toggle", text, value ? "x" : " ", options);
            if (IMGUIRecorder.Hit(c) != null)
            {
                value = !value;
                c.Value = value ? "x" : " ";
            }
            return value;
        }

        public static string TextField(string text, params GUILayoutOption[] options) => Field("TextField", text, '\0', options);
        public static string TextArea(string text, params GUILayoutOption[] options) => Field("TextArea", text, '\0', options);
        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options) => Field("PasswordField", password, maskChar, options);

        // The record shows a password field's text masked.
        private static string Field(string kind, string text, char mask, GUILayoutOption[] options)
        {
            text = text ?? "";
            IMGUIControl c = IMGUIRecorder.Add(kind, mask == '\0' ? text : new string(mask, text.Length), null, options);
            IMGUIRecorder.Pending a = IMGUIRecorder.Hit(c);
            if (a == null) return text;
            IMGUIRecorder.focused = c.Name ?? "";
            IMGUIRecorder.keyboardControl = c.Id;
            // The argument replaces the whole text, where typing in Unity edits it at the cursor.
            text = a.Argument ?? "";
            c.Text = mask == '\0' ? text : new string(mask, text.Length);
            return text;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            IMGUIControl c = IMGUIRecorder.Add("HorizontalSlider", "", null, options);
            IMGUIRecorder.Pending a = IMGUIRecorder.Hit(c);
            if (a != null)
            {
                value = Math.Min(Math.Max(a.SlideValue, Math.Min(leftValue, rightValue)), Math.Max(leftValue, rightValue));
            }
            c.Value = value.ToString("F2", CultureInfo.InvariantCulture);
            return value;
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            IMGUIControl c = IMGUIRecorder.Add("Toolbar", string.Join(" | ", texts), null, options, texts);
            IMGUIRecorder.Pending a = IMGUIRecorder.Hit(c);
            if (a != null && a.OptionIndex >= 0 && a.OptionIndex < texts.Length) selected = a.OptionIndex;
            c.Value = selected.ToString(CultureInfo.InvariantCulture);
            return selected;
        }
    }
}
