/*
 * Draws the hub window in Unity IMGUI. It has a top row with minimize and settings toggles, then a
 * column of buttons that each flip a show flag for another panel and are tinted when open. Opening
 * the workshop can start a one-time list fetch, and opening unit mode refreshes the unit picker
 * cache and syncs its fields. The flags are shared fields of the partial Main class. Two helpers
 * pick a colour from a prop count and lazily build the label styles used for workshop text.
 */
using BepInEx;
using UnityEngine;

namespace CalviLor
{
    public partial class Main : BaseUnityPlugin
    {
        /// <summary>
        /// GUILayout window functions run more than once per frame (layout pass, then event
        /// passes), so a click only flips state here and never draws the panels themselves.
        /// </summary>
        private void DrawHubWindow(int id)
        {
            GUILayout.BeginHorizontal();
            // GUI.backgroundColor is global and stays set for every later control, which is why
            // each tinted button is followed by a reset or a new tint.
            GUI.backgroundColor = new Color(1f, 0.4f, 0.4f);
            if (GUILayout.Button("[-] MIN", GUILayout.Width(65), GUILayout.Height(20))) isMinimized = true;
            GUI.backgroundColor = Color.white;
            GUILayout.FlexibleSpace();
            // Green marks an open panel; the same pattern repeats for each toggle below.
            GUI.backgroundColor = showSettingsUI ? new Color(0.5f, 1f, 0.5f) : Color.white;
            if (GUILayout.Button("⚙ SETTINGS", GUILayout.Width(85), GUILayout.Height(20))) showSettingsUI = !showSettingsUI;
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();
            GUILayout.Space(10);

            GUI.backgroundColor = showTransformUI ? new Color(0.5f, 1f, 0.5f) : Color.white;
            if (GUILayout.Button(showTransformUI ? "Transform: OPEN" : "Transform: CLOSED", GUILayout.Height(30))) showTransformUI = !showTransformUI;
            GUILayout.Space(5);

            GUI.backgroundColor = showPropListUI ? new Color(0.5f, 1f, 0.5f) : Color.white;
            // The prop list is raised with BringWindowToFront only on the closed-to-open
            // transition, so it is not left hidden behind other windows.
            if (GUILayout.Button(showPropListUI ? "Equipped Cards: OPEN" : "Equipped Cards: CLOSED", GUILayout.Height(30))) { showPropListUI = !showPropListUI; if (showPropListUI) GUI.BringWindowToFront(propListID); }
            GUILayout.Space(5);

            GUI.backgroundColor = showVisibilityUI ? new Color(0.5f, 1f, 0.5f) : Color.white;
            if (GUILayout.Button(showVisibilityUI ? "M-Equip: OPEN" : "M-Equip: CLOSED", GUILayout.Height(30))) showVisibilityUI = !showVisibilityUI;
            GUILayout.Space(5);

            GUI.backgroundColor = showPowerToolsUI ? new Color(0.5f, 1f, 0.5f) : Color.white;
            if (GUILayout.Button(showPowerToolsUI ? "Power Tools: OPEN" : "Power Tools: CLOSED", GUILayout.Height(30))) showPowerToolsUI = !showPowerToolsUI;
            GUILayout.Space(5);

            GUI.backgroundColor = showOutfitUI ? new Color(0.5f, 1f, 0.5f) : Color.white;
            if (GUILayout.Button(showOutfitUI ? "Outfit Sets: OPEN" : "Outfit Sets: CLOSED", GUILayout.Height(30))) showOutfitUI = !showOutfitUI;
            GUILayout.Space(5);

            // Workshop is its own top-level window. First open auto-fetches the list once per session.
            GUI.backgroundColor = showWorkshopUI ? new Color(0.4f, 0.9f, 1f) : new Color(0.85f, 0.95f, 1f);
            if (GUILayout.Button(showWorkshopUI ? "🌐 Workshop: OPEN" : "🌐 Workshop: CLOSED", GUILayout.Height(30)))
            {
                showWorkshopUI = !showWorkshopUI;
                // The fetch needs three things: the click must be opening the window, no
                // auto-fetch can have happened yet, and the server URL must be non-empty. With no
                // URL the flag stays false, so a later open can still fetch once a URL is set.
                if (showWorkshopUI && !hasAutoFetchedWorkshop && !string.IsNullOrEmpty(SQOLWorkshopManager.GetActiveServerUrl()))
                {
                    // The flag is set before the async call starts, so further clicks cannot start
                    // a second fetch even while the first is still running.
                    hasAutoFetchedWorkshop = true;
                    SQOLWorkshopManager.FetchListAsync();
                }
            }
            GUILayout.Space(5);

            GUI.backgroundColor = showCameraUI ? new Color(0.5f, 1f, 0.5f) : Color.white;
            if (GUILayout.Button(showCameraUI ? "Camera Tools: OPEN" : "Camera Tools: CLOSED", GUILayout.Height(30))) showCameraUI = !showCameraUI;
            GUILayout.Space(5);

            GUI.backgroundColor = showUnitModeUI ? new Color(1f, 0.78f, 0.35f) : new Color(1f, 0.92f, 0.75f);
            if (GUILayout.Button(showUnitModeUI ? "🧬 Unit Mode: OPEN" : "🧬 Unit Mode: CLOSED", GUILayout.Height(30)))
            {
                showUnitModeUI = !showUnitModeUI;
                // On open, refresh the cached picker list and sync the displayed fields.
                if (showUnitModeUI)
                {
                    // These refresh and sync calls run once per opening, not every frame the
                    // window is open.
                    SQOLUnitModeManager.GetCachedUnitPickerList(false);
                    SQOLUnitModeManager.EnsureDefaultPartLocks();
                    SyncSelectedRiderFields();
                    SyncUnitPosFields();
                    SyncSelectedBoneFields();
                }
            }
            // This resets the amber tint so that controls drawn after the hub are not coloured.
            GUI.backgroundColor = Color.white;

            // Only the top 25 pixels, the MIN/SETTINGS row, act as the drag handle. The 10000
            // width covers the window at any size.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        // ==========================================
        // PROP LIBRARY COLOR (load signal)
        // Count: green → yellow (over 80) → orange (over 200) → red (over 300).
        // ==========================================
        private Color GetPropLoadColor(int propCount)
        {
            // The thresholds are strict and checked from highest down, so 80 stays green, 81 is
            // yellow, 201 is orange and 301 is red.
            if (propCount > 300) return new Color(1f, 0.3f, 0.3f);
            if (propCount > 200) return new Color(1f, 0.55f, 0.35f);
            if (propCount > 80)  return new Color(1f, 0.9f, 0.35f);
            return new Color(0.45f, 1f, 0.55f);
        }

        // ==========================================
        // Shared workshop styles, built once on first use and reused.
        // ==========================================
        private void EnsureWorkshopStyles()
        {
            // Each style is built only while null and then reused. Because the styles copy
            // GUI.skin.label, this must be called from OnGUI code, where GUI.skin is available.
            if (wsTitleStyle == null)     { wsTitleStyle     = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold }; }
            if (wsMetaStyle == null)      { wsMetaStyle      = new GUIStyle(GUI.skin.label) { fontSize = 11 }; wsMetaStyle.normal.textColor = new Color(0.80f, 0.85f, 0.90f); }
            if (wsModsStyle == null)      { wsModsStyle      = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold }; wsModsStyle.normal.textColor = new Color(0.55f, 0.92f, 1f); }
            if (wsDescStyle == null)      { wsDescStyle      = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true }; wsDescStyle.normal.textColor = new Color(0.92f, 0.92f, 0.82f); }
            // The count and status styles set no text colour, so they keep the skin label colour.
            if (wsCountStyle == null)     { wsCountStyle     = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold }; }
            if (wsLimitNoteStyle == null) { wsLimitNoteStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Italic }; wsLimitNoteStyle.normal.textColor = new Color(1f, 0.85f, 0.40f); }
            if (wsMyHeaderStyle == null)  { wsMyHeaderStyle  = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold }; wsMyHeaderStyle.normal.textColor = new Color(1f, 0.80f, 0.95f); }
            if (wsFieldLblStyle == null)  { wsFieldLblStyle  = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold }; wsFieldLblStyle.normal.textColor = new Color(0.80f, 0.90f, 1f); }
            if (wsStatusStyle == null)    { wsStatusStyle    = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold }; }
        }
    }
}
