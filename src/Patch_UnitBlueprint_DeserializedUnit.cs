/*
 * Postfix on UnitBlueprint.DeserializedUnit that copies data from the serialized blueprint onto
 * the built UnitBlueprint. It copies each prop's equip flag, position offset and scale. If the
 * serialized object has m_hasRider set, it also applies the m_rider ID with SetCustomRider,
 * reading both fields through reflection.
 */
using HarmonyLib;
using Landfall.TABS;
using System;
using System.Reflection;
using UnityEngine;

namespace CalviLor
{
    [HarmonyPatch(typeof(UnitBlueprint), "DeserializedUnit")]
    public class Patch_UnitBlueprint_DeserializedUnit
    {
        // Copies prop and rider properties directly when a unit is deserialized from save files
        private static void Postfix(SerializedUnitBlueprint data, ref UnitBlueprint __result)
        {
            // Any exception is swallowed, and whatever was copied before it stays on the result.
            try
            {
                if (__result == null || data == null) return;

                // 1. Copy Advanced Prop Data
                if (__result.m_propData != null && data.m_propData != null)
                {
                    // Only indices present in both arrays are copied; extra entries on the result
                    // keep their values.
                    for (int i = 0; i < __result.m_propData.Length && i < data.m_propData.Length; i++)
                    {
                        __result.m_propData[i].m_equip = data.m_propData[i].m_equip;
                        __result.m_propData[i].m_positionOffset = data.m_propData[i].m_positionOffset;
                        __result.m_propData[i].m_scale = data.m_propData[i].m_scale;
                    }
                }

                // 2. Copy Legacy Custom Rider fields via Reflection
                FieldInfo hasRiderField = data.GetType().GetField("m_hasRider", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                FieldInfo riderField = data.GetType().GetField("m_rider", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                // The fields are looked up by name on the runtime type; if either is missing or
                // the flag is false, no rider is set.
                if (hasRiderField != null && riderField != null && (bool)hasRiderField.GetValue(data))
                {
                    DatabaseID riderID = (DatabaseID)riderField.GetValue(data);
                    // A default DatabaseID is treated as no rider.
                    if (riderID != default(DatabaseID))
                    {
                        __result.SetCustomRider(riderID);
                    }
                }
            }
            catch (Exception) { /* Fail silently if layout changes */ }
        }
    }
}
