/*
 * Draws the transform editor window and clones the selected prop. DrawTransformWindow runs on
 * every IMGUI event and picks one of two layouts. Group mode edits all marked items through text
 * fields that ApplyGroupTransform reads; single mode edits the selected prop through the scale,
 * position and rotation strings that ApplyTransformToSelectedProp reads. Each mode has its own
 * undo stack, and each change that is not a drag pushes a step before it edits the fields.
 * DuplicateSelectedProp equips a copy of the selected prop through the editor manager and then
 * selects the copy, so the window's fields follow the new prop.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using UnityEngine;
using BepInEx;
using Landfall.TABS.UnitEditor;
using Landfall.TABS;
using static Landfall.TABS.UnitRig;

namespace CalviLor
{
    public partial class Main : BaseUnityPlugin
    {
        // ==========================================
        // WINDOW: TRANSFORM TOOLS
        // ==========================================
        private void DrawTransformWindow(int id)
        {
            // rawType also sees a release that a slider has already used, so every drag ends here
            // and the next drag pushes its own undo step.
            if (Event.current.rawType == EventType.MouseUp) { isDraggingSlider = false; isDraggingGroupSlider = false; }
            GUILayout.Space(5);

            // Group mode needs the toggle on and at least one marked item; with the toggle on and
            // nothing marked, the single-prop controls are drawn instead.
            bool activeGroupMode = isGroupModeEnabled && HoverXRayGlobalManager.Instance != null && HoverXRayGlobalManager.Instance.markedForGroup.Count > 0;

            GUILayout.BeginHorizontal();
            if (activeGroupMode)
            {
                GUIStyle groupLabel = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
                groupLabel.normal.textColor = new Color(1f, 0.85f, 0.3f);
                GUILayout.Label($"🔗 GROUP LINK ACTIVE ({HoverXRayGlobalManager.Instance.markedForGroup.Count} ITEMS)", groupLabel);
            }
            else GUILayout.Label("SELECTED: " + currentPropName);
            GUI.backgroundColor = isEditingStepButtons ? new Color(1f, 0.85f, 0.25f) : new Color(0.8f, 0.85f, 0.9f);
            // Presets are saved on every click, both when entering and when leaving step-edit
            // mode.
            if (GUILayout.Button(isEditingStepButtons ? "✓ DONE" : "✎ STEPS", GUILayout.Width(72), GUILayout.Height(20))) { isEditingStepButtons = !isEditingStepButtons; SQOLStepPresetManager.SavePresets(); }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            GUIStyle warnStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 11 };
            warnStyle.normal.textColor = new Color(1f, 0.75f, 0.2f);

            if (activeGroupMode)
            {
                bool newScaleMode = GUILayout.Toggle(scaleGroupDistance, " Scale Distance as 1 Combined Object");
                // The undo step is pushed before the mode flips, so undo brings back the old
                // distance mode. The typed-field name is cleared, and the transform is then
                // re-applied under the new mode.
                if (newScaleMode != scaleGroupDistance)
                {
                    PushGroupUndoState();
                    activeGroupTypedFieldName = "";
                    scaleGroupDistance = newScaleMode;
                    ApplyGroupTransform();
                }

                GUILayout.Space(5);
                GUILayout.Label("GROUP SCALE MULTIPLIER (1 = Original Size)");
                // ALL copies a value that parses into the three axis strings. The axes can then be
                // changed apart from ALL, and ALL does not follow them.
                string oldUniform = groupUniformScale;
                // In every call here the last argument is 0 for scale rows, 1 for move rows and 2
                // for rotation rows. Group scale is kept between 0.1 and 5.
                DrawGroupAxisControl("ALL:", "GrpUniformScaleField", "GrpUniform", ref groupUniformScale, 0.1f, 5f, 0);
                // ALL only reaches X, Y and Z when its text parses. Text that does not parse stays
                // in ALL alone, and the axes keep their last values.
                if (groupUniformScale != oldUniform && TryParseFlexibleFloat(groupUniformScale, out _))
                {
                    groupScaleX = groupUniformScale; groupScaleY = groupUniformScale; groupScaleZ = groupUniformScale;
                    ApplyGroupTransform();
                }
                DrawGroupAxisControl("X:", "GrpScaleXField", "ScaleX", ref groupScaleX, 0.1f, 5f, 0);
                DrawGroupAxisControl("Y:", "GrpScaleYField", "ScaleY", ref groupScaleY, 0.1f, 5f, 0);
                DrawGroupAxisControl("Z:", "GrpScaleZField", "ScaleZ", ref groupScaleZ, 0.1f, 5f, 0);

                GUILayout.Space(5);
                GUILayout.Label("GROUP MOVE OFFSET (Shift All Together)");
                // Group move offsets span -5 to 5, half the single-prop range.
                DrawGroupAxisControl("X:", "GrpPosXField", "PosX", ref groupPosX, -5f, 5f, 1);
                DrawGroupAxisControl("Y:", "GrpPosYField", "PosY", ref groupPosY, -5f, 5f, 1);
                DrawGroupAxisControl("Z:", "GrpPosZField", "PosZ", ref groupPosZ, -5f, 5f, 1);

                GUILayout.Space(8);
                GUILayout.Label("GROUP ROTATION OFFSET (X, Y, Z)");
                GUILayout.Label("⚠️ NOT VANILLA FRIENDLY (Keep 0 for Vanilla)", warnStyle);
                DrawGroupAxisControl("X:", "GrpRotXField", "RotX", ref groupRotX, -180f, 180f, 2);
                DrawGroupAxisControl("Y:", "GrpRotYField", "RotY", ref groupRotY, -180f, 180f, 2);
                DrawGroupAxisControl("Z:", "GrpRotZField", "RotZ", ref groupRotZ, -180f, 180f, 2);

                GUILayout.Space(6);
                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(0.4f, 1f, 0.5f);
                if (GUILayout.Button("📌 LOCK AS NEW BASE", GUILayout.Height(24)))
                {
                    // Snapshots are rebaked from the current state before the fields go neutral,
                    // so the neutral values mean "no change from the new base".
                    HoverXRayGlobalManager.Instance.RebakeGroupSnapshots();
                    ResetGroupSlidersToNeutral();
                }
                // The count is read once, so the label, colour and button of this event all agree.
                int groupUndoCount = groupUndoStack.Count;
                GUI.backgroundColor = groupUndoCount > 0 ? new Color(1f, 0.6f, 0.4f) : Color.gray;
                if (GUILayout.Button(groupUndoCount > 0 ? $"↩ UNDO ({groupUndoCount})" : "↩ UNDO", GUILayout.Height(24))) PopAndApplyGroupUndo();
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                // true draws the group form of the mirror panel.
                DrawSixAxisMirrorPanel(true);
            }
            else
            {
                // The selected prop's nickname, shown in the X-Ray Prop List; a blank one removes it.
                GUILayout.BeginHorizontal();
                GUILayout.Label("NICKNAME:", GUILayout.Width(72));
                GUI.SetNextControlName("PropAliasField");
                // The alias is read on every event, and SetPropAlias is called only when the text
                // differs, so frames where nothing was typed write nothing.
                string alias = GetPropAlias(lastSelectedWrapper);
                string typedAlias = GUILayout.TextField(alias, GUILayout.Height(21));
                if (typedAlias != alias) SetPropAlias(lastSelectedWrapper, typedAlias);
                GUILayout.EndHorizontal();

                GUILayout.Space(5);
                GUILayout.Label("PROP SCALE (X, Y, Z)");
                // The single-prop scale range is -10 to 10, so negative (flipped) scale can be set
                // here, unlike the 0.1 to 5 group range.
                DrawAxisControl("X:", "ScaleXField", "ScaleX", ref scaleX, -10f, 10f, 0);
                DrawAxisControl("Y:", "ScaleYField", "ScaleY", ref scaleY, -10f, 10f, 0);
                DrawAxisControl("Z:", "ScaleZField", "ScaleZ", ref scaleZ, -10f, 10f, 0);

                GUILayout.Space(5);
                GUILayout.Label("PROP POSITION (X, Y, Z)");
                DrawAxisControl("X:", "PosXField", "PosX", ref posX, -10f, 10f, 1);
                DrawAxisControl("Y:", "PosYField", "PosY", ref posY, -10f, 10f, 1);
                DrawAxisControl("Z:", "PosZField", "PosZ", ref posZ, -10f, 10f, 1);

                GUILayout.Space(8);
                GUILayout.Label("PROP ROTATION (X, Y, Z)");
                GUILayout.Label("⚠️ NOT VANILLA FRIENDLY (Keep 0 for Vanilla)", warnStyle);
                DrawAxisControl("X:", "RotXField", "RotX", ref rotX, -180f, 180f, 2);
                DrawAxisControl("Y:", "RotYField", "RotY", ref rotY, -180f, 180f, 2);
                DrawAxisControl("Z:", "RotZField", "RotZ", ref rotZ, -180f, 180f, 2);

                GUILayout.Space(4);
                GUI.backgroundColor = new Color(1f, 0.7f, 0.4f);
                if (GUILayout.Button("RESET ROTATION (0, 0, 0)", GUILayout.Height(22)))
                {
                    // The step is pushed before the fields are zeroed, so undo restores the
                    // rotation the prop had before the reset.
                    PushSingleUndoStep();
                    activeTypedFieldName = "";
                    rotX = "0"; rotY = "0"; rotZ = "0";
                    ApplyTransformToSelectedProp();
                }

                GUILayout.BeginHorizontal();
                int undoCount = singleUndoStack.Count;
                GUI.backgroundColor = undoCount > 0 ? new Color(0.65f, 0.85f, 1f) : Color.gray;
                // The button is always drawn, but a click does something only when the stack has a
                // step and a prop is selected.
                if (GUILayout.Button(undoCount > 0 ? $"↩ UNDO ({undoCount})" : "↩ UNDO", GUILayout.Height(22)) && undoCount > 0 && lastSelectedWrapper != null)
                {
                    PropTransformSnapshot prev = singleUndoStack.Pop();
                    // Ending the drag state makes the next slider drag push its own step instead
                    // of joining this one.
                    isDraggingSlider = false;
                    activeTypedFieldName = "";
                    // The popped snapshot is turned back into field text and applied. Rotation is
                    // rounded to whole degrees, so 12.6 comes back as 13.
                    SetTransformFields(prev.scale, prev.pos, prev.rot);
                    ApplyTransformToSelectedProp();
                }
                // The buffer holds the text of the fields, so a paste writes exactly what was
                // shown when copying.
                GUI.backgroundColor = new Color(0.75f, 0.9f, 1f);
                // Copying changes nothing on the prop, so it pushes no undo step.
                if (GUILayout.Button("📋 COPY", GUILayout.Height(22)) && lastSelectedWrapper != null)
                {
                    copiedScaleX = scaleX; copiedScaleY = scaleY; copiedScaleZ = scaleZ;
                    copiedPosX = posX; copiedPosY = posY; copiedPosZ = posZ;
                    copiedRotX = rotX; copiedRotY = rotY; copiedRotZ = rotZ;
                    hasCopiedTransform = true;
                }
                GUI.backgroundColor = hasCopiedTransform ? new Color(0.55f, 1f, 0.65f) : Color.gray;
                if (GUILayout.Button("📥 PASTE", GUILayout.Height(22)) && hasCopiedTransform && lastSelectedWrapper != null)
                {
                    // The undo step is pushed before the copied text replaces the fields, so one
                    // undo reverts the whole paste.
                    PushSingleUndoStep();
                    isDraggingSlider = false;
                    activeTypedFieldName = "";
                    scaleX = copiedScaleX; scaleY = copiedScaleY; scaleZ = copiedScaleZ;
                    posX = copiedPosX; posY = copiedPosY; posZ = copiedPosZ;
                    rotX = copiedRotX; rotY = copiedRotY; rotZ = copiedRotZ;
                    ApplyTransformToSelectedProp();
                }
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                DrawSixAxisMirrorPanel(false);
            }

            // When a field newly gains focus its text is selected once, so typing replaces the
            // value. Recording the name stops this from repeating every event.
            string currentFocus = GUI.GetNameOfFocusedControl();
            // Only controls whose names end in "Field" take part, which matches the names given to
            // the alias field and the axis fields here.
            if (currentFocus != lastFocusedControl && currentFocus.EndsWith("Field"))
            {
                TextEditor te = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                if (te != null) te.SelectAll();
                lastFocusedControl = currentFocus;
            }
            // Only the top 25-pixel strip drags the window; the width is wide enough to cover any
            // window size.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        private void SetTransformFields(Vector3 scale, Vector3 pos, Vector3 rot)
        {
            // InvariantCulture keeps "." as the decimal separator whatever the system locale is;
            // F3 gives three decimals, so 1.23456 becomes "1.235".
            scaleX = scale.x.ToString("F3", CultureInfo.InvariantCulture); scaleY = scale.y.ToString("F3", CultureInfo.InvariantCulture); scaleZ = scale.z.ToString("F3", CultureInfo.InvariantCulture);
            posX = pos.x.ToString("F3", CultureInfo.InvariantCulture); posY = pos.y.ToString("F3", CultureInfo.InvariantCulture); posZ = pos.z.ToString("F3", CultureInfo.InvariantCulture);
            rotX = rot.x.ToString("F0", CultureInfo.InvariantCulture); rotY = rot.y.ToString("F0", CultureInfo.InvariantCulture); rotZ = rot.z.ToString("F0", CultureInfo.InvariantCulture);
        }

        // ─────────────────────────────────────────────────────────────────────
        // SINGLE CLONE HELPER
        // ─────────────────────────────────────────────────────────────────────
        private void DuplicateSelectedProp(bool mirrorMEquip, string customSuffix = null)
        {
            // Only an equipped clothing wrapper that has both a prop and its data can be cloned;
            // anything else returns without a change.
            var wrapper = lastSelectedWrapper as UnitEditorManager.EquipedClothingWrapper;
            if (wrapper == null || wrapper.prop == null || wrapper.propData == null) return;
            // The cached manager is used when set; otherwise the scene is searched.
            UnitEditorManager manager = cachedEditorManager ?? FindObjectOfType<UnitEditorManager>();
            if (manager == null) return;

            // The private equipedClothes list is read by reflection only to count entries and find
            // the one EquipNewProp adds.
            FieldInfo fiEquip = typeof(UnitEditorManager).GetField("equipedClothes", BindingFlags.Instance | BindingFlags.NonPublic);
            var equippedList = fiEquip?.GetValue(manager) as System.Collections.IList;
            if (equippedList == null) return;

            // The stored offset packs rotation and position together; it is split here so the
            // position can be flipped, then packed again for the copy.
            DecodePositionOffset(wrapper.propData.m_positionOffset, out Vector3 rot, out Vector3 pos);
            EquipType newEquipType = wrapper.propData.m_equip;
            // As in the group clone, only the left and right meat equip types are swapped, and
            // the position X is flipped.
            if (mirrorMEquip)
            {
                // Example: a MeatEquip_Left prop at (0.2, 1, 0) becomes a MeatEquip_Right copy at
                // (-0.2, 1, 0). Rotation and scale are copied unchanged.
                if (newEquipType == EquipType.MeatEquip_Left) newEquipType = EquipType.MeatEquip_Right;
                else if (newEquipType == EquipType.MeatEquip_Right) newEquipType = EquipType.MeatEquip_Left;
                pos.x = -pos.x;
            }

            PropItemData cloneData = new PropItemData();
            // A new PropItemData is built so that editing the copy never changes the original's
            // data.
            cloneData.m_scale = wrapper.propData.m_scale;
            cloneData.m_positionOffset = EncodePositionOffset(rot, pos);
            cloneData.m_equip = newEquipType;
            // Fresh arrays, so the copy does not share its colours with the original.
            if (wrapper.propData.m_colors != null) cloneData.m_colors = (int[])wrapper.propData.m_colors.Clone();
            if (wrapper.propData.m_isTeamColor != null) cloneData.m_isTeamColor = (bool[])wrapper.propData.m_isTeamColor.Clone();

            int countBefore = equippedList.Count;
            // The count is taken just before EquipNewProp, so a call that adds no entry is caught
            // by the check below and no alias is set.
            manager.EquipNewProp(wrapper.prop, cloneData);
            // The copy is taken to be the last entry of the equipped list after EquipNewProp.
            if (equippedList.Count <= countBefore) return;
            object created = equippedList[equippedList.Count - 1];
            if (created == null) return;

            // The copy is named after the original's alias, or its prop name when it has none.
            string suffix = customSuffix ?? (mirrorMEquip ? " (Mirror)" : " (Copy)");
            string baseName = GetPropAlias(wrapper);
            if (string.IsNullOrWhiteSpace(baseName)) baseName = wrapper.prop.name;
            SetPropAlias(created, baseName + suffix);

            // SetupUnit is found by reflection and called with false. When it is not found, the
            // unit is not rebuilt and the clone is still selected.
            MethodInfo miSetupUnit = typeof(UnitEditorManager).GetMethod("SetupUnit", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (miSetupUnit != null) miSetupUnit.Invoke(manager, new object[] { false });

            // Selecting the copy loads its values into the fields, so later edits (and the
            // mirror that follows a clone) reach the copy and leave the original as it was.
            UpdateSelectedWrapper(created);
        }
    }
}
