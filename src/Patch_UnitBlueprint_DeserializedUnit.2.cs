/*
 * After a blueprint is built from serialized data, this patch copies the equip type, position
 * offset and scale of each prop from the serialized entries onto the result. It pairs entries by
 * index, stopping at the shorter array. Any exception is swallowed, leaving the result as
 * returned.
 */
using HarmonyLib;
using Landfall.TABS;
using System;
using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// Harmony Postfix Patch: Runtime JSON deserialization Decoder
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), "DeserializedUnit")]
    public class Patch_UnitBlueprint_DeserializedUnit
    {
        static void Postfix(SerializedUnitBlueprint data, ref UnitBlueprint __result)
        {
            try
            {
                if (__result == null || data == null || __result.m_propData == null || data.m_propData == null) return;

                for (int i = 0; i < __result.m_propData.Length && i < data.m_propData.Length; i++)
                {
                    __result.m_propData[i].m_equip = data.m_propData[i].m_equip;
                    __result.m_propData[i].m_positionOffset = data.m_propData[i].m_positionOffset;
                    __result.m_propData[i].m_scale = data.m_propData[i].m_scale;
                }
            }
            catch (Exception) { }
        }
    }
}
