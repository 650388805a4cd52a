// Stand-in for Unity's UnityEngine.GUI, GUIUtility, GUILayoutUtility and TextEditor: GUI state the plug-in
// sets (colours, enabled, skin, control names, keyboard focus), window helpers (DragWindow moves the window a
// drag action aims at; the others have nothing to do without drawing), textures drawn at a rect (recorded), the
// last laid-out rect, per-control state objects and an in-memory clipboard (systemCopyBuffer) the host can set
// and print.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_Skin = new GUISkin();

        public static GUISkin skin => s_Skin;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        internal static void ResetState()
        {
            s_Skin = new GUISkin();
            backgroundColor = Color.white;
            contentColor = Color.white;
            enabled = true;
            GUIUtility.systemCopyBuffer = "";
            GUIUtility.ClearStates();
        }

        public static void SetNextControlName(string name)
        {
            IMGUIRecorder.nextName = name;
        }

        // The named control takes the keyboard focus when it is next drawn; null or "" clears the focus.
        public static void FocusControl(string name)
        {
            IMGUIRecorder.focused = name ?? "";
            if (IMGUIRecorder.focused.Length == 0) IMGUIRecorder.keyboardControl = 0;
        }

        public static string GetNameOfFocusedControl()
        {
            return IMGUIRecorder.focused ?? "";
        }

        public static void DragWindow(Rect position)
        {
            IMGUIRecorder.DragWindow(position);
        }

        public static void BringWindowToFront(int windowID)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            IMGUIRecorder.Texture(image, position);
        }
    }

    public static class GUIUtility
    {
        private static readonly Dictionary<(Type, int), object> s_States = new Dictionary<(Type, int), object>();

        public static string systemCopyBuffer { get; set; } = "";

        public static int keyboardControl => IMGUIRecorder.keyboardControl;

        internal static void ClearStates()
        {
            s_States.Clear();
        }

        // One state object of the given type per control id, made on first request.
        public static object GetStateObject(Type t, int controlID)
        {
            if (!s_States.TryGetValue((t, controlID), out object state))
            {
                state = Activator.CreateInstance(t);
                s_States[(t, controlID)] = state;
            }
            return state;
        }
    }

    public class TextEditor
    {
        internal bool allSelected;

        // Nothing is drawn, so selecting only marks the whole text as selected.
        public void SelectAll()
        {
            allSelected = true;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect()
        {
            return IMGUIRecorder.lastRect;
        }
    }
}
