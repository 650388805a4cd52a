/*
 * Keeps the unit editor's custom state in step with the game, saves outfit sets to disk, and runs
 * the per-frame loop for the plugin's windows. When a blueprint is loaded, its base, saved
 * unit-mode record and native riders are turned into editor state. Outfit cartridges are written
 * as pipe-delimited text by SerializeCartridgeToLines and read back by ParseCartridgeFromLines,
 * one .txt file per set in a folder under the plugin path. Update drains the workshop queue and
 * then sets isMouseInAnyWindow from the visible window rects. LateUpdate and OnGUI read that flag
 * to send scroll to the grid or to swallow input. A postfix on the editor's SetRider keeps rider
 * slot 0 matched to the native rider.
 */
using BepInEx;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine.UI;

namespace CalviLor
{
    public partial class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Step 1 treats the blueprint's base as custom unless it matches some UnitBase in
        /// manager.UnitBases. The saved record found by the blueprint's identity then either drives
        /// the previews or, if there is none, the native riders are turned into default slots.
        /// </summary>
        public void RestoreUnitModeFromBlueprint(UnitEditorManager manager, UnitBlueprint bp)
        {
            // A null manager or blueprint leaves every piece of unit-mode state untouched.
            if (manager == null || bp == null) return;

            // 1. Base
            try {
                // Errors in this base step are swallowed, so the record lookup below still runs.
                GameObject bpBase = bp.UnitBase;
                if (bpBase != null && manager.UnitBases != null)
                {
                    bool isVanilla = false;
                    for (int b = 0; b < manager.UnitBases.Length; b++)
                    {
                        // Matching is by prefab reference, so a base object that is not any
                        // entry's UnitBase counts as custom even if its name matches.
                        if (manager.UnitBases[b]?.UnitBaseBlueprint?.UnitBase == bpBase) { isVanilla = true; break; }
                    }
                    if (isVanilla) { SQOLUnitModeManager.customUnitBasePrefab = null; SQOLUnitModeManager.customUnitBaseName = ""; }
                    else
                    {
                        SQOLUnitModeManager.customUnitBasePrefab = bpBase;
                        SQOLUnitModeManager.customUnitBaseName = bpBase.name;
                        // The custom prefab and name are stored before SwitchUnitBase(0) is
                        // called, and the first rider is set again after the switch.
                        manager.SwitchUnitBase(0);
                        if (bp.UnitRiders != null && bp.UnitRiders.Length > 0 && bp.UnitRiders[0] != null)
                        {
                            manager.SetRider(bp.UnitRiders[0]);
                        }
                    }
                }
            } catch (Exception) {}

            // A null record means no saved unit-mode data exists for this guid and name;
            // isUnitModeEdited below records exactly that.
            ExtractUnitBlueprintIdentity(bp, out string bpGuid, out string bpName);
            UnitModeRecord rec = SQOLUnitModeManager.FindUnitRecord(bpGuid, bpName);
            SQOLUnitModeManager.LoadRecordIntoEditor(rec);
            SQOLUnitModeManager.isUnitModeEdited = rec != null;
            // Rider selection and all three undo stacks are reset before the fields are resynced,
            // so undo cannot step back into the previous unit's values.
            selectedRiderIndex = 0; riderUndoStack.Clear(); unitPosUndoStack.Clear(); unitRotUndoStack.Clear();
            SyncSelectedRiderFields(); SyncUnitPosFields();

            if (rec != null)
            {
                // A record with zero riders clears stale previews instead of refreshing them.
                if (SQOLUnitModeManager.activeRiders.Count > 0)
                {
                    SQOLUnitModeManager.EnsureNoNativeDuplicateRiderInUC(manager);
                    SQOLUnitModeManager.RefreshUCRiderPreviews(manager);
                }
                else
                {
                    SQOLUnitModeManager.ClearUCRiderPreviews();
                }
                SQOLUnitModeManager.ApplyUCMainUnitPosPreview(manager);
                SQOLUnitModeManager.ApplyUCPosePreview(manager);
            }
            else
            {
                // Each native rider becomes a default slot: Torso bone, zero offsets and rotation,
                // mount type 0, locked legs and killWithMain. It also gets
                // preserveNativeMountSettings set to true, so the SetRider postfix skips its
                // duplicate removal and preview refresh for it.
                List<UnitBlueprint> nativeRiders = SQOLUnitModeManager.GetNativeEditorRiders(manager);
                for (int ni = 0; ni < nativeRiders.Count; ni++)
                {
                    UnitBlueprint nr = nativeRiders[ni];
                    if (nr == null) continue;
                    ExtractUnitBlueprintIdentity(nr, out string nrGuid, out string nrName);
                    // A blueprint with no extracted name falls back to its Unity object name.
                    if (string.IsNullOrEmpty(nrName)) nrName = nr.name;
                    SQOLUnitModeManager.activeRiders.Add(new RiderSlotConfig { riderGuid = nrGuid, riderName = nrName, attachBone = "Torso", posX = 0, posY = 0, posZ = 0, rotX = 0, rotY = 0, rotZ = 0, mountType = 0, lockedLegs = true, killWithMain = true, freeWalkMode = false, preserveNativeMountSettings = true });
                }
                // The fields are synced again because activeRiders changed after the sync above.
                SyncSelectedRiderFields();
                SQOLUnitModeManager.ClearUCRiderPreviews();
                // The respawn inside LoadUnit showed the previous unit's offset and locks; the
                // reset state replaces them.
                SQOLUnitModeManager.ApplyUCMainUnitPosPreview(manager);
                SQOLUnitModeManager.ApplyUCPosePreview(manager);
            }
        }

        // -------------------------------------------------------------------------
        // ПЕРЕЙМЕНУВАННЯ ЗБРОЇ ТА ЕЛЕМЕНТІВ АРМІЇ
        // -------------------------------------------------------------------------
        public string GetPropAlias(object wrapper)
        {
            // A null or unknown wrapper yields an empty string rather than null.
            if (wrapper != null && customPropNames.TryGetValue(wrapper, out string alias)) return alias;
            return "";
        }

        public void SetPropAlias(object wrapper, string alias)
        {
            if (wrapper == null) return;
            // A blank or whitespace alias removes the entry, so GetPropAlias returns "" for it
            // again.
            if (string.IsNullOrWhiteSpace(alias)) customPropNames.Remove(wrapper);
            else customPropNames[wrapper] = alias;
        }

        /// <summary>
        /// Collects bare file names, not full paths, because LoadCustomBackgroundTexture joins them
        /// with the theme folder itself.
        /// </summary>
        void RefreshAvailableImages()
        {
            // The list is cleared first, so an IO error leaves it empty rather than stale.
            availableBgImages.Clear();
            try
            {
                string[] files = Directory.GetFiles(SQOLThemeManager.GetThemeFolder());
                foreach (string f in files)
                {
                    // Lowercasing the extension lets ".PNG" or ".JPG" match as well.
                    string ext = Path.GetExtension(f).ToLower();
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
                        availableBgImages.Add(Path.GetFileName(f));
                }
            }
            catch (Exception) { }
        }

        void LoadCustomBackgroundTexture()
        {
            // An empty image name drops the custom texture, so ApplyThemeToGUI falls back to the
            // default one.
            if (string.IsNullOrEmpty(SQOLThemeManager.currentTheme.customBgImageName))
            {
                customBgTexture = null;
                return;
            }
            try
            {
                string path = Path.Combine(SQOLThemeManager.GetThemeFolder(), SQOLThemeManager.currentTheme.customBgImageName);
                // A missing file leaves any previously loaded customBgTexture in place.
                if (File.Exists(path))
                {
                    byte[] fileData = File.ReadAllBytes(path);
                    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                    // decoded image.
                    customBgTexture = new Texture2D(2, 2);
                    customBgTexture.LoadImage(fileData);
                }
            }
            catch (Exception) { }
        }

        void ApplyThemeToGUI()
        {
            // Runs at the start of every OnGUI call, so theme changes take effect on the next GUI
            // pass.
            GUI.contentColor = new Color(SQOLThemeManager.currentTheme.fontRed, SQOLThemeManager.currentTheme.fontGreen, SQOLThemeManager.currentTheme.fontBlue);
            // The RGB stays white, so backgrounds are not tinted; only the theme's alpha is
            // applied.
            GUI.backgroundColor = new Color(1f, 1f, 1f, SQOLThemeManager.currentTheme.backgroundAlpha);
            Texture2D desiredBg = customBgTexture;
            if (desiredBg == null)
            {
                if (defaultBgTexture == null)
                {
                    // Created lazily once: a 1x1 near-black, mostly opaque texture stretched as
                    // the window background.
                    defaultBgTexture = new Texture2D(1, 1);
                    defaultBgTexture.SetPixel(0, 0, new Color(0.1f, 0.1f, 0.1f, 0.95f));
                    defaultBgTexture.Apply();
                }
                desiredBg = defaultBgTexture;
            }
            // Reassignment only on change: per-frame swap forced GUI skin rebuild → Unity grey background.
            if (lastAppliedWinBg != desiredBg)
            {
                GUI.skin.window.normal.background = desiredBg;
                GUI.skin.window.onNormal.background = desiredBg;
                lastAppliedWinBg = desiredBg;
            }
        }

        /// <summary>
        /// Each axis is decoded on its own, so one component can carry a rotation while the others
        /// stay plain positions.
        /// </summary>
        public static void DecodePositionOffset(Vector3 encoded, out Vector3 rot, out Vector3 pos)
        {
            rot = Vector3.zero;
            pos = encoded;

            rot.x = DecodeAxis(encoded.x, out pos.x);
            rot.y = DecodeAxis(encoded.y, out pos.y);
            rot.z = DecodeAxis(encoded.z, out pos.z);
        }

        /// <summary>
        /// Example: -91025 gives abs 91025, rotPart 90025, degrees 90 and magnitude 25, so rot is
        /// 90 and pos is -0.25.
        /// </summary>
        private static float DecodeAxis(float encoded, out float pos)
        {
            pos = encoded;
            float rot = 0f;
            float absValue = Mathf.Abs(encoded);
            // Values under 1000 in magnitude are plain positions with no rotation.
            if (absValue < 1000f) return rot;
            // The int cast drops any fractional part of an encoded value.
            int abs = (int)absValue;
            int rotPart = abs - 1000;
            int degrees = rotPart / 1000;
            int magnitude = rotPart % 1000;

            rot = degrees;
            // Degrees above 180 are mapped to the negative range, so 270 decodes as -90.
            if (rot > 180f) rot -= 360f;
            pos = encoded < 0f ? -(magnitude / 100f) : magnitude / 100f;
            return rot;
        }

        /// <summary>
        /// This is the inverse of DecodePositionOffset, applied per axis.
        /// </summary>
        public static Vector3 EncodePositionOffset(Vector3 rot, Vector3 pos)
        {
            Vector3 encoded = Vector3.zero;
            encoded.x = EncodeAxis(rot.x, pos.x);
            encoded.y = EncodeAxis(rot.y, pos.y);
            encoded.z = EncodeAxis(rot.z, pos.z);
            return encoded;
        }

        /// <summary>
        /// Example: rot -90 and pos 0.25 give mod 270, rotInt 270 and magnitude 25, so the result
        /// is 1000 + 270000 + 25 = 271025. That decodes back to -90 and 0.25.
        /// </summary>
        private static float EncodeAxis(float rot, float pos)
        {
            // A rotation near zero leaves the position unencoded, so it decodes with zero
            // rotation.
            if (Mathf.Abs(rot) < 0.001f) return pos;
            float mod = rot % 360f;
            if (mod < 0f) mod += 360f;
            int rotInt = Mathf.RoundToInt(mod) % 360;
            // Rotations that round to a multiple of 360, such as 359.7, are also stored as a plain
            // position.
            if (rotInt == 0) return pos;
            // Positions keep two decimals and are clamped to 9.99 in magnitude, since magnitude
            // must fit below 1000.
            int magnitude = Mathf.Clamp(Mathf.RoundToInt(Mathf.Abs(pos) * 100f), 0, 999);
            // The sign carries only the position's sign; a zero position with a rotation encodes
            // as positive.
            float signFactor = pos < 0f ? -1f : 1f;
            return signFactor * (1000 + rotInt * 1000 + magnitude);
        }

        /// <summary>
        /// Restores identity scale, zero position and zero rotation as text values. It also clears
        /// the typed-field marker and drag flag, so no half-finished edit carries over.
        /// </summary>
        public void ResetGroupSlidersToNeutral()
        {
            groupUniformScale = "1.000";
            groupScaleX = "1.000"; groupScaleY = "1.000"; groupScaleZ = "1.000";
            groupPosX = "0.000"; groupPosY = "0.000"; groupPosZ = "0.000";
            groupRotX = "0"; groupRotY = "0"; groupRotZ = "0";
            activeGroupTypedFieldName = "";
            isDraggingGroupSlider = false;
        }

        void LoadLogoImage()
        {
            try
            {
                // Three places are tried in order and the first existing file wins: the plugin
                // DLL's directory, the ZalnelorQoLSaves folder, then the plugin root.
                string filename = "sqol_logo.png";
                string bestPath = "";
                string dllDir = Path.GetDirectoryName(Info.Location);
                if (!string.IsNullOrEmpty(dllDir))
                {
                    string p = Path.Combine(dllDir, filename);
                    if (File.Exists(p)) bestPath = p;
                }
                if (string.IsNullOrEmpty(bestPath))
                {
                    string p = Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves", filename);
                    if (File.Exists(p)) bestPath = p;
                }
                if (string.IsNullOrEmpty(bestPath))
                {
                    string p = Path.Combine(Paths.PluginPath, filename);
                    if (File.Exists(p)) bestPath = p;
                }
                // If no file is found, sqolLogo keeps its current value; when that is null,
                // DrawMiniWindow shows a text OPEN button instead.
                if (!string.IsNullOrEmpty(bestPath) && File.Exists(bestPath))
                {
                    byte[] fileData = File.ReadAllBytes(bestPath);
                    sqolLogo = new Texture2D(2, 2);
                    sqolLogo.LoadImage(fileData);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Creates the folder on demand, so every save, delete and load caller can use the path
        /// without checking it first.
        /// </summary>
        private string GetSaveFolder()
        {
            string pluginDir = Paths.PluginPath;
            string savesFolder = Path.Combine(pluginDir, "ZalnelorQoLSaves");
            if (!Directory.Exists(savesFolder)) Directory.CreateDirectory(savesFolder);
            return savesFolder;
        }

        /// <summary>
        /// Removes invalid file and path characters and turns spaces into underscores, so "My Set"
        /// and "My_Set" both map to My_Set.txt.
        /// </summary>
        private string GetSafeFileName(string name)
        {
            string invalid = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            foreach (char c in invalid) name = name.Replace(c.ToString(), "");
            return name.Replace(" ", "_");
        }

        /// <summary>
        /// Writes a "===SET===" header and the set name, then for each prop a PROP| line. That line
        /// is followed by an optional A| alias, S/P/R vectors in invariant culture, an E| equip
        /// mode, C| colour ints and T| team flags.
        /// </summary>
        public static List<string> SerializeCartridgeToLines(OutfitCartridge c)
        {
            var lines = new List<string>();
            lines.Add("===SET===");
            lines.Add(c.cartridgeName);

            foreach (SavedPropBlueprint p in c.props)
            {
                // Props with no save name are skipped entirely, together with their detail lines.
                if (string.IsNullOrEmpty(p.itemNameForSave)) continue;
                lines.Add("PROP|" + p.itemNameForSave);
                if (!string.IsNullOrWhiteSpace(p.customAlias))
                {
                    // The alias is written only when it is not blank; pipes become '/' and
                    // surrounding whitespace is trimmed.
                    lines.Add("A|" + p.customAlias.Replace("|", "/").Trim());
                }
                lines.Add(string.Format(CultureInfo.InvariantCulture, "S|{0}|{1}|{2}", p.scale.x, p.scale.y, p.scale.z));
                lines.Add(string.Format(CultureInfo.InvariantCulture, "P|{0}|{1}|{2}", p.pos.x, p.pos.y, p.pos.z));
                lines.Add(string.Format(CultureInfo.InvariantCulture, "R|{0}|{1}|{2}", p.rot.x, p.rot.y, p.rot.z));
                lines.Add(string.Format("E|{0}", p.equipMode));
                string cLine = "C|";
                // Null or empty colour arrays still emit a bare "C|" line, which the parser reads
                // as leaving colours unset.
                if (p.colors != null) for (int i = 0; i < p.colors.Length; i++) cLine += p.colors[i] + (i < p.colors.Length - 1 ? "," : "");
                lines.Add(cLine);
                string tLine = "T|";
                if (p.isTeamColors != null) for (int i = 0; i < p.isTeamColors.Length; i++) tLine += (p.isTeamColors[i] ? "1" : "0") + (i < p.isTeamColors.Length - 1 ? "," : "");
                lines.Add(tLine);
            }
            return lines;
        }

        public static string SerializeCartridgeToString(OutfitCartridge c)
        {
            var lines = SerializeCartridgeToLines(c);
            // Lines are joined with "\n" only; ParseCartridgeFromString accepts "\r\n", "\r" or
            // "\n".
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Reads only the first set: a second "===SET===" header stops parsing. Lines before any
        /// header, and detail lines before any PROP, are ignored. With no header at all the result
        /// is null. float.Parse and int.Parse throw on malformed numbers, and this method does not
        /// catch them.
        /// </summary>
        public static OutfitCartridge ParseCartridgeFromLines(string[] lines)
        {
            OutfitCartridge cartridge = null;
            SavedPropBlueprint currentProp = null;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (string.IsNullOrEmpty(line)) continue;

                if (line == "===SET===")
                {
                    if (cartridge != null) break;
                    // The line after the header is the name, and i++ skips it; a header on the
                    // final line gets the name "Imported Set".
                    string name = i + 1 < lines.Length ? lines[i + 1].Trim() : "Imported Set";
                    cartridge = new OutfitCartridge { cartridgeName = name, isSavedToFile = false, lastSavedFileName = "", showDeleteConfirm = false };
                    i++;
                }
                else if (line.StartsWith("PROP|") && cartridge != null)
                {
                    // A prop is added to the set only when the next PROP line starts, or after the
                    // loop ends.
                    if (currentProp != null) cartridge.props.Add(currentProp);
                    // The item name is the text between the first and second pipe. Without an E|
                    // line, equipMode stays 0.
                    currentProp = new SavedPropBlueprint { itemNameForSave = line.Split('|')[1], equipMode = 0 };
                }
                else if (line.StartsWith("A|") && currentProp != null)
                {
                    currentProp.customAlias = line.Substring(2).Trim();
                }
                else if (line.StartsWith("S|") && currentProp != null)
                {
                    string[] parts = line.Split('|');
                    // Commas are turned into dots before parsing, so "S|1,5|1|1" reads as scale
                    // (1.5, 1, 1).
                    currentProp.scale = new Vector3(float.Parse(parts[1].Replace(',', '.'), CultureInfo.InvariantCulture), float.Parse(parts[2].Replace(',', '.'), CultureInfo.InvariantCulture), float.Parse(parts[3].Replace(',', '.'), CultureInfo.InvariantCulture));
                }
                else if (line.StartsWith("P|") && currentProp != null)
                {
                    string[] parts = line.Split('|');
                    currentProp.pos = new Vector3(float.Parse(parts[1].Replace(',', '.'), CultureInfo.InvariantCulture), float.Parse(parts[2].Replace(',', '.'), CultureInfo.InvariantCulture), float.Parse(parts[3].Replace(',', '.'), CultureInfo.InvariantCulture));
                }
                else if (line.StartsWith("R|") && currentProp != null)
                {
                    string[] parts = line.Split('|');
                    currentProp.rot = new Vector3(float.Parse(parts[1].Replace(',', '.'), CultureInfo.InvariantCulture), float.Parse(parts[2].Replace(',', '.'), CultureInfo.InvariantCulture), float.Parse(parts[3].Replace(',', '.'), CultureInfo.InvariantCulture));
                }
                else if (line.StartsWith("E|") && currentProp != null)
                {
                    string[] parts = line.Split('|');
                    // An "E|" line with nothing after the pipe fails int.Parse on the empty
                    // string.
                    if (parts.Length > 1) currentProp.equipMode = int.Parse(parts[1]);
                }
                else if (line.StartsWith("C|") && currentProp != null)
                {
                    if (line.Length > 2)
                    {
                        // Example: "C|3,0,7" gives colors {3, 0, 7}, while a bare "C|" has length
                        // 2 and leaves colors unset.
                        string[] parts = line.Substring(2).Split(',');
                        currentProp.colors = new int[parts.Length];
                        for (int k = 0; k < parts.Length; k++) currentProp.colors[k] = int.Parse(parts[k]);
                    }
                }
                else if (line.StartsWith("T|") && currentProp != null)
                {
                    if (line.Length > 2)
                    {
                        string[] parts = line.Substring(2).Split(',');
                        currentProp.isTeamColors = new bool[parts.Length];
                        // Any token other than "1" counts as false.
                        for (int k = 0; k < parts.Length; k++) currentProp.isTeamColors[k] = parts[k] == "1";
                    }
                }
            }

            // This adds the last prop, which has no following PROP line to add it.
            if (currentProp != null && cartridge != null) cartridge.props.Add(currentProp);
            return cartridge;
        }

        public static OutfitCartridge ParseCartridgeFromString(string rawText)
        {
            // Blank input returns null before any splitting.
            if (string.IsNullOrWhiteSpace(rawText)) return null;
            string[] lines = rawText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            return ParseCartridgeFromLines(lines);
        }

        /// <summary>
        /// Compares names case-insensitively against savedCartridges. The suffix starts at 2, so
        /// with "Set" taken the result is "Set (2)", then "Set (3)"; a blank name starts from
        /// "Imported Set".
        /// </summary>
        private string EnsureUniqueCartridgeName(string desiredName)
        {
            string baseName = string.IsNullOrWhiteSpace(desiredName) ? "Imported Set" : desiredName.Trim();
            string candidate = baseName;
            int suffix = 2;
            while (savedCartridges.Exists(c => c != null && string.Equals(c.cartridgeName, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                candidate = $"{baseName} ({suffix})";
                suffix++;
            }
            return candidate;
        }

        /// <summary>
        /// Writes the set to its sanitised name plus .txt. Any IO error is swallowed before the
        /// saved flags are updated, so they only change after a successful write.
        /// </summary>
        public void SaveSingleCartridge(OutfitCartridge c)
        {
            try
            {
                string folder = GetSaveFolder();

                // Rename safety for saved cartridge: remove old file for previous lastSavedFileName
                if (!string.IsNullOrEmpty(c.lastSavedFileName) && c.lastSavedFileName != c.cartridgeName)
                {
                    string oldPath = Path.Combine(folder, GetSafeFileName(c.lastSavedFileName) + ".txt");
                    if (File.Exists(oldPath)) File.Delete(oldPath);
                }

                string fileName = GetSafeFileName(c.cartridgeName) + ".txt";
                string path = Path.Combine(folder, fileName);

                List<string> lines = SerializeCartridgeToLines(c);
                File.WriteAllLines(path, lines.ToArray());

                c.isSavedToFile = true;
                c.lastSavedFileName = c.cartridgeName;
            } catch (Exception) { }
        }

        /// <summary>
        /// Prefers lastSavedFileName because that is the name the file was written under; an
        /// unsaved set falls back to its current name.
        /// </summary>
        public void DeleteCartridgeFile(OutfitCartridge c)
        {
            try
            {
                string folder = GetSaveFolder();
                string fileName = GetSafeFileName(!string.IsNullOrEmpty(c.lastSavedFileName) ? c.lastSavedFileName : c.cartridgeName) + ".txt";
                string path = Path.Combine(folder, fileName);
                if (File.Exists(path)) File.Delete(path);
            } catch (Exception) { }
        }

        private void LoadAllCartridgesFromFolder()
        {
            string folder = GetSaveFolder();
            if (!Directory.Exists(folder)) return;

            try
            {
                // The in-memory list is cleared before reading, so loading replaces rather than
                // merges. An exception from any file stops the loop and keeps only the sets read
                // so far.
                savedCartridges.Clear();
                string[] txtFiles = Directory.GetFiles(folder, "*.txt");
                foreach (string file in txtFiles)
                {
                    string[] lines = File.ReadAllLines(file);
                    OutfitCartridge cart = ParseCartridgeFromLines(lines);
                    if (cart != null)
                    {
                        cart.isSavedToFile = true;
                        // lastSavedFileName comes from the name inside the file, not from the
                        // file's own name.
                        cart.lastSavedFileName = cart.cartridgeName;
                        savedCartridges.Add(cart);
                    }
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Searches for the equipped-clothing UI at most once every 2 seconds while nothing is
        /// cached, then reuses the reference. Unity's null check on a destroyed object makes the
        /// cache null again, so searching resumes. The result is true only while that object is
        /// active in the hierarchy.
        /// </summary>
        public bool IsUCActive()
        {
            if (cachedEquipedUI == null)
            {
                if (Time.time > uiSearchTimer)
                {
                    cachedEquipedUI = UnityEngine.Object.FindObjectOfType<Landfall.TABS.UnitEditor.UnitEditorEquipedClothing>();
                    uiSearchTimer = Time.time + 2f;
                }
            }
            return cachedEquipedUI != null && cachedEquipedUI.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Sets default window rects anchored to the current screen's right edge. The workshop and
        /// unit-mode windows are clamped to x of at least 20 on narrow screens.
        /// </summary>
        public void ResetAllWindowPositions()
        {
            miniRect = new Rect(Screen.width - 100, 10f, 80f, 80f);
            hubRect = new Rect(Screen.width - 215, 50f, 195f, 450f);
            transformRect = new Rect(Screen.width - 600, 50f, 365f, 120f);
            propListRect = new Rect(Screen.width - 940, 50f, 320f, 410f);
            visibilityRect = new Rect(Screen.width - 940, 475f, 320f, 55f);
            powerToolsRect = new Rect(Screen.width - 600, 535f, 365f, 100f);
            outfitRect = new Rect(Screen.width - 940, 545f, 335f, 100f);
            cameraRect = new Rect(Screen.width - 255, 605f, 235f, 250f);
            workshopRect = new Rect(Mathf.Max(20, Screen.width - 1400), 30f, 455f, 575f);
            unitModeRect = new Rect(Mathf.Max(20, Screen.width - 1340), 60f, 390f, 520f);
            settingsRect = new Rect(Screen.width - 940, 100f, 320f, 375f);
        }

        void Update()
        {
            try
            {
                // The workshop queue is drained every frame, even when the editor UI is not
                // active.
                SQOLWorkshopManager.DrainMainThreadQueue();

                            if (!IsUCActive()) return;
                    if (!isMinimized) CheckForSelectedPropUpdate();
                // GUI rects measure y from the top and Input.mousePosition from the bottom, so y
                // is flipped: mouse y 1000 on a 1080 screen becomes 80.
                Vector2 rawPos = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                if (isMinimized)
                {
                    // While minimized, only the mini window counts as being under the mouse.
                    isMouseInAnyWindow = miniRect.Contains(rawPos);
                }
                else
                {
                    isMouseInAnyWindow = hubRect.Contains(rawPos);
                    if (showTransformUI) isMouseInAnyWindow |= transformRect.Contains(rawPos);
                    if (showVisibilityUI) isMouseInAnyWindow |= visibilityRect.Contains(rawPos);
                    if (showPowerToolsUI) isMouseInAnyWindow |= powerToolsRect.Contains(rawPos);
                    if (showOutfitUI) isMouseInAnyWindow |= outfitRect.Contains(rawPos);
                    if (showPropListUI) isMouseInAnyWindow |= propListRect.Contains(rawPos);
                    if (showCameraUI) isMouseInAnyWindow |= cameraRect.Contains(rawPos);
                    if (showSettingsUI) isMouseInAnyWindow |= settingsRect.Contains(rawPos);
                    if (showWorkshopUI) isMouseInAnyWindow |= workshopRect.Contains(rawPos);
                    if (showUnitModeUI)
                    {
                        bool overUnit = unitModeRect.Contains(rawPos);
                        isMouseInAnyWindow |= overUnit;
                        // Leaving the unit-mode window, or having it hidden, clears the picker
                        // ghost and rider highlight, so they show only while hovering that window.
                        if (!overUnit) { SQOLUnitModeManager.ClearPickerGhostPreview(); SQOLUnitModeManager.ClearEquippedRiderHighlight(); }
                    }
                    else { SQOLUnitModeManager.ClearPickerGhostPreview(); SQOLUnitModeManager.ClearEquippedRiderHighlight(); }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs after Update, so isMouseInAnyWindow holds this frame's value.
        /// </summary>
        void LateUpdate()
        {
            if (!IsUCActive()) return;
            // The wheel scrolls the grid only when the pointer is outside every window and in the
            // left 52% of the screen.
            if (!isMouseInAnyWindow && Input.mousePosition.x < Screen.width * 0.52f)
            {
                float scrollY = Input.mouseScrollDelta.y;
                if (Mathf.Abs(scrollY) > 0.01f)
                {
                    // Scroll is inverted and scaled: a wheel step of 1 gives a delta of -95.
                    ApplyGridScrollDelta(-scrollY * 95.0f);
                }
            }
            if (Mathf.Abs(pendingGridScrollDir) > 0.01f)
            {
                // Unscaled delta time keeps this pull working while the time scale is zero. The
                // value is then reset, so each request applies for one frame only.
                ApplyGridScrollDelta(pendingGridScrollDir * pullSpeed * Time.unscaledDeltaTime);
                pendingGridScrollDir = 0f;
            }
            // Clears game input while the pointer is over a window, so clicks and axes there do
            // not reach the game.
            if (isMouseInAnyWindow) Input.ResetInputAxes();
        }

        void OnGUI()
        {
            if (!IsUCActive()) return;
            // The theme is applied before any window is drawn, so every window uses the same
            // colours and background.
            ApplyThemeToGUI();

            try
            {
                if (isMinimized)
                {
                    miniRect = GUILayout.Window(miniID, miniRect, DrawMiniWindow, "", GUIStyle.none);
                }
                else
                {
                    // Each window's returned rect is stored back, which keeps dragged positions
                    // between frames.
                    hubRect = GUILayout.Window(hubID, hubRect, DrawHubWindow, "QoL Hub");

                    if (showTransformUI)
                    {
                        bool hasMarked = isGroupModeEnabled && HoverXRayGlobalManager.Instance != null && HoverXRayGlobalManager.Instance.markedForGroup.Count > 0;
                        int maxCount = SQOLStepPresetManager.config.GetMaxCount();
                        float btnWidth = isEditingStepButtons ? 68f : 48f;
                        // The width grows with the step preset count: with 4 steps and no editing
                        // it is 365 + 4 × 48 = 557.
                        transformRect.width = (hasMarked ? 365f : 365f) + (maxCount * btnWidth);
                        transformRect = GUILayout.Window(transformID, transformRect, DrawTransformWindow, "Transform Tools");
                    }
                    if (showVisibilityUI) visibilityRect = GUILayout.Window(visibilityID, visibilityRect, DrawVisibilityWindow, "M-Equip");
                    if (showPowerToolsUI) powerToolsRect = GUILayout.Window(powerToolsID, powerToolsRect, DrawPowerToolsWindow, "Power Tools");
                    if (showOutfitUI) outfitRect = GUILayout.Window(outfitID, outfitRect, DrawOutfitWindow, "Saved Outfit Sets");
                    if (showWorkshopUI) workshopRect = GUILayout.Window(workshopID, workshopRect, DrawWorkshopWindow, workshopSection == 0 ? "👕 SQOL Workshop — OUTFITS & PROPS" : "🧬 SQOL Workshop — FULL UNITS & RIDERS");
                    if (showUnitModeUI)
                    {
                        int utMaxCount = SQOLStepPresetManager.config.GetUnitModeMaxCount(unitModeTab);
                        float utBtnWidth = isEditingUnitModeSteps ? 68f : 48f;
                        // Unit mode uses the step count of its current tab: 415 plus one button
                        // width, 48 or 68 when editing, per step.
                        unitModeRect.width = 415f + (utMaxCount * utBtnWidth);
                        unitModeRect = GUILayout.Window(unitModeID, unitModeRect, DrawUnitModeWindow, "🧬 Unit Mode (Base / Riders / Pos / Pose)");
                    }
                    if (showPropListUI) propListRect = GUILayout.Window(propListID, propListRect, DrawPropListWindow, "X-Ray Prop List");
                    if (showCameraUI) cameraRect = GUILayout.Window(cameraID, cameraRect, DrawCameraWindow, "Camera Tools");
                    if (showSettingsUI) settingsRect = GUILayout.Window(settingsID, settingsRect, DrawSettingsWindow, "UI Theme Settings");
                }

                // Scroll events over a window are used up here, so other GUI does not also react
                // to them.
                if (isMouseInAnyWindow && Event.current.type == EventType.ScrollWheel)
                {
                    Event.current.Use();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shows the logo as a 65x65 button, or an OPEN text button when no logo is loaded; either
        /// one restores the full UI.
        /// </summary>
        private void DrawMiniWindow(int id)
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();

            if (sqolLogo != null)
            {
                if (GUILayout.Button(sqolLogo, GUIStyle.none, GUILayout.Width(65f), GUILayout.Height(65f)))
                {
                    isMinimized = false;
                }
            }
            else
            {
                if (GUILayout.Button("OPEN", GUILayout.Height(30f)))
                {
                    isMinimized = false;
                }
            }

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            // The drag rect is much larger than the 80x80 window, so the window can be dragged
            // from anywhere on it.
            GUI.DragWindow(new Rect(0, 0, 10000, 100));
        }

        /// <summary>
        /// Runs after the editor's SetRider. It does nothing while isSuppressingSetRiderHook is set
        /// or when there are no active riders.
        /// </summary>
        private static void OnVanillaSetRiderPostfix(UnitEditorManager __instance, object[] __args)
        {
            try
            {
                if (__instance == null || SQOLUnitModeManager.isSuppressingSetRiderHook) return;
                if (SQOLUnitModeManager.activeRiders.Count == 0) return;
                // An argument that is not a UnitBlueprint is handled like null, the clear case.
                UnitBlueprint newBp = (__args != null && __args.Length > 0) ? __args[0] as UnitBlueprint : null;
                if (newBp == null)
                {
                    // Нативний clear-for-empty випадок
                    SQOLUnitModeManager.activeRiders.Clear();
                    // The clear case resets previews, selection and undo, then autosaves so the
                    // saved record loses its riders too.
                    SQOLUnitModeManager.ClearUCRiderPreviews();
                    if (Instance != null)
                    {
                        Instance.selectedRiderIndex = 0;
                        Instance.riderUndoStack.Clear();
                        Instance.SyncSelectedRiderFields();
                        Instance.AutoSaveActiveUnitMode(__instance);
                    }
                    return;
                }
                ExtractUnitBlueprintIdentity(newBp, out string nativeGuid, out string nativeName);
                if (string.IsNullOrEmpty(nativeName)) nativeName = newBp.name;
                // Only slot 0 takes the new rider's identity; every other slot is left as it was.
                SQOLUnitModeManager.activeRiders[0].riderGuid = nativeGuid;
                SQOLUnitModeManager.activeRiders[0].riderName = nativeName;
                // Duplicate removal, preview refresh and autosave run only for edited units whose
                // slot 0 does not keep the native mount settings.
                if (SQOLUnitModeManager.isUnitModeEdited && !SQOLUnitModeManager.activeRiders[0].preserveNativeMountSettings)
                {
                    SQOLUnitModeManager.EnsureNoNativeDuplicateRiderInUC(__instance);
                    SQOLUnitModeManager.RefreshUCRiderPreviews(__instance);
                    if (Instance != null)
                    {
                        Instance.AutoSaveActiveUnitMode(__instance);
                    }
                }
            }
            catch (Exception) { }
        }

    }

}
