/*
 * Draws the IMGUI contents of the unit-mode editor window: a row of five tab buttons, the body of
 * the chosen tab (unit base picker, riders, main unit position, body part locks, saved unit sets),
 * then a save/reset bar and a status line. Editable state lives in static fields on
 * SQOLUnitModeManager and in instance fields of this partial Main class, and the same method runs
 * for every IMGUI event, so each pass must emit the same controls in the same order. Most edits
 * follow one order: change the state, refresh the 3D preview through a SQOLUnitModeManager call,
 * then call AutoSaveActiveUnitMode. Ghost previews and rider highlights are updated only on
 * Repaint, from hover positions recorded earlier in the same pass. Native unit bases are read from
 * the UnitEditorManager through reflection.
 */
using System;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.UnitPosing;

namespace CalviLor
{
    public partial class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Window callback in the form GUI.Window expects; id is not read. Unity calls it once per
        /// IMGUI event (Layout, Repaint, mouse and key events), so a button click is handled in the
        /// pass where its event arrives, while the Layout and Repaint passes only rebuild the same
        /// controls.
        /// </summary>
        private void DrawUnitModeWindow(int id)
        {
            // rawType keeps the original event type even after a control has called Use(), so the
            // slider-drag flag is cleared on any mouse release in this window, including one a
            // button has consumed.
            if (Event.current.rawType == EventType.MouseUp) isDraggingUnitModeSlider = false;
            GUILayout.Space(4);

            // Falls back to a scene search when nothing is cached. mgr can still be null; the base
            // tab checks it before using reflection, while the other tabs pass it on to the
            // SQOLUnitModeManager calls unchanged.
            UnitEditorManager mgr = cachedEditorManager ?? UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
            
            // All five tab buttons clear the picker ghost preview and the equipped rider
            // highlight, so a 3D preview from the tab being left does not stay on screen. The
            // riders, position and lock tabs also run a setup call when they are entered.
            GUILayout.BeginHorizontal();
            // GUI.backgroundColor is global IMGUI state that tints every control drawn after it,
            // so it is set before each tab button to mark the active tab and put back to white at
            // the end of the row.
            GUI.backgroundColor = unitModeTab == 0 ? new Color(0.45f, 0.9f, 1f) : Color.white;
            if (GUILayout.Button("🧬 BASE", GUILayout.Height(25))) { unitModeTab = 0; SQOLUnitModeManager.ClearPickerGhostPreview(); SQOLUnitModeManager.ClearEquippedRiderHighlight(); }
            GUI.backgroundColor = unitModeTab == 1 ? new Color(0.55f, 1f, 0.55f) : Color.white;
            // The caption is rebuilt on every pass, so the count follows activeRiders as riders
            // are added or removed.
            if (GUILayout.Button($"🐎 RIDERS ({SQOLUnitModeManager.activeRiders.Count})", GUILayout.Height(25))) { unitModeTab = 1; SQOLUnitModeManager.ClearPickerGhostPreview(); SQOLUnitModeManager.ClearEquippedRiderHighlight(); SyncSelectedRiderFields(); }
            GUI.backgroundColor = unitModeTab == 2 ? new Color(0.7f, 0.85f, 1f) : Color.white;
            if (GUILayout.Button("📍 UNIT POS", GUILayout.Height(25))) { unitModeTab = 2; SQOLUnitModeManager.ClearPickerGhostPreview(); SQOLUnitModeManager.ClearEquippedRiderHighlight(); SyncUnitPosFields(); }
            GUI.backgroundColor = unitModeTab == 3 ? new Color(1f, 0.8f, 0.35f) : Color.white;
            // EnsureDefaultPartLocks also runs on every draw of this tab at the top of its body,
            // so the lock list is filled even when the tab was already selected before a reload.
            if (GUILayout.Button("🛡️ LOCK", GUILayout.Height(25))) { unitModeTab = 3; SQOLUnitModeManager.ClearPickerGhostPreview(); SQOLUnitModeManager.ClearEquippedRiderHighlight(); SQOLUnitModeManager.EnsureDefaultPartLocks(); }
            GUI.backgroundColor = unitModeTab == 4 ? new Color(0.95f, 0.65f, 1f) : Color.white;
            // The count in the caption is the full length of savedPresets, including entries that
            // the search filter of that tab hides.
            if (GUILayout.Button($"💾 SETS ({SQOLUnitModeManager.savedPresets.Count})", GUILayout.Height(25))) { unitModeTab = 4; SQOLUnitModeManager.ClearPickerGhostPreview(); SQOLUnitModeManager.ClearEquippedRiderHighlight(); }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            GUILayout.Space(4);

            // Base picker tab: lists the editor's native unit bases first, then extra bases from
            // GetCachedExtraUnitBases, and shows a ghost of the hovered base on the unit.
            if (unitModeTab == 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Select a Unit Base:");
                // Cyan means x-ray is on. The flag is passed into UpdatePickerGhostPreview on
                // Repaint further down.
                GUI.backgroundColor = SQOLUnitModeManager.enableBaseXRay ? Color.cyan : Color.gray;
                if (GUILayout.Button(SQOLUnitModeManager.enableBaseXRay ? "👁 BASE X-RAY: ON" : "👁 BASE X-RAY: OFF", GUILayout.Width(130), GUILayout.Height(21)))
                {
                    SQOLUnitModeManager.enableBaseXRay = !SQOLUnitModeManager.enableBaseXRay;
                    // Turning x-ray off clears any ghost at once. Turning it on shows nothing
                    // until the next Repaint, when a hovered row rebuilds the ghost.
                    if (!SQOLUnitModeManager.enableBaseXRay) SQOLUnitModeManager.ClearPickerGhostPreview();
                    SQOLUnitModeManager.ClearEquippedRiderHighlight();
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Label("🔍", GUILayout.Width(20));
                // Naming the control gives the search field a focus id. Pressing X clears the
                // query and then calls FocusControl(null), because a focused IMGUI text field
                // keeps showing its own edit buffer and would not show the emptied string until it
                // loses focus.
                GUI.SetNextControlName("UnitBaseSearchField");
                unitBaseSearchQuery = GUILayout.TextField(unitBaseSearchQuery, GUILayout.Height(22));
                if (!string.IsNullOrEmpty(unitBaseSearchQuery))
                {
                    GUI.backgroundColor = new Color(1f, 0.5f, 0.5f);
                    if (GUILayout.Button("X", GUILayout.Width(24), GUILayout.Height(22)))
                    {
                        unitBaseSearchQuery = "";
                        GUI.FocusControl(null);
                    }
                    GUI.backgroundColor = Color.white;
                }
                GUILayout.EndHorizontal();

                GUILayout.Space(4);
                // The scroll view has a fixed 390 px height. Buttons drawn inside it report rects
                // in scrolled content coordinates.
                unitBaseScroll = GUILayout.BeginScrollView(unitBaseScroll, GUILayout.Height(390));
                
                // At most one hovered row is kept for this pass. It is turned into a ghost only
                // after the scroll view closes and only on Repaint.
                CachedUnitPickerEntry selectedPickerEntryThisFrame = null;
                // Read inside the scroll view, so it is in the same content coordinates as the
                // button rects returned by GetLastRect in the loops below.
                Vector2 mousePos = Event.current.mousePosition;

                if (mgr != null)
                {
                    // Both fields are looked up by name with public and non-public flags. GetField
                    // returns null when a name is not found; that case gives a null array or an
                    // index of -1, and with -1 no native row is marked active.
                    FieldInfo fieldUnitBases = typeof(UnitEditorManager).GetField("UnitBases", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    FieldInfo fieldCurrentUnitBase = typeof(UnitEditorManager).GetField("currentUnitBase", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    
                    Array basesArray = fieldUnitBases?.GetValue(mgr) as Array;
                    // The field value is unboxed as an int, which is the index SwitchUnitBase
                    // takes below.
                    int currentBaseIdxLive = fieldCurrentUnitBase != null ? (int)fieldCurrentUnitBase.GetValue(mgr) : -1;

                    // Filtering is a case-insensitive substring match on the trimmed query. For
                    // example, the query " wolf " becomes "wolf" and matches a base named "Dire
                    // Wolf Base".
                    string searchKey = unitBaseSearchQuery.Trim();
                    bool isFiltering = !string.IsNullOrEmpty(searchKey);
                    int totalBasesFound = 0;

                    // 1. DISPLAY NATIVE EDITOR BASES
                    if (basesArray != null)
                    {
                        // Null slots are skipped and are not counted in the row numbers.
                        for (int i = 0; i < basesArray.Length; i++)
                        {
                            object b = basesArray.GetValue(i);
                            if (b == null) continue;

                            FieldInfo fieldDisplayName = b.GetType().GetField("BaseDisplayName", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                            FieldInfo fieldUnitBaseBlueprint = b.GetType().GetField("UnitBaseBlueprint", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                            
                            UnitBlueprint bp = fieldUnitBaseBlueprint?.GetValue(b) as UnitBlueprint;
                            // Name fallback order: BaseDisplayName, then the blueprint's UnitBase
                            // object name, then the blueprint's own name, then a 1-based
                            // placeholder. For example, index 2 with no usable name shows "Base
                            // #3".
                            string fallbackName = fieldDisplayName?.GetValue(b) as string ?? "";
                            if (string.IsNullOrWhiteSpace(fallbackName))
                            {
                                if (bp != null && bp.UnitBase != null && !string.IsNullOrWhiteSpace(bp.UnitBase.name)) fallbackName = bp.UnitBase.name;
                                else if (bp != null && !string.IsNullOrWhiteSpace(bp.name)) fallbackName = bp.name;
                                else fallbackName = "Base #" + (i + 1);
                            }

                            // The counter goes up before the filter check, so row numbers keep
                            // their place in the full list. If five bases exist and a search hides
                            // the first four, the one left still reads "5.".
                            totalBasesFound++;

                            if (isFiltering && fallbackName.IndexOf(searchKey, StringComparison.OrdinalIgnoreCase) < 0) continue;

                            // A native row is active only when no custom prefab override is set
                            // and its index equals the manager's live index. Choosing an extra
                            // base also switches to index 0, but it sets the override, so native
                            // row 0 does not show as active.
                            bool isActive = (SQOLUnitModeManager.customUnitBasePrefab == null && i == currentBaseIdxLive);
                            GUI.backgroundColor = isActive ? new Color(0.4f, 1f, 0.5f) : Color.white;
                            
                            // The ✓ prefix, [ACTIVE] suffix and green tint mark the base the
                            // editor is using now.
                            string displayLabel = isActive ? $"✓ {totalBasesFound}. {fallbackName} [ACTIVE]" : $"{totalBasesFound}. {fallbackName}";
                            
                            // Clicking a native row clears previews and empties the custom
                            // override fields before the switch. This way the active check above,
                            // and anything else reading customUnitBasePrefab during or after
                            // SwitchUnitBase(i), sees no override left over from an extra base.
                            // CaptureAndRestoreDefaultBases runs between these steps and the
                            // switch.
                            if (GUILayout.Button(displayLabel, GUILayout.Height(26)))
                            {
                                // 1. Clear dynamic custom state + ghosts
                                SQOLUnitModeManager.ClearPickerGhostPreview();
                                // The highlight is cleared together with the ghost so that neither
                                // 3D preview refers to the base being replaced.
                                SQOLUnitModeManager.ClearEquippedRiderHighlight();
                                SQOLUnitModeManager.customUnitBasePrefab = null;
                                SQOLUnitModeManager.customUnitBaseName = "";

                                // 2. RESTORE ORIGINAL GAME BASES
                                Patch_UnitEditorManager_Start.CaptureAndRestoreDefaultBases(mgr);

                                // 3. Switch to the selected native base
                                mgr.SwitchUnitBase(i);
                            }

                            // GetLastRect gives this button's rect. Only a row with a blueprint
                            // that is not already active can produce a ghost; hovering the active
                            // base shows nothing.
                            if (GUILayoutUtility.GetLastRect().Contains(mousePos) && bp != null && !isActive)
                            {
                                selectedPickerEntryThisFrame = new CachedUnitPickerEntry {
                                    guid = "base_" + i.ToString(), name = fallbackName, blueprint = bp
                                };
                            }
                        }
                    }

                    // 2. DISPLAY EXTRA GLOBAL BASES
                    var extraBases = SQOLUnitModeManager.GetCachedExtraUnitBases(mgr);
                    // Extra bases follow the native ones, and their numbers continue from
                    // totalBasesFound. For example, with six native bases the first extra row
                    // reads "7.". Entries without a blueprint are skipped and not counted.
                    for (int e = 0; e < extraBases.Count; e++)
                    {
                        // Entries come from the cache call above, which receives the current
                        // manager.
                        var entry = extraBases[e];
                        if (entry == null || entry.blueprint == null) continue;
                        
                        totalBasesFound++;
                        if (isFiltering && entry.name.IndexOf(searchKey, StringComparison.OrdinalIgnoreCase) < 0) continue;

                        GameObject prefabGo = entry.blueprint.UnitBase;
                        // Active when the stored override is this entry's UnitBase prefab.
                        // UnityEngine.Object equality compares object identity here.
                        bool isActive = (SQOLUnitModeManager.customUnitBasePrefab != null && SQOLUnitModeManager.customUnitBasePrefab == prefabGo);
                        
                        // Extra bases get a pale blue tint when not active, while native rows stay
                        // white, so the two groups can be told apart.
                        GUI.backgroundColor = isActive ? new Color(0.4f, 1f, 0.5f) : new Color(0.88f, 0.95f, 1f);
                        
                        string displayLabel = isActive ? $"✓ {totalBasesFound}. {entry.name} [ACTIVE]" : $"{totalBasesFound}. {entry.name}";
                        
                        // An extra base is applied by storing its prefab and name as the override
                        // and switching the manager to index 0. Unlike the native path, no restore
                        // of default bases is called here.
                        if (GUILayout.Button(displayLabel, GUILayout.Height(25)))
                        {
                            SQOLUnitModeManager.ClearPickerGhostPreview();
                            SQOLUnitModeManager.ClearEquippedRiderHighlight();
                            SQOLUnitModeManager.customUnitBasePrefab = prefabGo;
                            SQOLUnitModeManager.customUnitBaseName = entry.name;
                            mgr.SwitchUnitBase(0);
                        }
                        // The guid prefix "base_extra_" keeps these keys apart from native "base_"
                        // keys. For example, native index 3 and extra index 3 become "base_3" and
                        // "base_extra_3".
                        if (GUILayoutUtility.GetLastRect().Contains(mousePos) && !isActive)
                        {
                            selectedPickerEntryThisFrame = new CachedUnitPickerEntry {
                                guid = "base_extra_" + e.ToString(), name = entry.name, blueprint = entry.blueprint
                            };
                        }
                    }
                    // Puts the tint back after the last row so controls drawn later are not
                    // colored.
                    GUI.backgroundColor = Color.white;
                }

                // Closing the scroll view is outside the mgr check, so the Begin/End calls stay
                // balanced when the manager is missing.
                GUILayout.EndScrollView();
                
                // After EndScrollView, GetLastRect returns the rect of the whole scroll view in
                // window coordinates, and the mouse position is in window coordinates again. Rows
                // scrolled out of view can still have content rects that contain the earlier mouse
                // position, so the hover is used only when the pointer is inside the visible
                // scroll area.
                Rect unitScrollRect = GUILayoutUtility.GetLastRect();
                bool unitHovered = unitScrollRect.Contains(Event.current.mousePosition);
                // Only Repaint is used: during Layout, GetLastRect does not return real rects, and
                // updating once per frame keeps the ghost from being rebuilt on every input event.
                // Passing null removes the ghost when nothing valid is hovered.
                if (Event.current.type == EventType.Repaint)
                {
                    SQOLUnitModeManager.UpdatePickerGhostPreview(mgr, unitHovered ? selectedPickerEntryThisFrame : null, SQOLUnitModeManager.enableBaseXRay);
                }
            }

            else if (unitModeTab == 1)
            {
                // Rider tab header: the picker toggle, the rider x-ray toggle and, when riders
                // exist, a clear-all button.
                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(0.45f, 1f, 0.55f);
                // Opening the picker first tries to import native riders. When that import reports
                // true, selection jumps to the first rider and the previews are refreshed.
                // GetCachedUnitPickerList(false) is then called and its result dropped; the picker
                // body calls it again with false on each draw, and the 🔄 button passes true.
                // Closing the picker clears both 3D previews.
                if (GUILayout.Button(showRiderPicker ? "✖ CLOSE PICKER" : "➕ ADD RIDER", GUILayout.Height(24))) 
                { 
                    showRiderPicker = !showRiderPicker; 
                    if (showRiderPicker) 
                    {
                        if (SQOLUnitModeManager.ImportNativeRidersIntoEditor(mgr))
                        {
                            selectedRiderIndex = 0;
                            SyncSelectedRiderFields();
                            SQOLUnitModeManager.RefreshUCRiderPreviews(mgr);
                        }
                        SQOLUnitModeManager.GetCachedUnitPickerList(false); 
                    }
                    else
                    {
                        SQOLUnitModeManager.ClearPickerGhostPreview();
                        SQOLUnitModeManager.ClearEquippedRiderHighlight();
                    }
                }
                // A separate x-ray flag from the base tab, with the same rule: turning it off
                // clears the ghost and any highlight.
                GUI.backgroundColor = SQOLUnitModeManager.enableRiderXRay ? Color.cyan : Color.gray;
                if (GUILayout.Button(SQOLUnitModeManager.enableRiderXRay ? "👁 X-RAY: ON" : "👁 X-RAY: OFF", GUILayout.Width(95), GUILayout.Height(24)))
                {
                    SQOLUnitModeManager.enableRiderXRay = !SQOLUnitModeManager.enableRiderXRay;
                    if (!SQOLUnitModeManager.enableRiderXRay) SQOLUnitModeManager.ClearPickerGhostPreview();
                    SQOLUnitModeManager.ClearEquippedRiderHighlight();
                }
                // Clear empties the rider list and the undo stack, resets the selection to 0, then
                // runs the same sequence used after other list changes in this tab: duplicate
                // check, preview refresh, autosave.
                if (SQOLUnitModeManager.activeRiders.Count > 0)
                {
                    GUI.backgroundColor = new Color(1f, 0.5f, 0.5f);
                    if (GUILayout.Button("🗑 CLEAR", GUILayout.Width(72), GUILayout.Height(24))) 
                    { 
                        SQOLUnitModeManager.activeRiders.Clear(); 
                        // Undo snapshots are written back onto whichever rider is selected when
                        // popped, so the stack is emptied whenever the list or the selection
                        // changes in this file.
                        riderUndoStack.Clear();
                        selectedRiderIndex = 0; 
                        SyncSelectedRiderFields(); 
                        SQOLUnitModeManager.EnsureNoNativeDuplicateRiderInUC(mgr);
                        SQOLUnitModeManager.RefreshUCRiderPreviews(mgr);
                        AutoSaveActiveUnitMode(mgr);
                    }
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                if (SQOLUnitModeManager.activeRiders.Count > 0)
                {
                    GUILayout.Space(2);
                    GUILayout.BeginHorizontal();
                    GUI.backgroundColor = new Color(1f, 0.65f, 0.55f);
                    // Bulk buttons set killWithMain on every rider and autosave. They push no undo
                    // snapshot and do not set isUnitModeEdited.
                    if (GUILayout.Button("☠️ ALL DIE W/ MAIN", GUILayout.Height(21)))
                    {
                        for (int s = 0; s < SQOLUnitModeManager.activeRiders.Count; s++) SQOLUnitModeManager.activeRiders[s].killWithMain = true;
                        AutoSaveActiveUnitMode(mgr);
                    }
                    GUI.backgroundColor = new Color(0.55f, 0.95f, 1f);
                    if (GUILayout.Button("⚔️ ALL SURVIVE & FIGHT", GUILayout.Height(21)))
                    {
                        for (int s = 0; s < SQOLUnitModeManager.activeRiders.Count; s++) SQOLUnitModeManager.activeRiders[s].killWithMain = false;
                        AutoSaveActiveUnitMode(mgr);
                    }
                    GUI.backgroundColor = Color.white;
                    GUILayout.EndHorizontal();
                }

                // Picker list: a search box, a refresh button, and one "+" button per cached unit,
                // with a ghost of the hovered unit.
                if (showRiderPicker)
                {
                    GUILayout.Space(3);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("🔍", GUILayout.Width(20));
                    GUI.SetNextControlName("RiderPickerSearchField");
                    riderPickerSearchQuery = GUILayout.TextField(riderPickerSearchQuery, GUILayout.Height(22));
                    // The X button appears only when the query is non-empty. It empties the query
                    // and drops keyboard focus so the field shows the cleared text.
                    if (!string.IsNullOrEmpty(riderPickerSearchQuery))
                    {
                        GUI.backgroundColor = new Color(1f, 0.5f, 0.5f);
                        if (GUILayout.Button("X", GUILayout.Width(24), GUILayout.Height(22)))
                        {
                            riderPickerSearchQuery = "";
                            GUI.FocusControl(null);
                        }
                    }
                    GUI.backgroundColor = new Color(0.45f, 0.85f, 1f);
                    // The only call here that passes true. Every other call in this file passes
                    // false.
                    if (GUILayout.Button("🔄", GUILayout.Width(28), GUILayout.Height(22)))
                    {
                        SQOLUnitModeManager.GetCachedUnitPickerList(true);
                    }
                    GUI.backgroundColor = Color.white;
                    GUILayout.EndHorizontal();
                    // The scroll view has a fixed 140 px height.
                    riderPickerScroll = GUILayout.BeginScrollView(riderPickerScroll, GUILayout.Height(140));
                    List<CachedUnitPickerEntry> cachedUnits = SQOLUnitModeManager.GetCachedUnitPickerList(false);
                    string searchKey = riderPickerSearchQuery.Trim();
                    bool isFiltering = !string.IsNullOrEmpty(searchKey);
                    // shownCount counts rows that pass the filter. It also caps the list when no
                    // filter is set.
                    int shownCount = 0;
                    
                    CachedUnitPickerEntry selectedPickerEntryThisFrame = null;
                    Vector2 mousePos = Event.current.mousePosition;

                    // Null entries or entries without a blueprint are skipped before counting.
                    // Without a query, the loop stops after 100 shown rows; with a query, every
                    // match is drawn. For example, 250 units and an empty query give 100 buttons,
                    // while the query "archer" shows all archers.
                    for (int i = 0; i < cachedUnits.Count; i++)
                    {
                        CachedUnitPickerEntry entry = cachedUnits[i];
                        if (entry == null || entry.blueprint == null) continue;
                        if (isFiltering && entry.name.IndexOf(searchKey, StringComparison.OrdinalIgnoreCase) < 0) continue;

                        shownCount++;
                        if (shownCount > 100 && !isFiltering) break;
                        
                        // A new rider is appended with defaults: attached to "Torso", zero offsets
                        // and rotation, mountType 0, legs locked, dies with the main unit,
                        // locked-mount mode. It becomes the selection, and the picker closes.
                        if (GUILayout.Button("+ " + entry.name, GUILayout.Height(22)))
                        {
                            SQOLUnitModeManager.ClearPickerGhostPreview();
                            SQOLUnitModeManager.ClearEquippedRiderHighlight();
                            SQOLUnitModeManager.activeRiders.Add(new RiderSlotConfig
                            {
                                riderGuid = entry.guid, riderName = entry.name, attachBone = "Torso",
                                posX = 0f, posY = 0f, posZ = 0f, rotX = 0f, rotY = 0f, rotZ = 0f,
                                mountType = 0, lockedLegs = true, killWithMain = true,
                                freeWalkMode = false
                            });
                            // Marks the unit mode as edited, as the shared rider-change path at
                            // the end of the rider editor also does.
                            SQOLUnitModeManager.isUnitModeEdited = true;
                            // The new rider is last in the list, so its index is Count - 1.
                            selectedRiderIndex = SQOLUnitModeManager.activeRiders.Count - 1;
                            riderUndoStack.Clear();
                            SyncSelectedRiderFields(); showRiderPicker = false; 
                            // Runs after the list grows, as it does after clear and delete, before
                            // previews refresh and autosave.
                            SQOLUnitModeManager.EnsureNoNativeDuplicateRiderInUC(mgr);
                            SQOLUnitModeManager.RefreshUCRiderPreviews(mgr);
                            AutoSaveActiveUnitMode(mgr);
                        }
                        // Unlike the base picker, every hovered entry becomes the ghost candidate.
                        if (GUILayoutUtility.GetLastRect().Contains(mousePos)) {
                            selectedPickerEntryThisFrame = entry;
                        }
                    }
                    GUILayout.EndScrollView();
                    
                    Rect unitScrollRect = GUILayoutUtility.GetLastRect();
                    bool unitHovered = unitScrollRect.Contains(Event.current.mousePosition);
                    // The ghost uses the rider x-ray flag. On other events the ghost keeps its
                    // last state until the next Repaint.
                    if (Event.current.type == EventType.Repaint && showRiderPicker)
                    {
                        SQOLUnitModeManager.UpdatePickerGhostPreview(mgr, unitHovered ? selectedPickerEntryThisFrame : null, SQOLUnitModeManager.enableRiderXRay);
                    }
                }

                // The reorder hint and the Keep Seat Coords toggle appear only with two or more
                // riders, since reordering needs at least two. The toggle value is passed to every
                // MoveRiderSlot call below.
                if (SQOLUnitModeManager.activeRiders.Count > 1)
                {
                    GUILayout.BeginHorizontal();
                    GUIStyle dragHintStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Italic };
                    dragHintStyle.normal.textColor = new Color(0.65f, 0.92f, 1f);
                    GUILayout.Label("↕ Drag ⋮⋮ or ▲▼ to swap rider order (#1 = Pilot Seat)", dragHintStyle);
                    keepSeatCoordsOnSwap = GUILayout.Toggle(keepSeatCoordsOnSwap, " Keep Seat Coords", GUILayout.Width(122));
                    GUILayout.EndHorizontal();
                }

                GUILayout.Space(2);
                // The list area shrinks from 105 to 82 px while the picker is open, so both fit in
                // the window.
                riderListScroll = GUILayout.BeginScrollView(riderListScroll, GUILayout.Height(showRiderPicker ? 82 : 105));
                // With no riders, any drag state left over is cleared so that later drag code
                // never uses indices of rows that are gone.
                if (SQOLUnitModeManager.activeRiders.Count == 0) 
                {
                    draggingRiderIndex = -1;
                    dragTargetRiderIndex = -1;
                    hasStartedRiderDrag = false;
                    
                    // When the current unit already has riders of its own, an import button is
                    // offered instead of the empty-list hint.
                    List<UnitBlueprint> nativeRiders = SQOLUnitModeManager.GetNativeEditorRiders(mgr);
                    if (nativeRiders.Count > 0)
                    {
                        GUIStyle importHintStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Italic };
                        importHintStyle.normal.textColor = new Color(0.65f, 0.95f, 1f);
                        GUILayout.Label($" Unit already has {nativeRiders.Count} native rider(s) (untouched by SQOL).", importHintStyle);

                        GUI.backgroundColor = new Color(0.45f, 0.9f, 1f);
                        if (GUILayout.Button($"📥 IMPORT NATIVE RIDER(S) TO EDIT ({nativeRiders.Count})", GUILayout.Height(23)))
                        {
                            // A successful import selects the first rider, empties the undo stack,
                            // refreshes previews and autosaves. The import done when the picker
                            // opens does not autosave or clear the undo stack.
                            if (SQOLUnitModeManager.ImportNativeRidersIntoEditor(mgr))
                            {
                                selectedRiderIndex = 0;
                                riderUndoStack.Clear();
                                SyncSelectedRiderFields();
                                SQOLUnitModeManager.RefreshUCRiderPreviews(mgr);
                                AutoSaveActiveUnitMode(mgr);
                            }
                        }
                        GUI.backgroundColor = Color.white;
                    }
                    else
                    {
                        GUI.contentColor = Color.gray;
                        GUILayout.Label(" No riders attached. Click '+ ADD RIDER' above.");
                        GUI.contentColor = Color.white;
                    }
                }
                else
                {
                    while (riderRowRects.Count < SQOLUnitModeManager.activeRiders.Count) riderRowRects.Add(Rect.zero);
                    while (riderRowRects.Count > SQOLUnitModeManager.activeRiders.Count) riderRowRects.RemoveAt(riderRowRects.Count - 1);
                    // The two loops above resize riderRowRects to the rider count, so index i is
                    // valid for every row drawn in this loop. hoveredRiderRowIndex stays -1 unless
                    // a row is under the pointer and the pointer is inside the window on screen.
                    int hoveredRiderRowIndex = -1;
                    for (int i = 0; i < SQOLUnitModeManager.activeRiders.Count; i++)
                    {
                        RiderSlotConfig r = SQOLUnitModeManager.activeRiders[i];
                        bool isSelected = i == selectedRiderIndex;
                        // A row counts as dragged only after the movement threshold has been
                        // passed. A pressed but unmoved row keeps its normal tint.
                        bool isBeingDragged = hasStartedRiderDrag && draggingRiderIndex == i;
                        
                        // While a drag is active, a marker box is drawn above the target row,
                        // using the 1-based slot number. No marker is shown when the target is
                        // still the source row.
                        if (hasStartedRiderDrag && dragTargetRiderIndex == i && draggingRiderIndex != i)
                        {
                            GUIStyle slotMarkerStyle = new GUIStyle(GUI.skin.box) { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                            slotMarkerStyle.normal.textColor = Color.cyan;
                            GUI.backgroundColor = new Color(0.2f, 0.95f, 1f);
                            GUILayout.Box($"▼ DROP HERE -> SLOT #{i + 1} ▼", slotMarkerStyle, GUILayout.Height(18), GUILayout.ExpandWidth(true));
                            GUI.backgroundColor = Color.white;
                        }

                        GUILayout.BeginHorizontal();
                        GUI.backgroundColor = isBeingDragged ? new Color(1f, 0.85f, 0.25f) : new Color(0.72f, 0.82f, 0.92f);
                        // The ⋮⋮ handle and the name button together form the row's hit area for
                        // drags, built from their two rects below.
                        GUILayout.Box("⋮⋮", GUILayout.Width(22), GUILayout.Height(23));
                        Rect dragHandleRect = GUILayoutUtility.GetLastRect();
                        GUI.backgroundColor = isBeingDragged ? new Color(1f, 0.85f, 0.25f) : (isSelected ? Color.cyan : Color.white);

                        // Delay and fall speed appear in the row only above 0.05, with one
                        // decimal. For example, dropDelay 2.34 gives "@2.3s", and parachuteSpeed
                        // 1.5 gives "/🪂1.5".
                        string dropDelayInfo = r.dropDelay > 0.05f ? $"@{r.dropDelay:F1}s" : "";
                        string falloffInfo = r.parachuteSpeed > 0.05f ? $"/🪂{r.parachuteSpeed:F1}" : "";

                        string modeStr = r.freeWalkMode ? (r.dropOnBattleStart ? "Walk:Drop" + dropDelayInfo + falloffInfo : (r.posY > 0.15f ? "Walk:Hover" : "Walk")) : "Lock:" + (string.IsNullOrEmpty(r.attachBone) ? "Torso" : r.attachBone) + dropDelayInfo + falloffInfo;
                        string dieStr = r.killWithMain ? "Die" : "Fight";
                        if (GUILayout.Button($"{i + 1}. {r.riderName} [{modeStr} | {dieStr}]", GUILayout.Height(23)))
                        {
                            // The button fires on mouse release. When that release ends a drag,
                            // hasStartedRiderDrag is still true at this point (it is reset after
                            // the loop), so dropping a row does not also select it.
                            if (!hasStartedRiderDrag) 
                            {
                                selectedRiderIndex = i;
                                riderUndoStack.Clear();
                                SyncSelectedRiderFields();
                            }
                        }
                        Rect labelRect = GUILayoutUtility.GetLastRect();

                        // The arrows are drawn on every row so columns line up. At the ends they
                        // are gray, and the index check after the click makes them do nothing.
                        if (SQOLUnitModeManager.activeRiders.Count > 1)
                        {
                            GUI.backgroundColor = i > 0 ? new Color(0.75f, 0.95f, 1f) : Color.gray;
                            if (GUILayout.Button("▲", GUILayout.Width(21), GUILayout.Height(23)) && i > 0)
                            {
                                // After a move the list order no longer matches the rows drawn so
                                // far. The open horizontal group is closed and the loop stops for
                                // this event; the next event draws the new order. EndScrollView
                                // still runs after the loop.
                                MoveRiderSlot(mgr, i, i - 1, keepSeatCoordsOnSwap);
                                GUI.backgroundColor = Color.white;
                                GUILayout.EndHorizontal();
                                break;
                            }

                            GUI.backgroundColor = i < SQOLUnitModeManager.activeRiders.Count - 1 ? new Color(0.75f, 0.95f, 1f) : Color.gray;
                            if (GUILayout.Button("▼", GUILayout.Width(21), GUILayout.Height(23)) && i < SQOLUnitModeManager.activeRiders.Count - 1)
                            {
                                MoveRiderSlot(mgr, i, i + 1, keepSeatCoordsOnSwap);
                                GUI.backgroundColor = Color.white;
                                GUILayout.EndHorizontal();
                                break;
                            }
                        }

                        GUI.backgroundColor = new Color(0.55f, 1f, 0.65f);
                        // The copy takes every setting of the source rider, with X shifted by +0.5
                        // so the two do not overlap exactly. For example, posX 1.2 gives 1.7. The
                        // copy is appended and selected.
                        if (GUILayout.Button("📄", GUILayout.Width(26), GUILayout.Height(23)))
                        {
                            SQOLUnitModeManager.activeRiders.Add(new RiderSlotConfig
                            {
                                riderGuid = r.riderGuid, riderName = r.riderName, attachBone = r.attachBone,
                                posX = r.posX + 0.5f, posY = r.posY, posZ = r.posZ, rotX = r.rotX, rotY = r.rotY, rotZ = r.rotZ,
                                mountType = r.mountType, lockedLegs = r.lockedLegs, killWithMain = r.killWithMain,
                                freeWalkMode = r.freeWalkMode, preserveNativeMountSettings = r.preserveNativeMountSettings,
                                dropOnBattleStart = r.dropOnBattleStart, dropDelay = r.dropDelay, parachuteSpeed = r.parachuteSpeed
                            });
                            selectedRiderIndex = SQOLUnitModeManager.activeRiders.Count - 1;
                            riderUndoStack.Clear();
                            SyncSelectedRiderFields();
                            SQOLUnitModeManager.RefreshUCRiderPreviews(mgr);
                            AutoSaveActiveUnitMode(mgr);
                        }
                        GUI.backgroundColor = new Color(1f, 0.45f, 0.45f);
                        // Removal keeps the selection in range. For example, with three riders and
                        // index 2 selected, removing row 2 leaves two riders and selects index 1;
                        // removing the only rider gives Max(0, -1) = 0.
                        if (GUILayout.Button("X", GUILayout.Width(24), GUILayout.Height(23)))
                        {
                            SQOLUnitModeManager.activeRiders.RemoveAt(i);
                            if (selectedRiderIndex >= SQOLUnitModeManager.activeRiders.Count) selectedRiderIndex = Mathf.Max(0, SQOLUnitModeManager.activeRiders.Count - 1);
                            riderUndoStack.Clear();
                            SyncSelectedRiderFields(); 
                            SQOLUnitModeManager.EnsureNoNativeDuplicateRiderInUC(mgr);
                            SQOLUnitModeManager.RefreshUCRiderPreviews(mgr);
                            AutoSaveActiveUnitMode(mgr);
                            // Stepping i back makes the next pass of the loop revisit index i,
                            // which now holds the rider that followed the removed one. When i was
                            // 0 it becomes -1, and the row-rect block below is skipped.
                            i--;
                        }
                        GUI.backgroundColor = Color.white;
                        GUILayout.EndHorizontal();
                        
                        // Guards against i being -1 after a removal, or out of range of the row
                        // rects sized before the loop.
                        if (i >= 0 && i < riderRowRects.Count)
                        {
                            // The row hit area runs from the handle's left edge to the name
                            // button's right edge, at handle height. The arrow, copy and delete
                            // buttons fall outside it, so pressing them never starts a drag. Rects
                            // are stored only outside Layout, where GetLastRect returns real
                            // values.
                            Rect rowRect = new Rect(dragHandleRect.x, dragHandleRect.y, labelRect.xMax - dragHandleRect.x, dragHandleRect.height);
                            if (Event.current.type != EventType.Layout) riderRowRects[i] = rowRect;

                            if (rowRect.Contains(Event.current.mousePosition))
                            {
                                // Input.mousePosition is in screen pixels with the origin at the
                                // bottom left, so y is flipped to match the top-left origin used
                                // by unitModeRect. For example, with a screen height of 1080, an
                                // input y of 100 becomes 980. A row counts as hovered only if the
                                // pointer is also inside that rect.
                                Vector2 screenMouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                                if (unitModeRect.Contains(screenMouse))
                                {
                                    hoveredRiderRowIndex = i;
                                }
                            }

                            // A left press on a row only records a candidate drag: source and
                            // target are set to this row and the start y is stored. The drag
                            // starts later, once the pointer has moved enough. The event is not
                            // used, so the row button still receives the press.
                            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && rowRect.Contains(Event.current.mousePosition))
                            {
                                draggingRiderIndex = i;
                                dragTargetRiderIndex = i;
                                dragStartMouseY = Event.current.mousePosition.y;
                                hasStartedRiderDrag = false;
                            }
                        }
                    }

                    // Global hover tracking for 3D world highlight
                    if (Event.current.type == EventType.Repaint && !showRiderPicker)
                    {
                        // The equipped-rider highlight is updated only on Repaint and only while
                        // the picker is closed; the picker uses the ghost preview instead. Passing
                        // -1 when the pointer is outside the window clears the highlight.
                        Vector2 screenMouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                        if (!unitModeRect.Contains(screenMouse)) hoveredRiderRowIndex = -1;
                        SQOLUnitModeManager.HighlightEquippedRiderPreview(hoveredRiderRowIndex, SQOLUnitModeManager.enableRiderXRay);
                    }

                    // Drag handling runs after all rows are drawn, so riderRowRects holds the
                    // rects stored by this pass, or by the last non-Layout pass.
                    if (draggingRiderIndex >= 0 && draggingRiderIndex < SQOLUnitModeManager.activeRiders.Count)
                    {
                        float mouseY = Event.current.mousePosition.y;
                        // The drag starts only after more than 6 px of vertical movement, so a
                        // plain click stays a click. For example, with a start at y 40, y 44 is
                        // still a click and y 47 starts the drag.
                        if (!hasStartedRiderDrag && Mathf.Abs(mouseY - dragStartMouseY) > 6f)
                        {
                            hasStartedRiderDrag = true;
                        }

                        if (hasStartedRiderDrag)
                        {
                            // The target defaults to the source row. The first row whose rect
                            // contains mouseY wins; a position above the first row clamps to 0 and
                            // below the last row clamps to the last index. Rects with zero height,
                            // never written since resize, are skipped. For example, with rows at
                            // 0–23, 25–48 and 50–73, y 60 gives 2, y 100 gives 2, and y 24 falls
                            // in a gap, so the source stays the target.
                            int hoveredIndex = draggingRiderIndex;
                            for (int j = 0; j < riderRowRects.Count; j++)
                            {
                                Rect r = riderRowRects[j];
                                if (r.height <= 0) continue;
                                
                                if (mouseY >= r.y && mouseY <= r.yMax)
                                {
                                    hoveredIndex = j;
                                    break;
                                }
                                else if (j == 0 && mouseY < r.y)
                                {
                                    hoveredIndex = 0;
                                    break;
                                }
                                else if (j == riderRowRects.Count - 1 && mouseY > r.yMax)
                                {
                                    hoveredIndex = j;
                                    break;
                                }
                            }

                            dragTargetRiderIndex = hoveredIndex;
                        }

                        // rawType is checked because the row button may have used the release. The
                        // drag state is cleared before the move, so nothing is left pending
                        // whether or not the move happens.
                        if (Event.current.rawType == EventType.MouseUp && Event.current.button == 0)
                        {
                            int srcIdx = draggingRiderIndex;
                            int tgtIdx = dragTargetRiderIndex;
                            bool dragged = hasStartedRiderDrag;
                            
                            draggingRiderIndex = -1;
                            dragTargetRiderIndex = -1;
                            hasStartedRiderDrag = false;

                            // The move happens only for a real drag between two different indices
                            // that are both inside the current list. A release without movement,
                            // or a drop on the source row, changes nothing.
                            if (dragged && srcIdx != tgtIdx && srcIdx >= 0 && tgtIdx >= 0 && srcIdx < SQOLUnitModeManager.activeRiders.Count && tgtIdx < SQOLUnitModeManager.activeRiders.Count)
                            {
                                MoveRiderSlot(mgr, srcIdx, tgtIdx, keepSeatCoordsOnSwap);
                                // Marks the release as consumed so later controls in this pass do
                                // not also react to it.
                                Event.current.Use();
                            }
                        }
                    }
                }
                GUILayout.EndScrollView();

                // The editor for the selected rider is drawn only when the selection is a valid
                // index. Every edit below writes straight into cur, which is the list element
                // itself.
                if (SQOLUnitModeManager.activeRiders.Count > 0 && selectedRiderIndex >= 0 && selectedRiderIndex < SQOLUnitModeManager.activeRiders.Count)
                {
                    RiderSlotConfig cur = SQOLUnitModeManager.activeRiders[selectedRiderIndex];

                    GUILayout.Space(3);
                    GUILayout.BeginHorizontal();
                    GUIStyle riderLabelStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
                    riderLabelStyle.normal.textColor = new Color(0.55f, 1f, 0.75f);
                    GUILayout.Label($"RIDER #{selectedRiderIndex + 1}: {cur.riderName}", riderLabelStyle);
                    GUI.backgroundColor = isEditingUnitModeSteps ? new Color(1f, 0.85f, 0.25f) : new Color(0.8f, 0.85f, 0.9f);
                    // The same isEditingUnitModeSteps flag is toggled from the position tab. Each
                    // toggle saves the step presets.
                    if (GUILayout.Button(isEditingUnitModeSteps ? "✓ DONE" : "✎ STEPS", GUILayout.Width(72), GUILayout.Height(20))) { isEditingUnitModeSteps = !isEditingUnitModeSteps; SQOLStepPresetManager.SavePresets(); }
                    GUI.backgroundColor = Color.white;
                    GUILayout.EndHorizontal();

                    // COMPACT MODE SWITCHER: Full Width Split Toggle
                    GUILayout.BeginHorizontal();
                    // Each mode button acts only when it changes the mode. It pushes an undo
                    // snapshot first, then updates preview transforms and autosaves directly,
                    // without going through rMod.
                    GUI.backgroundColor = !cur.freeWalkMode ? new Color(0.45f, 0.95f, 1f) : new Color(0.85f, 0.85f, 0.85f);
                    if (GUILayout.Button("🔒 LOCKED MOUNT (Attached)", GUILayout.Height(21))) 
                    { 
                        if (cur.freeWalkMode) { PushRiderUndo(cur); cur.freeWalkMode = false; SQOLUnitModeManager.UpdateUCRiderPreviewTransforms(mgr); AutoSaveActiveUnitMode(mgr); }
                    }
                    GUI.backgroundColor = cur.freeWalkMode ? new Color(0.55f, 1f, 0.65f) : new Color(0.85f, 0.85f, 0.85f);
                    if (GUILayout.Button("🚶 FREE WALK (Squad Follow)", GUILayout.Height(21))) 
                    { 
                        if (!cur.freeWalkMode) { PushRiderUndo(cur); cur.freeWalkMode = true; SQOLUnitModeManager.UpdateUCRiderPreviewTransforms(mgr); AutoSaveActiveUnitMode(mgr); }
                    }
                    GUI.backgroundColor = Color.white;
                    GUILayout.EndHorizontal();

                    if (!cur.freeWalkMode)
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.Label("Attach:", GUILayout.Width(45));
                        // Keys and labels are read at the same index, so AttachBoneLabels needs at
                        // least as many entries as AttachBoneKeys. A null bone is highlighted as
                        // "Torso", and the match ignores case. Clicking the bone already selected
                        // still pushes undo and saves.
                        for (int b = 0; b < SQOLUnitModeManager.AttachBoneKeys.Length; b++)
                        {
                            string boneKey = SQOLUnitModeManager.AttachBoneKeys[b];
                            string boneLabel = SQOLUnitModeManager.AttachBoneLabels[b];
                            GUI.backgroundColor = string.Equals(cur.attachBone ?? "Torso", boneKey, StringComparison.OrdinalIgnoreCase) ? new Color(0.45f, 0.95f, 1f) : new Color(0.85f, 0.85f, 0.85f);
                            if (GUILayout.Button(boneLabel, GUILayout.Height(19))) { PushRiderUndo(cur); cur.attachBone = boneKey; SQOLUnitModeManager.UpdateUCRiderPreviewTransforms(mgr); AutoSaveActiveUnitMode(mgr); }
                        }
                        GUI.backgroundColor = Color.white;
                        GUILayout.EndHorizontal();
                    }

                    bool rMod = false;
                    // Each axis row returns true when it changed its value, and |= collects any
                    // change into rMod. Positions pass the range -10..10 with format "F2";
                    // rotations pass -180..180 with "F0"; all six pass true and the current rider.
                    rMod |= DrawUnitModeAxisRow("Pos X:", "RiderPosXField", "RiderPosX", ref riderPosXStr, ref cur.posX, -10f, 10f, "F2", true, cur);
                    rMod |= DrawUnitModeAxisRow("Pos Y:", "RiderPosYField", "RiderPosY", ref riderPosYStr, ref cur.posY, -10f, 10f, "F2", true, cur);
                    rMod |= DrawUnitModeAxisRow("Pos Z:", "RiderPosZField", "RiderPosZ", ref riderPosZStr, ref cur.posZ, -10f, 10f, "F2", true, cur);
                    rMod |= DrawUnitModeAxisRow("Rot X:", "RiderRotXField", "RiderRotX", ref riderRotXStr, ref cur.rotX, -180f, 180f, "F0", true, cur);
                    rMod |= DrawUnitModeAxisRow("Rot Y:", "RiderRotYField", "RiderRotY", ref riderRotYStr, ref cur.rotY, -180f, 180f, "F0", true, cur);
                    rMod |= DrawUnitModeAxisRow("Rot Z:", "RiderRotZField", "RiderRotZ", ref riderRotZStr, ref cur.rotZ, -180f, 180f, "F0", true, cur);

                    if (!cur.freeWalkMode)
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.Label("Stance:", GUILayout.Width(50));
                        // The toolbar shows the stored type clamped to 0..2, but the result is
                        // compared with the unclamped value. A stored value outside that range is
                        // therefore replaced by the clamped one on the first draw, with an undo
                        // push.
                        int newMountType = GUILayout.Toolbar(Mathf.Clamp(cur.mountType, 0, 2), mountTypeLabels);
                        // Every manual change to a stance, leg, death or drop setting clears
                        // preserveNativeMountSettings.
                        if (newMountType != cur.mountType) { PushRiderUndo(cur); cur.mountType = newMountType; cur.preserveNativeMountSettings = false; rMod = true; }
                        GUILayout.EndHorizontal();
                    }

                    GUILayout.BeginHorizontal();
                    if (!cur.freeWalkMode)
                    {
                        // Lock Legs appears only for locked mounts. Die w/ Main applies in both
                        // modes.
                        bool newLeg = GUILayout.Toggle(cur.lockedLegs, " Lock Legs");
                        if (newLeg != cur.lockedLegs) { PushRiderUndo(cur); cur.lockedLegs = newLeg; cur.preserveNativeMountSettings = false; rMod = true; }
                    }
                    bool newDie = GUILayout.Toggle(cur.killWithMain, " Die w/ Main");
                    if (newDie != cur.killWithMain) { PushRiderUndo(cur); cur.killWithMain = newDie; cur.preserveNativeMountSettings = false; rMod = true; }
                    
                    if (cur.freeWalkMode)
                    {
                        // Free-walk riders can switch between hovering at their offset and
                        // dropping when battle starts. Orange marks drop mode.
                        GUI.backgroundColor = cur.dropOnBattleStart ? new Color(1f, 0.65f, 0.3f) : new Color(0.45f, 0.92f, 1f);
                        string modeLabel = cur.dropOnBattleStart ? "🪂 AIR: DROP TO GROUND" : "✈️ AIR: HOVER IN PLACE";
                        if (GUILayout.Button(modeLabel, GUILayout.Height(20))) 
                        { 
                            PushRiderUndo(cur);
                            cur.dropOnBattleStart = !cur.dropOnBattleStart; 
                            cur.preserveNativeMountSettings = false; 
                            rMod = true; 
                        }
                        GUI.backgroundColor = Color.white;
                    }
                    GUILayout.EndHorizontal();

                    GUILayout.BeginHorizontal();
                    string dropLabel = cur.freeWalkMode ? "⏱ Drop Delay:" : "⏱ Dismount:";
                    GUILayout.Label(dropLabel, GUILayout.Width(82));
                    GUI.SetNextControlName("RiderDropDelayField");
                    // The text field and the slider are drawn in one row. A slider or button
                    // change has priority in the same event; only if it leaves the value unchanged
                    // is a text edit checked.
                    string dropDelayText = GUILayout.TextField(riderDropDelayStr, GUILayout.Width(44));
                    float newDropDelay = GUILayout.HorizontalSlider(cur.dropDelay, 0f, 30f, GUILayout.Width(96));
                    // Slider output is rounded to tenths. For example, 2.37 × 10 = 23.7, which
                    // rounds to 24, giving 2.4.
                    newDropDelay = Mathf.Round(newDropDelay * 10f) / 10f;

                    GUILayout.Label("s", GUILayout.Width(14));
                    // +1s can go past the slider's 30 s range, up to 999.
                    if (GUILayout.Button("+1s", GUILayout.Width(34), GUILayout.Height(18))) newDropDelay = Mathf.Min(999f, cur.dropDelay + 1f);
                    if (GUILayout.Button("0", GUILayout.Width(22), GUILayout.Height(18))) newDropDelay = 0f;
                    
                    // The 0.01 tolerance keeps the small float drift from rounding from counting
                    // as an edit.
                    if (Mathf.Abs(newDropDelay - cur.dropDelay) > 0.01f)
                    {
                        PushRiderUndo(cur);
                        cur.dropDelay = newDropDelay;
                        // Invariant culture keeps a dot as the decimal separator in the text box
                        // whatever the system locale is.
                        riderDropDelayStr = cur.dropDelay.ToString("F1", CultureInfo.InvariantCulture);
                        // In free-walk mode, a delay above 0.05 s switches on
                        // drop-at-battle-start, so a delay set here takes effect.
                        if (cur.freeWalkMode && cur.dropDelay > 0.05f) cur.dropOnBattleStart = true;
                        cur.preserveNativeMountSettings = false;
                        rMod = true;
                    }
                    else if (dropDelayText != riderDropDelayStr)
                    {
                        // The raw text is kept even when it does not parse, so partial input such
                        // as "1." stays in the box. The stored value changes only when parsing
                        // succeeds, clamped to 0..999.
                        riderDropDelayStr = dropDelayText;
                        if (TryParseFlexibleFloat(dropDelayText, out float parsedDelay))
                        {
                            parsedDelay = Mathf.Clamp(parsedDelay, 0f, 999f);
                            PushRiderUndo(cur);
                            cur.dropDelay = parsedDelay;
                            if (cur.freeWalkMode && cur.dropDelay > 0.05f) cur.dropOnBattleStart = true;
                            cur.preserveNativeMountSettings = false;
                            rMod = true;
                        }
                    }
                    GUILayout.EndHorizontal();

                    // Fall speed appears only where a fall happens: free-walk riders set to drop,
                    // or locked riders with a dismount delay above 0.05 s.
                    if ((cur.freeWalkMode && cur.dropOnBattleStart) || (!cur.freeWalkMode && cur.dropDelay > 0.05f))
                    {
                        GUILayout.BeginHorizontal();
                        GUILayout.Label("🪂 Fall Speed:", GUILayout.Width(82));
                        GUI.SetNextControlName("RiderFallSpeedField");
                        string fallSpeedText = GUILayout.TextField(riderParachuteSpeedStr, GUILayout.Width(44));
                        // Slider range 0..20, rounded to tenths like the delay slider. Typed
                        // values may go up to 100. "Slow" sets 2.5, and "0" sets the value the
                        // label calls Fast.
                        float newPSpd = GUILayout.HorizontalSlider(cur.parachuteSpeed, 0f, 20f, GUILayout.Width(96));
                        newPSpd = Mathf.Round(newPSpd * 10f) / 10f;

                        GUILayout.Label(cur.parachuteSpeed <= 0.05f ? "Fast" : "m/s", GUILayout.Width(28));
                        if (GUILayout.Button("Slow", GUILayout.Width(38), GUILayout.Height(18))) newPSpd = 2.5f;
                        if (GUILayout.Button("0", GUILayout.Width(22), GUILayout.Height(18))) newPSpd = 0f;

                        // Same priority as the delay row: a slider or button change wins, and
                        // otherwise a parsable text edit is applied.
                        if (Mathf.Abs(newPSpd - cur.parachuteSpeed) > 0.01f)
                        {
                            PushRiderUndo(cur);
                            cur.parachuteSpeed = newPSpd;
                            riderParachuteSpeedStr = cur.parachuteSpeed.ToString("F1", CultureInfo.InvariantCulture);
                            cur.preserveNativeMountSettings = false;
                            rMod = true;
                        }
                        else if (fallSpeedText != riderParachuteSpeedStr)
                        {
                            riderParachuteSpeedStr = fallSpeedText;
                            if (TryParseFlexibleFloat(fallSpeedText, out float parsedSpeed))
                            {
                                parsedSpeed = Mathf.Clamp(parsedSpeed, 0f, 100f);
                                PushRiderUndo(cur);
                                cur.parachuteSpeed = parsedSpeed;
                                cur.preserveNativeMountSettings = false;
                                rMod = true;
                            }
                        }
                        GUILayout.EndHorizontal();
                    }

                    GUILayout.BeginHorizontal();
                    // The count is read before the button, so the caption and the pop agree for
                    // this event.
                    int undoCount = riderUndoStack.Count;
                    GUI.backgroundColor = undoCount > 0 ? new Color(0.65f, 0.85f, 1f) : Color.gray;
                    if (GUILayout.Button(undoCount > 0 ? $"↩ UNDO ({undoCount})" : "↩ UNDO", GUILayout.Height(21)))
                    {
                        if (undoCount > 0)
                        {
                            // The slider drag flag is cleared before values are overwritten from
                            // the snapshot.
                            isDraggingUnitModeSlider = false;
                            // Every field is restored except riderGuid, riderName and
                            // preserveNativeMountSettings. That flag is cleared afterwards on the
                            // shared path through rMod. The snapshot belongs to the current rider
                            // because the stack is emptied on every selection change in this file.
                            RiderSlotConfig prev = riderUndoStack.Pop();
                            cur.attachBone = prev.attachBone;
                            cur.posX = prev.posX; cur.posY = prev.posY; cur.posZ = prev.posZ;
                            cur.rotX = prev.rotX; cur.rotY = prev.rotY; cur.rotZ = prev.rotZ;
                            cur.mountType = prev.mountType; cur.lockedLegs = prev.lockedLegs;
                            cur.killWithMain = prev.killWithMain; cur.freeWalkMode = prev.freeWalkMode;
                            cur.dropOnBattleStart = prev.dropOnBattleStart; cur.dropDelay = prev.dropDelay;
                            cur.parachuteSpeed = prev.parachuteSpeed;
                            SyncSelectedRiderFields();
                            rMod = true;
                        }
                    }
                    GUI.backgroundColor = new Color(1f, 0.75f, 0.4f);
                    // Reset zeroes only the six offset and rotation values. An undo snapshot is
                    // pushed first so the reset can be undone; bone, mode and flags stay as they
                    // are.
                    if (GUILayout.Button("↺ RESET POS/ROT", GUILayout.Height(21))) 
                    { 
                        PushRiderUndo(cur);
                        cur.posX = cur.posY = cur.posZ = cur.rotX = cur.rotY = cur.rotZ = 0f;
                        SyncSelectedRiderFields();
                        rMod = true;
                    }
                    GUI.backgroundColor = Color.white;
                    GUILayout.EndHorizontal();

                    // Shared end of the rider editor: at most once per event, however many
                    // controls changed, it marks the unit as edited, clears
                    // preserveNativeMountSettings, updates preview transforms and autosaves.
                    if (rMod)
                    {
                        SQOLUnitModeManager.isUnitModeEdited = true;
                        cur.preserveNativeMountSettings = false; 
                        SQOLUnitModeManager.UpdateUCRiderPreviewTransforms(mgr);
                        AutoSaveActiveUnitMode(mgr);
                    }
                }
            }
            else if (unitModeTab == 2)
            {
                // Position tab: offset, tilt and hover of the main unit, stored in activeUnitPos,
                // activeUnitRot and activeHoverInPlace.
                GUILayout.BeginHorizontal();
                GUIStyle posHeaderStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
                posHeaderStyle.normal.textColor = new Color(0.6f, 0.9f, 1f);
                GUILayout.Label("📍 MAIN UNIT POSITION, TILT & FLOAT", posHeaderStyle);
                GUI.backgroundColor = isEditingUnitModeSteps ? new Color(1f, 0.85f, 0.25f) : new Color(0.8f, 0.85f, 0.9f);
                if (GUILayout.Button(isEditingUnitModeSteps ? "✓ DONE" : "✎ STEPS", GUILayout.Width(72), GUILayout.Height(20))) { isEditingUnitModeSteps = !isEditingUnitModeSteps; SQOLStepPresetManager.SavePresets(); }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();
                GUILayout.Space(4);

                bool uMod = false;
                // Y is stored before the position rows so that a change in height can be detected
                // below.
                float oldY = SQOLUnitModeManager.activeUnitPos.y;
                
                GUILayout.Label("POSITION (X, Y, Z)");
                // Ranges passed are -15..15 for X and Z and -5..25 for Y, with two decimals. false
                // and null are passed in the last two arguments, where the rider rows pass true
                // and the rider.
                uMod |= DrawUnitModeAxisRow("Pos X:", "UnitPosXField", "UnitPosX", ref unitPosXStr, ref SQOLUnitModeManager.activeUnitPos.x, -15f, 15f, "F2", false, null);
                uMod |= DrawUnitModeAxisRow("Pos Y:", "UnitPosYField", "UnitPosY", ref unitPosYStr, ref SQOLUnitModeManager.activeUnitPos.y, -5f, 25f, "F2", false, null);
                uMod |= DrawUnitModeAxisRow("Pos Z:", "UnitPosZField", "UnitPosZ", ref unitPosZStr, ref SQOLUnitModeManager.activeUnitPos.z, -15f, 15f, "F2", false, null);
                
                // Raising Y above 0.1 through a position row turns hover on. Lowering Y never
                // turns it off. For example, Y 0 → 2 turns hover on, and 2 → 0 leaves it on.
                if (uMod && Mathf.Abs(SQOLUnitModeManager.activeUnitPos.y - oldY) > 0.01f && SQOLUnitModeManager.activeUnitPos.y > 0.1f)
                {
                    SQOLUnitModeManager.activeHoverInPlace = true;
                }

                GUILayout.Space(4);
                GUILayout.Label("WHOLE-UNIT ROTATION / TILT (X, Y, Z)");
                uMod |= DrawUnitModeAxisRow("Rot X:", "UnitRotXField", "UnitRotX", ref unitRotXStr, ref SQOLUnitModeManager.activeUnitRot.x, -180f, 180f, "F0", false, null);
                uMod |= DrawUnitModeAxisRow("Rot Y:", "UnitRotYField", "UnitRotY", ref unitRotYStr, ref SQOLUnitModeManager.activeUnitRot.y, -180f, 180f, "F0", false, null);
                uMod |= DrawUnitModeAxisRow("Rot Z:", "UnitRotZField", "UnitRotZ", ref unitRotZStr, ref SQOLUnitModeManager.activeUnitRot.z, -180f, 180f, "F0", false, null);

                GUILayout.Space(6);
                GUI.backgroundColor = SQOLUnitModeManager.activeHoverInPlace ? new Color(0.45f, 1f, 0.65f) : Color.white;
                // The hover toggle sets uMod so the preview and autosave below run in the same
                // event.
                if (GUILayout.Button(SQOLUnitModeManager.activeHoverInPlace ? "✈️ HOVER / FLOAT AT ALTITUDE: ON (Stays Airborne)" : "✈️ HOVER / FLOAT AT ALTITUDE: OFF (Falls to Ground)", GUILayout.Height(26)))
                {
                    SQOLUnitModeManager.activeHoverInPlace = !SQOLUnitModeManager.activeHoverInPlace;
                    uMod = true;
                }
                GUI.backgroundColor = Color.white;

                GUILayout.Space(6);
                GUILayout.BeginHorizontal();
                // Position and rotation have separate stacks that are popped together. The button
                // count follows the position stack, and rotation is popped only when its own stack
                // is not empty.
                int uCount = unitPosUndoStack.Count;
                GUI.backgroundColor = uCount > 0 ? new Color(0.65f, 0.85f, 1f) : Color.gray;
                if (GUILayout.Button(uCount > 0 ? $"↩ UNDO ({uCount})" : "↩ UNDO", GUILayout.Height(25)))
                {
                    if (uCount > 0)
                    {
                        isDraggingUnitModeSlider = false;
                        SQOLUnitModeManager.activeUnitPos = unitPosUndoStack.Pop();
                        if (unitRotUndoStack.Count > 0) SQOLUnitModeManager.activeUnitRot = unitRotUndoStack.Pop();
                        SyncUnitPosFields();
                        uMod = true;
                    }
                }
                GUI.backgroundColor = new Color(1f, 0.65f, 0.4f);
                if (GUILayout.Button("↺ RESET ALL", GUILayout.Height(25))) 
                { 
                    // An undo snapshot is pushed before position, rotation and hover are reset, so
                    // the reset can be undone.
                    PushUnitPosUndo();
                    SQOLUnitModeManager.activeUnitPos = Vector3.zero; 
                    SQOLUnitModeManager.activeUnitRot = Vector3.zero;
                    SQOLUnitModeManager.activeHoverInPlace = false;
                    SyncUnitPosFields();
                    uMod = true;
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                // The unit preview is applied and autosaved once per event, after all position,
                // rotation, hover, undo and reset changes.
                if (uMod)
                {
                    SQOLUnitModeManager.ApplyUCMainUnitPosPreview(mgr);
                    AutoSaveActiveUnitMode(mgr);
                }
            }
            else if (unitModeTab == 3)
            {
                // Runs before the list is read so activePartLocks is filled each time this tab
                // draws.
                SQOLUnitModeManager.EnsureDefaultPartLocks();
                GUIStyle lkHeaderStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
                lkHeaderStyle.normal.textColor = new Color(1f, 0.82f, 0.35f);
                GUILayout.Label("🛡️ BODY PART LOCKS (3 MODES PER PART)", lkHeaderStyle);
                GUILayout.Space(3);
                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(0.55f, 1f, 0.65f);
                if (GUILayout.Button("🔓 ALL UNLOCKED", GUILayout.Height(23))) 
                { 
                    // The bulk buttons set every part to one mode, 0 unlocked, 1 movable or 2
                    // immovable, then reapply the pose preview and autosave.
                    for (int pl = 0; pl < SQOLUnitModeManager.activePartLocks.Count; pl++) SQOLUnitModeManager.activePartLocks[pl].lockMode = 0;
                    SQOLUnitModeManager.ApplyUCPosePreview(mgr);
                    AutoSaveActiveUnitMode(mgr);
                }
                GUI.backgroundColor = new Color(0.45f, 0.92f, 1f);
                if (GUILayout.Button("🦴 ALL MOVABLE", GUILayout.Height(23))) 
                { 
                    for (int pl = 0; pl < SQOLUnitModeManager.activePartLocks.Count; pl++) SQOLUnitModeManager.activePartLocks[pl].lockMode = 1;
                    SQOLUnitModeManager.ApplyUCPosePreview(mgr);
                    AutoSaveActiveUnitMode(mgr);
                }
                GUI.backgroundColor = new Color(1f, 0.6f, 0.35f);
                if (GUILayout.Button("📌 ALL IMMOVABLE", GUILayout.Height(23))) 
                { 
                    for (int pl = 0; pl < SQOLUnitModeManager.activePartLocks.Count; pl++) SQOLUnitModeManager.activePartLocks[pl].lockMode = 2;
                    SQOLUnitModeManager.ApplyUCPosePreview(mgr);
                    AutoSaveActiveUnitMode(mgr);
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                GUILayout.Space(6);
                for (int i = 0; i < SQOLUnitModeManager.activePartLocks.Count; i++)
                {
                    PartLockConfig pl = SQOLUnitModeManager.activePartLocks[i];
                    // A label is taken by index from LockPartLabels when one exists, otherwise the
                    // part key is shown, so the label order has to follow the order of
                    // activePartLocks.
                    string partLbl = i < SQOLUnitModeManager.LockPartLabels.Length ? SQOLUnitModeManager.LockPartLabels[i] : pl.partKey;
                    
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(partLbl, GUILayout.Width(85));
                    
                    string modeLabel;
                    // Only modes 1 and 2 get their own look; any other value is shown as unlocked.
                    if (pl.lockMode == 1) { GUI.backgroundColor = new Color(0.45f, 0.92f, 1f); modeLabel = "🦴 LOCKED (MOVABLE)"; }
                    else if (pl.lockMode == 2) { GUI.backgroundColor = new Color(1f, 0.58f, 0.35f); modeLabel = "📌 LOCKED (IMMOVABLE)"; }
                    else { GUI.backgroundColor = new Color(0.75f, 0.88f, 0.82f); modeLabel = "🔓 UNLOCKED (NORMAL)"; }

                    if (GUILayout.Button(modeLabel, GUILayout.Height(25)))
                    {
                        // Clicking cycles 0 → 1 → 2 → 0. For example, 2 gives (2 + 1) % 3 = 0. A
                        // stored 4 gives 5 % 3 = 2.
                        pl.lockMode = (pl.lockMode + 1) % 3;
                        SQOLUnitModeManager.ApplyUCPosePreview(mgr);
                        AutoSaveActiveUnitMode(mgr);
                    }
                    GUI.backgroundColor = Color.white;
                    GUILayout.EndHorizontal();
                }

                GUILayout.Space(10);
                GUILayout.Label("💀 ON DEATH BEHAVIOR:");
                GUI.backgroundColor = SQOLUnitModeManager.activeKeepPoseOnDeath ? new Color(0.95f, 0.55f, 1f) : new Color(0.75f, 0.85f, 0.95f);
                // Switches between keeping the pose on death and normal ragdoll, reapplies the
                // pose preview and autosaves.
                if (GUILayout.Button(SQOLUnitModeManager.activeKeepPoseOnDeath ? "🗿 ON DEATH: KEEP FROZEN POSE" : "💀 ON DEATH: NORMAL RAGDOLL", GUILayout.Height(28)))
                {
                    SQOLUnitModeManager.activeKeepPoseOnDeath = !SQOLUnitModeManager.activeKeepPoseOnDeath;
                    SQOLUnitModeManager.ApplyUCPosePreview(mgr);
                    AutoSaveActiveUnitMode(mgr);
                }
                GUI.backgroundColor = Color.white;
            }
            else
            {
                // Reached for unitModeTab 4 and for any value outside 0–3. Lists saved unit sets
                // with apply, rename, save, delete and share-code controls.
                GUIStyle presetHeaderStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
                presetHeaderStyle.normal.textColor = new Color(0.95f, 0.72f, 1f);
                GUILayout.Label("💾 FULL UNIT & RIDER SETS (Complete Unit + Portrait)", presetHeaderStyle);
                
                GUI.backgroundColor = new Color(0.45f, 1f, 0.55f);
                if (GUILayout.Button($"➕ SAVE CURRENT FULL UNIT + RIDERS AS SET", GUILayout.Height(28))) 
                { 
                    // An empty string is passed as the name of the new set.
                    SQOLUnitModeManager.CreatePresetFromCurrent(mgr, ""); 
                }
                GUI.backgroundColor = Color.white;
                // The checkbox value is read only when APPLY is pressed, where it is passed to
                // ApplyUnitModePreset.
                applyPresetIncludeBase = GUILayout.Toggle(applyPresetIncludeBase, " Load Full Main Unit (Clothes, Stats, Weapons & Base)");

                GUILayout.BeginHorizontal();
                GUILayout.Label("🔍", GUILayout.Width(20));
                GUI.SetNextControlName("UnitPresetSearchField");
                unitPresetSearchQuery = GUILayout.TextField(unitPresetSearchQuery, GUILayout.Height(22));
                if (!string.IsNullOrEmpty(unitPresetSearchQuery))
                {
                    GUI.backgroundColor = new Color(1f, 0.5f, 0.5f);
                    if (GUILayout.Button("X", GUILayout.Width(24), GUILayout.Height(22)))
                    {
                        unitPresetSearchQuery = "";
                        GUI.FocusControl(null);
                    }
                    GUI.backgroundColor = Color.white;
                }
                GUILayout.EndHorizontal();

                GUILayout.Space(4);
                unitPresetScroll = GUILayout.BeginScrollView(unitPresetScroll, GUILayout.Height(290));
                // The hint appears only when no sets exist at all. A search that matches nothing
                // just leaves the list empty.
                if (SQOLUnitModeManager.savedPresets.Count == 0)
                {
                    GUI.contentColor = Color.gray;
                    GUILayout.Label(" No Rider & Unit Sets saved yet.\n Configure Riders / Pos / Locks and click '+ SAVE CURRENT...' above.");
                    GUI.contentColor = Color.white;
                }
                else
                {
                    // While filtering, sets with a null or empty name are hidden. Matching ignores
                    // case, as in the other search boxes.
                    string searchKey = unitPresetSearchQuery.Trim();
                    bool isFiltering = !string.IsNullOrEmpty(searchKey);
                    for (int p = 0; p < SQOLUnitModeManager.savedPresets.Count; p++)
                    {
                        UnitModePreset pr = SQOLUnitModeManager.savedPresets[p];
                        if (pr == null) continue;
                        if (isFiltering && (string.IsNullOrEmpty(pr.presetName) || pr.presetName.IndexOf(searchKey, StringComparison.OrdinalIgnoreCase) < 0)) continue;

                        GUILayout.BeginVertical("box");
                        GUILayout.BeginHorizontal();

                        // The icon comes from the preset itself, and the 32 px box is drawn only
                        // when a texture is returned.
                        Texture2D iconTex = pr.GetOrDecodeIconTexture();
                        if (iconTex != null)
                        {
                            GUILayout.Box(iconTex, GUILayout.Width(32), GUILayout.Height(32));
                        }

                        GUI.backgroundColor = new Color(0.4f, 1f, 0.4f);
                        if (GUILayout.Button("APPLY", GUILayout.Width(54), GUILayout.Height(28)))
                        {
                            ApplyUnitModePreset(mgr, pr, applyPresetIncludeBase);
                        }
                        GUI.backgroundColor = Color.white;
                        
                        // Renaming happens in place in the list. Any change of text marks the set
                        // unsaved, which shows the [S] button.
                        string prevName = pr.presetName;
                        pr.presetName = GUILayout.TextField(pr.presetName, GUILayout.Height(26));
                        if (prevName != pr.presetName) pr.isSavedToFile = false;

                        // Deleting takes two clicks: X sets showDeleteConfirm, then DEL? removes
                        // the file and the list entry, and NO cancels. While the question is
                        // shown, [S] and X are hidden.
                        if (pr.showDeleteConfirm)
                        {
                            GUI.backgroundColor = Color.red;
                            if (GUILayout.Button("DEL?", GUILayout.Width(40), GUILayout.Height(24)))
                            {
                                SQOLUnitModeManager.DeletePresetFile(pr);
                                SQOLUnitModeManager.savedPresets.RemoveAt(p);
                                // Stepping p back makes the loop visit the set that shifted into
                                // index p after RemoveAt. The rest of this pass still closes the
                                // layout groups opened for the removed set.
                                p--;
                            }
                            else
                            {
                                GUI.backgroundColor = Color.gray;
                                if (GUILayout.Button("NO", GUILayout.Width(34), GUILayout.Height(24)))
                                {
                                    pr.showDeleteConfirm = false;
                                }
                            }
                        }
                        else
                        {
                            // [S] appears only for sets marked unsaved, such as after a rename.
                            if (!pr.isSavedToFile)
                            {
                                GUI.backgroundColor = new Color(1f, 0.8f, 0.4f);
                                if (GUILayout.Button("[S]", GUILayout.Width(32), GUILayout.Height(24)))
                                {
                                    SQOLUnitModeManager.SaveSinglePreset(pr);
                                }
                            }
                            GUI.backgroundColor = new Color(1f, 0.4f, 0.4f);
                            if (GUILayout.Button("X", GUILayout.Width(25), GUILayout.Height(24)))
                            {
                                pr.showDeleteConfirm = true;
                            }
                        }
                        GUI.backgroundColor = Color.white;
                        GUILayout.EndHorizontal();

                        GUIStyle prevStyle = new GUIStyle(GUI.skin.label) { fontSize = 10 };
                        prevStyle.normal.textColor = new Color(0.78f, 0.88f, 0.96f);
                        // Summary line: an empty base name reads "Any Base", a null list counts as
                        // 0, and positions use one decimal.
                        string preBase = string.IsNullOrEmpty(pr.unitBaseName) ? "Any Base" : pr.unitBaseName;
                        int prLkCount = pr.partLocks != null ? pr.partLocks.Count : 0;
                        int prRidCount = pr.riders != null ? pr.riders.Count : 0;
                        
                        GUILayout.BeginHorizontal();
                        GUILayout.Label($"  Base: {preBase} | Riders: {prRidCount} | Pos: ({pr.unitPosX:F1},{pr.unitPosY:F1},{pr.unitPosZ:F1}) | Locks: {prLkCount}", prevStyle);
                        GUI.backgroundColor = new Color(0.45f, 0.85f, 1f);
                        if (GUILayout.Button("📋 CODE", GUILayout.Width(58), GUILayout.Height(18)))
                        {
                            // Puts the encoded share code on the system clipboard and reports it
                            // in the status line. If encoding or the clipboard throws, the
                            // exception is dropped and the status line stays as it was.
                            try { GUIUtility.systemCopyBuffer = SQOLUnitModeManager.EncodeUnitSetShareCode(pr); SQOLUnitModeManager.lastSaveStatus = "Copied Unit Set code: " + pr.presetName; } catch (Exception) { }
                        }
                        GUI.backgroundColor = Color.white;
                        GUILayout.EndHorizontal();

                        GUILayout.EndVertical();
                    }
                }
                GUILayout.EndScrollView();

                GUILayout.Space(3);
                GUI.backgroundColor = new Color(0.55f, 0.92f, 1f);
                if (GUILayout.Button("📥 PASTE & IMPORT UNIT SET CODE (SQOLU1:...)", GUILayout.Height(22)))
                {
                    try 
                    { 
                        // A null clipboard is turned into an empty string before decoding.
                        string clip = GUIUtility.systemCopyBuffer ?? "";
                        // A null result means the text is not a valid set code, and the status
                        // line says so. An exception while decoding gives a separate failure
                        // message.
                        UnitModePreset importedSet = SQOLUnitModeManager.DecodeUnitSetShareCode(clip); 
                        if (importedSet != null) 
                        { 
                            string origName = importedSet.presetName;
                            int suffix = 2;
                            // Names clash case-insensitively. The original name gets " (2)", "
                            // (3)" and so on until it is unique. For example, with "Knight" and
                            // "Knight (2)" saved, an imported "knight" becomes "knight (3)".
                            while (SQOLUnitModeManager.savedPresets.Exists(x => x != null && string.Equals(x.presetName, importedSet.presetName, StringComparison.OrdinalIgnoreCase)))
                            {
                                importedSet.presetName = $"{origName} ({suffix})";
                                suffix++;
                            }
                            // The imported set is written to file before it is added to the list,
                            // under its final unique name.
                            SQOLUnitModeManager.SaveSinglePreset(importedSet);
                            SQOLUnitModeManager.savedPresets.Add(importedSet); 
                            SQOLUnitModeManager.lastSaveStatus = "Imported Unit Set: " + importedSet.presetName; 
                        } 
                        else 
                        { 
                            SQOLUnitModeManager.lastSaveStatus = "Clipboard does not contain a valid SQOLU1:... code."; 
                        } 
                    } 
                    catch (Exception) 
                    { 
                        SQOLUnitModeManager.lastSaveStatus = "Failed to decode SQOLU1 set code."; 
                    } 
                }
                GUI.backgroundColor = Color.white;
            }

            GUILayout.Space(4);
            
            // The bottom bar is drawn under every tab.
            GUILayout.BeginHorizontal();
            GUI.backgroundColor = new Color(0.45f, 0.9f, 1f);
            if (GUILayout.Button("💾 SAVE TO CURRENT UNIT", GUILayout.Height(22))) { SaveCurrentUnitModeNow(mgr); }
            // Reset takes two clicks: the first sets confirmResetUnitMode; SURE? clears the flag
            // and then clears the unit record, and NO only clears the flag. The flag stays set
            // across tab switches until one of the two is pressed.
            if (!confirmResetUnitMode)
            {
                GUI.backgroundColor = new Color(1f, 0.45f, 0.45f);
                if (GUILayout.Button("🗑 RESET UNIT", GUILayout.Width(95), GUILayout.Height(22))) { confirmResetUnitMode = true; }
            }
            else
            {
                GUI.backgroundColor = Color.red;
                if (GUILayout.Button("SURE?", GUILayout.Width(52), GUILayout.Height(22))) { confirmResetUnitMode = false; ClearCurrentUnitModeRecord(mgr); }
                GUI.backgroundColor = Color.gray;
                if (GUILayout.Button("NO", GUILayout.Width(38), GUILayout.Height(22))) { confirmResetUnitMode = false; }
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            // The status line appears whenever lastSaveStatus is non-empty. In this method it is
            // set by the share-code copy and import handlers.
            if (!string.IsNullOrEmpty(SQOLUnitModeManager.lastSaveStatus))
            {
                GUIStyle msgStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Italic };
                msgStyle.normal.textColor = new Color(0.55f, 1f, 0.65f);
                GUILayout.Label(SQOLUnitModeManager.lastSaveStatus, msgStyle);
            }

            // DragWindow is called after every control, so buttons under the top strip still get
            // their clicks first. The strip is 25 px tall, and its 10000 px width covers any
            // window width.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }
    }
}
