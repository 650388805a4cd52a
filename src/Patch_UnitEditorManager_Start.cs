using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// Harmony Postfix Patch: keeps a copy of the editor's own unit bases. A custom base is put in
    /// by writing its prefab into one of those blueprints (see Patch_UnitEditorManager_RespawnUnit);
    /// CaptureAndRestoreDefaultBases puts the copied list and prefabs back.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "Start")]
    public class Patch_UnitEditorManager_Start
    {
        private static readonly FieldInfo unitBasesField = typeof(UnitEditorManager).GetField("UnitBases", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The list is copied per editor (the editor scene is rebuilt on every visit). The prefab
        /// of each base blueprint is kept from the first time that blueprint is seen, so a swap
        /// left behind in a shared blueprint is undone in a later visit too.
        /// </summary>
        private static UnitEditorManager capturedManager;
        private static Array capturedEntries;
        private static UnitBlueprint[] capturedBlueprints;
        private static readonly Dictionary<UnitBlueprint, GameObject> originalBasePrefabs = new Dictionary<UnitBlueprint, GameObject>();

        private static void Postfix(UnitEditorManager __instance)
        {
            try
            {
                CaptureAndRestoreDefaultBases(__instance);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The first call for an editor copies its bases; every later call for the same editor
        /// puts back the copied entries, their blueprints and the blueprints' own base prefabs.
        /// An editor whose list is not set yet is left for a later call.
        /// </summary>
        public static void CaptureAndRestoreDefaultBases(UnitEditorManager manager)
        {
            if (manager == null || unitBasesField == null) return;
            Array live = unitBasesField.GetValue(manager) as Array;

            // Identity, not Unity's ==, so a new editor is told apart from a destroyed one.
            if (!ReferenceEquals(capturedManager, manager) || capturedEntries == null)
            {
                if (live == null) return;
                capturedManager = manager;
                capturedEntries = (Array)live.Clone();
                capturedBlueprints = new UnitBlueprint[live.Length];
                for (int i = 0; i < live.Length; i++)
                {
                    UnitBlueprint bp = manager.UnitBases[i]?.UnitBaseBlueprint;
                    capturedBlueprints[i] = bp;
                    if (bp != null && !originalBasePrefabs.ContainsKey(bp)) originalBasePrefabs[bp] = bp.UnitBase;
                }
            }
            else
            {
                // An emptied, resized or reordered list gets the copied entries back.
                bool listChanged = live == null || live.Length != capturedEntries.Length;
                for (int i = 0; !listChanged && i < live.Length; i++)
                {
                    if (!ReferenceEquals(live.GetValue(i), capturedEntries.GetValue(i))) listChanged = true;
                }
                if (listChanged) unitBasesField.SetValue(manager, capturedEntries.Clone());
            }

            // Right after a capture this only undoes a swap that an earlier editor left in a shared
            // blueprint.
            for (int i = 0; i < capturedBlueprints.Length; i++)
            {
                var entry = manager.UnitBases[i];
                if (entry == null) continue;
                if (!ReferenceEquals(entry.UnitBaseBlueprint, capturedBlueprints[i])) entry.UnitBaseBlueprint = capturedBlueprints[i];

                UnitBlueprint bp = capturedBlueprints[i];
                GameObject prefab;
                if (bp != null && originalBasePrefabs.TryGetValue(bp, out prefab) && !ReferenceEquals(bp.UnitBase, prefab))
                {
                    bp.UnitBase = prefab;
                }
            }
        }
    }
}
