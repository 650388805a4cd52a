/*
 * Draws an IMGUI window that lists the equipped clothing wrappers as a card grid or a text list,
 * with search filtering, right-click marking that depends on the active mode (group, delete,
 * copy), and hover highlighting passed to HoverXRayGlobalManager. Both layouts lay out only the
 * rows near the scroll offset and use Space padding above and below in place of the skipped rows.
 * The same class keeps two transform undo stacks. One is for a single prop and is filled from the
 * parsed text fields. The other is for groups and holds per-wrapper snapshots read from propData.
 * Group undo pops a state, rebuilds the group marks, writes the stored transforms back, then
 * rebakes the group snapshots and resets the group sliders.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace CalviLor
{
    public partial class Main : BaseUnityPlugin
    {
        /// <summary>
        /// Runs once for every IMGUI event (Layout, Repaint, input). Every event in a frame must
        /// therefore build the same filtered list and make the same layout choices. The hovered
        /// wrapper is committed only in the Repaint branch near the end.
        /// </summary>
        private void DrawPropListWindow(int id)
        {
            GUILayout.Space(4); 

            // TOP TOOLBAR ROW
            GUILayout.BeginHorizontal();
            
            // GUI.backgroundColor stays in effect for every later control, so each button sets its
            // own tint first. Cyan marks the active view.
            GUI.backgroundColor = propListCardGridMode ? Color.cyan : Color.white;
            if (GUILayout.Button($"CARDS ({currentEquippedWrappers.Count})", GUILayout.Height(23)))
            {
                propListCardGridMode = true;
                // Switching view also resizes the window: 395 for cards and 340 for the list. The
                // card width below is derived from propListRect.width.
                propListRect.width = 395f;
            }
            
            GUI.backgroundColor = !propListCardGridMode ? Color.cyan : Color.white;
            if (GUILayout.Button("LIST", GUILayout.Width(68), GUILayout.Height(23)))
            {
                propListCardGridMode = false;
                propListRect.width = 340f;
            }
            
            // COLOR BUTTON
            GUI.backgroundColor = lastSelectedWrapper != null ? new Color(1f, 0.72f, 0.95f) : Color.gray;
            // The button can always be clicked. Gray only signals that nothing is selected, and
            // the null check inside makes the click do nothing.
            if (GUILayout.Button("COLOR", GUILayout.Width(72), GUILayout.Height(23)))
            {
                if (lastSelectedWrapper != null) OpenColorEditorForWrapper(lastSelectedWrapper);
            }
            
            // END BUTTON
            GUI.backgroundColor = currentEquippedWrappers.Count > 0 ? new Color(0.25f, 0.95f, 1f) : Color.gray;
            if (GUILayout.Button("END", GUILayout.Width(54), GUILayout.Height(23)))
            {
                // Does nothing while the equipped list is empty, which matches the gray tint.
                if (currentEquippedWrappers.Count > 0) SelectLatestEquippedItem();
            }

            // Reset before closing the row so the controls below do not inherit the last tint.
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            GUILayout.Space(3);
            
            // SECONDARY ACTION ROW
            GUILayout.BeginHorizontal();
            GUI.backgroundColor = new Color(0.35f, 0.95f, 0.5f);
            if (GUILayout.Button("+ ADD CLOTHES", GUILayout.Height(24)))
            {
                OpenAddClothesMenu();
            }
            
            // Green when on, reddish when off. The label text shows the same state.
            GUI.backgroundColor = autoOpenEquippedCards ? new Color(0.35f, 0.95f, 0.65f) : new Color(0.75f, 0.45f, 0.45f);
            if (GUILayout.Button(autoOpenEquippedCards ? "Auto Open: ON" : "Auto Open: OFF", GUILayout.Width(115), GUILayout.Height(24)))
            {
                autoOpenEquippedCards = !autoOpenEquippedCards;
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            // With nothing equipped, only the hint is drawn. The search field, scroll view,
            // sliders and hover update are all skipped for this event.
            if (currentEquippedWrappers.Count == 0)
            {
                GUILayout.Space(8);
                GUI.contentColor = Color.gray;
                GUILayout.Label("No clothes equipped yet. Click '+ ADD CLOTHES' above.");
                GUI.contentColor = Color.white;
            }
            else
            {
                GUILayout.Space(3);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Search:", GUILayout.Width(48));
                // Naming the field lets other code check or move keyboard focus by the name
                // "PropListSearchField".
                GUI.SetNextControlName("PropListSearchField");
                propListSearchQuery = GUILayout.TextField(propListSearchQuery, GUILayout.Height(21));
                if (!string.IsNullOrEmpty(propListSearchQuery))
                {
                    GUI.backgroundColor = new Color(1f, 0.5f, 0.5f);
                    // Clearing the query also drops keyboard focus. While a TextField has focus,
                    // IMGUI keeps its own edit buffer, so the old text would otherwise stay
                    // visible.
                    if (GUILayout.Button("X", GUILayout.Width(24), GUILayout.Height(21))) { propListSearchQuery = ""; GUI.FocusControl(null); }
                    GUI.backgroundColor = Color.white;
                }
                GUILayout.EndHorizontal();

                GUILayout.Space(2);
                // Created lazily because GUI.skin can only be read during OnGUI. The colour is
                // changed per mode below, so one style serves all three hints.
                if (cachedHintStyle == null)
                {
                    cachedHintStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Italic };
                }
                
                // Only one hint is shown. Group wins over delete, and delete wins over copy, the
                // same precedence the card and row tints use.
                if (isGroupModeEnabled)
                {
                    cachedHintStyle.normal.textColor = new Color(1f, 0.85f, 0.3f);
                    GUILayout.Label("Right-Click card/item to link/unlink Group!", cachedHintStyle);
                }
                else if (isDeleteModeEnabled)
                {
                    cachedHintStyle.normal.textColor = new Color(1f, 0.45f, 0.45f);
                    GUILayout.Label("Right-Click card/item to mark/unmark Delete!", cachedHintStyle);
                }
                else if (isMassCopyModeEnabled)
                {
                    cachedHintStyle.normal.textColor = new Color(0.45f, 1f, 0.45f);
                    GUILayout.Label("Right-Click card/item to mark/unmark Copy!", cachedHintStyle);
                }

                // Leading and trailing spaces are ignored, so "  hat " searches for "hat". A query
                // of only spaces counts as no search.
                string searchTrim = propListSearchQuery.Trim();
                bool hasSearch = !string.IsNullOrEmpty(searchTrim);

                // Rebuilt on every event. It holds indices into currentEquippedWrappers, not the
                // wrappers themselves, so labels can show each item's position in the full list.
                // Null entries are dropped even when no search is active.
                filteredPropIndices.Clear();
                for (int i = 0; i < currentEquippedWrappers.Count; i++)
                {
                    object eq = currentEquippedWrappers[i];
                    if (eq == null) continue;

                    if (hasSearch)
                    {
                        string pName = "UNKNOWN PROP";
                        var clothWrap = eq as UnitEditorManager.EquipedClothingWrapper;
                        if (clothWrap != null && clothWrap.prop != null) pName = clothWrap.prop.name;
                        
                        string alias = GetPropAlias(eq);
                        // Case-insensitive substring match on the prop name or the alias. Wrappers
                        // that are not EquipedClothingWrapper carry the name "UNKNOWN PROP", so a
                        // query such as "unknown" matches them.
                        bool match = pName.IndexOf(searchTrim, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     (!string.IsNullOrWhiteSpace(alias) && alias.IndexOf(searchTrim, StringComparison.OrdinalIgnoreCase) >= 0);
                        if (!match) continue;
                    }
                    filteredPropIndices.Add(i);
                }

                // The fixed 215 height is repeated in the row-visibility maths below. Changing one
                // without the others breaks the virtualisation.
                propListScrollPos = GUILayout.BeginScrollView(propListScrollPos, GUILayout.Height(215f));
                object newHovered = null;
                // Input.mousePosition has its origin at the bottom left. Flipping y gives top-left
                // screen coordinates, the same space as propListRect.
                Vector2 mouseGui = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                bool mouseInsideGuiWindow = propListRect.Contains(mouseGui);

                if (propListCardGridMode)
                {
                    // Column count is clamped to 2–6 whatever propCardColumns holds.
                    int colCount = Mathf.Clamp(propCardColumns, 2, 6);
                    float winWidth = Mathf.Max(260f, propListRect.width - 34f);
                    // Example: width 395 gives winWidth 361. With 3 columns, (361 − 2×4) / 3 =
                    // 117.67, floored to 117. The 4 is the gap between cards.
                    float baseCardWidth = Mathf.Floor((winWidth - (colCount - 1) * 4f) / colCount);
                    
                    // Image height is 62% of card width, clamped to 28–92. For 117 that is 72.54.
                    // Five or more columns use a shorter title row.
                    float baseImageHeight = Mathf.Clamp(baseCardWidth * 0.62f, 28f, 92f);
                    float titleHeight = colCount >= 5 ? 20f : 26f;
                    float cardHeight = baseImageHeight + titleHeight + 10;
                    // The row pitch adds 4 for the spacing between rows. In the 3-column example,
                    // cardHeight is 72.54 + 26 + 10 = 108.54, so cardUnit is 112.54.
                    float cardUnit = cardHeight + 4; 

                    if (cachedCardTitleStyle == null) cachedCardTitleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true, clipping = TextClipping.Clip };
                    // Font size is set on every call because the column count can change between
                    // frames, while the style is built only once.
                    cachedCardTitleStyle.fontSize = colCount >= 5 ? 8 : 9;

                    int visibleCount = filteredPropIndices.Count;
                    int totalRows = Mathf.CeilToInt((float)visibleCount / colCount);

                    // One extra row is laid out on each side as a margin. Example: scroll 300 with
                    // unit 112.54 gives first = floor(2.67) − 1 = 1, and last = ceil(515 / 112.54)
                    // + 1 = 6, clamped to totalRows − 1. With no matches, totalRows is 0 and last
                    // is −1, so no rows and no padding are drawn.
                    int firstVisibleRow = Mathf.Max(0, Mathf.FloorToInt(propListScrollPos.y / cardUnit) - 1);
                    int lastVisibleRow = Mathf.Min(totalRows - 1, Mathf.CeilToInt((propListScrollPos.y + 215f) / cardUnit) + 1);

                    // This spacer stands in for the skipped rows above, so the content height and
                    // scroll positions match a full layout.
                    if (firstVisibleRow > 0) GUILayout.Space(firstVisibleRow * cardUnit);

                    for (int r = firstVisibleRow; r <= lastVisibleRow; r++)
                    {
                        GUILayout.BeginHorizontal();
                        int baseIndex = r * colCount;
                        // The last row may be partial, for example 7 items in 3 columns leaves 1
                        // card in row 2.
                        int endIndex = Mathf.Min(baseIndex + colCount, visibleCount);

                        for (int k = baseIndex; k < endIndex; k++)
                        {
                            int actualWrapperIndex = filteredPropIndices[k];
                            object eq = currentEquippedWrappers[actualWrapperIndex];
                            
                            string pName = "UNKNOWN PROP";
                            string equipStr = "";
                            CharacterItem characterItemData = null;
                            
                            var clothWrap = eq as UnitEditorManager.EquipedClothingWrapper;
                            if (clothWrap != null)
                            {
                                characterItemData = clothWrap.prop;
                                if (clothWrap.prop != null) pName = clothWrap.prop.name;
                                if (clothWrap.propData != null)
                                {
                                    // Side tag: " [L]" when m_equip equals equipTypes[1], " [R]"
                                    // when it equals equipTypes[2]. Any other value gets no tag.
                                    if (clothWrap.propData.m_equip == equipTypes[1]) equipStr = " [L]";
                                    else if (clothWrap.propData.m_equip == equipTypes[2]) equipStr = " [R]";
                                }
                            }
                            
                            string alias = GetPropAlias(eq);
                            bool hasAlias = !string.IsNullOrWhiteSpace(alias);

                            // A mark only counts while its own mode is on, so a leftover delete
                            // mark is not tinted when delete mode is off.
                            bool isMarkedForGroup = isGroupModeEnabled && HoverXRayGlobalManager.Instance != null && HoverXRayGlobalManager.Instance.markedForGroup.Contains(eq);
                            bool isMarkedForDel = isDeleteModeEnabled && HoverXRayGlobalManager.Instance != null && HoverXRayGlobalManager.Instance.markedForDeletion.Contains(eq);
                            bool isMarkedForCopy = isMassCopyModeEnabled && HoverXRayGlobalManager.Instance != null && HoverXRayGlobalManager.Instance.markedForCopy.Contains(eq);

                            if (isMarkedForGroup) GUI.backgroundColor = new Color(1f, 0.85f, 0.3f);
                            else if (isMarkedForDel) GUI.backgroundColor = new Color(1f, 0.4f, 0.4f);
                            else if (isMarkedForCopy) GUI.backgroundColor = new Color(0.4f, 1f, 0.4f);
                            else if (lastSelectedWrapper == eq) GUI.backgroundColor = Color.cyan;
                            else GUI.backgroundColor = new Color(0.88f, 0.92f, 0.98f);

                            // The box is drawn with whichever background colour the chain above
                            // selected.
                            GUILayout.BeginVertical("box", GUILayout.Width(baseCardWidth), GUILayout.Height(cardHeight));
                            
                            Rect hoverResultRect;
                            bool isInAreaNow;
                            
                            // uvRect selects the part of the texture that belongs to this prop's
                            // icon.
                            Texture2D cachedIcon = GetPropIconTexture(characterItemData, out Rect uvRect);
                            // Uses the 1-based index in the full list, not the filtered position,
                            // so card numbers do not change while searching. The alias replaces
                            // the name and side tag.
                            string label = hasAlias ? $"#{actualWrapperIndex + 1} {alias}" : $"#{actualWrapperIndex + 1} {pName}{equipStr}";

                            // An empty-label button acts as the clickable image area, and the icon
                            // is drawn over it afterwards. A right click (button 1) is handled by
                            // the active mode. With no mode active, or for a left click, the
                            // colour editor opens.
                            if (GUILayout.Button("", GUILayout.Width(baseCardWidth - 8), GUILayout.Height(baseImageHeight)))
                            {
                                if (Event.current.button == 1 && HoverXRayGlobalManager.Instance != null)
                                {
                                    if (isGroupModeEnabled)
                                    {
                                        HoverXRayGlobalManager.Instance.ToggleMarkForGroupWrapper(eq);
                                        // Marking for the group also opens the transform panel, so
                                        // the group can be edited right away.
                                        if (!showTransformUI) showTransformUI = true;
                                    }
                                    else if (isDeleteModeEnabled)
                                    {
                                        HoverXRayGlobalManager.Instance.ToggleMarkForDeletionWrapper(eq);
                                    }
                                    else if (isMassCopyModeEnabled)
                                    {
                                        HoverXRayGlobalManager.Instance.ToggleMarkForCopyWrapper(eq);
                                    }
                                    else 
                                    {
                                        OpenColorEditorForWrapper(eq);
                                    }
                                }
                                else 
                                {
                                    OpenColorEditorForWrapper(eq);
                                }
                            }

                            // The rect of the image button just laid out. The icon is inset inside
                            // it.
                            Rect btnRect = GUILayoutUtility.GetLastRect();
                            if (cachedIcon != null)
                            {
                                // Horizontal inset is 14% of the button width, at least 4. For a
                                // 109-wide button that is 15.26 on each side.
                                float padding = Mathf.Max(4f, btnRect.width * 0.14f);
                                Rect imgRect = new Rect(btnRect.x + padding, btnRect.y + 2, btnRect.width - padding * 2, btnRect.height - 4);
                                GUI.DrawTextureWithTexCoords(imgRect, cachedIcon, uvRect, true);
                            }

                            GUILayout.Label(label, cachedCardTitleStyle, GUILayout.Width(baseCardWidth - 8), GUILayout.Height(titleHeight));
                            GUILayout.EndVertical();

                            // After EndVertical, the last rect is the whole card box in
                            // scroll-content coordinates. The visibility test keeps only cards
                            // that overlap the 215-high visible band, so the margin rows cannot
                            // take the hover.
                            hoverResultRect = GUILayoutUtility.GetLastRect();
                            isInAreaNow = hoverResultRect.yMax >= propListScrollPos.y && hoverResultRect.y <= propListScrollPos.y + 215f;

                            if (mouseInsideGuiWindow && isInAreaNow)
                            {
                                // Inside a scroll view, Event.current.mousePosition is in content
                                // coordinates, the same space as the card rect.
                                if (hoverResultRect.Contains(Event.current.mousePosition))
                                {
                                    newHovered = eq;
                                }
                            }
                        }
                        GUILayout.EndHorizontal();
                    }

                    // Bottom spacer for the rows past lastVisibleRow. For example, with 10 rows
                    // and last = 6, it reserves 3 × cardUnit.
                    if (lastVisibleRow < totalRows - 1)
                    {
                        GUILayout.Space((totalRows - 1 - lastVisibleRow) * cardUnit);
                    }
                }
                else
                {
                    // The list maths assumes each row takes exactly 28 pixels. Example: scroll 100
                    // gives first = floor(3.57) − 1 = 2 and last = ceil(315 / 28) + 1 = 13,
                    // clamped to visibleCount − 1.
                    const float rowUnitHeight = 28f; 
                    int visibleCount = filteredPropIndices.Count;
                    int fVisibleRow = Mathf.Max(0, Mathf.FloorToInt(propListScrollPos.y / rowUnitHeight) - 1);
                    int lVisibleRow = Mathf.Min(visibleCount - 1, Mathf.CeilToInt((propListScrollPos.y + 215f) / rowUnitHeight) + 1);

                    if (fVisibleRow > 0) GUILayout.Space(fVisibleRow * rowUnitHeight);

                    for (int k = fVisibleRow; k <= lVisibleRow; k++)
                    {
                        int actualWrapperIndex = filteredPropIndices[k];
                        object eq = currentEquippedWrappers[actualWrapperIndex];
                        
                        string pName = "UNKNOWN PROP";
                        string equipStr = "";
                        
                        var clothWrap = eq as UnitEditorManager.EquipedClothingWrapper;
                        if (clothWrap != null)
                        {
                            if (clothWrap.prop != null) pName = clothWrap.prop.name;
                            if (clothWrap.propData != null)
                            {
                                if (clothWrap.propData.m_equip == equipTypes[1]) equipStr = " [L]";
                                else if (clothWrap.propData.m_equip == equipTypes[2]) equipStr = " [R]";
                            }
                        }
                        
                        string alias = GetPropAlias(eq);
                        bool hasAlias = !string.IsNullOrWhiteSpace(alias);

                        bool isMarkedForGroup = isGroupModeEnabled && HoverXRayGlobalManager.Instance != null && HoverXRayGlobalManager.Instance.markedForGroup.Contains(eq);
                        bool isMarkedForDel = isDeleteModeEnabled && HoverXRayGlobalManager.Instance != null && HoverXRayGlobalManager.Instance.markedForDeletion.Contains(eq);
                        bool isMarkedForCopy = isMassCopyModeEnabled && HoverXRayGlobalManager.Instance != null && HoverXRayGlobalManager.Instance.markedForCopy.Contains(eq);

                        // Same precedence as the cards. An unmarked selected row is cyan and any
                        // other unmarked row is white.
                        if (isMarkedForGroup) GUI.backgroundColor = new Color(1f, 0.85f, 0.3f);
                        else if (isMarkedForDel) GUI.backgroundColor = new Color(1f, 0.4f, 0.4f);
                        else if (isMarkedForCopy) GUI.backgroundColor = new Color(0.4f, 1f, 0.4f);
                        else GUI.backgroundColor = lastSelectedWrapper == eq ? Color.cyan : Color.white;

                        GUILayout.BeginHorizontal();

                        // The text tag repeats the mark colour in the label.
                        string prefixTag = "";
                        if (isMarkedForGroup) prefixTag = "[GRP] ";
                        else if (isMarkedForDel) prefixTag = "[DEL] ";
                        else if (isMarkedForCopy) prefixTag = "[CPY] ";

                        // Unlike the card title, an aliased row still shows the prop name in
                        // brackets after the alias.
                        string label = hasAlias ? $"{prefixTag}{actualWrapperIndex + 1}. {alias} [{pName}]{equipStr}" : $"{prefixTag}{actualWrapperIndex + 1}. {pName}{equipStr}";

                        // Here a left click, or a right click with no mode active, selects the
                        // wrapper and opens the transform panel. The same click on a card opens
                        // the colour editor instead.
                        if (GUILayout.Button(label, GUILayout.Height(25)))
                        {
                            if (Event.current.button == 1 && HoverXRayGlobalManager.Instance != null)
                            {
                                if (isGroupModeEnabled)
                                {
                                    HoverXRayGlobalManager.Instance.ToggleMarkForGroupWrapper(eq);
                                    if (!showTransformUI) showTransformUI = true;
                                }
                                else if (isDeleteModeEnabled)
                                {
                                    HoverXRayGlobalManager.Instance.ToggleMarkForDeletionWrapper(eq);
                                }
                                else if (isMassCopyModeEnabled)
                                {
                                    HoverXRayGlobalManager.Instance.ToggleMarkForCopyWrapper(eq);
                                }
                                else 
                                {
                                    UpdateSelectedWrapper(eq);
                                    if (!showTransformUI) showTransformUI = true;
                                }
                            }
                            else 
                            {
                                UpdateSelectedWrapper(eq);
                                if (!showTransformUI) showTransformUI = true;
                            }
                        }
                        
                        GUI.backgroundColor = new Color(1f, 0.72f, 0.95f);
                        // Each row has its own colour button, since the main row button selects
                        // instead.
                        if (GUILayout.Button("CLR", GUILayout.Width(36), GUILayout.Height(25)))
                        {
                            OpenColorEditorForWrapper(eq);
                        }
                        GUI.backgroundColor = Color.white;
                        GUILayout.EndHorizontal();
                        
                        // After EndHorizontal, the last rect spans the whole row, including the
                        // CLR button. List mode has no visible-band test like the card grid.
                        Rect hoverResultRect = GUILayoutUtility.GetLastRect();
                        if (mouseInsideGuiWindow && hoverResultRect.Contains(Event.current.mousePosition))
                        {
                            newHovered = eq;
                        }
                    }

                    if (lVisibleRow < visibleCount - 1)
                    {
                        GUILayout.Space((visibleCount - 1 - lVisibleRow) * rowUnitHeight);
                    }
                }

                // Shown inside the scroll area when a search matched nothing.
                if (hasSearch && filteredPropIndices.Count == 0)
                {
                    GUILayout.Space(10);
                    GUI.contentColor = Color.yellow;
                    GUILayout.Label(" No prop matching \"" + searchTrim + "\"");
                    GUI.contentColor = Color.white;
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndScrollView();

                GUILayout.Space(3);
                GUILayout.BeginHorizontal();
                GUILayout.Label("SPEED:", GUILayout.Width(48));
                // The slider keeps pullSpeed within 150–4000. The label shows it truncated to an
                // integer.
                pullSpeed = GUILayout.HorizontalSlider(pullSpeed, 150f, 4000f);
                GUILayout.Label(((int)pullSpeed).ToString(), GUILayout.Width(38));
                GUILayout.EndHorizontal();

                if (propListCardGridMode)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("CARD SIZE:", GUILayout.Width(68));
                    float sliderVal = GUILayout.HorizontalSlider((float)propCardColumns, 2f, 6f);
                    // Rounding snaps the slider to whole column counts, for example 3.4 becomes 3
                    // and 4.6 becomes 5.
                    propCardColumns = Mathf.RoundToInt(sliderVal);
                    
                    string sizeLabel = propCardColumns <= 2 ? "Big (2/row)" : (propCardColumns == 3 ? "Med+ (3)" : (propCardColumns == 4 ? "Med (4)" : (propCardColumns == 5 ? "Small (5)" : "Mini (6)")));
                    GUILayout.Label(sizeLabel, GUILayout.Width(72));
                    GUILayout.EndHorizontal();
                }

                GUILayout.Space(2);
                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(0.3f, 0.85f, 0.45f);
                // RepeatButton returns true on each event while it is held, so PullCardGrid runs
                // continuously with a direction of −1 for up and +1 for down.
                if (GUILayout.RepeatButton("▲ UP", GUILayout.Height(22))) PullCardGrid(-1f);
                GUI.backgroundColor = new Color(0.85f, 0.3f, 0.35f);
                if (GUILayout.RepeatButton("▼ DOWN", GUILayout.Height(22))) PullCardGrid(1f);
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                // Hover changes are applied only on Repaint, after every visible card or row has
                // been tested. Highlight calls happen only when the hovered wrapper changes, not
                // on every event.
                if (Event.current.type == EventType.Repaint)
                {
                    // Moving the pointer off the window always clears the hover, even if a rect
                    // test matched.
                    if (!mouseInsideGuiWindow) newHovered = null;

                    if (newHovered != currentHoveredInList)
                    {
                        currentHoveredInList = newHovered;
                        if (HoverXRayGlobalManager.Instance != null)
                        {
                            // The prop is highlighted only while hover X-ray is enabled. Otherwise
                            // any current highlight is cleared.
                            if (currentHoveredInList != null && isHoverXRayEnabled)
                            {
                                HoverXRayGlobalManager.Instance.HighlightPropFromWrapper(currentHoveredInList);
                            }
                            else
                            {
                                HoverXRayGlobalManager.Instance.ClearHighlight();
                            }
                        }
                    }
                }
            }

            // Only the top 25 pixels, across the full width, act as the drag handle, so clicks in
            // the rest of the window reach the controls.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        /// <summary>
        /// Builds a snapshot from the nine transform text fields. Parse results are ignored, so a
        /// component is whatever TryParseFlexibleFloat writes to its out value.
        /// </summary>
        private PropTransformSnapshot GetCurrentParsedTransformSnapshot()
        {
            TryParseFlexibleFloat(scaleX, out float sx); TryParseFlexibleFloat(scaleY, out float sy); TryParseFlexibleFloat(scaleZ, out float sz);
            TryParseFlexibleFloat(posX, out float px); TryParseFlexibleFloat(posY, out float py); TryParseFlexibleFloat(posZ, out float pz);
            TryParseFlexibleFloat(rotX, out float rx); TryParseFlexibleFloat(rotY, out float ry); TryParseFlexibleFloat(rotZ, out float rz);

            return new PropTransformSnapshot
            {
                scale = new Vector3(sx, sy, sz),
                pos = new Vector3(px, py, pz),
                rot = new Vector3(rx, ry, rz)
            };
        }

        /// <summary>
        /// Needs a selected wrapper. A snapshot equal to the top of the stack is not pushed, and
        /// Unity's Vector3 == compares approximately.
        /// </summary>
        private void PushSingleUndoStep()
        {
            if (lastSelectedWrapper == null) return;
            PropTransformSnapshot current = GetCurrentParsedTransformSnapshot();

            if (singleUndoStack.Count > 0)
            {
                PropTransformSnapshot top = singleUndoStack.Peek();
                if (top.scale == current.scale && top.pos == current.pos && top.rot == current.rot) return;
            }

            // Stack.ToArray returns items newest first. Re-pushing from the second-to-last element
            // back to index 0 restores the order without the oldest entry. For example, [C, B, A]
            // re-pushes B then C, and A is dropped.
            if (singleUndoStack.Count >= MaxUndoSteps)
            {
                PropTransformSnapshot[] steps = singleUndoStack.ToArray();
                singleUndoStack.Clear();
                for (int i = steps.Length - 2; i >= 0; i--) singleUndoStack.Push(steps[i]);
            }
            singleUndoStack.Push(current);
        }

        /// <summary>
        /// Every non-null marked wrapper becomes a member. Only clothing wrappers with propData get
        /// a snapshot, with the offset split by DecodePositionOffset into rotation and position. An
        /// empty state is returned when the manager is absent.
        /// </summary>
        public GroupUndoState CaptureCurrentGroupState()
        {
            GroupUndoState state = new GroupUndoState();
            if (HoverXRayGlobalManager.Instance == null) return state;

            foreach (object obj in HoverXRayGlobalManager.Instance.markedForGroup)
            {
                if (obj == null) continue;
                state.members.Add(obj);
                var clothWrap = obj as UnitEditorManager.EquipedClothingWrapper;
                if (clothWrap != null && clothWrap.propData != null)
                {
                    DecodePositionOffset(clothWrap.propData.m_positionOffset, out Vector3 r, out Vector3 p);
                    state.snapshots[obj] = new PropTransformSnapshot
                    {
                        scale = clothWrap.propData.m_scale,
                        pos = p,
                        rot = r
                    };
                }
            }
            return state;
        }

        /// <summary>
        /// A caller can pass a state captured before an edit. With null, the current group is
        /// captured instead. Nothing is pushed without a group or without any snapshots.
        /// </summary>
        public void PushGroupUndoState(GroupUndoState state = null)
        {
            if (HoverXRayGlobalManager.Instance == null || HoverXRayGlobalManager.Instance.markedForGroup.Count == 0) return;
            if (state == null) state = CaptureCurrentGroupState();
            if (state.snapshots.Count == 0) return;

            if (groupUndoStack.Count > 0)
            {
                GroupUndoState top = groupUndoStack.Peek();
                // Counted as a duplicate only if both states have the same number of snapshots and
                // every key in the new state exists in the top with equal scale, position and
                // rotation.
                if (top.snapshots.Count == state.snapshots.Count)
                {
                    bool allMatch = true;
                    foreach (var kvp in state.snapshots)
                    {
                        if (top.snapshots.TryGetValue(kvp.Key, out var topSnap))
                        {
                            if (topSnap.scale != kvp.Value.scale || topSnap.pos != kvp.Value.pos || topSnap.rot != kvp.Value.rot)
                            {
                                allMatch = false; break;
                            }
                        }
                        else { allMatch = false; break; }
                    }
                    if (allMatch) return;
                }
            }

            // Same size cap as the single stack: the oldest state is dropped before pushing.
            if (groupUndoStack.Count >= MaxUndoSteps)
            {
                GroupUndoState[] steps = groupUndoStack.ToArray();
                groupUndoStack.Clear();
                for (int i = steps.Length - 2; i >= 0; i--) groupUndoStack.Push(steps[i]);
            }
            groupUndoStack.Push(state);
        }

        /// <summary>
        /// Needs a saved state and a live manager. Popping first means a later push starts from the
        /// restored state.
        /// </summary>
        private void PopAndApplyGroupUndo()
        {
            if (groupUndoStack.Count == 0 || HoverXRayGlobalManager.Instance == null) return;

            GroupUndoState state = groupUndoStack.Pop();
            // Marks are cleared before the group is rebuilt from the stored members, so wrappers
            // added to the group after the snapshot leave it.
            HoverXRayGlobalManager.Instance.ClearAllMarks();

            foreach (object obj in state.members)
            {
                if (obj == null) continue;
                var clothWrap = obj as UnitEditorManager.EquipedClothingWrapper;
                if (clothWrap == null || clothWrap.propData == null) continue;
                // Members that are no longer equipped, or that lack clothing data, are skipped
                // entirely. They are neither re-marked nor restored.
                if (!currentEquippedWrappers.Contains(obj)) continue;

                HoverXRayGlobalManager.Instance.markedForGroup.Add(obj);
                if (HoverXRayGlobalManager.Instance.wrapperToCell.TryGetValue(obj, out UnitEditorEquipedClothingCell cell) && cell != null)
                {
                    Image cellImg = cell.GetComponent<Image>();
                    // Repaints the linked editor cell in the gold group colour, the same colour
                    // the window uses for group marks.
                    if (cellImg != null) cellImg.color = new Color(1f, 0.85f, 0.3f);
                }

                if (state.snapshots.TryGetValue(obj, out var snap))
                {
                    clothWrap.propData.m_scale = snap.scale;
                    // Writes back the stored scale and the offset re-encoded from rotation and
                    // position. It updates the spawned prop only if one exists.
                    clothWrap.propData.m_positionOffset = EncodePositionOffset(snap.rot, snap.pos);
                    
                    if (clothWrap.spawnedProp != null)
                    {
                        ApplyTransformToSpawnedProp(clothWrap.spawnedProp, snap.scale, snap.pos, snap.rot);
                    }
                }
            }

            // Rebaking comes after the marks and transforms are restored, so the new group
            // snapshots reflect the undone state.
            HoverXRayGlobalManager.Instance.RebakeGroupSnapshots();
            ResetGroupSlidersToNeutral();
        }
    }
}
