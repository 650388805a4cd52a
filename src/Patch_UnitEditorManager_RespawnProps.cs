/*
 * After the unit editor respawns its props, this patch reapplies each equipped item's stored equip
 * type, scale and position to the spawned object. It also applies the stored rotation when that
 * rotation is not zero. The sync method is public and takes the field handle as a parameter, so it
 * can be called from outside this postfix.
 */
using HarmonyLib;
using Landfall.TABS.UnitEditor;
using System;
using System.Reflection;
using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// Harmony Postfix Patch: Runtime Transform Override Preservation Layer
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "RespawnProps")]
    public class Patch_UnitEditorManager_RespawnProps
    {
        static FieldInfo equipedClothesField = typeof(UnitEditorManager).GetField("equipedClothes", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// This walks the manager's equipped-clothing list and updates each wrapper that has both
        /// prop data and a spawned prop. Any exception stops the walk partway through and is
        /// swallowed.
        /// </summary>
        public static void SyncEquippedClothes(UnitEditorManager manager, FieldInfo field)
        {
            try
            {
                if (manager == null || field == null) return;

                System.Collections.IList clothesList = field.GetValue(manager) as System.Collections.IList;
                if (clothesList == null) return;

                foreach (object item in clothesList)
                {
                    UnitEditorManager.EquipedClothingWrapper clothingWrapper = item as UnitEditorManager.EquipedClothingWrapper;
                    if (clothingWrapper != null && clothingWrapper.propData != null && clothingWrapper.spawnedProp != null)
                    {
                        Vector3 realRot;
                        Vector3 realPos;
                        // The stored position offset is split into a rotation and a position by
                        // Main.DecodePositionOffset. Only the results of that call are used below.
                        Main.DecodePositionOffset(clothingWrapper.propData.m_positionOffset, out realRot, out realPos);

                        clothingWrapper.spawnedProp.SetEquipType(clothingWrapper.propData.m_equip);
                        clothingWrapper.spawnedProp.transform.localScale = clothingWrapper.propData.m_scale;
                        clothingWrapper.spawnedProp.transform.localPosition = realPos;

                        // A zero rotation leaves the prop's current orientation as it is, so an
                        // exact zero rotation can never be applied through this path.
                        if (realRot != Vector3.zero)
                        {
                            clothingWrapper.spawnedProp.transform.localEulerAngles = realRot;
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        static void Postfix(UnitEditorManager __instance)
        {
            // The field handle is resolved once per class and passed in here.
            SyncEquippedClothes(__instance, equipedClothesField);
        }
    }
}
