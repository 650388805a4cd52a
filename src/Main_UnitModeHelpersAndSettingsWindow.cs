/*
 * Runs the Unit Mode editing flow inside the TABS unit editor, and draws the theme settings
 * window. Clearing and saving find the current unit the same way. They read the editor's private
 * loadedUnit field through reflection. A real name typed in the editor's name box then replaces
 * the blueprint's name, so stored records in SQOLUnitModeManager.db are matched by GUID or by
 * name. Applying a preset may rebuild the base unit first, then loads its positions, rotations and
 * riders and saves through the same save path. Axis rows share undo stacks and a drag flag with
 * the rest of Main, and this is IMGUI code, so every Begin layout call must stay paired with its
 * End.
 */
using HarmonyLib;
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Linq;
using System.Text;
using System.Globalization;

namespace CalviLor
{
    public partial class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Resets the in-memory Unit Mode state first, then deletes the stored record for the
        /// loaded unit and rebuilds the editor previews from the now-empty state.
        /// </summary>
        private void ClearCurrentUnitModeRecord(Landfall.TABS.UnitEditor.UnitEditorManager manager)
        {
            // The reset runs before the manager is touched, so the rider list, selection and undo
            // history are cleared even when manager is null or the reflection below throws; the
            // two Sync calls come last so they read the cleared values.
            SQOLUnitModeManager.ResetActiveState();
            selectedRiderIndex = 0;
            riderUndoStack.Clear();
            unitPosUndoStack.Clear();
            unitRotUndoStack.Clear();
            SyncSelectedRiderFields();
            SyncUnitPosFields();

            if (manager != null)
            {
                try
                {
                    string capturedGuid = "";
                    string capturedName = "";
                    // If the private field lookup fails, loadedUnitField is null and loadedUnit
                    // stays null, leaving the name box as the only way to identify the unit.
                    FieldInfo loadedUnitField = typeof(UnitEditorManager).GetField("loadedUnit", BindingFlags.NonPublic | BindingFlags.Instance);
                    UnitBlueprint loadedUnit = loadedUnitField?.GetValue(manager) as UnitBlueprint;
                    if (loadedUnit != null)
                    {
                        ExtractUnitBlueprintIdentity(loadedUnit, out capturedGuid, out capturedName);
                        // Clear the piggybacked rider data
                        loadedUnit.SetNoCustomRider();
                    }

                    if (manager.UIManager != null)
                    {
                        string displayedName = manager.UIManager.GetUnitName();
                        // The name box wins over the blueprint name unless it is blank or, after
                        // trimming, equals the placeholder "unit name" in any letter case.
                        if (!string.IsNullOrWhiteSpace(displayedName) && !string.Equals(displayedName.Trim(), "unit name", System.StringComparison.OrdinalIgnoreCase))
                        {
                            capturedName = displayedName.Trim();
                        }
                    }

                    if (!string.IsNullOrEmpty(capturedGuid) || !string.IsNullOrEmpty(capturedName))
                    {
                        // A GUID that IsInvalidOrDefaultGuid rejects becomes empty, and an empty
                        // key never matches below, so such a unit can only be removed by name.
                        string cleanGuid = !IsInvalidOrDefaultGuid(capturedGuid) ? capturedGuid.Trim() : "";
                        string cleanName = !string.IsNullOrWhiteSpace(capturedName) ? System.Text.RegularExpressions.Regex.Replace(capturedName.Trim(), @"\s+", " ") : "";
                        // A record is removed if it matches either key: the same trimmed GUID, or
                        // the same name after whitespace runs collapse to one space, ignoring
                        // case. For example, "  Big   Knight " becomes "Big Knight" and removes a
                        // stored "big knight". Every matching record goes, not just the first.
                        SQOLUnitModeManager.db.units.RemoveAll(u => u != null && ((!string.IsNullOrEmpty(cleanGuid) && u.unitGuid == cleanGuid) || (!string.IsNullOrEmpty(cleanName) && string.Equals(System.Text.RegularExpressions.Regex.Replace((u.unitName ?? "").Trim(), @"\s+", " "), cleanName, StringComparison.OrdinalIgnoreCase))));
                        // Save runs whenever one key was present, even if RemoveAll matched
                        // nothing.
                        SQOLUnitModeManager.Save();
                    }

                    // These preview calls run after the reset, so they rebuild from empty riders
                    // and default pose; duplicate-rider cleanup comes before the rider preview
                    // refresh.
                    SQOLUnitModeManager.EnsureNoNativeDuplicateRiderInUC(manager);
                    SQOLUnitModeManager.RefreshUCRiderPreviews(manager);
                    SQOLUnitModeManager.ApplyUCMainUnitPosPreview(manager);
                    SQOLUnitModeManager.ApplyUCPosePreview(manager);

                    if (loadedUnit != null)
                    {
                        // Sandbox units placed from this blueprint are refreshed after
                        // SetNoCustomRider has cleared the blueprint's rider data.
                        SQOLUnitModeManager.RefreshPlacedSandboxUnitsForBlueprint(loadedUnit);
                    }
                }
                catch (System.Exception ex)
                {
                }
            }

            // Set whatever happened above, including a null manager or an exception in the try
            // block.
            SQOLUnitModeManager.lastSaveStatus = "Cleared Unit Mode data for this unit.";
        }

        /// <summary>
        /// Writes the active riders and pose as the record for the loaded unit, using the same
        /// identity rules as clearing.
        /// </summary>
        private void SaveCurrentUnitModeNow(Landfall.TABS.UnitEditor.UnitEditorManager manager)
        {
            if (manager == null) return;
            // Returns quietly, leaving lastSaveStatus unchanged, when nothing was edited and no
            // active changes exist.
            if (!SQOLUnitModeManager.isUnitModeEdited && !SQOLUnitModeManager.HasAnyActiveUnitModeChanges()) return;

            try
            {
                string unitGuid = "";
                string unitName = "";

                // Get guid from the loaded unit
                FieldInfo loadedUnitField = typeof(UnitEditorManager).GetField("loadedUnit", BindingFlags.NonPublic | BindingFlags.Instance);
                UnitBlueprint loadedUnit = loadedUnitField?.GetValue(manager) as UnitBlueprint;
                if (loadedUnit != null)
                {
                    ExtractUnitBlueprintIdentity(loadedUnit, out unitGuid, out unitName);
                }

                // Get name from UIManager text box (highest priority if user editing it)
                if (manager.UIManager != null)
                {
                    string displayedName = manager.UIManager.GetUnitName();
                    if (!string.IsNullOrWhiteSpace(displayedName) && !string.Equals(displayedName.Trim(), "unit name", System.StringComparison.OrdinalIgnoreCase))
                    {
                        unitName = displayedName.Trim();
                    }
                }

                // Either key is enough. An unsaved unit with no GUID but the typed name "Archer"
                // is saved under that name. With neither key, only the status message changes.
                if (!string.IsNullOrEmpty(unitGuid) || !string.IsNullOrEmpty(unitName))
                {
                    SQOLUnitModeManager.SaveUnitRecord(unitGuid, unitName, SQOLUnitModeManager.activeRiders);
                }
                else
                {
                    SQOLUnitModeManager.lastSaveStatus = "Type a Unit Name or save the unit in TABS first!";
                }
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// Optionally restores the base unit, first from the full blueprint stored in the preset
        /// and otherwise by matching a base by name. It then always loads the preset's pose and
        /// riders into the editor and saves them as this unit's record.
        /// </summary>
        private void ApplyUnitModePreset(Landfall.TABS.UnitEditor.UnitEditorManager manager, UnitModePreset preset, bool includeBase)
        {
            if (manager == null || preset == null) return;

            bool baseApplied = false;
            if (includeBase && !string.IsNullOrEmpty(preset.mainUnitBlueprintB64))
            {
                try
                {
                    DM.ContentDatabase db = DM.ContentDatabase.Instance();
                    if (db != null)
                    {
                        // The blueprint is decoded as Base64, then UTF-8 JSON, then
                        // SerializedUnitBlueprint, then UnitBlueprint. Bad Base64 or JSON throws
                        // into the catch below, which leaves baseApplied false so the name-based
                        // fallback runs.
                        byte[] bytes = Convert.FromBase64String(preset.mainUnitBlueprintB64);
                        string json = Encoding.UTF8.GetString(bytes);
                        Landfall.TABS.SerializedUnitBlueprint serialized = JsonUtility.FromJson<Landfall.TABS.SerializedUnitBlueprint>(json);
                        if (serialized != null)
                        {
                            UnitBlueprint deserialized = UnitBlueprint.DeserializedUnit(serialized, db.AssetLoader, db.LandfallContentDatabase);
                            if (deserialized != null)
                            {
                                // The icon and the preset's riders are prepared before LoadUnit
                                // hands the blueprint to the editor.
                                Texture2D icon = preset.GetOrDecodeIconTexture();
                                if (icon != null) deserialized.SetIconTexture(icon);

                                SQOLUnitModeManager.EnsurePresetRidersInstalled(preset);
                                manager.LoadUnit(deserialized);

                                // Set name after LoadUnit.
                                if (manager.UIManager != null && !string.IsNullOrWhiteSpace(preset.presetName))
                                {
                                    manager.UIManager.SetName(preset.presetName);
                                }

                                // Restore equipped-item aliases.
                                if (preset.propAliases != null && preset.propAliases.Count > 0)
                                {
                                    // Aliases are stored by slot index into the editor's private
                                    // equipedClothes list. Blank aliases and indexes outside the
                                    // list are skipped. customPropNames is keyed by the wrapper
                                    // object, so aliases attach to the wrappers as they exist
                                    // after LoadUnit.
                                    FieldInfo equipedField = typeof(UnitEditorManager).GetField("equipedClothes", BindingFlags.NonPublic | BindingFlags.Instance);
                                    System.Collections.IList equipedClothes = equipedField?.GetValue(manager) as System.Collections.IList;
                                    if (equipedClothes != null)
                                    {
                                        foreach (PropAliasSlot slot in preset.propAliases)
                                        {
                                            if (slot == null || string.IsNullOrWhiteSpace(slot.alias) || slot.index < 0 || slot.index >= equipedClothes.Count) continue;
                                            UnitEditorManager.EquipedClothingWrapper wrapper = equipedClothes[slot.index] as UnitEditorManager.EquipedClothingWrapper;
                                            if (wrapper != null) customPropNames[wrapper] = slot.alias;
                                        }
                                    }
                                }

                                // Set only after the whole blueprint path succeeds; any earlier
                                // null or exception keeps it false.
                                baseApplied = true;
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                }
            }

            // Runs when the blueprint was missing, failed to decode or produced no unit, and only
            // when the preset names a base.
            if (!baseApplied && includeBase && !string.IsNullOrEmpty(preset.unitBaseName))
            {
                try
                {
                    // A base matches on an exact display name, ignoring case, or on an equal
                    // normalized key for its display name or prefab name. The normalized test is
                    // skipped when the preset's key normalizes to empty, so two empty keys never
                    // count as a match.
                    string normalizedPresetBase = SQOLUnitModeManager.NormalizeUnitBaseKey(preset.unitBaseName);
                    bool switched = false;

                    // UnitBases and each element's fields are read by reflection. Elements whose
                    // fields are missing give empty names and a null blueprint, so they can only
                    // match through the exact display name test.
                    FieldInfo unitBasesField = typeof(UnitEditorManager).GetField("UnitBases", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    Array unitBasesArr = unitBasesField?.GetValue(manager) as Array;
                    if (unitBasesArr != null)
                    {
                        for (int i = 0; i < unitBasesArr.Length; i++)
                        {
                            object element = unitBasesArr.GetValue(i);
                            FieldInfo displayNameField = element?.GetType().GetField("BaseDisplayName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            FieldInfo blueprintField = element?.GetType().GetField("UnitBaseBlueprint", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            string displayName = displayNameField?.GetValue(element) as string ?? "";
                            UnitBlueprint baseBp = blueprintField?.GetValue(element) as UnitBlueprint;
                            string prefabName = baseBp != null && baseBp.UnitBase != null ? baseBp.UnitBase.name : "";

                            if (string.Equals(displayName, preset.unitBaseName, StringComparison.OrdinalIgnoreCase) ||
                                (!string.IsNullOrEmpty(normalizedPresetBase) &&
                                 (SQOLUnitModeManager.NormalizeUnitBaseKey(displayName) == normalizedPresetBase ||
                                  SQOLUnitModeManager.NormalizeUnitBaseKey(prefabName) == normalizedPresetBase)))
                            {
                                // A built-in base clears any custom base first, then switches by
                                // its array index; the loop stops at the first match.
                                SQOLUnitModeManager.customUnitBasePrefab = null;
                                SQOLUnitModeManager.customUnitBaseName = "";
                                manager.SwitchUnitBase(i);
                                switched = true;
                                break;
                            }
                        }
                    }

                    if (!switched)
                    {
                        // Extra bases are searched only when no built-in base matched. A match
                        // stores the prefab and name as the custom base before calling
                        // SwitchUnitBase(0).
                        List<CachedUnitPickerEntry> extraBases = SQOLUnitModeManager.GetCachedExtraUnitBases(manager);
                        for (int e = 0; e < extraBases.Count; e++)
                        {
                            CachedUnitPickerEntry entry = extraBases[e];
                            if (entry == null || entry.blueprint == null || entry.blueprint.UnitBase == null) continue;
                            string prefabName = entry.blueprint.UnitBase.name;
                            if (string.Equals(entry.name, preset.unitBaseName, StringComparison.OrdinalIgnoreCase) ||
                                (!string.IsNullOrEmpty(normalizedPresetBase) &&
                                 (SQOLUnitModeManager.NormalizeUnitBaseKey(entry.name) == normalizedPresetBase ||
                                  SQOLUnitModeManager.NormalizeUnitBaseKey(prefabName) == normalizedPresetBase)))
                            {
                                SQOLUnitModeManager.customUnitBasePrefab = entry.blueprint.UnitBase;
                                SQOLUnitModeManager.customUnitBaseName = entry.name;
                                manager.SwitchUnitBase(0);
                                break;
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                }
            }

            // The preset's pose, hover, death-pose, rider and part-lock values are wrapped in a
            // record so the same loader used for stored records can apply them.
            UnitModeRecord transientRecord = new UnitModeRecord
            {
                unitPosX = preset.unitPosX,
                unitPosY = preset.unitPosY,
                unitPosZ = preset.unitPosZ,
                unitRotX = preset.unitRotX,
                unitRotY = preset.unitRotY,
                unitRotZ = preset.unitRotZ,
                hoverInPlace = preset.hoverInPlace,
                keepPoseOnDeath = preset.keepPoseOnDeath,
                riders = preset.riders,
                partLocks = preset.partLocks
            };

            SQOLUnitModeManager.LoadRecordIntoEditor(transientRecord);
            // Marking the unit as edited makes the SaveCurrentUnitModeNow call below pass its
            // early-return check.
            SQOLUnitModeManager.isUnitModeEdited = true;

            // Undo history and rider selection belong to the state that was just replaced, so they
            // are reset before the fields are synced.
            selectedRiderIndex = 0;
            riderUndoStack.Clear();
            unitPosUndoStack.Clear();
            unitRotUndoStack.Clear();
            SyncSelectedRiderFields();
            SyncUnitPosFields();

            SQOLUnitModeManager.EnsureNoNativeDuplicateRiderInUC(manager);
            SQOLUnitModeManager.ApplyUCMainUnitPosPreview(manager);
            SQOLUnitModeManager.RefreshUCRiderPreviews(manager);
            SQOLUnitModeManager.ApplyUCPosePreview(manager);
            // Saving may set its own lastSaveStatus, which the next line then replaces with the
            // preset message.
            SaveCurrentUnitModeNow(manager);
            SQOLUnitModeManager.lastSaveStatus = "Applied set: " + preset.presetName;
        }

        /// <summary>
        /// Pushes one undo entry for whichever target an axis row edits. A rider target with a null
        /// rider pushes nothing.
        /// </summary>
        private void RecordUnitModeUndoSnapshot(bool isRiderTarget, RiderSlotConfig riderTarget)
        {
            if (isRiderTarget)
            {
                if (riderTarget != null) PushRiderUndo(riderTarget);
            }
            else
            {
                PushUnitPosUndo();
            }
        }

        /// <summary>
        /// Draws one axis row: sign toggle, text box, slider, step buttons and an add button. It
        /// returns true when valFloat changed during this GUI event. valStr and valFloat are passed
        /// by ref so the caller keeps the text and the number together; a slider move takes
        /// priority over a text edit in the same event.
        /// </summary>
        private bool DrawUnitModeAxisRow(string label, string controlName, string axisKey, ref string valStr, ref float valFloat, float min, float max, string fmt, bool isRiderTarget, RiderSlotConfig riderTarget)
        {
            bool changed = false;

            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(45));

            // [+/-]
            bool isNeg = valFloat < 0;
            // Red means negative and green means zero or positive. Clicking negates the value, so
            // 3.5 becomes -3.5, and records an undo entry first.
            GUI.backgroundColor = isNeg ? new Color(1f, 0.5f, 0.5f) : new Color(0.5f, 1f, 0.5f);
            if (GUILayout.Button(isNeg ? "-" : "+", GUILayout.Width(22)))
            {
                RecordUnitModeUndoSnapshot(isRiderTarget, riderTarget);
                valFloat = -valFloat;
                valStr = valFloat.ToString(fmt, CultureInfo.InvariantCulture);
                changed = true;
            }

            // [text input box]
            GUI.backgroundColor = Color.white;
            GUI.SetNextControlName(controlName);
            string newValStr = GUILayout.TextField(valStr, GUILayout.Width(48));

            // Capture slider pre-drag state
            if (Event.current.type == EventType.MouseDown && !isDraggingUnitModeSlider)
            {
                if (isRiderTarget && riderTarget != null)
                {
                    preDragRiderSnapshot = CloneRiderSlot(riderTarget);
                }
                else
                {
                    preDragUnitPos = SQOLUnitModeManager.activeUnitPos;
                    preDragUnitRot = SQOLUnitModeManager.activeUnitRot;
                }
            }

            // [Slider]
            float newSlider = GUILayout.HorizontalSlider(valFloat, min, max, GUILayout.Width(175));

            // Snap slider to whole numbers for integer formats
            if (fmt == "F0") newSlider = Mathf.Round(newSlider);

            // Differences under 0.001 are ignored, so an untouched slider does not overwrite typed
            // text. On an F0 row a drag to 4.4 snaps to 4, and if the value was already 4 nothing
            // changes and the text box is checked instead.
            if (Mathf.Abs(newSlider - valFloat) > 0.001f)
            {
                // ONE undo snapshot per drag
                if (!isDraggingUnitModeSlider)
                {
                    // Only the first moving frame pushes the snapshot. While the flag stays set,
                    // later frames of the same drag add no undo entries.
                    isDraggingUnitModeSlider = true;
                    if (isRiderTarget)
                    {
                        if (preDragRiderSnapshot != null) riderUndoStack.Push(preDragRiderSnapshot);
                    }
                    else
                    {
                        unitPosUndoStack.Push(preDragUnitPos);
                        unitRotUndoStack.Push(preDragUnitRot);
                    }
                }
                valFloat = newSlider;
                valStr = valFloat.ToString(fmt, CultureInfo.InvariantCulture);
                changed = true;
            }
            else if (newValStr != valStr)
            {
                // The raw text is kept even when it does not parse, so partial input such as "-"
                // stays in the box, while valFloat and the return value stay unchanged.
                valStr = newValStr;
                float parsed;
                if (TryParseFlexibleFloat(valStr, out parsed))
                {
                    valFloat = parsed;
                    changed = true;
                }
            }

            // [Dynamic Step Quick Buttons]
            List<string> specSteps = SQOLStepPresetManager.config.GetList(axisKey);
            // The step list is fetched by axisKey and edited in place, and each edit is saved at
            // once, so rows sharing a key share their buttons.
            for (int k = 0; k < specSteps.Count; k++)
            {
                if (isEditingUnitModeSteps)
                {
                    GUI.backgroundColor = new Color(1f, 0.95f, 0.7f);
                    // In edit mode, each keystroke in a step box rewrites the stored presets.
                    string editedValue = GUILayout.TextField(specSteps[k], GUILayout.Width(42));
                    if (editedValue != specSteps[k])
                    {
                        specSteps[k] = editedValue;
                        SQOLStepPresetManager.SavePresets();
                    }

                    GUI.backgroundColor = new Color(1f, 0.35f, 0.35f);
                    if (GUILayout.Button("X", GUILayout.Width(20)))
                    {
                        specSteps.RemoveAt(k);
                        SQOLStepPresetManager.SavePresets();
                        // Stepping k back makes the loop visit the element that shifted into the
                        // removed slot.
                        k--;
                    }
                    GUI.backgroundColor = Color.white;
                }
                else
                {
                    // A step that parses and is positive gets a leading "+", so "0.5" shows as
                    // "+0.5". Negative steps show red. Steps that do not parse show grey and do
                    // nothing when clicked.
                    string btnLabel = specSteps[k].Trim();
                    float stepVal;
                    bool isParsable = TryParseFlexibleFloat(btnLabel, out stepVal);
                    string shownLabel = btnLabel;
                    if (isParsable)
                    {
                        if (stepVal > 0 && !btnLabel.StartsWith("+")) shownLabel = "+" + btnLabel;
                        GUI.backgroundColor = stepVal >= 0 ? new Color(0.6f, 1f, 0.7f) : new Color(1f, 0.65f, 0.65f);
                    }
                    else
                    {
                        GUI.backgroundColor = Color.gray;
                    }

                    if (GUILayout.Button(shownLabel, GUILayout.Width(44)))
                    {
                        if (isParsable)
                        {
                            RecordUnitModeUndoSnapshot(isRiderTarget, riderTarget);
                            valFloat += stepVal;
                            // Integer rows are rounded after stepping, so a 0.5 step on 2 gives 2
                            // (2.5 rounds to the even 2 under Mathf.Round's banker's rounding).
                            if (fmt == "F0") valFloat = Mathf.Round(valFloat);
                            valStr = valFloat.ToString(fmt, CultureInfo.InvariantCulture);
                            changed = true;
                        }
                    }
                    GUI.backgroundColor = Color.white;
                }
            }

            GUI.backgroundColor = new Color(0.45f, 0.85f, 1f);
            if (GUILayout.Button("+ Add", GUILayout.Width(46)))
            {
                // New steps always start as "1" and can be changed in edit mode.
                specSteps.Add("1");
                SQOLStepPresetManager.SavePresets();
            }
            GUI.backgroundColor = Color.white;

            GUILayout.EndHorizontal();
            return changed;
        }

        /// <summary>
        /// Draws the theme window. The sliders write straight into currentTheme on every change,
        /// but those values are only stored when SAVE THEME is pressed.
        /// </summary>
        private void DrawSettingsWindow(int id)
        {
            GUILayout.Space(5);
            GUILayout.Label("🎨 UI THEME & STYLE CUSTOMIZER");
            GUILayout.Space(5);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Background Opacity:", GUILayout.Width(130));
            // Opacity stays between 0.2 and 1, so the background can never become fully
            // transparent through this slider.
            SQOLThemeManager.currentTheme.backgroundAlpha = GUILayout.HorizontalSlider(SQOLThemeManager.currentTheme.backgroundAlpha, 0.2f, 1.0f);
            GUILayout.EndHorizontal();

            GUILayout.Space(5);
            GUILayout.Label("Font Color (RGB):");
            GUILayout.BeginHorizontal();
            GUILayout.Label("R", GUILayout.Width(15)); SQOLThemeManager.currentTheme.fontRed = GUILayout.HorizontalSlider(SQOLThemeManager.currentTheme.fontRed, 0f, 1.0f);
            GUILayout.Label("G", GUILayout.Width(15)); SQOLThemeManager.currentTheme.fontGreen = GUILayout.HorizontalSlider(SQOLThemeManager.currentTheme.fontGreen, 0f, 1.0f);
            GUILayout.Label("B", GUILayout.Width(15)); SQOLThemeManager.currentTheme.fontBlue = GUILayout.HorizontalSlider(SQOLThemeManager.currentTheme.fontBlue, 0f, 1.0f);
            GUILayout.EndHorizontal();

            GUILayout.Space(10);
            GUILayout.Label("Available Images in 'Themes' folder:");
            bgScrollPos = GUILayout.BeginScrollView(bgScrollPos, GUILayout.Height(80));

            // Cyan marks the current choice: NONE when no image name is set, otherwise the button
            // whose name equals the stored one.
            GUI.backgroundColor = string.IsNullOrEmpty(SQOLThemeManager.currentTheme.customBgImageName) ? Color.cyan : Color.white;
            if (GUILayout.Button("NONE (Default Transparent)", GUILayout.Height(25)))
            {
                SQOLThemeManager.currentTheme.customBgImageName = "";
                // Picking an option reloads the background texture straight away, before the theme
                // is saved.
                LoadCustomBackgroundTexture();
            }
            // availableBgImages only changes when REFRESH FOLDER runs, so files added to the
            // folder appear after that.
            foreach (string imgName in availableBgImages)
            {
                GUI.backgroundColor = SQOLThemeManager.currentTheme.customBgImageName == imgName ? Color.cyan : Color.white;
                if (GUILayout.Button(imgName, GUILayout.Height(25)))
                {
                    SQOLThemeManager.currentTheme.customBgImageName = imgName;
                    LoadCustomBackgroundTexture();
                }
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("🔄 REFRESH FOLDER", GUILayout.Height(25))) RefreshAvailableImages();
            GUI.backgroundColor = new Color(0.4f, 1f, 0.4f);
            if (GUILayout.Button("💾 SAVE THEME", GUILayout.Height(25))) SQOLThemeManager.SaveTheme();
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            GUI.backgroundColor = new Color(1f, 0.8f, 0.4f);
            if (GUILayout.Button("🔄 RESET WINDOW POSITIONS", GUILayout.Height(25)))
            {
                ResetAllWindowPositions();
            }
            GUI.backgroundColor = Color.white;

            // Only the top 25 pixels drag the window; the 10000 width covers the whole title strip
            // at any window width.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }
    }
}
