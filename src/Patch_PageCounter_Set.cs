/*
 * Prefix on PageCounter.Set that hands counts under 10000 to the original method. For larger
 * counts it uses reflection to write the clamped page number and an infinity sign into the
 * counter's text objects.
 */
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace CalviLor
{
    [HarmonyPatch(typeof(PageCounter), "Set")]
    public class Patch_PageCounter_Set
    {
        /// <summary>
        /// Looked up once per type; either field may be null, and that text is then skipped.
        /// </summary>
        private static readonly System.Reflection.FieldInfo countField = typeof(PageCounter).GetField("Count", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private static readonly System.Reflection.FieldInfo pageNumField = typeof(PageCounter).GetField("PageNumber", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        static bool Prefix(PageCounter __instance, int page, int count)
        {
            // Counts below 10000 run the original method unchanged.
            if (count < 10000) return true;

            try
            {
                // The page is clamped to the range 0 to count, so page -3 becomes 0.
                page = Mathf.Clamp(page, 0, count);
                var pageNumObj = pageNumField?.GetValue(__instance);
                if (pageNumObj != null)
                {
                    var textProp = pageNumObj.GetType().GetProperty("text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    textProp?.SetValue(pageNumObj, page.ToString(), null);
                }

                var countObj = countField?.GetValue(__instance);
                if (countObj != null)
                {
                    var textProp = countObj.GetType().GetProperty("text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    textProp?.SetValue(countObj, "∞", null);
                }
                // Returning false skips the original Set, even when a field or its text property
                // was not found.
                return false;
            }
            catch
            {
                // If reflection throws, the code falls back to the original method.
                return true;
            }
        }
    }
}
