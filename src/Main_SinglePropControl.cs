/*
 * Draws a panel of six axis toggles with two buttons, and mirrors either the single selected prop
 * or every prop marked for the group by negating the ticked scale and position components. The
 * single path negates the text fields that back the transform editor and then applies them. The
 * group path decodes each prop's stored position offset, negates the ticked parts, re-encodes the
 * offset and updates any spawned prop directly. Either path can clone first; when the group clone
 * makes copies, CloneCurrentGroup moves the group marks onto them, so the mirror that follows acts
 * on the copies.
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
        // SINGLE PROP TOOLS
        // ==========================================

        private void DrawSixAxisMirrorPanel(bool isGroupTarget)
        {
            GUILayout.Space(4);
            GUIStyle headerStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 11 };
            headerStyle.normal.textColor = new Color(0.65f, 0.9f, 1.0f);
            GUILayout.Label("🔀 AXIS MIRROR (Tick 1–6 Axes, then Confirm)", headerStyle);

            // Row 1: Scale Axes
            GUILayout.BeginHorizontal();
            mirrorTickScaleX = GUILayout.Toggle(mirrorTickScaleX, " Scale X", GUILayout.Width(85));
            mirrorTickScaleY = GUILayout.Toggle(mirrorTickScaleY, " Scale Y", GUILayout.Width(85));
            mirrorTickScaleZ = GUILayout.Toggle(mirrorTickScaleZ, " Scale Z", GUILayout.Width(85));
            GUILayout.EndHorizontal();

            // Row 2: Position Axes
            GUILayout.BeginHorizontal();
            mirrorTickPosX = GUILayout.Toggle(mirrorTickPosX, " Pos X", GUILayout.Width(85));
            mirrorTickPosY = GUILayout.Toggle(mirrorTickPosY, " Pos Y", GUILayout.Width(85));
            mirrorTickPosZ = GUILayout.Toggle(mirrorTickPosZ, " Pos Z", GUILayout.Width(85));
            GUILayout.EndHorizontal();

            // Gates both buttons: with nothing ticked they are still drawn, in gray, but a click
            // does nothing.
            bool anyTicked = mirrorTickScaleX || mirrorTickScaleY || mirrorTickScaleZ || mirrorTickPosX || mirrorTickPosY || mirrorTickPosZ;

            GUILayout.BeginHorizontal();
            // GUI.backgroundColor is shared GUI state, so it is reset to white after the buttons
            // to keep later controls untinted.
            GUI.backgroundColor = anyTicked ? new Color(0.35f, 0.95f, 0.65f) : Color.gray;
            if (GUILayout.Button("✓ CONFIRM MIRROR", GUILayout.Height(22)))
            {
                // Passing false mirrors the current target in place instead of a copy.
                if (anyTicked) { if (isGroupTarget) ExecuteGroupSixAxisMirror(false); else ExecuteSingleSixAxisMirror(false); }
            }
            GUI.backgroundColor = anyTicked ? new Color(0.45f, 0.85f, 1.0f) : Color.gray;
            if (GUILayout.Button("📄 CLONE & MIRROR", GUILayout.Height(22)))
            {
                if (anyTicked) { if (isGroupTarget) ExecuteGroupSixAxisMirror(true); else ExecuteSingleSixAxisMirror(true); }
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();
        }

        // ─────────────────────────────────────────────────────────────────────
        // MIRROR COMPUTATIONS
        // ─────────────────────────────────────────────────────────────────────
        private void ExecuteSingleSixAxisMirror(bool cloneFirst)
        {
            // With no selected prop there is nothing to mirror, so no undo step or clone is made.
            if (lastSelectedWrapper == null) return;
            // Only the in-place path records an undo step and clears activeTypedFieldName here,
            // before the text fields are rewritten.
            if (cloneFirst) { DuplicateSelectedProp(false, " (Mirror)"); }
            else { PushSingleUndoStep(); activeTypedFieldName = ""; }

            float sx, sy, sz, px, py, pz;
            // A field that does not parse is left as it is. A parsed value is negated and written
            // with three decimals in invariant culture, so "1.25" becomes "-1.250".
            if (mirrorTickScaleX && TryParseFlexibleFloat(scaleX, out sx)) scaleX = (-sx).ToString("F3", CultureInfo.InvariantCulture);
            if (mirrorTickScaleY && TryParseFlexibleFloat(scaleY, out sy)) scaleY = (-sy).ToString("F3", CultureInfo.InvariantCulture);
            if (mirrorTickScaleZ && TryParseFlexibleFloat(scaleZ, out sz)) scaleZ = (-sz).ToString("F3", CultureInfo.InvariantCulture);
            if (mirrorTickPosX && TryParseFlexibleFloat(posX, out px)) posX = (-px).ToString("F3", CultureInfo.InvariantCulture);
            if (mirrorTickPosY && TryParseFlexibleFloat(posY, out py)) posY = (-py).ToString("F3", CultureInfo.InvariantCulture);
            if (mirrorTickPosZ && TryParseFlexibleFloat(posZ, out pz)) posZ = (-pz).ToString("F3", CultureInfo.InvariantCulture);
            // The edited strings only reach the prop through this call.
            ApplyTransformToSelectedProp();
        }

        private void ExecuteGroupSixAxisMirror(bool cloneFirst)
        {
            // Returns before the undo push when there is no manager or no marked prop.
            if (HoverXRayGlobalManager.Instance == null || HoverXRayGlobalManager.Instance.markedForGroup.Count == 0) return;
            // The undo state is taken before any cloning, so it records the group as it stood
            // before this operation.
            PushGroupUndoState(null);
            // mirrorMEquip is false here, so the clone neither flips X nor swaps equip sides. Its
            // only job is to produce copies for the loop below to mirror.
            if (cloneFirst) { CloneCurrentGroup(false, " (Mirror)"); }

            foreach (object obj in HoverXRayGlobalManager.Instance.markedForGroup)
            {
                var wrapper = obj as UnitEditorManager.EquipedClothingWrapper;
                // Marked entries that are not wrappers, or that carry no prop data, are skipped.
                if (wrapper == null || wrapper.propData == null) continue;
                // Only the position part of the encoded offset is negated; rot is re-encoded
                // unchanged.
                DecodePositionOffset(wrapper.propData.m_positionOffset, out Vector3 rot, out Vector3 pos);

                // Example: scale (1, 2, 1) with only Scale Y ticked becomes (1, -2, 1).
                Vector3 scale = wrapper.propData.m_scale;
                if (mirrorTickScaleX) scale.x = -scale.x;
                if (mirrorTickScaleY) scale.y = -scale.y;
                if (mirrorTickScaleZ) scale.z = -scale.z;

                Vector3 newPos = pos;
                if (mirrorTickPosX) newPos.x = -newPos.x;
                if (mirrorTickPosY) newPos.y = -newPos.y;
                if (mirrorTickPosZ) newPos.z = -newPos.z;

                // The stored data is written so the prop data matches the edit, and the spawned
                // prop, if one exists, is updated separately below.
                wrapper.propData.m_scale = scale;
                wrapper.propData.m_positionOffset = EncodePositionOffset(rot, newPos);
                if (wrapper.spawnedProp != null)
                {
                    ApplyTransformToSpawnedProp(wrapper.spawnedProp, scale, newPos, rot);
                }
            }
            // Snapshots are rebaked only after every prop is edited, so they hold the mirrored
            // values, and the group sliders are then returned to neutral.
            HoverXRayGlobalManager.Instance.RebakeGroupSnapshots();
            ResetGroupSlidersToNeutral();
        }

        // ─────────────────────────────────────────────────────────────────────
        // GROUP CLONE HELPER
        // ─────────────────────────────────────────────────────────────────────
        private void CloneCurrentGroup(bool mirrorMEquip, string customSuffix = null)
        {
            if (HoverXRayGlobalManager.Instance == null || HoverXRayGlobalManager.Instance.markedForGroup.Count == 0) return;
            // Uses the cached manager when one is set, otherwise searches the scene.
            UnitEditorManager manager = cachedEditorManager ?? FindObjectOfType<UnitEditorManager>();
            if (manager == null) return;

            // equipedClothes is a non-public field read by reflection. If it is missing or not an
            // IList, nothing is cloned.
            FieldInfo fiEquip = typeof(UnitEditorManager).GetField("equipedClothes", BindingFlags.Instance | BindingFlags.NonPublic);
            var equippedList = fiEquip?.GetValue(manager) as System.Collections.IList;
            if (equippedList == null) return;

            // Works from a copy because the marks are cleared and refilled with the clones at the
            // end.
            var snapshot = new List<object>(HoverXRayGlobalManager.Instance.markedForGroup);
            var newClones = new List<object>();
            // A custom suffix wins. The group mirror passes " (Mirror)" while leaving mirrorMEquip
            // false.
            string suffix = customSuffix ?? (mirrorMEquip ? " (Mirror)" : " (Copy)");

            foreach (object obj in snapshot)
            {
                var wrapper = obj as UnitEditorManager.EquipedClothingWrapper;
                if (wrapper == null || wrapper.prop == null || wrapper.propData == null) continue;
                DecodePositionOffset(wrapper.propData.m_positionOffset, out Vector3 rot, out Vector3 pos);

                Vector3 newScale = wrapper.propData.m_scale;
                Vector3 newPos = pos;
                Vector3 newRot = rot;
                EquipType newEquipType = wrapper.propData.m_equip;

                // Only the left and right meat equip types are swapped; every other equip type
                // stays as it is. The position X is flipped in either case.
                if (mirrorMEquip)
                {
                    // Example: a MeatEquip_Left prop at X 0.3 is cloned as MeatEquip_Right at X
                    // -0.3.
                    if (newEquipType == EquipType.MeatEquip_Left) newEquipType = EquipType.MeatEquip_Right;
                    else if (newEquipType == EquipType.MeatEquip_Right) newEquipType = EquipType.MeatEquip_Left;
                    newPos.x = -newPos.x;
                }

                PropItemData cloneData = new PropItemData();
                cloneData.m_scale = newScale;
                cloneData.m_positionOffset = EncodePositionOffset(newRot, newPos);
                cloneData.m_equip = newEquipType;

                Type dType = wrapper.propData.GetType();
                // Color arrays are looked up by reflection and copied into new arrays, so the
                // clone does not share an array with the original. A field that is absent or null
                // is skipped.
                FieldInfo fiColors = dType.GetField("m_colors", BindingFlags.Public | BindingFlags.Instance);
                if (fiColors != null)
                {
                    int[] orig = fiColors.GetValue(wrapper.propData) as int[];
                    if (orig != null) { cloneData.m_colors = new int[orig.Length]; System.Array.Copy(orig, cloneData.m_colors, orig.Length); }
                }
                FieldInfo fiIsTeam = dType.GetField("m_isTeamColor", BindingFlags.Public | BindingFlags.Instance);
                if (fiIsTeam != null)
                {
                    bool[] orig = fiIsTeam.GetValue(wrapper.propData) as bool[];
                    if (orig != null) { cloneData.m_isTeamColor = new bool[orig.Length]; System.Array.Copy(orig, cloneData.m_isTeamColor, orig.Length); }
                }

                // The new wrapper is taken to be the last entry of the equipped list after this
                // call.
                manager.EquipNewProp(wrapper.prop, cloneData);
                if (equippedList.Count > 0)
                {
                    object created = equippedList[equippedList.Count - 1];
                    if (created != null)
                    {
                        string origAlias = GetPropAlias(wrapper);
                        // The alias and suffix are copied only when the original has a non-blank
                        // alias, but the clone is tracked either way.
                        if (!string.IsNullOrWhiteSpace(origAlias)) SetPropAlias(created, origAlias + suffix);
                        newClones.Add(created);
                    }
                }
            }

            // SetupUnit is found by reflection across public and non-public members and is skipped
            // when not found.
            MethodInfo miSetupUnit = typeof(UnitEditorManager).GetMethod("SetupUnit", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (miSetupUnit != null) miSetupUnit.Invoke(manager, new object[] { false });

            // If no clone was created, the marks stay on the originals, so a following group
            // mirror acts on them instead.
            if (newClones.Count > 0)
            {
                HoverXRayGlobalManager.Instance.ClearAllMarks();
                foreach (object clone in newClones) HoverXRayGlobalManager.Instance.markedForGroup.Add(clone);
                HoverXRayGlobalManager.Instance.RebakeGroupSnapshots();
                ResetGroupSlidersToNeutral();
            }
        }
    }
}
