using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.UI;

namespace CalviLor
{
    /// <summary>
    /// Harmony Patch: Lifts the clothing count limit
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "GetMaxClothingCount")]
    public class Patch_MaxClothingCount
    {
        static bool Prefix(ref int __result)
        {
            __result = 99999;
            // Returning false skips the game's own method, so 99999 becomes the clothing cap every
            // time it is asked.
            return false;
        }
    }

    /// <summary>
    /// Harmony Patch: Lifts the ability count limit
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "GetMaxAbilityCount")]
    public class Patch_MaxAbilityCount
    {
        static bool Prefix(ref int __result)
        {
            __result = 99999;
            // Same as the clothing cap: the original never runs, and 99999 is returned.
            return false;
        }
    }

    /// <summary>
    /// Transform snapshot tracking struct
    /// </summary>
    public struct PropTransformSnapshot
    {
        public Vector3 scale;
        public Vector3 pos;
        public Vector3 rot;
    }
}
