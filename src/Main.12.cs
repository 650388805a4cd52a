/*
 * Draws an IMGUI overlay on top of the game's unit editor for working with equipped props: moving,
 * scaling and rotating one prop or a linked group, switching left/right equip mode, scrolling the
 * card grid, driving a camera override, and managing saved outfit sets. While the overlay is
 * expanded, Update polls the editor's private fields by reflection every 0.2 s for the equipped
 * list and the prop selected natively. It copies that prop's values into string fields, which the
 * transform windows edit and write back into the prop data and its spawned transform. Rotation is
 * packed into the position-offset field by EncodePositionOffset and unpacked by
 * DecodePositionOffset. Outfit sets are kept in a static list and saved as one line-based text
 * file per set under the plugin folder.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using System.Reflection;
using System.Collections.Generic;
using System;
using System.IO;
using System.Text;
using UnityEngine.UI;

namespace CalviLor
{
    [BepInPlugin("com.zalnelor.qolmod", "Zalnelor QoL Mod", "1.6.5")]
    public class Main : BaseUnityPlugin 
    {
        /// <summary>
        /// Set in Awake to the single plugin instance, so code outside this class can reach members
        /// such as lastSelectedWrapper and ApplyGroupTransform.
        /// </summary>
        public static Main Instance { get; private set; }

        /// <summary>
        /// Found lazily in CheckForSelectedPropUpdate and reused after that; the private
        /// equipped-clothing list is read from this object.
        /// </summary>
        private UnitEditorManager cachedEditorManager;
        /// <summary>
        /// Cached editor UI panel; IsUCActive uses it to gate every frame callback, and
        /// CheckForSelectedPropUpdate reads its private selected wrapper.
        /// </summary>
        private UnitEditorEquipedClothing cachedEquipedUI;
        /// <summary>
        /// The overlay starts as the small logo window; the hub and tool windows are drawn, and
        /// selection polling runs, only while this is false.
        /// </summary>
        private bool isMinimized = true;
        
        // --- Window Layout Rects ---
        private Rect miniRect = new Rect(Screen.width - 100, 10, 80, 80);
        /// <summary>
        /// Screen.width is read once, when the field initialiser runs, so windows are placed from
        /// the right edge at that resolution. After that, OnGUI replaces each rect with the dragged
        /// position returned by GUILayout.Window.
        /// </summary>
        private Rect hubRect = new Rect(Screen.width - 220, 60, 200, 380);
        private Rect transformRect = new Rect(Screen.width - 560, 60, 320, 120);
        private Rect visibilityRect = new Rect(Screen.width - 560, 420, 320, 50);
        private Rect powerToolsRect = new Rect(Screen.width - 560, 490, 320, 100);
        private Rect outfitRect = new Rect(Screen.width - 560, 650, 320, 100); 
        private Rect scrollRect = new Rect(Screen.width - 560, 770, 320, 100);
        private Rect propListRect = new Rect(Screen.width - 900, 60, 320, 400);
        private Rect cameraRect = new Rect(Screen.width - 900, 480, 320, 260); 
        private Rect settingsRect = new Rect(Screen.width - 900, 100, 320, 340);

        /// <summary>
        /// Each show flag gates both the window's drawing in OnGUI and its hit-test in Update, so a
        /// hidden window never blocks input.
        /// </summary>
        private bool showSettingsUI = false; // Theme/Style Customizer UI state
        public bool showTransformUI = false;
        private bool showVisibilityUI = false;
        private bool showPowerToolsUI = false;
        private bool showOutfitUI = false;
        private bool showScrollUI = false;
        private bool showPropListUI = false;
        private bool showCameraUI = false;

        // --- Single Prop Editor String States ---
        private string currentPropName = "NO PROP SELECTED";
        /// <summary>
        /// Transform values are kept as strings rather than floats so a half-typed entry such as
        /// "-" or "1." survives between frames; they are parsed only when applied.
        /// </summary>
        private string scaleX = "1", scaleY = "1", scaleZ = "1";
        private string posX = "0", posY = "0", posZ = "0";
        private string rotX = "0", rotY = "0", rotZ = "0"; 

        // --- Group Linked Editor String States ---
        private string groupUniformScale = "1.000";
        /// <summary>
        /// Group values are relative to the baked snapshots: scale is a multiplier with 1 as
        /// identity, position and rotation are added offsets with 0 as identity.
        /// </summary>
        private string groupScaleX = "1.000", groupScaleY = "1.000", groupScaleZ = "1.000";
        private string groupPosX = "0.000", groupPosY = "0.000", groupPosZ = "0.000";
        private string groupRotX = "0", groupRotY = "0", groupRotZ = "0";

        /// <summary>
        /// Index into equipTypes: 0 = None (both hands), 1 = Left, 2 = Right, matching the order of
        /// the toolbar labels in DrawVisibilityWindow.
        /// </summary>
        private int visibilityMode = 0;
        private readonly UnitRig.EquipType[] equipTypes = new UnitRig.EquipType[] {
            UnitRig.EquipType.None, UnitRig.EquipType.Left, UnitRig.EquipType.Right
        };

        /// <summary>
        /// The wrapper whose values the single-prop transform window shows and edits; it is set
        /// only by UpdateSelectedWrapper.
        /// </summary>
        public object lastSelectedWrapper = null; 
        /// <summary>
        /// Remembers which named text field had focus last frame, so its text is selected once when
        /// focus arrives rather than on every frame.
        /// </summary>
        private string lastFocusedControl = ""; 
        /// <summary>
        /// Last wrapper read from the editor's own selection; a wrapper is pushed into the overlay
        /// only when this changes, so picking a row in the X-Ray list is not overwritten on the
        /// next poll.
        /// </summary>
        private object nativeLastWrapper = null; 
        /// <summary>
        /// Earliest time the UI panel search may run again; it throttles FindObjectOfType to once
        /// every 2 seconds while the panel is missing.
        /// </summary>
        private float uiSearchTimer = 0f; 
        /// <summary>
        /// Next time CheckForSelectedPropUpdate is allowed to poll the editor; it spaces polls 0.2
        /// s apart.
        /// </summary>
        private float nextCheckTime = 0f; 
        /// <summary>
        /// List row under the mouse during the last Repaint; the X-Ray highlight is changed only
        /// when this differs.
        /// </summary>
        private object currentHoveredInList = null; 

        /// <summary>
        /// IMGUI window IDs must be distinct, otherwise windows would share state; each window
        /// drawn in OnGUI has its own ID here.
        /// </summary>
        private readonly int miniID = 1002;
        private readonly int hubID = 1003;
        private readonly int transformID = 2001;
        private readonly int visibilityID = 2002;
        private readonly int powerToolsID = 2003;
        private readonly int outfitID = 2004; 
        private readonly int scrollID = 2005;
        private readonly int propListID = 2006;
        private readonly int cameraID = 2007;
        private readonly int settingsID = 2008;

        /// <summary>
        /// Computed in Update from the visible window rects; LateUpdate and OnGUI use it to keep
        /// mouse and scroll input from reaching the game under the overlay.
        /// </summary>
        private bool isMouseInAnyWindow = false;
        /// <summary>
        /// Card-grid scroll speed in UI units per second, set by the Scroll Settings slider (100 to
        /// 5000).
        /// </summary>
        private float pullSpeed = 800f;
        
        /// <summary>
        /// When true, group scaling also scales each prop's distance from the group pivot, as if
        /// the group were one object; when false, only each prop's own scale changes.
        /// </summary>
        public static bool scaleGroupDistance = true; 
        private Vector2 cartridgeScrollPos = Vector2.zero;
        private Vector2 propListScrollPos = Vector2.zero;
        private Vector2 bgScrollPos = Vector2.zero;
        
        /// <summary>
        /// Copy of the editor's equipped-clothing list, refreshed every poll; the X-Ray list window
        /// draws rows from this copy.
        /// </summary>
        public List<object> currentEquippedWrappers = new List<object>();
        
        // --- Asset Textures ---
        private Texture2D sqolLogo = null;
        /// <summary>
        /// Image chosen in the theme settings, or null. ApplyThemeToGUI falls back to
        /// defaultBgTexture, which is built once on first use.
        /// </summary>
        private Texture2D customBgTexture = null;
        private Texture2D defaultBgTexture = null;
        /// <summary>
        /// File names only, not paths, of the images found in the theme folder; they are joined
        /// with that folder again when loaded.
        /// </summary>
        private List<string> availableBgImages = new List<string>();

        // --- Custom Camera Settings ---
        public static bool isCameraOverrideEnabled = false;
        /// <summary>
        /// Move and zoom speeds from the Camera Tools sliders, ranging 1 to 30 and 1 to 50.
        /// </summary>
        public static float camMoveSpeed = 4f; 
        public static float camZoomSpeed = 8f; 
        
        /// <summary>
        /// Accumulated camera override offsets; the reset button zeroes them together with setting
        /// requestCameraReset.
        /// </summary>
        public static Vector2 customPanOffset = Vector2.zero;
        public static float customZoomDelta = 0f;
        
        /// <summary>
        /// Held camera buttons write -1 or +1 into these each frame. Nothing in this class clears
        /// them, so the component that reads them decides how long an input lasts.
        /// </summary>
        public static Vector2 pendingPanInput = Vector2.zero;
        public static float pendingZoomInput = 0f;
        public static bool requestCameraReset = false;

        // --- Power Tools Toggles ---
        public static bool isHoverXRayEnabled = true;
        /// <summary>
        /// X-Ray equip filter: -1 = all props, 0 = both-hands only, 1 = left, 2 = right.
        /// </summary>
        public static int xrayFilterMode = -1; 
        /// <summary>
        /// Delete, copy and group modes are kept mutually exclusive by the Power Tools buttons:
        /// turning one on turns the other two off.
        /// </summary>
        public static bool isDeleteModeEnabled = false; 
        public static bool isMassCopyModeEnabled = false;
        public static bool isGroupModeEnabled = false; 
        
        /// <summary>
        /// Outfit sets in memory; loaded from disk in Awake, shown by DrawOutfitWindow, and removed
        /// from when a set is deleted there.
        /// </summary>
        public static List<OutfitCartridge> savedCartridges = new List<OutfitCartridge>();

        // --- Position Offset Encoding (rotation packed into offset) ---
        public static void DecodePositionOffset(Vector3 encoded, out Vector3 rot, out Vector3 pos) {
            // Each axis is handled separately: one float carries that axis's angle and position
            // together. Axes whose magnitude is below 1000 come back as plain position with no
            // rotation.
            rot = Vector3.zero; pos = encoded;
            // x, y and z go through the same routine; position starts as the raw value and is
            // replaced only on axes that hold a packed angle.
            rot.x = DecodeAxis(encoded.x, out pos.x);
            rot.y = DecodeAxis(encoded.y, out pos.y);
            rot.z = DecodeAxis(encoded.z, out pos.z);
        }

        /// <summary>
        /// Unpacks one float written by EncodeAxis, laid out as sign × (1000 + angle × 1000 +
        /// position in hundredths). For example, 91025 gives remainder 90025, angle 90 and position
        /// 25/100 = 0.25; -91025 gives the same angle with position -0.25.
        /// </summary>
        private static float DecodeAxis(float encoded, out float pos) {
            pos = encoded; float rot = 0f; float absVal = Mathf.Abs(encoded);
            // A magnitude below 1000 is read as a plain position, so values written without
            // rotation pass through unchanged.
            if (absVal < 1000f) return rot; 
            // Truncating to int drops any fraction, which is safe because EncodeAxis only produces
            // whole numbers.
            int val = (int)absVal;
            int remainder = val - 1000;
            // Integer division yields the angle in whole degrees (0 to 359) and the modulus yields
            // position in hundredths (0 to 999).
            int angleEncoded = remainder / 1000;
            int posEncoded = remainder % 1000;
            rot = (float)angleEncoded;
            // Angles are stored as 0 to 359, so values above 180 are mapped back to the -180 to
            // 180 range the sliders use. For example, 330 becomes -30.
            if (rot > 180f) rot -= 360f; 
            // The sign of the whole float carries the position's sign; the angle is always stored
            // non-negative.
            pos = encoded < 0f ? -(posEncoded / 100f) : (posEncoded / 100f);
            return rot;
        }

        /// <summary>
        /// Packs a rotation and position pair, axis by axis, into the single offset vector the prop
        /// data stores.
        /// </summary>
        public static Vector3 EncodePositionOffset(Vector3 rot, Vector3 pos) {
            Vector3 encoded = Vector3.zero;
            encoded.x = EncodeAxis(rot.x, pos.x);
            encoded.y = EncodeAxis(rot.y, pos.y);
            encoded.z = EncodeAxis(rot.z, pos.z);
            return encoded;
        }

        /// <summary>
        /// Returns the position unchanged when the axis has no rotation. Otherwise it returns sign
        /// × (1000 + angle × 1000 + |pos| × 100). The largest result, 1000 + 359000 + 999 = 360999,
        /// is well below 2^24, so a float holds it exactly.
        /// </summary>
        private static float EncodeAxis(float rot, float pos) {
            // Near-zero rotation keeps the plain position, so props without rotation keep their
            // data in its usual form.
            if (Mathf.Abs(rot) < 0.001f) return pos; 
            // C# % keeps the sign of the dividend, so a negative angle needs +360 afterwards. For
            // example, -30 % 360 = -30, which becomes 330.
            float normRot = rot % 360f;
            if (normRot < 0f) normRot += 360f;
            // Rounding can land exactly on 360 (for example 359.6), so the second % 360 folds it
            // back to 0, which the next line treats as no rotation.
            int intRot = Mathf.RoundToInt(normRot) % 360;
            if (intRot == 0) return pos; 

            // Position is stored in hundredths and capped at 999, so a packed axis keeps two
            // decimals and at most 9.99 units. For example, 12.345 is stored as 9.99 and 0.256 as
            // 0.26.
            int intPos = Mathf.Clamp(Mathf.RoundToInt(Mathf.Abs(pos) * 100f), 0, 999);
            // The sign is taken from the position alone because the angle part is always positive.
            float sign = pos < 0f ? -1.0f : 1.0f;
            return sign * (1000 + (intRot * 1000) + intPos);
        }

        // Resets group slider strings to neutral values
        public void ResetGroupSlidersToNeutral()
        {
            // These are the identity values: scale multiplier 1, no move and no rotation.
            // ApplyGroupTransform with these values restores the baked snapshots.
            groupUniformScale = "1.000";
            groupScaleX = "1.000"; groupScaleY = "1.000"; groupScaleZ = "1.000";
            groupPosX = "0.000"; groupPosY = "0.000"; groupPosZ = "0.000";
            groupRotX = "0"; groupRotY = "0"; groupRotZ = "0";
        }

        /// <summary>
        /// Startup runs in order: register the instance, apply every Harmony patch in this
        /// assembly, create the persistent X-Ray manager, then load the theme, image list,
        /// background, saved sets and logo.
        /// </summary>
        private void Awake() {
            // A throw at any step is swallowed and skips the remaining steps, so a failure here
            // leaves the later assets unloaded without any error message.
            try {
                Instance = this; Logger.LogInfo("Zalnelor QoL Mod (V165 Stable UI Theme Fix) is loading...");
                // PatchAll applies every Harmony-attributed patch class in this assembly.
                var harmony = new Harmony("com.zalnelor.qolmod.patch"); harmony.PatchAll();
                
                // DontDestroyOnLoad keeps the X-Ray manager alive across scene loads, independent
                // of this plugin's own GameObject.
                GameObject hoverManager = new GameObject("ZalnelorXRayManager"); hoverManager.AddComponent<HoverXRayGlobalManager>(); DontDestroyOnLoad(hoverManager);

                // The theme must be loaded before the next two calls, which read its folder and
                // its chosen background image name.
                SQOLThemeManager.LoadTheme();
                RefreshAvailableImages();
                LoadCustomBackgroundTexture();
                LoadAllCartridgesFromFolder();
                LoadLogoImage();
            } catch (Exception) { }
        }

        /// <summary>
        /// Rebuilds the list of backgrounds the settings window offers; it runs at startup and when
        /// REFRESH FOLDER is pressed.
        /// </summary>
        private void RefreshAvailableImages()
        {
            availableBgImages.Clear();
            try
            {
                string[] files = Directory.GetFiles(SQOLThemeManager.GetThemeFolder());
                foreach (string f in files)
                {
                    // The extension is lower-cased so .PNG and .Jpg also match.
                    string ext = Path.GetExtension(f).ToLower();
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
                    {
                        availableBgImages.Add(Path.GetFileName(f));
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Loads the theme's chosen background image into customBgTexture, or sets it to null when
        /// no name is chosen.
        /// </summary>
        private void LoadCustomBackgroundTexture()
        {
            if (string.IsNullOrEmpty(SQOLThemeManager.currentTheme.customBgImageName))
            {
                customBgTexture = null;
                return;
            }

            try
            {
                string fullPath = Path.Combine(SQOLThemeManager.GetThemeFolder(), SQOLThemeManager.currentTheme.customBgImageName);
                if (File.Exists(fullPath))
                {
                    byte[] bytes = File.ReadAllBytes(fullPath);
                    // The 2×2 size is only a placeholder; LoadImage resizes the texture to the
                    // decoded image.
                    customBgTexture = new Texture2D(2, 2);
                    ImageConversion.LoadImage(customBgTexture, bytes);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs at the start of every OnGUI, so slider edits in the settings window show up on the
        /// next frame.
        /// </summary>
        private void ApplyThemeToGUI()
        {
            GUI.contentColor = new Color(SQOLThemeManager.currentTheme.fontRed, SQOLThemeManager.currentTheme.fontGreen, SQOLThemeManager.currentTheme.fontBlue);
            // Only the alpha is themed here; the RGB stays white so the window background texture
            // is not tinted.
            GUI.backgroundColor = new Color(1f, 1f, 1f, SQOLThemeManager.currentTheme.backgroundAlpha);
            
            if (customBgTexture != null)
            {
                GUI.skin.window.normal.background = customBgTexture;
                GUI.skin.window.onNormal.background = customBgTexture;
            }
            else
            {
                // The fallback texture is a single dark, nearly opaque pixel, built once and
                // reused so a new texture is not created every frame.
                if (defaultBgTexture == null)
                {
                    defaultBgTexture = new Texture2D(1, 1);
                    defaultBgTexture.SetPixel(0, 0, new Color(0.1f, 0.1f, 0.1f, 0.95f));
                    defaultBgTexture.Apply();
                }
                GUI.skin.window.normal.background = defaultBgTexture;
                GUI.skin.window.onNormal.background = defaultBgTexture;
            }
        }

        /// <summary>
        /// Searches the whole plugin folder tree for the logo file and uses the first match; if
        /// none is found, sqolLogo stays null and the mini window shows an OPEN text button
        /// instead.
        /// </summary>
        private void LoadLogoImage() {
            try {
                string fileName = "sqol_logo.png"; string foundPath = "";
                string[] candidates = Directory.GetFiles(BepInEx.Paths.PluginPath, fileName, SearchOption.AllDirectories);
                if (candidates.Length > 0) foundPath = candidates[0];
                if (!string.IsNullOrEmpty(foundPath) && File.Exists(foundPath)) {
                    byte[] data = File.ReadAllBytes(foundPath); sqolLogo = new Texture2D(2, 2); ImageConversion.LoadImage(sqolLogo, data);
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Creates the save folder on demand, so callers can write into it without checking first.
        /// </summary>
        private string GetSaveFolder() {
            string pluginFolder = BepInEx.Paths.PluginPath; string saveFolder = Path.Combine(pluginFolder, "ZalnelorQoLSaves");
            if (!Directory.Exists(saveFolder)) Directory.CreateDirectory(saveFolder); return saveFolder;
        }

        /// <summary>
        /// Removes every invalid file-name and path character, then turns spaces into underscores.
        /// For example, "Red/Blue Set" becomes "RedBlue_Set". Two names that clean to the same
        /// string share one file.
        /// </summary>
        private string GetSafeFileName(string name) { char[] invalidChars = Path.GetInvalidFileNameChars(); char[] invalidPathChars = Path.GetInvalidPathChars(); string invalidStr = new string(invalidChars) + new string(invalidPathChars); foreach (char c in invalidStr) name = name.Replace(c.ToString(), ""); return name.Replace(" ", "_"); }

        /// <summary>
        /// Writes one set to its own text file, named after the cleaned set name.
        /// </summary>
        public void SaveSingleCartridge(OutfitCartridge c) {
            try {
                string folder = GetSaveFolder();
                // After a rename, the file saved under the previous name is deleted first, so a
                // renamed set does not leave a stale duplicate that would load again at startup.
                if (!string.IsNullOrEmpty(c.lastSavedFileName) && c.lastSavedFileName != c.cartridgeName) {
                    string oldPath = Path.Combine(folder, GetSafeFileName(c.lastSavedFileName) + ".txt");
                    if (File.Exists(oldPath)) File.Delete(oldPath);
                }
                string safeFileName = GetSafeFileName(c.cartridgeName) + ".txt"; string filePath = Path.Combine(folder, safeFileName);
                
                // File layout: a ===SET=== marker, the name on the next line, then seven lines per
                // prop. LoadAllCartridgesFromFolder reads this same layout.
                List<string> lines = new List<string> { "===SET===", c.cartridgeName };
                foreach (var prop in c.props) {
                    // Props without a save name are left out, because the loader keys each prop on
                    // its PROP line.
                    if (string.IsNullOrEmpty(prop.itemNameForSave)) continue;
                    lines.Add($"PROP|{prop.itemNameForSave}");
                    // Floats are written with the current culture's default formatting and read
                    // back with float.Parse under the same culture.
                    lines.Add($"S|{prop.scale.x}|{prop.scale.y}|{prop.scale.z}");
                    lines.Add($"P|{prop.pos.x}|{prop.pos.y}|{prop.pos.z}");
                    lines.Add($"R|{prop.rot.x}|{prop.rot.y}|{prop.rot.z}");
                    lines.Add($"E|{prop.equipMode}");
                    string cLine = "C|"; 
                    // Colours are written as comma-separated ints; a null array gives a bare "C|",
                    // which the loader treats as no colours.
                    if (prop.colors != null) { for (int i = 0; i < prop.colors.Length; i++) cLine += prop.colors[i] + (i < prop.colors.Length - 1 ? "," : ""); }
                    lines.Add(cLine);
                    string tLine = "T|"; 
                    // Team-colour flags are written as 1 or 0, one per colour slot.
                    if (prop.isTeamColors != null) { for (int i = 0; i < prop.isTeamColors.Length; i++) tLine += (prop.isTeamColors[i] ? "1" : "0") + (i < prop.isTeamColors.Length - 1 ? "," : ""); }
                    lines.Add(tLine);
                }
                // The saved flag and saved name are updated only after the write succeeds, so a
                // failed write leaves the set marked unsaved.
                File.WriteAllLines(filePath, lines.ToArray()); c.isSavedToFile = true; c.lastSavedFileName = c.cartridgeName;
            } catch (Exception) { }
        }

        /// <summary>
        /// Deletes a set's file by the name it was last saved under; if the set was never saved, it
        /// falls back to the current name.
        /// </summary>
        public void DeleteCartridgeFile(OutfitCartridge c) {
            try {
                string folder = GetSaveFolder(); string nameToDelete = !string.IsNullOrEmpty(c.lastSavedFileName) ? c.lastSavedFileName : c.cartridgeName;
                string safeFileName = GetSafeFileName(nameToDelete) + ".txt"; string filePath = Path.Combine(folder, safeFileName);
                if (File.Exists(filePath)) File.Delete(filePath);
            } catch (Exception) { }
        }

        /// <summary>
        /// Replaces savedCartridges with the sets found in every .txt file in the save folder,
        /// parsing the layout written by SaveSingleCartridge.
        /// </summary>
        private void LoadAllCartridgesFromFolder() {
            string folder = GetSaveFolder(); if (!Directory.Exists(folder)) return;
            // A single try covers every file, so one malformed number stops loading at that point;
            // sets added before it remain in the list.
            try { savedCartridges.Clear(); string[] files = Directory.GetFiles(folder, "*.txt");
                foreach (string file in files) {
                    string[] lines = File.ReadAllLines(file);
                    // The parser is a small state machine: current is the set being filled, and
                    // currentProp is the prop whose detail lines are being read.
                    OutfitCartridge current = null; SavedPropBlueprint currentProp = null;
                    for (int i = 0; i < lines.Length; i++) {
                        string l = lines[i].Trim(); if (string.IsNullOrEmpty(l)) continue;
                        // The line after the marker is taken as the name and consumed with i++. A
                        // set started earlier in the same file is committed before a new one
                        // begins.
                        if (l == "===SET===") { if (current != null) savedCartridges.Add(current); string csvName = lines[i + 1].Trim(); current = new OutfitCartridge { cartridgeName = csvName, isSavedToFile = true, lastSavedFileName = csvName, showDeleteConfirm = false }; i++; } 
                        else if (l.StartsWith("PROP|") && current != null) { if (currentProp != null) current.props.Add(currentProp); currentProp = new SavedPropBlueprint { itemNameForSave = l.Split('|')[1], equipMode = 0 }; } 
                        else if (l.StartsWith("S|") && currentProp != null) { var parts = l.Split('|'); currentProp.scale = new Vector3(float.Parse(parts[1]), float.Parse(parts[2]), float.Parse(parts[3])); }
                        else if (l.StartsWith("P|") && currentProp != null) { var parts = l.Split('|'); currentProp.pos = new Vector3(float.Parse(parts[1]), float.Parse(parts[2]), float.Parse(parts[3])); }
                        else if (l.StartsWith("R|") && currentProp != null) { var parts = l.Split('|'); currentProp.rot = new Vector3(float.Parse(parts[1]), float.Parse(parts[2]), float.Parse(parts[3])); }
                        else if (l.StartsWith("E|") && currentProp != null) { var parts = l.Split('|'); if (parts.Length > 1) currentProp.equipMode = int.Parse(parts[1]); }
                        else if (l.StartsWith("C|") && currentProp != null) { if (l.Length > 2) { var ps = l.Substring(2).Split(','); currentProp.colors = new int[ps.Length]; for (int k = 0; k < ps.Length; k++) currentProp.colors[k] = int.Parse(ps[k]); } }
                        else if (l.StartsWith("T|") && currentProp != null) { if (l.Length > 2) { var ps = l.Substring(2).Split(','); currentProp.isTeamColors = new bool[ps.Length]; for (int k = 0; k < ps.Length; k++) currentProp.isTeamColors[k] = ps[k] == "1"; } }
                    }
                    // At end of file, the pending prop and set are committed, because nothing else
                    // follows that would trigger their commit.
                    if (currentProp != null && current != null) current.props.Add(currentProp); if (current != null) savedCartridges.Add(current);
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Gate for Update, LateUpdate and OnGUI: the overlay exists only while the editor's
        /// equipped-clothing panel is active. While the panel is not found, the search is retried
        /// at most once every 2 seconds.
        /// </summary>
        public bool IsUCActive() {
            if (cachedEquipedUI == null) { if (Time.time > uiSearchTimer) { cachedEquipedUI = FindObjectOfType<UnitEditorEquipedClothing>(); uiSearchTimer = Time.time + 2f; } }
            return cachedEquipedUI != null && cachedEquipedUI.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Per frame: poll the editor selection while expanded, then record whether the mouse is
        /// over any visible window, for LateUpdate and OnGUI to use.
        /// </summary>
        private void Update() {
            try {
                if (!IsUCActive()) return;
                if (!isMinimized) CheckForSelectedPropUpdate();
                // Input.mousePosition has its origin at the bottom left, while GUI rects use the
                // top left, so y is flipped before hit-testing.
                Vector2 mousePos = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                // Each hidden window's rect is skipped, so an invisible window never blocks
                // clicks.
                if (isMinimized) { isMouseInAnyWindow = miniRect.Contains(mousePos); } else {
                    isMouseInAnyWindow = hubRect.Contains(mousePos);
                    if (showTransformUI) isMouseInAnyWindow |= transformRect.Contains(mousePos);
                    if (showVisibilityUI) isMouseInAnyWindow |= visibilityRect.Contains(mousePos);
                    if (showPowerToolsUI) isMouseInAnyWindow |= powerToolsRect.Contains(mousePos);
                    if (showOutfitUI) isMouseInAnyWindow |= outfitRect.Contains(mousePos);
                    if (showScrollUI) isMouseInAnyWindow |= scrollRect.Contains(mousePos);
                    if (showPropListUI) isMouseInAnyWindow |= propListRect.Contains(mousePos);
                    if (showCameraUI) isMouseInAnyWindow |= cameraRect.Contains(mousePos);
                    if (showSettingsUI) isMouseInAnyWindow |= settingsRect.Contains(mousePos);
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Clearing the input axes while the pointer is over the overlay keeps the game from
        /// reacting to the same drags and scrolls the windows are handling.
        /// </summary>
        private void LateUpdate() { if (!IsUCActive()) return; if (isMouseInAnyWindow) Input.ResetInputAxes(); }

        /// <summary>
        /// Draws the mini window or the hub plus each open tool window; each rect is assigned back
        /// so dragged positions persist.
        /// </summary>
        private void OnGUI() {
            if (!IsUCActive()) return;
            ApplyThemeToGUI();
            try {
                // GUIStyle.none removes the window frame, so only the logo button shows while
                // minimized.
                if (isMinimized) { miniRect = GUILayout.Window(miniID, miniRect, DrawMiniWindow, "", GUIStyle.none); } 
                else {
                    hubRect = GUILayout.Window(hubID, hubRect, DrawHubWindow, "QoL Hub");
                    if (showTransformUI) transformRect = GUILayout.Window(transformID, transformRect, DrawTransformWindow, "Transform Tools");
                    if (showVisibilityUI) visibilityRect = GUILayout.Window(visibilityID, visibilityRect, DrawVisibilityWindow, "M-Equip");
                    if (showPowerToolsUI) powerToolsRect = GUILayout.Window(powerToolsID, powerToolsRect, DrawPowerToolsWindow, "Power Tools");
                    if (showOutfitUI) outfitRect = GUILayout.Window(outfitID, outfitRect, DrawOutfitWindow, "Saved Outfit Sets");
                    if (showScrollUI) scrollRect = GUILayout.Window(scrollID, scrollRect, DrawScrollWindow, "Scroll Settings");
                    if (showPropListUI) propListRect = GUILayout.Window(propListID, propListRect, DrawPropListWindow, "X-Ray Prop List");
                    if (showCameraUI) cameraRect = GUILayout.Window(cameraID, cameraRect, DrawCameraWindow, "Camera Tools");
                    if (showSettingsUI) settingsRect = GUILayout.Window(settingsID, settingsRect, DrawSettingsWindow, "UI Theme Settings");
                }
                // Using the scroll-wheel event over the overlay keeps it from reaching the
                // editor's scroll views beneath.
                if (isMouseInAnyWindow && Event.current.type == EventType.ScrollWheel) { Event.current.Use(); }
            } catch (Exception) { }
        }

        /// <summary>
        /// Clicking the logo (or OPEN when no logo loaded) expands the overlay; the tall drag band
        /// lets the small window be moved from almost anywhere on it.
        /// </summary>
        private void DrawMiniWindow(int id) {
            GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace();
            if (sqolLogo != null) { if (GUILayout.Button(sqolLogo, GUIStyle.none, GUILayout.Width(65), GUILayout.Height(65))) isMinimized = false; } else { if (GUILayout.Button("OPEN", GUILayout.Height(30))) isMinimized = false; }
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); GUI.DragWindow(new Rect(0, 0, 10000, 100));
        }

        /// <summary>
        /// The hub toggles each tool window; a green button marks an open window, and
        /// GUI.backgroundColor is reset after each colour change so the tint does not carry to
        /// later controls.
        /// </summary>
        private void DrawHubWindow(int id) {
            GUILayout.BeginHorizontal(); GUI.backgroundColor = new Color(1f, 0.4f, 0.4f); if (GUILayout.Button("[-] MIN", GUILayout.Width(65), GUILayout.Height(20))) isMinimized = true; GUI.backgroundColor = Color.white; 
            GUILayout.FlexibleSpace();
            GUI.backgroundColor = showSettingsUI ? new Color(0.5f, 1f, 0.5f) : Color.white; 
            if (GUILayout.Button("⚙ SETTINGS", GUILayout.Width(85), GUILayout.Height(20))) showSettingsUI = !showSettingsUI; 
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            GUILayout.Space(10); GUI.backgroundColor = showTransformUI ? new Color(0.5f, 1f, 0.5f) : Color.white; if (GUILayout.Button(showTransformUI ? "Transform: OPEN" : "Transform: CLOSED", GUILayout.Height(30))) showTransformUI = !showTransformUI;
            GUILayout.Space(5); GUI.backgroundColor = showPropListUI ? new Color(0.5f, 1f, 0.5f) : Color.white; if (GUILayout.Button(showPropListUI ? "X-Ray List: OPEN" : "X-Ray List: CLOSED", GUILayout.Height(30))) showPropListUI = !showPropListUI;
            GUILayout.Space(5); GUI.backgroundColor = showVisibilityUI ? new Color(0.5f, 1f, 0.5f) : Color.white; if (GUILayout.Button(showVisibilityUI ? "M-Equip: OPEN" : "M-Equip: CLOSED", GUILayout.Height(30))) showVisibilityUI = !showVisibilityUI;
            GUILayout.Space(5); GUI.backgroundColor = showPowerToolsUI ? new Color(0.5f, 1f, 0.5f) : Color.white; if (GUILayout.Button(showPowerToolsUI ? "Power Tools: OPEN" : "Power Tools: CLOSED", GUILayout.Height(30))) showPowerToolsUI = !showPowerToolsUI;
            GUILayout.Space(5); GUI.backgroundColor = showOutfitUI ? new Color(0.5f, 1f, 0.5f) : Color.white; if (GUILayout.Button(showOutfitUI ? "Outfit Sets: OPEN" : "Outfit Sets: CLOSED", GUILayout.Height(30))) showOutfitUI = !showOutfitUI;
            GUILayout.Space(5); GUI.backgroundColor = showScrollUI ? new Color(0.5f, 1f, 0.5f) : Color.white; if (GUILayout.Button(showScrollUI ? "Scroll Tools: OPEN" : "Scroll Tools: CLOSED", GUILayout.Height(30))) showScrollUI = !showScrollUI;
            GUILayout.Space(5); GUI.backgroundColor = showCameraUI ? new Color(0.5f, 1f, 0.5f) : Color.white; if (GUILayout.Button(showCameraUI ? "Camera Tools: OPEN" : "Camera Tools: CLOSED", GUILayout.Height(30))) showCameraUI = !showCameraUI;
            
            // Only the top 25 pixels act as a drag handle, so the buttons below still receive
            // clicks.
            GUI.backgroundColor = Color.white; GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        // Theme Settings & Background Gallery Window
        private void DrawSettingsWindow(int id)
        {
            GUILayout.Space(5);
            GUILayout.Label("🎨 UI THEME & STYLE CUSTOMIZER");
            GUILayout.Space(5);

            // Opacity slider
            GUILayout.BeginHorizontal();
            GUILayout.Label("Background Opacity:", GUILayout.Width(130));
            // The sliders write straight into the live theme, so changes show immediately; they
            // are written to disk only when SAVE THEME is pressed. Opacity cannot drop below 0.2.
            SQOLThemeManager.currentTheme.backgroundAlpha = GUILayout.HorizontalSlider(SQOLThemeManager.currentTheme.backgroundAlpha, 0.2f, 1f);
            GUILayout.EndHorizontal();

            GUILayout.Space(5);
            GUILayout.Label("Font Color (RGB):");
            
            // Font color sliders
            GUILayout.BeginHorizontal();
            GUILayout.Label("R", GUILayout.Width(15));
            SQOLThemeManager.currentTheme.fontRed = GUILayout.HorizontalSlider(SQOLThemeManager.currentTheme.fontRed, 0f, 1f);
            GUILayout.Label("G", GUILayout.Width(15));
            SQOLThemeManager.currentTheme.fontGreen = GUILayout.HorizontalSlider(SQOLThemeManager.currentTheme.fontGreen, 0f, 1f);
            GUILayout.Label("B", GUILayout.Width(15));
            SQOLThemeManager.currentTheme.fontBlue = GUILayout.HorizontalSlider(SQOLThemeManager.currentTheme.fontBlue, 0f, 1f);
            GUILayout.EndHorizontal();

            GUILayout.Space(10);
            GUILayout.Label("Available Images in 'Themes' folder:");
            
            // The gallery is scrollable and 80 pixels tall; the selected entry is tinted cyan.
            bgScrollPos = GUILayout.BeginScrollView(bgScrollPos, GUILayout.Height(80));
            
            // NONE option
            GUI.backgroundColor = string.IsNullOrEmpty(SQOLThemeManager.currentTheme.customBgImageName) ? Color.cyan : Color.white;
            if (GUILayout.Button("NONE (Default Transparent)", GUILayout.Height(25)))
            {
                // An empty name means no custom image; reloading then sets customBgTexture to
                // null, so the default dark texture is used.
                SQOLThemeManager.currentTheme.customBgImageName = "";
                LoadCustomBackgroundTexture();
            }

            foreach (string fName in availableBgImages)
            {
                GUI.backgroundColor = SQOLThemeManager.currentTheme.customBgImageName == fName ? Color.cyan : Color.white;
                if (GUILayout.Button(fName, GUILayout.Height(25)))
                {
                    SQOLThemeManager.currentTheme.customBgImageName = fName;
                    // The choice is loaded immediately for preview; it is kept across sessions
                    // only once SAVE THEME is pressed.
                    LoadCustomBackgroundTexture();
                }
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            // Rescans the theme folder, so images added while the game runs appear without a
            // restart.
            if (GUILayout.Button("🔄 REFRESH FOLDER", GUILayout.Height(25))) RefreshAvailableImages();
            GUI.backgroundColor = new Color(0.4f, 1f, 0.4f);
            if (GUILayout.Button("💾 SAVE THEME", GUILayout.Height(25))) SQOLThemeManager.SaveTheme();
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        /// <summary>
        /// Edits only static camera state (speeds, pending inputs, offsets and the reset request)
        /// for another component to act on; the window moves no camera itself.
        /// </summary>
        private void DrawCameraWindow(int id) {
            GUILayout.Space(5); GUI.backgroundColor = isCameraOverrideEnabled ? new Color(0.5f, 1f, 0.5f) : Color.white;
            // Speeds, pan, zoom and reset controls are shown only while the override is on.
            if (GUILayout.Button(isCameraOverrideEnabled ? "🔒 UNLOCK CAMERA: ON" : "🔒 UNLOCK CAMERA: OFF", GUILayout.Height(30))) { isCameraOverrideEnabled = !isCameraOverrideEnabled; }
            GUI.backgroundColor = Color.white;

            if (isCameraOverrideEnabled) {
                GUILayout.Space(5);
                GUILayout.BeginHorizontal(); GUILayout.Label("MOVE SPEED:", GUILayout.Width(95)); camMoveSpeed = GUILayout.HorizontalSlider(camMoveSpeed, 1f, 30f); GUILayout.Label(camMoveSpeed.ToString("F1"), GUILayout.Width(35)); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); GUILayout.Label("ZOOM SPEED:", GUILayout.Width(95)); camZoomSpeed = GUILayout.HorizontalSlider(camZoomSpeed, 1f, 50f); GUILayout.Label(camZoomSpeed.ToString("F1"), GUILayout.Width(35)); GUILayout.EndHorizontal();

                GUILayout.Space(5);
                GUILayout.Label("PAN CAMERA (HOLD TO MOVE)", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter });
                // RepeatButton returns true on every frame it is held, so the pending input is
                // refreshed continuously while the button is down.
                GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace(); GUI.backgroundColor = new Color(0.8f, 0.8f, 1f); if (GUILayout.RepeatButton("▲ UP", GUILayout.Width(70), GUILayout.Height(30))) { pendingPanInput.y = 1f; } GUI.backgroundColor = Color.white; GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace();
                GUI.backgroundColor = new Color(0.8f, 0.8f, 1f); if (GUILayout.RepeatButton("◀ LEFT", GUILayout.Width(70), GUILayout.Height(30))) { pendingPanInput.x = -1f; }
                if (GUILayout.RepeatButton("▼ DOWN", GUILayout.Width(70), GUILayout.Height(30))) { pendingPanInput.y = -1f; }
                if (GUILayout.RepeatButton("RIGHT ▶", GUILayout.Width(70), GUILayout.Height(30))) { pendingPanInput.x = 1f; }
                GUI.backgroundColor = Color.white; GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();

                GUILayout.Space(5);
                GUILayout.Label("ZOOM CAMERA", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter });
                GUILayout.BeginHorizontal();
                // Zoom in writes -1 and zoom out +1; this sign convention is what the reader of
                // pendingZoomInput receives.
                GUI.backgroundColor = new Color(0.5f, 1f, 0.5f); if (GUILayout.RepeatButton("➕ ZOOM IN", GUILayout.Height(30))) { pendingZoomInput = -1f; } 
                GUI.backgroundColor = new Color(1f, 0.5f, 0.5f); if (GUILayout.RepeatButton("➖ ZOOM OUT", GUILayout.Height(30))) { pendingZoomInput = 1f; } 
                GUI.backgroundColor = Color.white; GUILayout.EndHorizontal();
                
                GUILayout.Space(8);
                GUI.backgroundColor = new Color(1f, 0.8f, 0.4f);
                // Reset zeroes the accumulated offsets here and raises a flag asking the camera
                // side to restore its own state.
                if (GUILayout.Button("🔄 RESET CAMERA", GUILayout.Height(25))) { 
                    customPanOffset = Vector2.zero; 
                    customZoomDelta = 0f; 
                    requestCameraReset = true; 
                }
                GUI.backgroundColor = Color.white;
            } else { GUILayout.Space(15); GUILayout.Label("Turn on 'Unlock Camera'\nto uncap zoom & pan freely.", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic }); }
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        /// <summary>
        /// Lists the equipped props with L/R tags. Left click selects a prop for the transform
        /// window; right click in group mode links or unlinks it. Hovering a row drives the X-Ray
        /// highlight.
        /// </summary>
        private void DrawPropListWindow(int id)
        {
            // contentColor is restored to white afterwards because ApplyThemeToGUI sets it only
            // once per OnGUI.
            if (currentEquippedWrappers.Count == 0) { GUILayout.Space(5); GUI.contentColor = Color.gray; GUILayout.Label("No props equipped yet."); GUI.contentColor = Color.white; } 
            else
            {
                GUILayout.Space(5);
                
                if (isGroupModeEnabled)
                {
                    GUIStyle instructionStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Italic };
                    instructionStyle.normal.textColor = new Color(1f, 0.85f, 0.3f);
                    GUILayout.Label("💡 Right-Click items below to link/unlink Group!", instructionStyle);
                }

                propListScrollPos = GUILayout.BeginScrollView(propListScrollPos, GUILayout.Height(340));
                object hovered = null;
                for (int i = 0; i < currentEquippedWrappers.Count; i++)
                {
                    // Rows are drawn from the polled copy, so the numbering follows the editor's
                    // list order at the last poll.
                    object wrapper = currentEquippedWrappers[i];
                    if (wrapper == null) continue;

                    string propName = "UNKNOWN PROP";
                    string modeStr = "";
                    
                    var asClothing = wrapper as UnitEditorManager.EquipedClothingWrapper;
                    if (asClothing != null)
                    {
                        if (asClothing.prop != null) propName = asClothing.prop.name;
                        if (asClothing.propData != null)
                        {
                            if (asClothing.propData.m_equip == UnitRig.EquipType.Left) modeStr = " [L]";
                            else if (asClothing.propData.m_equip == UnitRig.EquipType.Right) modeStr = " [R]";
                        }
                    }

                    // Linked rows get a gold tint and a chain tag, the selected row cyan; linking
                    // takes priority when a row is both.
                    bool isLinked = isGroupModeEnabled && HoverXRayGlobalManager.Instance != null && HoverXRayGlobalManager.Instance.markedForGroup.Contains(wrapper);
                    
                    if (isLinked) GUI.backgroundColor = new Color(1f, 0.85f, 0.3f); 
                    else if (lastSelectedWrapper == wrapper) GUI.backgroundColor = Color.cyan; 
                    else GUI.backgroundColor = Color.white;

                    GUILayout.BeginHorizontal();
                    string linkedTag = isLinked ? "🔗 " : "";
                    if (GUILayout.Button($"{linkedTag}{i + 1}. {propName}{modeStr}", GUILayout.Height(25)))
                    {
                        // Event.current.button is 1 for the right mouse button. Outside group
                        // mode, a right click falls through and selects the prop like a left
                        // click.
                        if (Event.current.button == 1 && isGroupModeEnabled && HoverXRayGlobalManager.Instance != null)
                        {
                            HoverXRayGlobalManager.Instance.ToggleMarkForGroupWrapper(wrapper);
                            // Both actions open the transform window, because that is where the
                            // group or the selected prop is edited.
                            if (!showTransformUI) showTransformUI = true;
                        }
                        else 
                        {
                            UpdateSelectedWrapper(wrapper);
                            if (!showTransformUI) showTransformUI = true;
                        }
                    }
                    GUILayout.EndHorizontal();

                    // GetLastRect gives the row's rect in scroll-view space, the same space as
                    // Event.current.mousePosition here, so the containment test finds the hovered
                    // row.
                    Rect lastRect = GUILayoutUtility.GetLastRect();
                    Vector2 mousePos = Event.current.mousePosition;
                    if (lastRect.Contains(mousePos)) { hovered = wrapper; }
                }
                GUI.backgroundColor = Color.white; GUILayout.EndScrollView();

                // Hover is acted on only during Repaint, when layout rects are final, and only
                // when the hovered row changes. Moving off every row clears the highlight; so does
                // turning X-Ray off.
                if (Event.current.type == EventType.Repaint) { if (hovered != currentHoveredInList) { currentHoveredInList = hovered; if (HoverXRayGlobalManager.Instance != null) { if (currentHoveredInList != null && isHoverXRayEnabled) { HoverXRayGlobalManager.Instance.HighlightPropFromWrapper(currentHoveredInList); } else { HoverXRayGlobalManager.Instance.ClearHighlight(); } } } }
            }
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        private void DrawTransformWindow(int id) {
            GUILayout.Space(5);
            
            // The window shows group controls only when group mode is on and at least one prop is
            // linked; otherwise it shows the single selected prop.
            bool activeGroupMode = isGroupModeEnabled && HoverXRayGlobalManager.Instance != null && HoverXRayGlobalManager.Instance.markedForGroup.Count > 0;

            if (activeGroupMode)
            {
                int grpCount = HoverXRayGlobalManager.Instance.markedForGroup.Count;
                GUIStyle groupLabel = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
                groupLabel.normal.textColor = new Color(1f, 0.85f, 0.3f);
                GUILayout.Label($"🔗 GROUP LINK ACTIVE ({grpCount} ITEMS)", groupLabel);

                // Toggling distance scaling reapplies the group at once, so the props jump to the
                // new layout without needing a slider change.
                bool newScaleMode = GUILayout.Toggle(scaleGroupDistance, " Scale Distance as 1 Combined Object");
                if (newScaleMode != scaleGroupDistance)
                {
                    scaleGroupDistance = newScaleMode;
                    ApplyGroupTransform();
                }

                GUILayout.Space(5);
                GUILayout.Label("GROUP SCALE MULTIPLIER (1 = Original Size)");
                DrawGroupUniformScaleControl();
                // Per-axis scale multipliers range 0.1 to 5; position offsets are ±5; rotation
                // offsets are ±180 whole degrees.
                DrawGroupAxisControl("X:", "GrpScaleXField", ref groupScaleX, 0.1f, 5f, 0);
                DrawGroupAxisControl("Y:", "GrpScaleYField", ref groupScaleY, 0.1f, 5f, 0);
                DrawGroupAxisControl("Z:", "GrpScaleZField", ref groupScaleZ, 0.1f, 5f, 0);

                GUILayout.Space(5);
                GUILayout.Label("GROUP MOVE OFFSET (Shift All Together)");
                DrawGroupAxisControl("X:", "GrpPosXField", ref groupPosX, -5f, 5f, 1);
                DrawGroupAxisControl("Y:", "GrpPosYField", ref groupPosY, -5f, 5f, 1);
                DrawGroupAxisControl("Z:", "GrpPosZField", ref groupPosZ, -5f, 5f, 1);

                GUILayout.Space(8);
                GUILayout.Label("GROUP ROTATION OFFSET (X, Y, Z)");
                GUIStyle warnStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 11 }; 
                warnStyle.normal.textColor = new Color(1f, 0.75f, 0.2f);
                GUILayout.Label("⚠️ NOT VANILLA FRIENDLY (Keep 0 for Vanilla)", warnStyle);
                DrawGroupAxisControl("X:", "GrpRotXField", ref groupRotX, -180f, 180f, 2);
                DrawGroupAxisControl("Y:", "GrpRotYField", ref groupRotY, -180f, 180f, 2);
                DrawGroupAxisControl("Z:", "GrpRotZField", ref groupRotZ, -180f, 180f, 2);
                
                GUILayout.Space(6);
                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(0.4f, 1f, 0.5f);
                // Lock makes the current result the new base: the snapshots are retaken from the
                // props as they are now, then the sliders return to identity, so the props do not
                // move.
                if (GUILayout.Button("📌 LOCK AS NEW BASE", GUILayout.Height(24))) 
                {
                    HoverXRayGlobalManager.Instance.RebakeGroupSnapshots();
                    ResetGroupSlidersToNeutral();
                }
                GUI.backgroundColor = new Color(1f, 0.6f, 0.4f);
                // Undo returns the sliders to identity and reapplies, which puts every linked prop
                // back at its baked snapshot.
                if (GUILayout.Button("↩ UNDO CHANGE", GUILayout.Height(24))) 
                {
                    ResetGroupSlidersToNeutral();
                    ApplyGroupTransform();
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();
            }
            else
            {
                GUILayout.Label("SELECTED: " + currentPropName);
                GUILayout.Space(5); GUILayout.Label("PROP SCALE (X, Y, Z)");
                // Single-prop values are absolute: scale and position range ±10, rotation ±180
                // whole degrees.
                DrawAxisControl("X:", "ScaleXField", ref scaleX, -10f, 10f, 0); DrawAxisControl("Y:", "ScaleYField", ref scaleY, -10f, 10f, 0); DrawAxisControl("Z:", "ScaleZField", ref scaleZ, -10f, 10f, 0);
                GUILayout.Space(5); GUILayout.Label("PROP POSITION (X, Y, Z)");
                DrawAxisControl("X:", "PosXField", ref posX, -10f, 10f, 1); DrawAxisControl("Y:", "PosYField", ref posY, -10f, 10f, 1); DrawAxisControl("Z:", "PosZField", ref posZ, -10f, 10f, 1);
                GUILayout.Space(8); GUILayout.Label("PROP ROTATION (X, Y, Z)");
                GUIStyle warnStyle = new GUIStyle(GUI.skin.label); warnStyle.normal.textColor = new Color(1f, 0.75f, 0.2f); warnStyle.fontStyle = FontStyle.Bold; warnStyle.fontSize = 11; GUILayout.Label("⚠️ NOT VANILLA FRIENDLY (Keep 0 for Vanilla)", warnStyle);
                DrawAxisControl("X:", "RotXField", ref rotX, -180f, 180f, 2); DrawAxisControl("Y:", "RotYField", ref rotY, -180f, 180f, 2); DrawAxisControl("Z:", "RotZField", ref rotZ, -180f, 180f, 2);
                GUILayout.Space(4); GUI.backgroundColor = new Color(1f, 0.7f, 0.4f);
                // Zeroing rotation and reapplying writes the position offset in its plain form
                // again, because EncodeAxis skips packing for zero angles.
                if (GUILayout.Button("RESET ROTATION (0, 0, 0)", GUILayout.Height(22))) { rotX = "0"; rotY = "0"; rotZ = "0"; ApplyTransformToSelectedProp(); }
                GUI.backgroundColor = Color.white;
            }

            // Every transform text field is named with a Field suffix. When focus moves to a new
            // one, its whole text is selected once, so typing replaces the value instead of
            // appending to it.
            string currentFocus = GUI.GetNameOfFocusedControl();
            if (currentFocus != lastFocusedControl && currentFocus.EndsWith("Field")) { TextEditor te = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl); if (te != null) te.SelectAll(); lastFocusedControl = currentFocus; }
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        /// <summary>
        /// One slider and text box set all three group scale axes at once. Moving the slider to
        /// 2.5, for example, writes "2.500" to the uniform field and to X, Y and Z, then applies.
        /// </summary>
        private void DrawGroupUniformScaleControl() {
            GUILayout.BeginHorizontal(); GUIStyle allLbl = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold }; allLbl.normal.textColor = new Color(0.6f, 0.9f, 1f);
            GUILayout.Label("ALL:", allLbl, GUILayout.Width(40)); float uval = 1f; float.TryParse(groupUniformScale, out uval);
            GUI.SetNextControlName("GrpUniformScaleField"); string utext = GUILayout.TextField(groupUniformScale, GUILayout.Width(50));
            float uslider = GUILayout.HorizontalSlider(uval, 0.1f, 5f); GUILayout.EndHorizontal();
            bool changed = false;
            // The slider takes priority: it counts as changed only if it moved more than 0.001
            // from the parsed text value, so the text box and slider do not trigger each other.
            if (Mathf.Abs(uslider - uval) > 0.001f) { groupUniformScale = uslider.ToString("F3"); groupScaleX = groupUniformScale; groupScaleY = groupUniformScale; groupScaleZ = groupUniformScale; changed = true; } 
            else if (utext != groupUniformScale) { groupUniformScale = utext; float parsed; if (float.TryParse(groupUniformScale, out parsed)) { groupScaleX = groupUniformScale; groupScaleY = groupUniformScale; groupScaleZ = groupUniformScale; changed = true; } }
            if (changed) ApplyGroupTransform();
        }

        /// <summary>
        /// One labelled axis row for a group value: a sign-flip button, a text box and a slider.
        /// The mode parameter selects the format: 0 = scale, 1 = position, 2 = rotation in whole
        /// degrees.
        /// </summary>
        private void DrawGroupAxisControl(string label, string controlName, ref string valStr, float min, float max, int mode) {
            GUILayout.BeginHorizontal(); GUILayout.Label(label, GUILayout.Width(15));
            float currentVal = mode == 0 ? 1f : 0f; float.TryParse(valStr, out currentVal);
            // Rotation shows no decimals; scale and position show three.
            string decimalFormat = mode == 2 ? "F0" : "F3";
            bool isNegative = currentVal < 0f; GUI.backgroundColor = isNegative ? new Color(1f, 0.5f, 0.5f) : new Color(0.5f, 1f, 0.5f);
            // The sign button negates the current value; the button turns red while the value is
            // negative.
            if (GUILayout.Button(isNegative ? "-" : "+", GUILayout.Width(25))) { float val; if (float.TryParse(valStr, out val)) { val = -val; valStr = val.ToString(decimalFormat); ApplyGroupTransform(); } }
            // In rotation mode the slider is rounded to whole degrees, matching EncodeAxis, which
            // stores whole degrees only.
            GUI.backgroundColor = Color.white; GUI.SetNextControlName(controlName); string typed = GUILayout.TextField(valStr, GUILayout.Width(50)); float slider = GUILayout.HorizontalSlider(currentVal, min, max); if (mode == 2) slider = Mathf.Round(slider);
            GUILayout.EndHorizontal(); bool changed = false;
            // A slider move wins over typing. Typed text is stored even when it does not parse
            // yet, but the group is reapplied only on a valid number.
            if (Mathf.Abs(slider - currentVal) > 0.001f) { valStr = slider.ToString(decimalFormat); changed = true; } else if (typed != valStr) { valStr = typed; float d; if (float.TryParse(valStr, out d)) changed = true; }
            if (changed) ApplyGroupTransform();
        }

        /// <summary>
        /// Switching the toolbar applies the new equip mode at once, to the linked group or to the
        /// selected prop.
        /// </summary>
        private void DrawVisibilityWindow(int id) {
            GUILayout.Space(5);
            // Equip mode toggles (Both / Left Only / Right Only)
            int newMode = GUILayout.Toolbar(visibilityMode, new string[] { "Both", "Left Only", "Right Only" }); 
            if (newMode != visibilityMode) { visibilityMode = newMode; ApplyVisibilityAndRefresh(); }
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        /// <summary>
        /// Holds the X-Ray toggle and filter plus the three right-click modes (group link, mass
        /// delete, mass copy), each with its confirm or manage buttons.
        /// </summary>
        private void DrawPowerToolsWindow(int id) {
            GUILayout.Space(5);
            // Turning X-Ray off also clears any current highlight, so no prop stays lit.
            GUI.backgroundColor = isHoverXRayEnabled ? Color.cyan : Color.white; if (GUILayout.Button(isHoverXRayEnabled ? "HOVER X-RAY: ON" : "HOVER X-RAY: OFF", GUILayout.Height(30))) { isHoverXRayEnabled = !isHoverXRayEnabled; if (!isHoverXRayEnabled && HoverXRayGlobalManager.Instance != null) HoverXRayGlobalManager.Instance.ClearHighlight(); }
            GUI.backgroundColor = Color.white;

            if (isHoverXRayEnabled) {
                GUILayout.Space(5); GUILayout.Label("X-RAY FILTER (M-EQUIP):"); GUILayout.BeginHorizontal();
                // Each filter change clears the highlight, so a prop excluded by the new filter
                // does not stay highlighted.
                GUI.backgroundColor = xrayFilterMode == -1 ? Color.cyan : Color.white; if (GUILayout.Button("ALL", GUILayout.Height(25))) { xrayFilterMode = -1; HoverXRayGlobalManager.Instance.ClearHighlight(); }
                GUI.backgroundColor = xrayFilterMode == 0 ? Color.cyan : Color.white; if (GUILayout.Button("BOTH", GUILayout.Height(25))) { xrayFilterMode = 0; HoverXRayGlobalManager.Instance.ClearHighlight(); }
                GUI.backgroundColor = xrayFilterMode == 1 ? Color.cyan : Color.white; if (GUILayout.Button("LEFT", GUILayout.Height(25))) { xrayFilterMode = 1; HoverXRayGlobalManager.Instance.ClearHighlight(); }
                GUI.backgroundColor = xrayFilterMode == 2 ? Color.cyan : Color.white; if (GUILayout.Button("RIGHT", GUILayout.Height(25))) { xrayFilterMode = 2; HoverXRayGlobalManager.Instance.ClearHighlight(); }
                GUI.backgroundColor = Color.white; GUILayout.EndHorizontal();
            }

            GUILayout.Space(10); GUI.backgroundColor = isGroupModeEnabled ? new Color(1f, 0.85f, 0.3f) : Color.white;
            if (GUILayout.Button(isGroupModeEnabled ? "🔗 GROUP LINK (Right-Click): ON" : "🔗 GROUP LINK (Right-Click): OFF", GUILayout.Height(30))) {
                isGroupModeEnabled = !isGroupModeEnabled;
                // Enabling group mode turns off delete and copy modes and opens the transform
                // window, where the group is edited.
                if (isGroupModeEnabled) { isDeleteModeEnabled = false; isMassCopyModeEnabled = false; if (!showTransformUI) showTransformUI = true; }
                // Every toggle of group mode discards all marks and returns the sliders to
                // identity, so no stale group carries over.
                if (HoverXRayGlobalManager.Instance != null) HoverXRayGlobalManager.Instance.ClearAllMarks(); ResetGroupSlidersToNeutral();
            }
            if (isGroupModeEnabled && HoverXRayGlobalManager.Instance != null) {
                int grpCount = HoverXRayGlobalManager.Instance.markedForGroup.Count; GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(1f, 0.9f, 0.4f); if (GUILayout.Button("SELECT ALL PROPS", GUILayout.Height(25))) { HoverXRayGlobalManager.Instance.SelectAllForGroup(); if (!showTransformUI) showTransformUI = true; }
                // CLEAR appears only when something is linked and shows how many; it also resets
                // the sliders, because their values are relative to the discarded group.
                if (grpCount > 0) { GUI.backgroundColor = new Color(1f, 0.5f, 0.5f); if (GUILayout.Button("CLEAR (" + grpCount + ")", GUILayout.Height(25))) { HoverXRayGlobalManager.Instance.ClearAllMarks(); ResetGroupSlidersToNeutral(); } }
                GUI.backgroundColor = Color.white; GUILayout.EndHorizontal();
            }

            GUILayout.Space(5); GUI.backgroundColor = isDeleteModeEnabled ? new Color(1f, 0.4f, 0.4f) : Color.white;
            // Toggling delete or copy mode also clears all marks, so marks made under one mode
            // never carry into another.
            if (GUILayout.Button(isDeleteModeEnabled ? "MASS DELETE (Right-Click): ON" : "MASS DELETE (Right-Click): OFF", GUILayout.Height(30))) { isDeleteModeEnabled = !isDeleteModeEnabled; if (isDeleteModeEnabled) { isMassCopyModeEnabled = false; isGroupModeEnabled = false; } if (HoverXRayGlobalManager.Instance != null) HoverXRayGlobalManager.Instance.ClearAllMarks(); }
            GUILayout.Space(5); GUI.backgroundColor = isMassCopyModeEnabled ? new Color(0.4f, 1f, 0.4f) : Color.white;
            if (GUILayout.Button(isMassCopyModeEnabled ? "MASS COPY TO SET (Right-Click): ON" : "MASS COPY TO SET (Right-Click): OFF", GUILayout.Height(30))) { isMassCopyModeEnabled = !isMassCopyModeEnabled; if (isMassCopyModeEnabled) { isDeleteModeEnabled = false; isGroupModeEnabled = false; } if (HoverXRayGlobalManager.Instance != null) HoverXRayGlobalManager.Instance.ClearAllMarks(); }
            GUI.backgroundColor = Color.white;

            if (isDeleteModeEnabled && HoverXRayGlobalManager.Instance != null) {
                int count = HoverXRayGlobalManager.Instance.markedForDeletion.Count;
                // Deletion runs only from this explicit confirm button, which appears once at
                // least one item is marked.
                if (count > 0) { GUI.backgroundColor = Color.red; if (GUILayout.Button("CONFIRM DELETE (" + count + " ITEMS)", GUILayout.Height(35))) HoverXRayGlobalManager.Instance.ExecuteMassDelete(); GUI.backgroundColor = Color.white; }
            } else if (isMassCopyModeEnabled && HoverXRayGlobalManager.Instance != null) {
                int count = HoverXRayGlobalManager.Instance.markedForCopy.Count;
                // Saving the copied set is likewise an explicit step that needs at least one
                // marked item.
                if (count > 0) { GUI.backgroundColor = new Color(0.2f, 0.8f, 0.2f); if (GUILayout.Button("SAVE SET (" + count + " ITEMS)", GUILayout.Height(35))) HoverXRayGlobalManager.Instance.ExecuteMassCopy(); GUI.backgroundColor = Color.white; }
            }
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        /// <summary>
        /// One row per saved set: APPLY, an editable name, then a [ SAVED ] label or an [ S ] save
        /// button, and an X button that needs a second click to delete.
        /// </summary>
        private void DrawOutfitWindow(int id)
        {
            if (savedCartridges.Count == 0) { GUILayout.Space(5); GUI.contentColor = Color.gray; GUILayout.Label(" No outfit sets saved yet."); GUI.contentColor = Color.white; } 
            else
            {
                GUILayout.Space(5); cartridgeScrollPos = GUILayout.BeginScrollView(cartridgeScrollPos, GUILayout.Height(200));
                for (int i = 0; i < savedCartridges.Count; i++)
                {
                    GUILayout.BeginHorizontal(); GUI.backgroundColor = new Color(0.4f, 1f, 0.4f); if (GUILayout.Button("APPLY", GUILayout.Width(45), GUILayout.Height(25))) HoverXRayGlobalManager.Instance.ExecuteApplyCartridge(savedCartridges[i]); GUI.backgroundColor = Color.white;
                    string oldName = savedCartridges[i].cartridgeName; savedCartridges[i].cartridgeName = GUILayout.TextField(savedCartridges[i].cartridgeName, GUILayout.Width(130), GUILayout.Height(25));
                    // Any rename marks the set unsaved; the next save then removes the file stored
                    // under the old name.
                    if (oldName != savedCartridges[i].cartridgeName) { savedCartridges[i].isSavedToFile = false; }
                    // Confirming deletes the file and removes the set from the list; i-- keeps the
                    // loop from skipping the row that shifts into this index.
                    if (savedCartridges[i].showDeleteConfirm) { GUI.backgroundColor = Color.red; if (GUILayout.Button("DEL?", GUILayout.Width(40), GUILayout.Height(25))) { DeleteCartridgeFile(savedCartridges[i]); savedCartridges.RemoveAt(i); i--; } else { GUI.backgroundColor = Color.gray; if (GUILayout.Button("NO", GUILayout.Width(35), GUILayout.Height(25))) { savedCartridges[i].showDeleteConfirm = false; } } } 
                    else { if (savedCartridges[i].isSavedToFile) { GUI.backgroundColor = new Color(0.2f, 0.8f, 0.2f); GUILayout.Label("[ SAVED ]", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter }, GUILayout.Width(60), GUILayout.Height(25)); } else { GUI.backgroundColor = new Color(1f, 0.8f, 0.4f); if (GUILayout.Button("[ S ]", GUILayout.Width(60), GUILayout.Height(25))) { SaveSingleCartridge(savedCartridges[i]); } } GUI.backgroundColor = Color.white; GUI.backgroundColor = new Color(1f, 0.4f, 0.4f); if (GUILayout.Button("X", GUILayout.Width(25), GUILayout.Height(25))) { savedCartridges[i].showDeleteConfirm = true; } } GUI.backgroundColor = Color.white; GUILayout.EndHorizontal();
                }
                GUILayout.EndScrollView();
            }
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        private void DrawScrollWindow(int id) {
            // The slider sets pullSpeed; the label shows it as a whole number.
            GUILayout.Space(5); GUILayout.BeginHorizontal(); GUILayout.Label("SPEED:", GUILayout.Width(50)); pullSpeed = GUILayout.HorizontalSlider(pullSpeed, 100f, 5000f); GUILayout.Label(((int)pullSpeed).ToString(), GUILayout.Width(40)); GUILayout.EndHorizontal();
            // Holding a button scrolls continuously because RepeatButton fires every frame; up
            // pulls with -1 and down with +1.
            GUILayout.BeginHorizontal(); GUI.backgroundColor = new Color(0.2f, 0.8f, 0.2f); if (GUILayout.RepeatButton("▲\nSCROLL UP", GUILayout.Height(40))) PullCardGrid(-1f); GUI.backgroundColor = new Color(0.8f, 0.2f, 0.2f); if (GUILayout.RepeatButton("▼\nSCROLL DOWN", GUILayout.Height(40))) PullCardGrid(1f); GUI.backgroundColor = Color.white; GUILayout.EndHorizontal();
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        /// <summary>
        /// Same row layout as DrawGroupAxisControl, but it edits an absolute value of the selected
        /// prop and applies through ApplyTransformToSelectedProp.
        /// </summary>
        private void DrawAxisControl(string label, string controlName, ref string valStr, float min, float max, int mode) {
            GUILayout.BeginHorizontal(); GUILayout.Label(label, GUILayout.Width(15));
            float currentVal = mode == 0 ? 1f : 0f; float.TryParse(valStr, out currentVal);
            string decimalFormat = mode == 2 ? "F0" : "F3";
            bool isNegative = currentVal < 0f; GUI.backgroundColor = isNegative ? new Color(1f, 0.5f, 0.5f) : new Color(0.5f, 1f, 0.5f);
            if (GUILayout.Button(isNegative ? "-" : "+", GUILayout.Width(25))) { float val; if (float.TryParse(valStr, out val)) { val = -val; valStr = val.ToString(decimalFormat); ApplyTransformToSelectedProp(); } }
            GUI.backgroundColor = Color.white; GUI.SetNextControlName(controlName); string typed = GUILayout.TextField(valStr, GUILayout.Width(50)); float slider = GUILayout.HorizontalSlider(currentVal, min, max); if (mode == 2) slider = Mathf.Round(slider);
            GUILayout.EndHorizontal(); bool changed = false;
            // A moved slider overrides the text. Typed text is kept as entered and is applied only
            // once it parses, so partial input such as "-" is not lost.
            if (Mathf.Abs(slider - currentVal) > 0.001f) { valStr = slider.ToString(decimalFormat); changed = true; } else if (typed != valStr) { valStr = typed; float d; if (float.TryParse(valStr, out d)) changed = true; }
            if (changed) ApplyTransformToSelectedProp();
        }

        /// <summary>
        /// Moves every active, vertical ScrollRect whose transform sits in the left half of the
        /// screen, by shifting its content directly. At a speed of 800 and 60 fps, for example,
        /// that is about 13.3 units per frame.
        /// </summary>
        private void PullCardGrid(float direction) {
            ScrollRect[] rects = FindObjectsOfType<ScrollRect>();
            // Moving anchoredPosition by speed × deltaTime keeps the scroll rate independent of
            // frame rate; the direction sign picks up or down.
            foreach (var sr in rects) { if (sr.gameObject.activeInHierarchy && sr.transform.position.x < Screen.width / 2 && sr.vertical) { RectTransform content = sr.content; if (content != null) content.anchoredPosition = new Vector2(content.anchoredPosition.x, content.anchoredPosition.y + (direction * pullSpeed * Time.deltaTime)); } }
        }

        /// <summary>
        /// Loads a wrapper's values into the single-prop editor strings by reflection: the name,
        /// scale, decoded position and rotation, and the equip mode as a toolbar index. The wrapper
        /// becomes the current selection only if its prop data is present.
        /// </summary>
        public void UpdateSelectedWrapper(object wrapper) {
            if (wrapper == null) return;
            FieldInfo dataField = wrapper.GetType().GetField("propData", BindingFlags.Public | BindingFlags.Instance); FieldInfo propField = wrapper.GetType().GetField("prop", BindingFlags.Public | BindingFlags.Instance);
            if (dataField != null && propField != null) {
                object data = dataField.GetValue(wrapper); CharacterItem prop = propField.GetValue(wrapper) as CharacterItem;
                if (data != null) {
                    if (prop != null) currentPropName = prop.name; else currentPropName = "UNKNOWN PROP";
                    FieldInfo scaleField = data.GetType().GetField("m_scale", BindingFlags.Public | BindingFlags.Instance);
                    if (scaleField != null) { Vector3 s = (Vector3)scaleField.GetValue(data); scaleX = s.x.ToString("F3"); scaleY = s.y.ToString("F3"); scaleZ = s.z.ToString("F3"); }
                    FieldInfo posOffField = data.GetType().GetField("m_positionOffset", BindingFlags.Public | BindingFlags.Instance);
                    // The stored offset may hold packed rotation, so it is decoded before display;
                    // position is shown with three decimals and rotation in whole degrees.
                    if (posOffField != null) { Vector3 encoded = (Vector3)posOffField.GetValue(data); Vector3 rot, pos; DecodePositionOffset(encoded, out rot, out pos); posX = pos.x.ToString("F3"); posY = pos.y.ToString("F3"); posZ = pos.z.ToString("F3"); rotX = rot.x.ToString("F0"); rotY = rot.y.ToString("F0"); rotZ = rot.z.ToString("F0"); }
                    FieldInfo equipField = data.GetType().GetField("m_equip", BindingFlags.Public | BindingFlags.Instance);
                    if (equipField != null) {
                        UnitRig.EquipType mode = (UnitRig.EquipType)equipField.GetValue(data);
                        // An equip type that is not in equipTypes falls back to index 0 (Both).
                        visibilityMode = 0; 
                        for (int i = 0; i < equipTypes.Length; i++) { if (equipTypes[i] == mode) { visibilityMode = i; break; } }
                    }
                    lastSelectedWrapper = wrapper;
                }
            }
        }

        /// <summary>
        /// Runs at most every 0.2 s. It refreshes the equipped-list copy from the editor's private
        /// field, then follows the editor's own selection when that selection changes.
        /// </summary>
        private void CheckForSelectedPropUpdate() {
            if (Time.time < nextCheckTime) return; nextCheckTime = Time.time + 0.2f;
            if (cachedEditorManager == null) cachedEditorManager = FindObjectOfType<UnitEditorManager>();
            if (cachedEquipedUI == null && Time.time > uiSearchTimer) { cachedEquipedUI = FindObjectOfType<UnitEditorEquipedClothing>(); uiSearchTimer = Time.time + 2.0f; }
            if (cachedEditorManager != null) {
                FieldInfo equippedListField = typeof(UnitEditorManager).GetField("equipedClothes", BindingFlags.NonPublic | BindingFlags.Instance);
                if (equippedListField != null) {
                    System.Collections.IList list = equippedListField.GetValue(cachedEditorManager) as System.Collections.IList;
                    // The list is copied rather than referenced, so the prop list window iterates
                    // the copy while the editor changes its own list.
                    if (list != null) { currentEquippedWrappers.Clear(); foreach (var item in list) { currentEquippedWrappers.Add(item); } }
                }
            }
            if (cachedEquipedUI != null && cachedEquipedUI.gameObject.activeInHierarchy) {
                FieldInfo wrapperField = typeof(UnitEditorEquipedClothing).GetField("wrapper", BindingFlags.Instance | BindingFlags.NonPublic);
                // Only a change in the editor's selection is pushed, so a prop picked from the
                // overlay stays selected until the user picks another in the editor.
                if (wrapperField != null) { object activeWrapper = wrapperField.GetValue(cachedEquipedUI); if (activeWrapper != null && activeWrapper != nativeLastWrapper) { nativeLastWrapper = activeWrapper; UpdateSelectedWrapper(activeWrapper); } }
            } else { nativeLastWrapper = null; }
        }

        /// <summary>
        /// Writes all nine editor values to the selected prop. Nothing is written unless every
        /// field parses, so one half-typed box blocks the whole update.
        /// </summary>
        private void ApplyTransformToSelectedProp() {
            if (lastSelectedWrapper == null) return;
            float sx, sy, sz, px, py, pz, rx, ry, rz;
            if (float.TryParse(scaleX, out sx) && float.TryParse(scaleY, out sy) && float.TryParse(scaleZ, out sz) && float.TryParse(posX, out px) && float.TryParse(posY, out py) && float.TryParse(posZ, out pz) && float.TryParse(rotX, out rx) && float.TryParse(rotY, out ry) && float.TryParse(rotZ, out rz)) {
                var asClothing = lastSelectedWrapper as UnitEditorManager.EquipedClothingWrapper;
                if (asClothing != null && asClothing.propData != null) {
                    Vector3 targetScale = new Vector3(sx, sy, sz); Vector3 nativeOffset = new Vector3(px, py, pz); Vector3 nativeAngles = new Vector3(rx, ry, rz); 
                    // The data gets the packed offset, because that is what is stored; the spawned
                    // object below gets the plain position and angles.
                    asClothing.propData.m_scale = targetScale; asClothing.propData.m_positionOffset = EncodePositionOffset(nativeAngles, nativeOffset);
                    // Updating the spawned prop's transform shows the edit immediately in the
                    // preview.
                    if (asClothing.spawnedProp != null) { asClothing.spawnedProp.transform.localScale = targetScale; asClothing.spawnedProp.transform.localPosition = nativeOffset; asClothing.spawnedProp.transform.localEulerAngles = nativeAngles; }
                }
            }
        }

        /// <summary>
        /// Recomputes every linked prop from its baked snapshot rather than from its current state,
        /// so repeated calls with the same slider values give the same result and identity values
        /// restore the base.
        /// </summary>
        public void ApplyGroupTransform()
        {
            if (HoverXRayGlobalManager.Instance == null || HoverXRayGlobalManager.Instance.markedForGroup.Count == 0) return;
            float gScaleX, gScaleY, gScaleZ; float gPosX, gPosY, gPosZ; float gRotX, gRotY, gRotZ;

            // All nine group values must parse, or no prop is changed.
            if (float.TryParse(groupScaleX, out gScaleX) && float.TryParse(groupScaleY, out gScaleY) && float.TryParse(groupScaleZ, out gScaleZ) && float.TryParse(groupPosX, out gPosX) && float.TryParse(groupPosY, out gPosY) && float.TryParse(groupPosZ, out gPosZ) && float.TryParse(groupRotX, out gRotX) && float.TryParse(groupRotY, out gRotY) && float.TryParse(groupRotZ, out gRotZ))
            {
                // Scaling with distance is taken about this pivot, which belongs to the X-Ray
                // manager.
                Vector3 refPivot = HoverXRayGlobalManager.Instance.groupPivot;
                Vector3 deltaMove = new Vector3(gPosX, gPosY, gPosZ); 
                Vector3 deltaRotation = new Vector3(gRotX, gRotY, gRotZ);

                foreach (var wrapper in HoverXRayGlobalManager.Instance.markedForGroup)
                {
                    var asClothing = wrapper as UnitEditorManager.EquipedClothingWrapper;
                    if (asClothing == null || asClothing.propData == null) continue;

                    PropTransformSnapshot snap;
                    // Props with no baked snapshot are skipped, so they are never moved by a
                    // transform computed from missing data.
                    if (!HoverXRayGlobalManager.Instance.groupBaseSnapshots.TryGetValue(wrapper, out snap)) continue;

                    Vector3 targetScale = new Vector3(snap.scale.x * gScaleX, snap.scale.y * gScaleY, snap.scale.z * gScaleZ);
                    Vector3 targetPos;

                    if (scaleGroupDistance)
                    {
                        // With distance scaling, the offset from the pivot is scaled per axis
                        // before the move is added. For example, pivot (0,1,0), snapshot (0,2,0),
                        // scale 2 and move (0,0,0.5) give (0,3,0.5); without distance scaling the
                        // result would be (0,2,0.5).
                        Vector3 objFromPivot = snap.pos - refPivot;
                        Vector3 scaledDistFromPivot = new Vector3(objFromPivot.x * gScaleX, objFromPivot.y * gScaleY, objFromPivot.z * gScaleZ);
                        targetPos = refPivot + scaledDistFromPivot + deltaMove;
                    }
                    else
                    {
                        targetPos = snap.pos + deltaMove;
                    }

                    // Rotation offsets are added to each prop's own angles; props turn in place
                    // and do not orbit the pivot.
                    Vector3 targetRot = snap.rot + deltaRotation;
                    asClothing.propData.m_scale = targetScale;
                    // As in the single-prop path, the data gets the packed rotation and position,
                    // and the spawned object gets the plain values.
                    asClothing.propData.m_positionOffset = EncodePositionOffset(targetRot, targetPos);

                    if (asClothing.spawnedProp != null)
                    {
                        asClothing.spawnedProp.transform.localScale = targetScale;
                        asClothing.spawnedProp.transform.localPosition = targetPos;
                        asClothing.spawnedProp.transform.localEulerAngles = targetRot;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the equip mode chosen in the toolbar to every linked prop when group mode has
        /// links, otherwise to the selected prop only.
        /// </summary>
        private void ApplyVisibilityAndRefresh() {
            if (HoverXRayGlobalManager.Instance != null) {
                // Clears the highlight first, since an equip change can move a prop out of the
                // X-Ray filter.
                HoverXRayGlobalManager.Instance.ClearHighlight();
            }

            // The index is clamped so an out-of-range visibilityMode cannot index past equipTypes.
            int safeMode = Mathf.Clamp(visibilityMode, 0, equipTypes.Length - 1);
            UnitRig.EquipType targetEquip = equipTypes[safeMode];

            if (isGroupModeEnabled && HoverXRayGlobalManager.Instance != null && HoverXRayGlobalManager.Instance.markedForGroup.Count > 0)
            {
                foreach (var wrapper in HoverXRayGlobalManager.Instance.markedForGroup)
                {
                    var asClothing = wrapper as UnitEditorManager.EquipedClothingWrapper;
                    if (asClothing != null && asClothing.propData != null)
                    {
                        asClothing.propData.m_equip = targetEquip;
                        // The data holds the setting that is kept; SetEquipType updates the
                        // spawned preview to match.
                        if (asClothing.spawnedProp != null) asClothing.spawnedProp.SetEquipType(targetEquip);
                    }
                }
            }
            else
            {
                if (lastSelectedWrapper == null) return;
                var asClothing = lastSelectedWrapper as UnitEditorManager.EquipedClothingWrapper;
                if (asClothing != null && asClothing.propData != null)
                {
                    asClothing.propData.m_equip = targetEquip;
                    if (asClothing.spawnedProp != null) 
                    {
                        asClothing.spawnedProp.SetEquipType(targetEquip);
                    }
                }
            }
        }
    }
}
