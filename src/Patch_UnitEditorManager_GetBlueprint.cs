/*
 * After the unit editor produces a blueprint, this patch stores it and the editor's current team
 * in Main. It then overwrites each prop entry's equip type, position offset and scale with the
 * values held by the matching equipped-clothing wrapper. Entries are matched by position in the
 * private equipedClothes list.
 */
using HarmonyLib;
using Landfall.TABS.UnitEditor;
using System;
using System.Reflection;

namespace CalviLor
{
    /// <summary>
    /// Harmony Postfix Patch: Synchronize virtual spawn properties directly into the active unit blueprint model
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "GetBlueprint")]
    public class Patch_UnitEditorManager_GetBlueprint
    {
        /// <summary>
        /// This reflection handle is null if the field is not found, and in that case the postfix
        /// returns without doing anything.
        /// </summary>
        static FieldInfo equipedClothesField = typeof(UnitEditorManager).GetField("equipedClothes", BindingFlags.NonPublic | BindingFlags.Instance);

        static void Postfix(UnitEditorManager __instance, ref Landfall.TABS.UnitBlueprint __result)
        {
            try
            {
                if (__result == null || __instance == null || equipedClothesField == null) return;
                // The blueprint the editor exports (and hands to its test) gets the live Unit Mode at spawn.
                Main.lastExportedEditorBlueprint = __result;
                // These are stored before the clothes list is checked, so they are updated even if
                // the prop sync below is skipped.
                Main.lastExportedEditorTeam = __instance.currentTeam;

                System.Collections.IList clothesList = equipedClothesField.GetValue(__instance) as System.Collections.IList;
                if (clothesList == null || __result.m_propData == null) return;

                // Wrapper i is assumed to match prop entry i. The loop stops at the shorter of the
                // two collections, and entries with a null wrapper or null data are left
                // unchanged.
                for (int i = 0; i < clothesList.Count && i < __result.m_propData.Length; i++)
                {
                    UnitEditorManager.EquipedClothingWrapper wrapper = clothesList[i] as UnitEditorManager.EquipedClothingWrapper;
                    if (wrapper != null && wrapper.propData != null && __result.m_propData[i] != null)
                    {
                        __result.m_propData[i].m_equip = wrapper.propData.m_equip;
                        __result.m_propData[i].m_positionOffset = wrapper.propData.m_positionOffset;
                        __result.m_propData[i].m_scale = wrapper.propData.m_scale;
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
