// Stand-in only, no Unity counterpart: IMGUI as a text renderer. Each frame (BeginFrame/EndFrame around the
// OnGUI pass) it records what GUILayout drew, window by window, with a simple rect per control (rows stacked,
// horizontal groups side by side, scroll views clipping their content). Render() prints the last frame; a
// queued action aimed at a control by window title and label (a drag: at the window's title strip) is fed to the
// next OnGUI pass.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Turns OnGUI passes into text and scripted input, with no Unity class behind it. Enqueue
    /// checks a target against the last frame and queues it; PromoteNext resolves the head into one
    /// active Pending with a precomputed mouse point, and BeginFrame sets Event.current to match.
    /// During the pass GUILayout calls Add and Hit, which count matching controls up to the
    /// Pending's ordinal, so the named control reacts once. Window defers each window's function to
    /// EndFrame, which stores the frame that Render and FindWindow read.
    /// </summary>
    public enum IMGUIActionKind { Click, RightClick, Hover, Type, Slide, Select, Drag }

    public sealed class IMGUIControl
    {
        public string Kind { get; internal set; }
        public string Text { get; internal set; }
        public string Value { get; internal set; }
        public string Name { get; internal set; }
        public string[] Options { get; internal set; }
        public bool Enabled { get; internal set; }
        public bool InView { get; internal set; } = true;
        // In screen GUI coordinates (origin top left).
        public Rect Rect { get; internal set; }
        internal string Family;
        internal int Scroll = -1, Id;
    }

    public sealed class IMGUIWindow
    {
        public int Id { get; internal set; }
        public string Title { get; internal set; }
        public Rect Rect { get; internal set; }
        // What the window was drawn with: the GUI colours and its style's background texture.
        public Color ContentColor { get; internal set; }
        public Color BackgroundColor { get; internal set; }
        public Texture Background { get; internal set; }
        public IReadOnlyList<IMGUIControl> Controls => controls;
        internal readonly List<IMGUIControl> controls = new List<IMGUIControl>();
        internal readonly List<Rect> viewports = new List<Rect>();
        internal readonly List<Vector2> scrolls = new List<Vector2>();
        internal readonly List<float> contents = new List<float>();
    }

    public static class IMGUIRecorder
    {
        public const string ScreenTitle = "(screen)";
        public const int ScreenId = int.MinValue;
        internal const int OptWidth = 0, OptHeight = 1, OptExpand = 2;
        private const float Gap = 2f;

        private sealed class Group
        {
            public bool Horizontal;
            public float X, Y, Width = -1f, FixedHeight = -1f, Cursor, Cross;
            public bool Any;
            public int Scroll = -1;
            public Vector2 SavedClip;
        }

        internal sealed class Pending
        {
            public IMGUIActionKind Kind;
            public int WindowId, Ordinal, Count, OptionIndex = -1, ScrollIndex = -1;
            public string Family, Key, Argument;
            public bool ByName, ByIndex, Used;
            public float SlideValue;
            public Vector2 Mouse, ScrollTo, Delta;
        }

        private static List<IMGUIWindow> last = new List<IMGUIWindow>();
        private static List<IMGUIWindow> frame;
        private static IMGUIWindow win, screenWin;
        private static List<Group> stack, screenStack;
        private static readonly Queue<(IMGUIActionKind, string, string, string)> queue = new Queue<(IMGUIActionKind, string, string, string)>();
        private static Pending active;
        private static bool releasePending;
        internal static Vector2 mouse, clip;
        internal static Rect lastRect = new Rect(0f, 0f, 1f, 1f);
        private static readonly List<Action> deferred = new List<Action>();
        /// <summary>
        /// Per window id: the size its content needed in the last run and a drag offset that the
        /// next Window call applies once, after which the offset is zeroed.
        /// </summary>
        private static readonly Dictionary<int, (Vector2 Size, Vector2 Moved)> settled = new Dictionary<int, (Vector2 Size, Vector2 Moved)>();
        internal static string nextName, focused = "";
        internal static int keyboardControl;

        public static bool HasPendingActions => active != null || queue.Count > 0 || releasePending;

        // A new session: no record, no queued input, no focus, an empty clipboard and fresh GUI state.
        public static void Reset()
        {
            last = new List<IMGUIWindow>();
            queue.Clear();
            deferred.Clear();
            settled.Clear();
            active = null;
            releasePending = false;
            focused = "";
            keyboardControl = 0;
            GUI.ResetState();
        }

        public static void BeginFrame()
        {
            frame = new List<IMGUIWindow>();
            win = screenWin = null;
            stack = screenStack = null;
            clip = new Vector2(0f, 0f);
            lastRect = new Rect(0f, 0f, 1f, 1f);
            nextName = null;
            GUI.enabled = true;
            Vector3 m = Input.mousePosition;
            mouse = new Vector2(m.x, Screen.height - m.y);
            if (active != null)
            {
                active.Used = false;
                active.Count = 0;
                switch (active.Kind)
                {
                    case IMGUIActionKind.RightClick: Event.current.Set(EventType.MouseDown, 1); break;
                    case IMGUIActionKind.Slide: Event.current.Set(EventType.MouseDown, 0); break;
                    case IMGUIActionKind.Type: Event.current.Set(EventType.KeyDown, 0); break;
                    case IMGUIActionKind.Hover: Event.current.Set(EventType.Repaint, 0); break;
                    case IMGUIActionKind.Drag: Event.current.Set(EventType.MouseDrag, 0); break;
                    default: Event.current.Set(EventType.MouseUp, 0); break;
                }
            }
            else Event.current.Set(releasePending ? EventType.MouseUp : EventType.Repaint, 0);
        }

        public static void EndFrame()
        {
            Color content = GUI.contentColor, background = GUI.backgroundColor;
            for (int i = 0; i < deferred.Count; i++) deferred[i]();
            deferred.Clear();
            GUI.contentColor = content;
            GUI.backgroundColor = background;
            last = frame ?? new List<IMGUIWindow>();
            frame = null;
            win = screenWin = null;
            stack = screenStack = null;
            clip = new Vector2(0f, 0f);
            Event.current.Set(EventType.Repaint, 0);
            // A slide is a press: the pass after it releases the mouse before the next action runs.
            releasePending = active != null && active.Kind == IMGUIActionKind.Slide;
            active = null;
            if (!releasePending) PromoteNext();
        }

        // Window by title: exact, then prefix, then case-insensitive prefix, then case-insensitive substring.
        public static IMGUIWindow FindWindow(string title)
        {
            title = title ?? "";
            for (int tier = 0; tier < 4; tier++)
            {
                foreach (IMGUIWindow w in last)
                {
                    if (tier == 0 ? w.Title == title
                        : tier == 1 ? title.Length > 0 && w.Title.StartsWith(title, StringComparison.Ordinal)
                        : tier == 2 ? title.Trim().Length > 0 && w.Title.StartsWith(title.Trim(), StringComparison.OrdinalIgnoreCase)
                        : title.Trim().Length > 0 && w.Title.IndexOf(title.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return w;
                }
            }
            return null;
        }

        // Queues an action for the next OnGUI pass; false (nothing queued) when the target is not on the screen.
        public static bool Enqueue(IMGUIActionKind kind, string window, string label, string argument = null)
        {
            if (Resolve(kind, window, label, argument) == null) return false;
            queue.Enqueue((kind, window, label, argument));
            if (active == null && !releasePending) PromoteNext();
            return true;
        }

        // Puts the mouse at a screen GUI position (origin top left); Input.mousePosition counts from the bottom.
        public static void MoveMouse(float x, float y)
        {
            Input.mousePosition = new Vector3(x, Screen.height - y, 0f);
        }

        public static string Render()
        {
            StringBuilder sb = new StringBuilder();
            foreach (IMGUIWindow w in last)
            {
                Rect r = w.Rect;
                sb.Append("[Window] \"").Append(w.Title).Append("\" id=").Append(w.Id == ScreenId ? "-" : w.Id.ToString(CultureInfo.InvariantCulture))
                    .Append(" at ").Append(F(r.x)).Append(',').Append(F(r.y)).Append(" size ").Append(F(r.width)).Append('x').Append(F(r.height)).Append('\n');
                foreach (IMGUIControl c in w.controls) sb.Append("  ").Append(Line(c)).Append('\n');
            }
            if (last.Count == 0) sb.Append("(nothing on the screen)\n");
            return sb.ToString();
        }

        private static string F(float v) => v.ToString("0", CultureInfo.InvariantCulture);

        private static string Line(IMGUIControl c)
        {
            string text = (c.Text ?? "").Replace("\r", "").Replace("\n", "\\n");
            string s;
            switch (c.Kind)
            {
                case "Toggle": s = "[Toggle " + c.Value + "] " + text; break;
                case "TextField": case "TextArea": case "PasswordField": s = "[" + c.Kind + "] \"" + text + "\""; break;
                case "HorizontalSlider": s = "[Slider " + c.Value + "]"; break;
                case "Toolbar": s = "[Toolbar " + c.Value + "] " + text; break;
                default: s = "[" + c.Kind + "] " + text; break;
            }
            s = s.TrimEnd();
            if (c.Name != null) s += " {" + c.Name + "}";
            if (!c.Enabled) s += " (disabled)";
            if (!c.InView) s += " (scrolled out)";
            return s;
        }

        private static void PromoteNext()
        {
            while (active == null && queue.Count > 0)
            {
                (IMGUIActionKind kind, string window, string label, string argument) = queue.Dequeue();
                active = Resolve(kind, window, label, argument);
            }
            if (active != null) MoveMouse(active.Mouse.x, active.Mouse.y);
        }

        // A trailing "@N" on the label picks its N-th occurrence (tried when the whole label matches nothing).
        private static Pending Resolve(IMGUIActionKind kind, string window, string label, string argument)
        {
            IMGUIWindow w = FindWindow(window);
            if (w == null) return null;
            if (kind == IMGUIActionKind.Drag)
            {
                // A window dragged by the middle of its title strip; the argument is "DX DY" in pixels.
                string[] d = (argument ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (d.Length != 2 || !float.TryParse(d[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float dx)
                    || !float.TryParse(d[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy)) return null;
                return new Pending { Kind = kind, WindowId = w.Id, Delta = new Vector2(dx, dy), Mouse = new Vector2(w.Rect.x + w.Rect.width / 2f, w.Rect.y + 5f) };
            }
            label = label ?? "";
            Pending p = Match(kind, w, label, argument, 1);
            int at = label.LastIndexOf('@');
            // Example: "OK@2", when no control matches "OK@2" itself, aims at the second control
            // matching "OK"; "@0" and a bare "@" are not counts.
            if (p == null && at >= 0 && int.TryParse(label.Substring(at + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n >= 1)
            {
                p = Match(kind, w, label.Substring(0, at), argument, n);
            }
            return p;
        }

        private static Pending Match(IMGUIActionKind kind, IMGUIWindow w, string label, string argument, int occurrence)
        {
            List<(IMGUIControl c, int opt)> cands = new List<(IMGUIControl, int)>();
            foreach (IMGUIControl c in w.controls)
            {
                bool toolbar = c.Family == "toolbar";
                bool take = kind == IMGUIActionKind.Hover
                    || (kind == IMGUIActionKind.Click || kind == IMGUIActionKind.RightClick) && c.Family == "press"
                    || kind == IMGUIActionKind.Type && c.Family == "text"
                    || kind == IMGUIActionKind.Slide && c.Family == "slider"
                    || kind == IMGUIActionKind.Select && toolbar;
                if (take) cands.Add((c, -1));
                // Each toolbar option also stands as its own candidate, so a click or hover can
                // aim at one option by its text.
                if (toolbar && kind != IMGUIActionKind.Type && kind != IMGUIActionKind.Slide)
                {
                    for (int i = 0; i < c.Options.Length; i++) cands.Add((c, i));
                }
            }

            IMGUIControl hit = null;
            int opt = -1;
            bool byName = false, byIndex = false;
            bool indexed = kind == IMGUIActionKind.Type || kind == IMGUIActionKind.Slide || kind == IMGUIActionKind.Select;
            if (indexed && label.Length > 1 && label[0] == '#' && int.TryParse(label.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out int idx))
            {
                // "#N": the N-th text field / slider / toolbar of the window.
                List<IMGUIControl> own = cands.FindAll(x => x.opt < 0).ConvertAll(x => x.c);
                if (idx < 1 || idx > own.Count) return null;
                hit = own[idx - 1];
                byIndex = true;
            }
            else
            {
                // Tiers: control name, exact text, same text ignoring case/blanks, prefix, substring.
                string t = label.Trim();
                for (int tier = 0; tier < 5 && hit == null; tier++)
                {
                    int n = 0;
                    foreach ((IMGUIControl c, int o) in cands)
                    {
                        string key = (o >= 0 ? c.Options[o] : c.Text) ?? "";
                        bool ok = tier == 0 ? o < 0 && c.Name != null && c.Name == label
                            : tier == 1 ? key == label
                            : tier == 2 ? string.Equals(key.Trim(), t, StringComparison.OrdinalIgnoreCase)
                            : tier == 3 ? t.Length > 0 && key.Trim().StartsWith(t, StringComparison.OrdinalIgnoreCase)
                            : t.Length > 0 && key.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;
                        if (ok && ++n == occurrence)
                        {
                            hit = c;
                            opt = o;
                            byName = tier == 0;
                            break;
                        }
                    }
                    // Once a tier matches at all, a missing occurrence fails the search instead of
                    // falling to a looser tier: with two "OK" buttons, "OK@3" returns null at the
                    // exact-text tier.
                    if (n > 0 && hit == null) return null;
                }
                if (hit == null) return null;
            }

            Pending p = new Pending { Kind = kind, WindowId = w.Id, Family = hit.Family, ByName = byName, ByIndex = byIndex };
            p.Key = byName ? hit.Name : hit.Text;
            // Ordinal counts the same-family controls with the same key (or, for "#N", all of the
            // family) up to the hit, so Hit can find it again by counting during the pass rather
            // than by position.
            foreach (IMGUIControl c in w.controls)
            {
                if (c.Family == hit.Family && (byIndex || (byName ? c.Name == hit.Name : c.Text == hit.Text))) p.Ordinal++;
                if (c == hit) break;
            }

            if (kind == IMGUIActionKind.Type) p.Argument = argument ?? "";
            if (kind == IMGUIActionKind.Slide && !float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out p.SlideValue)) return null;
            if (kind == IMGUIActionKind.Click || kind == IMGUIActionKind.RightClick) p.OptionIndex = opt;
            if (kind == IMGUIActionKind.Select)
            {
                p.OptionIndex = argument == null ? opt : OptionOf(hit.Options, argument);
                if (p.OptionIndex < 0 || p.OptionIndex >= hit.Options.Length) return null;
                opt = p.OptionIndex;
            }

            Rect r = hit.Rect;
            if (opt >= 0)
            {
                // A toolbar option's point is the middle of its equal share of the rect: with 3
                // options across 300 wide, option 1 spans x+100 to x+200.
                float ow = r.width / hit.Options.Length;
                r = new Rect(r.x + ow * opt, r.y, ow, r.height);
            }
            float mx = r.x + r.width / 2f, my = r.y + r.height / 2f;
            if (hit.Scroll >= 0)
            {
                // Scrolls the control's scroll view (on the next pass) so that the control is in view.
                Rect v = w.viewports[hit.Scroll];
                Vector2 s = w.scrolls[hit.Scroll];
                // Example: viewport y 100, height 200, scroll 0, control centred at 500: ny = 0 +
                // 500 - 200 = 300 (capped at content minus 200), and the mouse point moves up to
                // 200, the viewport's middle.
                if (my < v.y || my >= v.y + v.height)
                {
                    float max = Math.Max(0f, w.contents[hit.Scroll] - v.height);
                    float ny = Math.Min(max, Math.Max(0f, s.y + my - (v.y + v.height / 2f)));
                    my -= ny - s.y;
                    p.ScrollIndex = hit.Scroll;
                    p.ScrollTo = new Vector2(s.x, ny);
                }
            }
            p.Mouse = new Vector2(mx, my);
            return p;
        }

        private static int OptionOf(string[] options, string argument)
        {
            if (int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
            string t = argument.Trim();
            for (int tier = 0; tier < 4; tier++)
            {
                for (int k = 0; k < options.Length; k++)
                {
                    string o = options[k] ?? "";
                    if (tier == 0 ? o == argument
                        : tier == 1 ? string.Equals(o.Trim(), t, StringComparison.OrdinalIgnoreCase)
                        : tier == 2 ? t.Length > 0 && o.Trim().StartsWith(t, StringComparison.OrdinalIgnoreCase)
                        : t.Length > 0 && o.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return k;
                }
            }
            return -1;
        }

        // ---- used by GUILayout during the pass ----

        // The queued action when it aims at this control (and the control is enabled): the control reacts.
        internal static Pending Hit(IMGUIControl c)
        {
            Pending a = active;
            if (a == null || a.Used || a.Kind == IMGUIActionKind.Hover || win == null || win.Id != a.WindowId || c.Family != a.Family) return null;
            if (!a.ByIndex && (a.ByName ? c.Name : c.Text) != a.Key) return null;
            // Every matching control advances Count, so the Ordinal-th one takes the action; the
            // action is spent there even when that control is disabled, so a disabled target does
            // nothing.
            if (++a.Count != a.Ordinal) return null;
            a.Used = true;
            if (!c.Enabled) return null;
            Event.current.Use();
            return a;
        }

        internal static string ImageText(Texture image)
        {
            return image != null && !string.IsNullOrEmpty(image.name) ? "(image " + image.name + ")" : "(image)";
        }

        // A texture drawn at a rect of the current group (GUI.DrawTexture...): recorded where it is drawn, not laid out.
        internal static void Texture(Texture image, Rect position)
        {
            EnsureWindow();
            int scroll = -1;
            for (int i = stack.Count - 1; i >= 0 && scroll < 0; i--) scroll = stack[i].Scroll;
            win.controls.Add(new IMGUIControl
            {
                Kind = "Texture", Text = ImageText(image), Enabled = GUI.enabled,
                Rect = new Rect(position.x + clip.x, position.y + clip.y, position.width, position.height), Family = "static", Scroll = scroll
            });
        }

        // GUI.DragWindow: the drag aimed at the current window, when it starts inside the drag rect (window coordinates).
        internal static void DragWindow(Rect position)
        {
            Pending a = active;
            if (a == null || a.Kind != IMGUIActionKind.Drag || a.Used || win == null || win.Id != a.WindowId) return;
            if (!position.Contains(new Vector2(a.Mouse.x - clip.x, a.Mouse.y - clip.y))) return;
            a.Used = true;
            Event.current.Use();
        }

        // GUILayout.Window: as in Unity, the window's function runs after the OnGUI pass (EndFrame), so what it
        // writes to the caller's rect is what the next call passes in. The call returns that rect grown to what
        // the content needed in the last pass (it never shrinks) and moved by a drag taken in the last pass.
        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title, GUIStyle style)
        {
            if (settled.TryGetValue(id, out (Vector2 Size, Vector2 Moved) was))
            {
                rect.width = Math.Max(rect.width, was.Size.x);
                rect.height = Math.Max(rect.height, was.Size.y);
                rect.x += was.Moved.x;
                rect.y += was.Moved.y;
                settled[id] = (was.Size, Vector2.zero);
            }
            // Unity runs a window's function with the colours of the GUI.Window call.
            Color content = GUI.contentColor, background = GUI.backgroundColor;
            deferred.Add(() => RunWindow(id, rect, func, title, style, content, background));
            return rect;
        }

        private static void RunWindow(int id, Rect rect, GUI.WindowFunction func, string title, GUIStyle style, Color content, Color background)
        {
            if (frame == null) frame = new List<IMGUIWindow>();
            bool bare = ReferenceEquals(style, GUIStyle.none);
            float pad = bare ? 0f : 6f, top = bare ? 0f : 20f;
            win = new IMGUIWindow { Id = id, Title = title ?? "", Rect = rect, ContentColor = content, BackgroundColor = background, Background = style?.normal.background };
            GUI.contentColor = content;
            GUI.backgroundColor = background;
            frame.Add(win);
            stack = new List<Group> { new Group { X = pad, Y = top, Width = rect.width - 2f * pad } };
            clip = new Vector2(rect.x, rect.y);
            lastRect = new Rect(0f, 0f, 1f, 1f);
            try
            {
                func(id);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            Group root = stack[0];
            // Needed size is the widest row plus padding by the content height plus title and
            // padding: rows 180 wide and 100 tall give 192 x 126 in a styled window.
            Vector2 size = new Vector2(root.Cross + 2f * pad, top + root.Cursor + pad);
            // GUI.DragWindow took the drag aimed at this window: the next call returns the window moved.
            bool dragged = active != null && active.Kind == IMGUIActionKind.Drag && active.Used && active.WindowId == id;
            settled[id] = (size, dragged ? active.Delta : Vector2.zero);
            rect.width = Math.Max(rect.width, size.x);
            rect.height = Math.Max(rect.height, size.y);
            win.Rect = rect;
            win = null;
            stack = null;
        }

        private static void EnsureWindow()
        {
            if (win != null) return;
            if (frame == null) frame = new List<IMGUIWindow>();
            if (screenWin == null)
            {
                screenWin = new IMGUIWindow { Id = ScreenId, Title = ScreenTitle, Rect = new Rect(0f, 0f, Screen.width, Screen.height) };
                screenStack = new List<Group> { new Group() };
                frame.Add(screenWin);
            }
            win = screenWin;
            stack = screenStack;
        }

        private static Group Top => stack[stack.Count - 1];

        private static float? Opt(GUILayoutOption[] options, int kind)
        {
            if (options == null) return null;
            foreach (GUILayoutOption o in options)
            {
                if (o != null && o.kind == kind) return o.value;
            }
            return null;
        }

        private static Rect Place(float width, float height, bool fixedWidth, bool stretch, float estimate)
        {
            Group g = Top;
            float gap = g.Any ? Gap : 0f;
            Rect r;
            if (g.Horizontal)
            {
                float x = g.X + g.Cursor + gap;
                float w = fixedWidth ? width : estimate;
                // Without a fixed width, a control in a sized row is cut to the room left, but
                // never below 10.
                if (!fixedWidth && g.Width > 0f) w = Math.Max(10f, Math.Min(w, g.X + g.Width - x));
                r = new Rect(x, g.Y, w, height);
                g.Cursor = x + w - g.X;
                g.Cross = Math.Max(g.Cross, height);
            }
            else
            {
                float y = g.Y + g.Cursor + gap;
                float w = fixedWidth ? width : (stretch && g.Width > 0f ? g.Width : estimate);
                r = new Rect(g.X, y, w, height);
                g.Cursor = y + height - g.Y;
                g.Cross = Math.Max(g.Cross, w);
            }
            g.Any = true;
            return r;
        }

        private static Vector2 NextOrigin()
        {
            Group g = Top;
            float gap = g.Any ? Gap : 0f;
            return g.Horizontal ? new Vector2(g.X + g.Cursor + gap, g.Y) : new Vector2(g.X, g.Y + g.Cursor + gap);
        }

        private static float ChildWidth(GUILayoutOption[] options)
        {
            float? w = Opt(options, OptWidth);
            if (w.HasValue) return w.Value;
            Group g = Top;
            return !g.Horizontal && Opt(options, OptExpand) != 0f && g.Width > 0f ? g.Width : -1f;
        }

        internal static void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            EnsureWindow();
            Vector2 at = NextOrigin();
            stack.Add(new Group { Horizontal = horizontal, X = at.x, Y = at.y, Width = ChildWidth(options), FixedHeight = Opt(options, OptHeight) ?? -1f });
        }

        internal static Vector2 BeginScroll(Vector2 pos, GUILayoutOption[] options)
        {
            EnsureWindow();
            Vector2 at = NextOrigin();
            float w = ChildWidth(options);
            int index = win.viewports.Count;
            if (active != null && active.WindowId == win.Id && active.ScrollIndex == index) pos = active.ScrollTo;
            // As in Unity, the position stays within the content (its height as the last pass laid it out).
            IMGUIWindow before = last.Find(x => x.Id == win.Id);
            // Example: content 500 tall in a 200 viewport caps the position at 300; content
            // shorter than the viewport gives a negative cap that the next line turns into 0.
            if (before != null && index < before.contents.Count) pos.y = Math.Min(pos.y, before.contents[index] - before.viewports[index].height);
            pos = new Vector2(Math.Max(0f, pos.x), Math.Max(0f, pos.y));
            win.viewports.Add(new Rect());
            win.scrolls.Add(pos);
            win.contents.Add(0f);
            stack.Add(new Group { Width = w > 0f ? w : 200f, FixedHeight = Opt(options, OptHeight) ?? -1f, Scroll = index, SavedClip = clip });
            // Content coordinates start at the view's corner moved back by the scroll, so Add's
            // rect plus clip lands in screen space.
            clip = new Vector2(clip.x + at.x - pos.x, clip.y + at.y - pos.y);
            return pos;
        }

        // Ends a horizontal/vertical group or a scroll view; its rect becomes the last rect.
        internal static void EndGroup()
        {
            if (stack == null || stack.Count < 2) return;
            Group g = Top;
            stack.RemoveAt(stack.Count - 1);
            float content = g.Horizontal ? g.Cursor : g.Cross;
            // A scroll view keeps its given width, or the default 200, whatever its content; a
            // sized group grows to fit its content.
            float w = g.Scroll >= 0 ? g.Width : g.Width > 0f ? Math.Max(g.Width, content) : content;
            float h = g.FixedHeight >= 0f ? g.FixedHeight : g.Horizontal ? g.Cross : g.Cursor;
            if (g.Scroll >= 0) clip = g.SavedClip;
            Rect r = Place(w, h, true, true, 0f);
            if (g.Scroll >= 0)
            {
                Rect v = new Rect(r.x + clip.x, r.y + clip.y, r.width, r.height);
                win.viewports[g.Scroll] = v;
                win.contents[g.Scroll] = g.Cursor;
                foreach (IMGUIControl c in win.controls)
                {
                    if (c.Scroll == g.Scroll) c.InView = c.Rect.y + c.Rect.height > v.y && c.Rect.y < v.y + v.height;
                }
            }
            lastRect = r;
        }

        internal static void Space(float pixels)
        {
            EnsureWindow();
            Group g = Top;
            g.Cursor += pixels;
        }

        internal static IMGUIControl Add(string kind, string text, string value, GUILayoutOption[] options, string[] items = null)
        {
            EnsureWindow();
            text = text ?? "";
            int lines = 1;
            int longest = 0, run = 0;
            foreach (char ch in text)
            {
                if (ch == '\n') { lines++; run = 0; }
                else longest = Math.Max(longest, ++run);
            }
            float tw = longest * 7f + 10f;
            float h, est;
            string family = "static";
            switch (kind)
            {
                case "Label": h = 16f * lines + 2f; est = tw; break;
                case "Box": h = 16f * lines + 6f; est = tw + 6f; break;
                case "Toggle": h = 18f; est = tw + 16f; family = "press"; break;
                case "TextField": case "PasswordField": h = 20f; est = Math.Max(60f, tw); family = "text"; break;
                case "TextArea": h = 16f * lines + 4f; est = Math.Max(100f, tw); family = "text"; break;
                case "HorizontalSlider": h = 16f; est = 100f; family = "slider"; break;
                case "Toolbar": h = 21f; est = tw + 8f * items.Length; family = "toolbar"; break;
                default: h = 15f * lines + 6f; est = tw + 8f; family = "press"; break;
            }
            float? fw = Opt(options, OptWidth), fh = Opt(options, OptHeight);
            Rect r = Place(fw ?? 0f, fh ?? h, fw.HasValue, Opt(options, OptExpand) != 0f, est);
            int scroll = -1;
            for (int i = stack.Count - 1; i >= 0 && scroll < 0; i--) scroll = stack[i].Scroll;
            IMGUIControl c = new IMGUIControl
            {
                Kind = kind, Text = text, Value = value, Name = nextName, Options = items, Enabled = GUI.enabled,
                Rect = new Rect(r.x + clip.x, r.y + clip.y, r.width, r.height), Family = family, Scroll = scroll
            };
            nextName = null;
            win.controls.Add(c);
            // A control's id is stable while the window draws the same controls: window id and position.
            c.Id = (win.Id * 397) ^ win.controls.Count;
            if (c.Name != null && c.Name == focused) keyboardControl = c.Id;
            lastRect = r;
            return c;
        }
    }
}
