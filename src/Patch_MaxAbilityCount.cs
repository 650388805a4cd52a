/*
 * Harmony prefix replaces UnitEditorManager.GetMaxAbilityCount, returning a fixed large constant
 * and skipping the original method.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace CalviLor
{
    [HarmonyPatch(typeof(UnitEditorManager), "GetMaxAbilityCount")]
    public class Patch_MaxAbilityCount
    {
        static bool Prefix(ref int __result)
        {
            __result = 114514;
            return false;
        }
    }
}
