/*
 * Draws the tool windows and the per-axis numeric rows for a partial BepInEx plugin class using
 * Unity IMGUI, which redraws every control on each GUI event. Each axis row holds its value as a
 * string passed by ref. A sign button, a text field, a slider and user-editable step buttons all
 * rewrite that string, and the new value is then applied once to either the marked group or the
 * single selected prop. Undo is grouped by gesture: a slider drag pushes the state captured on
 * mouse-down, consecutive keystrokes in one field share one step, and each button click pushes its
 * own step. The power-tools window keeps the group, delete and copy marking modes mutually
 * exclusive, and the outfit window lists, renames, saves and deletes saved sets.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using HarmonyLib;
using Shots;
using System.Globalization;

namespace CalviLor
{
    public partial class Main : BaseUnityPlugin
    {
        // =========================================================================
        // GROUP TRANSFORM UI HOOK WITH STEP CONFIG MANAGER
        // =========================================================================
        private void DrawGroupAxisControl(string label, string controlName, string axisKey, ref string valStr, float min, float max, int mode)
        {
            // Row for one group-transform axis. Mode 0 falls back to 1 when the field is
            // unparsable, other modes fall back to 0, and mode 2 works in whole numbers. The ref
            // string is the only stored value, so the caller's field is updated directly and each
            // later control in the row sees the latest text.
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(15));

            float currentVal = (mode == 0) ? 1f : 0f;
            // A failed TryParse sets the out value to 0, so the default is restored afterwards.
            // For example, an empty field in mode 0 gives currentVal 1 and an empty field in mode
            // 1 gives 0.
            if (!TryParseFlexibleFloat(valStr, out currentVal)) currentVal = (mode == 0) ? 1f : 0f;

            // Mode 2 is formatted with no decimals and every other mode with three, so a slider
            // value of 12.6 is written as "13" in mode 2 and "12.600" otherwise.
            string format = (mode == 2) ? "F0" : "F3";

            bool isNegative = currentVal < 0f;
            GUI.backgroundColor = isNegative ? new Color(1f, 0.5f, 0.5f) : new Color(0.5f, 1f, 0.5f);
            // The button shows the current sign and negates the value on click, so "2.500" becomes
            // "-2.500".
            if (GUILayout.Button(isNegative ? "-" : "+", GUILayout.Width(25)))
            {
                // The field is parsed again instead of using currentVal, so an unparsable field
                // does nothing rather than negating the fallback default.
                if (TryParseFlexibleFloat(valStr, out float parsedVal))
                {
                    PushGroupUndoState();
                    // Clearing the typed-field marker makes the next keystroke in any field push
                    // its own undo step instead of merging into this click.
                    activeGroupTypedFieldName = "";
                    parsedVal = -parsedVal;
                    valStr = parsedVal.ToString(format, CultureInfo.InvariantCulture);
                    ApplyGroupTransform();
                }
            }
            GUI.backgroundColor = Color.white;

            // The control name is also the key that the typed-edit branch below compares, to
            // decide whether a keystroke starts a new undo step.
            GUI.SetNextControlName(controlName);
            string typedStr = GUILayout.TextField(valStr, GUILayout.Width(50));

            // The check runs before the slider consumes the mouse-down, so the group state is
            // captured as it was before any drag. It is captured only when no drag is already in
            // progress, so later mouse-downs during a drag do not overwrite it.
            if (Event.current.type == EventType.MouseDown)
            {
                if (!isDraggingGroupSlider)
                {
                    preDragGroupState = CaptureCurrentGroupState();
                }
            }

            // The slider starts from the parsed value, so typing into the field moves the slider
            // on the next redraw.
            float sliderVal = GUILayout.HorizontalSlider(currentVal, min, max, GUILayout.Width(175));
            // Whole-number snapping means a small slider move can land back on the same integer:
            // from 3, a move to 3.4 rounds to 3 and counts as no change.
            if (mode == 2) sliderVal = Mathf.Round(sliderVal);

            bool sliderChanged = false;
            // The 0.001 tolerance keeps float noise from the slider from counting as a move and
            // pushing spurious undo steps.
            if (Mathf.Abs(sliderVal - currentVal) > 0.001f)
            {
                // Only the first changed frame of a drag pushes the pre-drag snapshot, so one
                // whole drag becomes one undo step.
                if (!isDraggingGroupSlider)
                {
                    isDraggingGroupSlider = true;
                    activeGroupTypedFieldName = "";
                    if (preDragGroupState != null) PushGroupUndoState(preDragGroupState);
                }
                valStr = sliderVal.ToString(format, CultureInfo.InvariantCulture);
                sliderChanged = true;
            }
            else if (typedStr != valStr)
            {
                // An undo step is pushed only when typing moves to a different field, so a run of
                // keystrokes in one field undoes as a single step.
                if (activeGroupTypedFieldName != controlName)
                {
                    PushGroupUndoState();
                    activeGroupTypedFieldName = controlName;
                }
                valStr = typedStr;
                // Text that does not parse yet, such as a lone "-", stays in the field but is not
                // applied until it becomes a number.
                if (TryParseFlexibleFloat(valStr, out _)) sliderChanged = true;
            }

            // The step list is the config's own list and is edited in place. Every edit, removal
            // or addition is saved at once.
            List<string> steps = SQOLStepPresetManager.config.GetList(axisKey);
            for (int i = 0; i < steps.Count; i++)
            {
                // In edit mode each step becomes a text field with a delete button, and no value
                // is stepped.
                if (isEditingStepButtons)
                {
                    GUI.backgroundColor = new Color(1f, 0.95f, 0.7f);
                    string typedStep = GUILayout.TextField(steps[i], GUILayout.Width(42));
                    if (typedStep != steps[i])
                    {
                        steps[i] = typedStep;
                        SQOLStepPresetManager.SavePresets();
                    }
                    GUI.backgroundColor = new Color(1f, 0.35f, 0.35f);
                    if (GUILayout.Button("X", GUILayout.Width(20)))
                    {
                        // Decrementing i after the removal keeps the loop on the element that
                        // moved into this slot.
                        steps.RemoveAt(i);
                        SQOLStepPresetManager.SavePresets();
                        i--;
                    }
                    GUI.backgroundColor = Color.white;
                }
                else
                {
                    // Positive steps gain a visible plus sign: "0.5" shows as "+0.5" on green,
                    // "-1" stays as it is on red, and unparsable text such as "abc" shows on gray
                    // and does nothing when clicked.
                    string rawText = steps[i].Trim();
                    bool isValidNum = TryParseFlexibleFloat(rawText, out float stepVal);
                    string displayTxt = rawText;

                    if (isValidNum)
                    {
                        if (stepVal > 0 && !rawText.StartsWith("+")) displayTxt = "+" + rawText;
                        GUI.backgroundColor = (stepVal >= 0) ? new Color(0.6f, 1f, 0.7f) : new Color(1f, 0.65f, 0.65f);
                    }
                    else GUI.backgroundColor = Color.gray;

                    if (GUILayout.Button(displayTxt, GUILayout.Width(44)))
                    {
                        // Steps add to the field's current value, so a field of "2.000" with step
                        // "+0.5" becomes "2.500". The result is not clamped to the slider range,
                        // and in mode 2 F0 rounds it to a whole number.
                        if (isValidNum && TryParseFlexibleFloat(valStr, out float fieldVal))
                        {
                            PushGroupUndoState();
                            activeGroupTypedFieldName = "";
                            float steppedVal = fieldVal + stepVal;
                            valStr = steppedVal.ToString(format, CultureInfo.InvariantCulture);
                            sliderChanged = true;
                        }
                    }
                    GUI.backgroundColor = Color.white;
                }
            }

            GUI.backgroundColor = new Color(0.45f, 0.85f, 1f);
            if (GUILayout.Button("+ Add", GUILayout.Width(46)))
            {
                // New steps start as "1" and can be retyped in edit mode.
                steps.Add("1");
                SQOLStepPresetManager.SavePresets();
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            // The transform is applied once, after every control in the row has had its chance to
            // change valStr.
            if (sliderChanged) ApplyGroupTransform();
        }

        // =========================================================================
        // WINDOW: VISIBILITY
        // =========================================================================
        private void DrawVisibilityWindow(int id)
        {
            GUILayout.Space(5);
            // Toolbar indices 0, 1 and 2 map to Both, Left Only and Right Only. The refresh runs
            // only when the choice actually changes, not on every redraw.
            int newVisibilityMode = GUILayout.Toolbar(visibilityMode, new string[] { "Both", "Left Only", "Right Only" });
            if (newVisibilityMode != visibilityMode)
            {
                visibilityMode = newVisibilityMode;
                ApplyVisibilityAndRefresh();
            }
            // The drag handle is the top 25-pixel strip, and its large width covers the window's
            // full width.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        /// <summary>
        /// Draws the toggles for hover x-ray, weapon x-ray and the three right-click marking modes,
        /// together with their select, clear, save and confirm actions.
        /// </summary>
        private void DrawPowerToolsWindow(int id)
        {
            GUILayout.Space(5);
            GUI.backgroundColor = isHoverXRayEnabled ? Color.cyan : Color.white;
            if (GUILayout.Button(isHoverXRayEnabled ? "HOVER X-RAY (PROPS): ON" : "HOVER X-RAY (PROPS): OFF", GUILayout.Height(28)))
            {
                isHoverXRayEnabled = !isHoverXRayEnabled;
                // Turning hover x-ray off removes any highlight left on the last hovered prop.
                if (!isHoverXRayEnabled && HoverXRayGlobalManager.Instance != null)
                    HoverXRayGlobalManager.Instance.ClearHighlight();
            }

            // Weapon X-Ray toggle
            GUI.backgroundColor = SQOLUnitModeManager.enableWeaponXRay ? new Color(0.45f, 0.95f, 1f) : Color.white;
            if (GUILayout.Button(SQOLUnitModeManager.enableWeaponXRay ? "🔫 WEAPON HOVER X-RAY: ON" : "🔫 WEAPON HOVER X-RAY: OFF", GUILayout.Height(26)))
            {
                SQOLUnitModeManager.enableWeaponXRay = !SQOLUnitModeManager.enableWeaponXRay;
            }

            GUI.backgroundColor = Color.white;

            if (isHoverXRayEnabled)
            {
                GUILayout.Space(5);
                GUILayout.Label("X-RAY FILTER (M-EQUIP):");
                GUILayout.BeginHorizontal();

                // Filter values are -1 for all, then 0, 1 and 2 for both, left and right, the same
                // order as the visibility toolbar. Each filter click also clears the current
                // highlight.
                GUI.backgroundColor = (xrayFilterMode == -1) ? Color.cyan : Color.white;
                if (GUILayout.Button("ALL", GUILayout.Height(25))) { xrayFilterMode = -1; HoverXRayGlobalManager.Instance.ClearHighlight(); }

                int modeBoth = 0;
                GUI.backgroundColor = (xrayFilterMode == modeBoth) ? Color.cyan : Color.white;
                if (GUILayout.Button("BOTH", GUILayout.Height(25))) { xrayFilterMode = modeBoth; HoverXRayGlobalManager.Instance.ClearHighlight(); }

                int modeLeft = 1;
                GUI.backgroundColor = (xrayFilterMode == modeLeft) ? Color.cyan : Color.white;
                if (GUILayout.Button("LEFT", GUILayout.Height(25))) { xrayFilterMode = modeLeft; HoverXRayGlobalManager.Instance.ClearHighlight(); }

                int modeRight = 2;
                GUI.backgroundColor = (xrayFilterMode == modeRight) ? Color.cyan : Color.white;
                if (GUILayout.Button("RIGHT", GUILayout.Height(25))) { xrayFilterMode = modeRight; HoverXRayGlobalManager.Instance.ClearHighlight(); }

                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(10);
            GUI.backgroundColor = isGroupModeEnabled ? new Color(1f, 0.85f, 0.3f) : Color.white;
            if (GUILayout.Button(isGroupModeEnabled ? "🔗 GROUP LINK (Right-Click): ON" : "🔗 GROUP LINK (Right-Click): OFF", GUILayout.Height(30)))
            {
                isGroupModeEnabled = !isGroupModeEnabled;
                // Enabling group mode turns off delete and copy mode and opens the transform
                // panel, so only one marking mode is ever active from these buttons.
                if (isGroupModeEnabled) { isDeleteModeEnabled = false; isMassCopyModeEnabled = false; if (!showTransformUI) showTransformUI = true; }
                // Toggling in either direction drops all marks, the group undo history and the
                // slider values, because those would refer to a selection that no longer exists.
                if (HoverXRayGlobalManager.Instance != null) HoverXRayGlobalManager.Instance.ClearAllMarks();
                groupUndoStack.Clear();
                ResetGroupSlidersToNeutral();
            }

            if (isGroupModeEnabled && HoverXRayGlobalManager.Instance != null)
            {
                int count = HoverXRayGlobalManager.Instance.markedForGroup.Count;
                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(1f, 0.9f, 0.4f);
                // Selecting everything for the group also opens the transform panel, so the
                // selection can be edited at once.
                if (GUILayout.Button("SELECT ALL PROPS", GUILayout.Height(25))) { HoverXRayGlobalManager.Instance.SelectAllForGroup(); if (!showTransformUI) showTransformUI = true; }
                if (count > 0)
                {
                    GUI.backgroundColor = new Color(1f, 0.5f, 0.5f);
                    // Clearing the group also resets undo and sliders, for the same reason as
                    // toggling the mode.
                    if (GUILayout.Button($"CLEAR ({count})", GUILayout.Height(25))) { HoverXRayGlobalManager.Instance.ClearAllMarks(); groupUndoStack.Clear(); ResetGroupSlidersToNeutral(); }
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(5);
            GUI.backgroundColor = isDeleteModeEnabled ? new Color(1f, 0.4f, 0.4f) : Color.white;
            if (GUILayout.Button(isDeleteModeEnabled ? "MASS DELETE (Right-Click): ON" : "MASS DELETE (Right-Click): OFF", GUILayout.Height(30)))
            {
                isDeleteModeEnabled = !isDeleteModeEnabled;
                // Delete mode excludes copy and group mode, and every toggle clears any existing
                // marks.
                if (isDeleteModeEnabled) { isMassCopyModeEnabled = false; isGroupModeEnabled = false; }
                if (HoverXRayGlobalManager.Instance != null) HoverXRayGlobalManager.Instance.ClearAllMarks();
            }

            if (isDeleteModeEnabled && HoverXRayGlobalManager.Instance != null)
            {
                int count = HoverXRayGlobalManager.Instance.markedForDeletion.Count;
                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(1f, 0.55f, 0.55f);
                if (GUILayout.Button("SELECT ALL PROPS", GUILayout.Height(25))) HoverXRayGlobalManager.Instance.SelectAllForDeletion();
                // The clear button appears only when something is marked, and shows the current
                // count.
                if (count > 0)
                {
                    GUI.backgroundColor = new Color(0.8f, 0.8f, 0.8f);
                    if (GUILayout.Button($"CLEAR ({count})", GUILayout.Height(25))) HoverXRayGlobalManager.Instance.ClearAllMarks();
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();
            }

            // =========================================================================
            // OUTFIT SYSTEM USER INTERFACE CONTROLS (MASS COPY MODE & MANAGER)
            // =========================================================================
            GUILayout.Space(5);
            GUI.backgroundColor = isMassCopyModeEnabled ? new Color(0.4f, 1f, 0.4f) : Color.white;
            if (GUILayout.Button(isMassCopyModeEnabled ? "MASS COPY TO SET (Right-Click): ON" : "MASS COPY TO SET (Right-Click): OFF", GUILayout.Height(30)))
            {
                isMassCopyModeEnabled = !isMassCopyModeEnabled;
                // Copy mode excludes delete and group mode, and toggling it clears marks as the
                // other modes do.
                if (isMassCopyModeEnabled) { isDeleteModeEnabled = false; isGroupModeEnabled = false; }
                if (HoverXRayGlobalManager.Instance != null) HoverXRayGlobalManager.Instance.ClearAllMarks();
            }

            // Saving all equipped items as a set is offered whenever anything is equipped, in any
            // mode, and the outfit window is opened to show the result.
            if (currentEquippedWrappers.Count > 0 && HoverXRayGlobalManager.Instance != null)
            {
                GUILayout.Space(4);
                GUI.backgroundColor = new Color(0.35f, 0.85f, 0.55f);
                if (GUILayout.Button($"📦 SAVE ALL EQUIPPED AS SET ({currentEquippedWrappers.Count})", GUILayout.Height(26)))
                {
                    HoverXRayGlobalManager.Instance.ExecuteSaveAllAsCartridge();
                    if (!showOutfitUI) showOutfitUI = true;
                }
            }
            GUI.backgroundColor = Color.white;

            // The final confirm button depends on the active mode. Since the modes exclude each
            // other, the else-if picks at most one, and it appears only when marks exist.
            if (isDeleteModeEnabled && HoverXRayGlobalManager.Instance != null)
            {
                int c = HoverXRayGlobalManager.Instance.markedForDeletion.Count;
                if (c > 0) { GUI.backgroundColor = Color.red; if (GUILayout.Button($"CONFIRM DELETE ({c} ITEMS)", GUILayout.Height(35))) HoverXRayGlobalManager.Instance.ExecuteMassDelete(); GUI.backgroundColor = Color.white; }
            }
            else if (isMassCopyModeEnabled && HoverXRayGlobalManager.Instance != null)
            {
                int c = HoverXRayGlobalManager.Instance.markedForCopy.Count;
                if (c > 0) { GUI.backgroundColor = new Color(0.2f, 0.8f, 0.2f); if (GUILayout.Button($"SAVE SET ({c} ITEMS)", GUILayout.Height(35))) HoverXRayGlobalManager.Instance.ExecuteMassCopy(); GUI.backgroundColor = Color.white; }
            }
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        /// <summary>
        /// Lists saved outfit sets with search, apply, rename, save-to-file and two-step delete.
        /// </summary>
        private void DrawOutfitWindow(int id)
        {
            // A pending warning shows as a banner above the list until its X button clears the
            // message.
            if (!string.IsNullOrEmpty(outfitWarningMessage))
            {
                GUILayout.Space(3);
                GUILayout.BeginHorizontal("box");
                GUIStyle warnStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold, wordWrap = true };
                warnStyle.normal.textColor = new Color(1f, 0.45f, 0.35f);
                GUILayout.Label(outfitWarningMessage, warnStyle);
                GUI.backgroundColor = new Color(1f, 0.45f, 0.45f);
                if (GUILayout.Button("X", GUILayout.Width(22), GUILayout.Height(22)))
                {
                    outfitWarningMessage = "";
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();
            }

            // With no saved sets the window shows a hint and returns early, but it still registers
            // the drag area so the window can be moved.
            if (savedCartridges.Count == 0) { GUILayout.Space(5); GUI.contentColor = Color.gray; GUILayout.Label(" No outfit sets saved yet."); GUI.contentColor = Color.white; GUI.DragWindow(new Rect(0, 0, 10000, 25)); return; }

            GUILayout.Space(5);
            GUILayout.BeginHorizontal();
            GUILayout.Label("🔍", GUILayout.Width(20));
            GUI.SetNextControlName("OutfitSearchField");
            outfitSearchQuery = GUILayout.TextField(outfitSearchQuery, GUILayout.Height(22));
            if (!string.IsNullOrEmpty(outfitSearchQuery))
            {
                GUI.backgroundColor = new Color(1f, 0.5f, 0.5f);
                if (GUILayout.Button("X", GUILayout.Width(24), GUILayout.Height(22)))
                {
                    outfitSearchQuery = "";
                    // Removing keyboard focus lets the cleared field show the empty text, instead
                    // of the focused editor keeping its old contents.
                    GUI.FocusControl(null);
                }
                GUI.backgroundColor = Color.white;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4);

            // Matching is a case-insensitive substring test on the trimmed query, so "cas" matches
            // "Casual". Sets without a name are hidden while searching.
            string activeSearch = outfitSearchQuery.Trim();
            bool isSearching = !string.IsNullOrEmpty(activeSearch);
            int matchCount = 0;

            cartridgeScrollPos = GUILayout.BeginScrollView(cartridgeScrollPos, GUILayout.Height(200));
            for (int i = 0; i < savedCartridges.Count; i++)
            {
                if (isSearching && (string.IsNullOrEmpty(savedCartridges[i].cartridgeName) || savedCartridges[i].cartridgeName.IndexOf(activeSearch, StringComparison.OrdinalIgnoreCase) < 0)) continue;
                matchCount++;

                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(0.4f, 1f, 0.4f);
                // Apply hands this set to the global manager.
                if (GUILayout.Button("APPLY", GUILayout.Width(50), GUILayout.Height(25))) HoverXRayGlobalManager.Instance.ExecuteApplyCartridge(savedCartridges[i]);
                GUI.backgroundColor = Color.white;

                string oldName = savedCartridges[i].cartridgeName;
                savedCartridges[i].cartridgeName = GUILayout.TextField(savedCartridges[i].cartridgeName, GUILayout.Width(130), GUILayout.Height(25));
                // Any rename marks the set as unsaved, which brings back the save button in place
                // of the saved label.
                if (oldName != savedCartridges[i].cartridgeName)
                {
                    savedCartridges[i].isSavedToFile = false;
                }

                // Deleting takes two clicks: X only arms the confirmation, then DEL? deletes the
                // file and the list entry, while NO disarms it.
                if (savedCartridges[i].showDeleteConfirm)
                {
                    GUI.backgroundColor = Color.red;
                    if (GUILayout.Button("DEL?", GUILayout.Width(40), GUILayout.Height(25)))
                    {
                        DeleteCartridgeFile(savedCartridges[i]);
                        // Decrementing i keeps the loop from skipping the set that moves into this
                        // index after the removal.
                        savedCartridges.RemoveAt(i); i--;
                    }
                    else
                    {
                        GUI.backgroundColor = Color.gray;
                        if (GUILayout.Button("NO", GUILayout.Width(35), GUILayout.Height(25)))
                        {
                            savedCartridges[i].showDeleteConfirm = false;
                        }
                    }
                }
                else
                {
                    if (savedCartridges[i].isSavedToFile)
                    {
                        GUI.backgroundColor = new Color(0.2f, 0.8f, 0.2f);
                        GUILayout.Label("[ SAVED ]", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter }, GUILayout.Width(65), GUILayout.Height(25));
                    }
                    else
                    {
                        GUI.backgroundColor = new Color(1f, 0.8f, 0.4f);
                        if (GUILayout.Button("[ S ]", GUILayout.Width(65), GUILayout.Height(25)))
                        {
                            SaveSingleCartridge(savedCartridges[i]);
                        }
                    }
                    GUI.backgroundColor = Color.white;

                    GUI.backgroundColor = new Color(1f, 0.4f, 0.4f);
                    if (GUILayout.Button("X", GUILayout.Width(25), GUILayout.Height(25)))
                    {
                        savedCartridges[i].showDeleteConfirm = true;
                    }
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();
            }

            // The no-match message is drawn inside the scroll view, where the rows would have
            // been.
            if (isSearching && matchCount == 0) { GUILayout.Space(10); GUI.contentColor = Color.yellow; GUILayout.Label($" No outfit set matching \"{activeSearch}\""); GUI.contentColor = Color.white; }
            GUILayout.EndScrollView();

            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        // =========================================================================
        // STANDARD MULTI-DECIMAL & PRESETS MANAGERS (SINGLE PROP)
        // =========================================================================
        private bool TryParseFlexibleFloat(string input, out float result)
        {
            // Accepts both comma and dot as the decimal mark by turning commas into dots before an
            // invariant-culture parse, so "1,5" gives 1.5. The same step makes "1,000" parse as 1.
            // Null, empty or whitespace input returns false with result 0.
            result = 0f;
            if (string.IsNullOrWhiteSpace(input)) return false;
            string sanitized = input.Trim().Replace(',', '.');
            return float.TryParse(sanitized, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Row for one axis of the single selected prop. It follows the group row step for step,
        /// but uses the single-prop undo stack and typed-field marker and applies to the selected
        /// prop.
        /// </summary>
        private void DrawAxisControl(string label, string controlName, string axisKey, ref string valStr, float min, float max, int mode)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(15));

            float currentVal = (mode == 0) ? 1f : 0f;
            // As in the group row, the fallback restores 1 for mode 0 and 0 otherwise when the
            // text does not parse.
            if (!TryParseFlexibleFloat(valStr, out currentVal)) currentVal = (mode == 0) ? 1f : 0f;

            string format = (mode == 2) ? "F0" : "F3";

            bool isNegative = currentVal < 0f;
            GUI.backgroundColor = isNegative ? new Color(1f, 0.5f, 0.5f) : new Color(0.5f, 1f, 0.5f);
            if (GUILayout.Button(isNegative ? "-" : "+", GUILayout.Width(25)))
            {
                // The stored text is parsed again here, so an unparsable field leaves the sign
                // button without effect.
                if (TryParseFlexibleFloat(valStr, out float parsedVal))
                {
                    PushSingleUndoStep();
                    activeTypedFieldName = "";
                    parsedVal = -parsedVal;
                    valStr = parsedVal.ToString(format, CultureInfo.InvariantCulture);
                    ApplyTransformToSelectedProp();
                }
            }
            GUI.backgroundColor = Color.white;

            GUI.SetNextControlName(controlName);
            string typedStr = GUILayout.TextField(valStr, GUILayout.Width(50));

            // The parsed transform snapshot is taken on mouse-down, before the slider can change
            // anything, and only when no drag is under way.
            if (Event.current.type == EventType.MouseDown)
            {
                if (!isDraggingSlider)
                {
                    preDragSnapshot = GetCurrentParsedTransformSnapshot();
                }
            }

            float sliderVal = GUILayout.HorizontalSlider(currentVal, min, max, GUILayout.Width(175));
            if (mode == 2) sliderVal = Mathf.Round(sliderVal);

            bool sliderChanged = false;
            if (Mathf.Abs(sliderVal - currentVal) > 0.001f)
            {
                if (!isDraggingSlider)
                {
                    isDraggingSlider = true;
                    activeTypedFieldName = "";
                    // The pre-drag snapshot is pushed straight onto the stack, and only when a
                    // prop is selected, so a drag with nothing selected adds no undo entry.
                    if (lastSelectedWrapper != null)
                    {
                        singleUndoStack.Push(preDragSnapshot);
                    }
                }
                valStr = sliderVal.ToString(format, CultureInfo.InvariantCulture);
                sliderChanged = true;
            }
            else if (typedStr != valStr)
            {
                // Consecutive keystrokes in the same named field share one undo step, and
                // switching fields starts a new one.
                if (activeTypedFieldName != controlName)
                {
                    PushSingleUndoStep();
                    activeTypedFieldName = controlName;
                }
                valStr = typedStr;
                if (TryParseFlexibleFloat(valStr, out _)) sliderChanged = true;
            }

            // These are the same shared presets used by the group rows. Any axis key that also
            // appears in a group row shows the same buttons there, and each edit is saved at once.
            List<string> steps = SQOLStepPresetManager.config.GetList(axisKey);
            for (int i = 0; i < steps.Count; i++)
            {
                if (isEditingStepButtons)
                {
                    GUI.backgroundColor = new Color(1f, 0.95f, 0.7f);
                    string typedStep = GUILayout.TextField(steps[i], GUILayout.Width(42));
                    if (typedStep != steps[i])
                    {
                        steps[i] = typedStep;
                        SQOLStepPresetManager.SavePresets();
                    }
                    GUI.backgroundColor = new Color(1f, 0.35f, 0.35f);
                    if (GUILayout.Button("X", GUILayout.Width(20)))
                    {
                        // After the removal, i is decremented so the next element, which now sits
                        // at this index, is not skipped.
                        steps.RemoveAt(i);
                        SQOLStepPresetManager.SavePresets();
                        i--;
                    }
                    GUI.backgroundColor = Color.white;
                }
                else
                {
                    string rawText = steps[i].Trim();
                    bool isValidNum = TryParseFlexibleFloat(rawText, out float stepVal);
                    string displayTxt = rawText;

                    if (isValidNum)
                    {
                        // Only parsable steps add to the value. Positive ones get a plus sign for
                        // display, while negative and zero values are shown as typed.
                        if (stepVal > 0 && !rawText.StartsWith("+")) displayTxt = "+" + rawText;
                        GUI.backgroundColor = (stepVal >= 0) ? new Color(0.6f, 1f, 0.7f) : new Color(1f, 0.65f, 0.65f);
                    }
                    else GUI.backgroundColor = Color.gray;

                    if (GUILayout.Button(displayTxt, GUILayout.Width(44)))
                    {
                        // The step is added to the current text value. A field of "-1.000" with
                        // step "+0.25" gives "-0.750", and the result is not clamped to the slider
                        // range.
                        if (isValidNum && TryParseFlexibleFloat(valStr, out float fieldVal))
                        {
                            PushSingleUndoStep();
                            activeTypedFieldName = "";
                            float steppedVal = fieldVal + stepVal;
                            valStr = steppedVal.ToString(format, CultureInfo.InvariantCulture);
                            sliderChanged = true;
                        }
                    }
                    GUI.backgroundColor = Color.white;
                }
            }

            GUI.backgroundColor = new Color(0.45f, 0.85f, 1f);
            if (GUILayout.Button("+ Add", GUILayout.Width(46)))
            {
                steps.Add("1");
                SQOLStepPresetManager.SavePresets();
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            // A single apply runs after the row is drawn, covering slider, typed and step changes;
            // sign flips have already applied themselves.
            if (sliderChanged) ApplyTransformToSelectedProp();
        }
    }
}
