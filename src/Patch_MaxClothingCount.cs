/*
 * Harmony prefix replaces UnitEditorManager.GetMaxClothingCount, returning a fixed large constant
 * and skipping the original method.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace CalviLor
{
    [HarmonyPatch(typeof(UnitEditorManager), "GetMaxClothingCount")]
    public class Patch_MaxClothingCount
    {
        static bool Prefix(ref int __result)
        {
            __result = 114514;
            return false;
        }
    }
}
