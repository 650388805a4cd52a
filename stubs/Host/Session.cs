// Stand-in for the game executable and BepInEx's chainloader: one run of the game's unit editor with
// the plug-in loaded. It builds the editor scene from the game stand-in, adds CalviLor.Main to a new
// object as BepInEx does (Awake patches the game), runs frames and carries out a player's commands.
// The tests use it too.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using CalviLor;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// Runs one session of the unit editor with the plug-in loaded in the same process. The
    /// constructor resets the engine loop and the IMGUI recorder, sets the plug-in folder, puts the
    /// game into sandbox placement and builds the editor scene. It then clears the plug-in
    /// assembly's static fields, reruns copies of their type initializers, adds Main and runs 150
    /// frames. Run splits a command line into a verb, space-separated args and '|'-separated parts,
    /// then queues an IMGUI action, drives the editor or game services, or describes the current
    /// state. Unlike the game, frames run only when a command runs them, so no time passes between
    /// commands.
    /// </summary>
    public class Session : IDisposable
    {
        public readonly string PluginPath;
        public readonly UnitEditorManager Editor;
        public readonly Main Plugin;

        public Session(string pluginPath = null)
        {
            EngineLoop.Reset();
            IMGUIRecorder.Reset();
            // When no path is given, saves go to a new temporary folder, so unlike the game's
            // BepInEx/plugins folder nothing carries over to the next session.
            PluginPath = pluginPath ?? Path.Combine(Path.GetTempPath(), "sqol-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(PluginPath);
            // BepInEx works this path out from the game's folder when it starts; here it is
            // assigned directly.
            Paths.PluginPath = PluginPath;
            ServiceLocator.GetService<GameModeService>().CurrentGameMode = new SandboxGameMode();
            ServiceLocator.GetService<GameStateManager>().EnterPlacementState();
            Editor = EditorSceneStandIn.Build();
            // Each start of the game is a new process: the plug-in's static fields start from their initial values.
            // A type initializer runs only once per process (invoking it again does nothing), so a copy of it runs;
            // fields start at zero first, as the compiler leaves initialisers to a default value ("= null") out.
            // Readonly fields keep their objects.
            foreach (Type type in typeof(Main).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
            {
                foreach (System.Reflection.FieldInfo f in type.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                }
                if (type.TypeInitializer != null) Harmony.ReversePatch(type.TypeInitializer, new HarmonyMethod(typeof(Session), nameof(StaticInit)), typeof(Session).GetMethod(nameof(KeepReadonly), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)).Invoke(null, null);
            }
            GameObject loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            Plugin = loader.AddComponent<Main>();
            // IsUCActive looks for the editor UI every 2 s of game time.
            Frames(150);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.RunFrame();
            }
        }

        public void Wait(int milliseconds)
        {
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                EngineLoop.RunFrame();
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>Runs frames until the queued IMGUI actions have been delivered, then one more.</summary>
        public void Settle()
        {
            for (int i = 0; i < 20 && IMGUIRecorder.HasPendingActions; i++)
            {
                EngineLoop.RunFrame();
            }
            EngineLoop.RunFrame();
        }

        public const string Help = @"commands (one a line; W = window title or its start, L = control label, #N = Nth text field/slider):
  print                       the screen: each window and its controls
  click W | L                 rclick W | L      hover W | L
  type W | L | TEXT           slide W | L | VALUE      select W | L | OPTION
  drag W | DX DY              drag a window by its title strip
  look W                      the colours and background image a window is drawn with
  mouse X Y | mouse off       move the mouse (screen pixels from the top left)
  wheel DY                    turn the mouse wheel for one frame
  frames N                    run N frames
  wait MS                     let MS milliseconds of real time pass, frames running (web requests)
  clip [TEXT]                 print or set the clipboard
  unit                        the edited unit's props (blueprint and spawned)
  camera                      the editor camera (position, rotation, field of view)
  equip ITEM [left] | remove ITEM | ability NAME | page CLOTHINGTYPES|WEAPONS
  cell N hover|leave|click|rclick      item ITEM hover|leave   (the game's own cells)
  load UNIT | save [NAME] | clear | rider UNIT|none | base N | test | stoptest
  place UNIT X Z [red|blue] | battle | placement | units";

        /// <summary>Carries out one command line and returns what it prints.</summary>
        public string Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return "";
            int sp = line.IndexOf(' ');
            string verb = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] parts = rest.Split('|').Select(p => p.Trim()).ToArray();
            switch (verb)
            {
                case "help": return Help;
                case "print": return IMGUIRecorder.Render();
                case "click": return Aim(IMGUIActionKind.Click, parts);
                case "rclick": return Aim(IMGUIActionKind.RightClick, parts);
                case "hover": return Aim(IMGUIActionKind.Hover, parts);
                case "type": return Aim(IMGUIActionKind.Type, parts);
                case "slide": return Aim(IMGUIActionKind.Slide, parts);
                case "select": return Aim(IMGUIActionKind.Select, parts);
                case "drag": return Aim(IMGUIActionKind.Drag, new[] { parts[0], "", parts.Length > 1 ? parts[1] : "" });
                case "look":
                {
                    IMGUIWindow w = IMGUIRecorder.FindWindow(rest);
                    if (w == null) return "not on the screen: " + rest;
                    return w.Title + ": font " + w.ContentColor + ", background " + w.BackgroundColor
                        + (w.Background == null ? "" : ", image " + w.Background.width + "x" + w.Background.height);
                }
                case "camera":
                {
                    Camera cam = Object.FindObjectOfType<CameraSpinner>().renderingCamera;
                    return "camera at " + cam.transform.localPosition + " rot " + cam.transform.localEulerAngles + " field of view " + cam.fieldOfView.ToString("F1", CultureInfo.InvariantCulture);
                }
                case "mouse":
                    if (rest == "off") IMGUIRecorder.MoveMouse(-1000f, -1000f);
                    else IMGUIRecorder.MoveMouse(Num(args[0]), Num(args[1]));
                    Frames(1);
                    return "";
                case "wheel":
                    Input.mouseScrollDelta = new Vector2(0f, Num(args[0]));
                    Frames(1);
                    Input.mouseScrollDelta = Vector2.zero;
                    return "";
                case "frames": Frames(args.Length > 0 ? int.Parse(args[0]) : 1); return "";
                case "wait": Wait(int.Parse(args[0])); return "";
                case "clip":
                    if (rest.Length == 0) return GUIUtility.systemCopyBuffer ?? "";
                    GUIUtility.systemCopyBuffer = rest;
                    return "";
                case "unit": return DescribeUnit();
                case "units": return DescribeUnits();
                default: return GameAction(verb, rest, args);
            }
        }

        private string Aim(IMGUIActionKind kind, string[] parts)
        {
            string window = parts[0];
            string label = parts.Length > 1 ? parts[1] : "";
            string argument = parts.Length > 2 ? parts[2] : null;
            if (!IMGUIRecorder.Enqueue(kind, window, label, argument))
            {
                return "not on the screen: " + window + " | " + label;
            }
            Settle();
            return "";
        }

        private string GameAction(string verb, string rest, string[] args)
        {
            switch (verb)
            {
                case "equip":
                {
                    bool left = rest.EndsWith(" left");
                    CharacterItem item = Item(left ? rest.Substring(0, rest.Length - 5) : rest);
                    if (item == null) return "no such item: " + rest;
                    Editor.Equip(item, left);
                    break;
                }
                case "ability":
                {
                    string ability = DM.ContentDatabase.Instance().LandfallContentDatabase.Abilities.FirstOrDefault(a => string.Equals(a, rest, StringComparison.OrdinalIgnoreCase));
                    if (ability == null) return "no such ability: " + rest;
                    Editor.EquipAbility(ability);
                    break;
                }
                case "remove":
                {
                    var wrapper = Editor.EquipedClothes.FirstOrDefault(w => w.prop != null && w.prop.name == rest);
                    if (wrapper == null) return "not equipped: " + rest;
                    Editor.RemoveProp(wrapper);
                    break;
                }
                case "page": Editor.UIManager.NavigateToPage(rest.ToUpperInvariant()); break;
                case "cell":
                {
                    UnitEditorEquipedClothingCell cell = Object.FindObjectsOfType<UnitEditorEquipedClothingCell>().FirstOrDefault(c => c.gameObject.name == "Cell " + args[0]);
                    if (cell == null) return "no such cell: " + args[0];
                    return Pointer(cell.gameObject, args.Length > 1 ? args[1] : "hover");
                }
                case "item":
                {
                    int cut = rest.LastIndexOf(' ');
                    string name = cut < 0 ? rest : rest.Substring(0, cut);
                    UnitEditorItemCell cell = Object.FindObjectsOfType<UnitEditorItemCell>().FirstOrDefault(c => c.gameObject.name == name);
                    if (cell == null) return "not in the item grid: " + name;
                    return Pointer(cell.gameObject, cut < 0 ? "hover" : rest.Substring(cut + 1));
                }
                case "load":
                {
                    UnitBlueprint unit = Unit(rest);
                    if (unit == null) return "no such unit: " + rest;
                    Editor.LoadUnit(unit);
                    break;
                }
                case "save":
                    if (rest.Length > 0) Editor.UIManager.SetName(rest);
                    Editor.SaveUnit();
                    break;
                case "clear": Editor.ClearUnit(); break;
                case "rider":
                {
                    UnitBlueprint unit = rest == "none" ? null : Unit(rest);
                    if (unit == null && rest != "none") return "no such unit: " + rest;
                    Editor.SetRider(unit);
                    break;
                }
                case "base": Editor.SwitchUnitBase(int.Parse(args[0])); break;
                case "test": Editor.TestUnit(); break;
                case "stoptest": Editor.StopTestingUnit(); break;
                case "place":
                {
                    UnitBlueprint unit = Unit(string.Join(" ", args.Take(args.Length - (args.Length > 3 ? 3 : 2))));
                    if (unit == null) return "no such unit: " + rest;
                    int at = args.Length > 3 ? args.Length - 3 : args.Length - 2;
                    Team team = args.Length > 3 && args[args.Length - 1] == "blue" ? Team.Blue : Team.Red;
                    Vector3 pos = new Vector3(Num(args[at]), 0f, Num(args[at + 1]));
                    ServiceLocator.GetService<GameModeService>().CurrentGameMode.Brush.PlaceUnitInternal(unit, team, pos, Quaternion.identity, true, null, false, false, false, 0);
                    break;
                }
                case "battle": ServiceLocator.GetService<GameStateManager>().EnterBattleState(); break;
                case "placement": ServiceLocator.GetService<GameStateManager>().EnterPlacementState(); break;
                default: return "unknown command: " + verb + " (help lists them)";
            }
            // Only two frames pass after a game action, so an effect that takes longer in the game
            // shows only after a frames or wait command.
            Frames(2);
            return "";
        }

        private static string Pointer(GameObject target, string how)
        {
            switch (how)
            {
                case "hover": PointerStandIn.Enter(target); break;
                case "leave": PointerStandIn.Exit(target); break;
                case "click": PointerStandIn.Click(target, PointerEventData.InputButton.Left); break;
                case "rclick": PointerStandIn.Click(target, PointerEventData.InputButton.Right); break;
                default: return "hover, leave, click or rclick";
            }
            EngineLoop.RunFrame();
            return "";
        }

        private string DescribeUnit()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("unit: " + Editor.UIManager.GetUnitName() + "; abilities: " + string.Join(", ", Editor.EquipedAbilities));
            foreach (var w in Editor.EquipedClothes)
            {
                PropItemData d = w.propData;
                Transform t = w.spawnedProp != null ? w.spawnedProp.transform : null;
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0}: side {1}, offset {2}, scale {3}; spawned {4}",
                    w.prop != null ? w.prop.name : "?", d.m_equip, d.m_positionOffset, d.m_scale,
                    t == null ? "none" : "at " + t.localPosition + " rot " + t.localEulerAngles + " scale " + t.localScale));
            }
            return sb.ToString().TrimEnd();
        }

        private static string DescribeUnits()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Unit u in Object.FindObjectsOfType<Unit>())
            {
                sb.AppendLine(u.gameObject.name + " at " + u.transform.position);
            }
            return sb.ToString().TrimEnd();
        }

        private static CharacterItem Item(string name)
        {
            LandfallContentDatabase content = DM.ContentDatabase.Instance().LandfallContentDatabase;
            return content.Props.Concat(content.Weapons).FirstOrDefault(i => i != null && string.Equals(i.name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static UnitBlueprint Unit(string name)
        {
            return DM.ContentDatabase.Instance().GetAllUnitBlueprints().LastOrDefault(u => u != null && u.Entity != null && string.Equals(u.Entity.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // Stands in for a copy of a type initializer (see the constructor).
        private static void StaticInit()
        {
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction> KeepReadonly(System.Collections.Generic.IEnumerable<CodeInstruction> code)
        {
            return code.Select(i => i.opcode == System.Reflection.Emit.OpCodes.Stsfld && ((System.Reflection.FieldInfo)i.operand).IsInitOnly ? new CodeInstruction(System.Reflection.Emit.OpCodes.Pop).MoveLabelsFrom(i).MoveBlocksFrom(i) : i);
        }

        private static float Num(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            // The game quitting: the plug-in's patches go with the process.
            new Harmony("host").UnpatchAll("com.zalnelor.qolmod.patch");
            EngineLoop.Reset();
        }
    }
}
