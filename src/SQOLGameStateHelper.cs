/*
 * Determines whether the game is in its battle state entirely through reflection. Static
 * initializers look up the manager type, its public GameState property and the BattleState enum
 * value once. The manager instance is then fetched through ServiceLocator's parameterless generic
 * GetService, closed over that type. Both the closed method and the instance are cached in static
 * fields shared by every caller. Each failure path returns false rather than throwing.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// Battle / non-battle state check: reflection into GameStateManager's service and its GameState property.
    /// Compares against the BattleState enum value, falling back to a string comparison.
    /// </summary>
    public static class SQOLGameStateHelper
    {
        private static readonly Type gsmType =
            AccessTools.TypeByName("Landfall.TABS.GameState.GameStateManager");
        private static readonly PropertyInfo gsProp =
            gsmType?.GetProperty("GameState", BindingFlags.Public | BindingFlags.Instance);
        /// <summary>
        /// Stays null when the property is not an enum, and IsBattleState then compares the value's
        /// ToString result instead.
        /// </summary>
        private static readonly object battleStateEnumVal =
            (gsProp != null && gsProp.PropertyType.IsEnum)
                ? Enum.Parse(gsProp.PropertyType, "BattleState")
                : null;

        private static MethodInfo cachedGenericGetSvc = null;
        private static object cachedGsm = null;

        private static MethodInfo ResolveGetServiceMethod()
        {
            // Only a successful match is cached. When no overload fits, the field stays null and
            // the method list is scanned again on the next call.
            if (cachedGenericGetSvc != null) return cachedGenericGetSvc;
            if (gsmType == null) return null;
            var methods = typeof(ServiceLocator).GetMethods(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo m = methods[i];
                // Overloads that take parameters are skipped. The first parameterless generic
                // definition found is closed over the manager type.
                if (m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)
                {
                    cachedGenericGetSvc = m.MakeGenericMethod(gsmType);
                    break;
                }
            }
            return cachedGenericGetSvc;
        }

        public static bool IsBattleState()
        {
            try
            {
                if (gsProp == null)
                {
                    return false;
                }
                // A null result from GetService is not stored, so later calls keep retrying the
                // lookup.
                if (cachedGsm == null)
                {
                    MethodInfo getSvc = ResolveGetServiceMethod();
                    if (getSvc == null)
                    {
                        return false;
                    }
                    cachedGsm = getSvc.Invoke(null, null);
                    if (cachedGsm == null)
                    {
                        return false;
                    }
                }
                object val = gsProp.GetValue(cachedGsm, null);
                if (val == null)
                {
                    return false;
                }
                if (battleStateEnumVal != null)
                {
                    return val.Equals(battleStateEnumVal);
                }
                return val.ToString() == "BattleState";
            }
            catch (Exception)
            {
                // Dropping the cached instance makes the next call fetch the manager again.
                cachedGsm = null;
                return false;
            }
        }
    }
}
