/*
 * Harmony patches on UnitEditorManager that apply custom unit mode changes around editor respawns.
 * The RespawnUnit prefix first clears leftover editor units and restores the default bases. It
 * then temporarily swaps the current base blueprint's UnitBase prefab for
 * SQOLUnitModeManager.customUnitBasePrefab, handing the replaced prefab to the postfix through
 * Harmony's __state. The postfix puts that prefab back, restores the default bases again, records
 * the spawned units and reapplies position, rider and pose previews. The ClearUnit postfix resets
 * the active mode state, reapplies the previews and refreshes Main's UI fields.
 */
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitEditor;
using HarmonyLib;
using UnityEngine;
using System;
using System.Reflection;

namespace CalviLor
{
    [HarmonyPatch(typeof(UnitEditorManager), "RespawnUnit")]
    public class Patch_UnitEditorManager_RespawnUnit
    {
        /// <summary>
        /// Private index of the selected base, read by reflection in both Prefix and Postfix.
        /// </summary>
        private static FieldInfo curBaseField = typeof(UnitEditorManager).GetField("currentUnitBase", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Always lets the original RespawnUnit run; __state stays null unless a prefab was
        /// swapped.
        /// </summary>
        private static bool Prefix(UnitEditorManager __instance, out GameObject __state)
        {
            __state = null;
            try
            {
                // FIRST: clean up any leftover editor units from the editor simulation
                SQOLUnitModeManager.CleanupLeftoverEditorUnits(__instance);

                // Restore the default unit bases before swapping in the custom base
                Patch_UnitEditorManager_Start.CaptureAndRestoreDefaultBases(__instance);

                if (__instance != null && SQOLUnitModeManager.customUnitBasePrefab != null && __instance.UnitBases != null && curBaseField != null)
                {
                    int curBase = (int)curBaseField.GetValue(__instance);
                    // The swap is skipped when the index is out of range, such as -1, or when the
                    // slot or its blueprint is null.
                    if (curBase >= 0 && curBase < __instance.UnitBases.Length && __instance.UnitBases[curBase]?.UnitBaseBlueprint != null)
                    {
                        __state = __instance.UnitBases[curBase].UnitBaseBlueprint.UnitBase;
                        __instance.UnitBases[curBase].UnitBaseBlueprint.UnitBase = SQOLUnitModeManager.customUnitBasePrefab;
                    }
                }
            }
            catch (Exception) { }

            // Returned even if an exception was swallowed, so a failure here never blocks the
            // respawn.
            return true;
        }

        private static void Postfix(UnitEditorManager __instance, GameObject __state)
        {
            try
            {
                // Only a non-null __state means Prefix swapped a prefab; the base index is read
                // again rather than carried over.
                if (__state != null && __instance != null && __instance.UnitBases != null && curBaseField != null)
                {
                    int curBase = (int)curBaseField.GetValue(__instance);
                    if (curBase >= 0 && curBase < __instance.UnitBases.Length && __instance.UnitBases[curBase]?.UnitBaseBlueprint != null)
                    {
                        __instance.UnitBases[curBase].UnitBaseBlueprint.UnitBase = __state;
                    }
                }

                // Restore the default unit bases
                Patch_UnitEditorManager_Start.CaptureAndRestoreDefaultBases(__instance);

                // Record spawned units after editor simulation
                SQOLUnitModeManager.RecordEditorSpawnedUnits(__instance);

                // Keep position/pose edits persistent across respawn simulations
                if (__instance != null && SQOLUnitModeManager.isUnitModeEdited && SQOLUnitModeManager.HasAnyActiveUnitModeChanges())
                {
                    // Order is main unit position, then rider previews, then pose.
                    SQOLUnitModeManager.ApplyUCMainUnitPosPreview(__instance);
                    SQOLUnitModeManager.RefreshUCRiderPreviews(__instance);
                    SQOLUnitModeManager.ApplyUCPosePreview(__instance);
                }
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "ClearUnit")]
    public class Patch_UnitEditorManager_ClearUnit
    {
        private static void Postfix(UnitEditorManager __instance)
        {
            try
            {
                // The state is reset first so the previews and field syncs below use the cleared
                // values.
                SQOLUnitModeManager.ResetActiveState();
                // The respawn inside ClearUnit showed the old offset and locks; the reset state
                // replaces them.
                SQOLUnitModeManager.ApplyUCMainUnitPosPreview(__instance);
                SQOLUnitModeManager.ApplyUCPosePreview(__instance);
                // UI field sync is skipped when there is no Main instance.
                if (Main.Instance != null)
                {
                    Main.Instance.SyncSelectedRiderFields();
                    Main.Instance.SyncUnitPosFields();
                    Main.Instance.SyncSelectedBoneFields();
                }
            }
            catch (Exception) { }
        }
    }
}
