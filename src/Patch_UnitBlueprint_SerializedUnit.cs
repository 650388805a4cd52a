/*
 * After a blueprint is serialized, this patch copies the equip type, position offset and scale of
 * each prop from the live blueprint into the serialized entries. This is the reverse of the
 * deserialization patch. Entries are paired by index up to the shorter array, and any exception is
 * swallowed.
 */
using HarmonyLib;
using Landfall.TABS;
using System;
using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// Harmony Postfix Patch: Runtime JSON serialization shield
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), "SerializedUnit")]
    public class Patch_UnitBlueprint_SerializedUnit
    {
        static void Postfix(UnitBlueprint __instance, ref SerializedUnitBlueprint __result)
        {
            try
            {
                if (__result == null || __instance == null || __result.m_propData == null || __instance.m_propData == null) return;

                for (int i = 0; i < __result.m_propData.Length && i < __instance.m_propData.Length; i++)
                {
                    __result.m_propData[i].m_equip = __instance.m_propData[i].m_equip;
                    __result.m_propData[i].m_positionOffset = __instance.m_propData[i].m_positionOffset;
                    __result.m_propData[i].m_scale = __instance.m_propData[i].m_scale;
                }
            }
            catch (Exception) { }
        }
    }
}
