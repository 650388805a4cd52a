/*
 * Keeps the unit creator's working settings for extra riders, unit offsets, turn speed, part locks
 * and mounted weapons in shared static fields, and moves them between three places: the live
 * editor preview, a per-unit record file and named preset files or share codes. Editor actions
 * change the active fields, SaveUnitRecord copies them into a UnitModeRecord inside db and Save
 * rewrites the pipe-delimited text file, while Load rebuilds db, prunes empty or self-riding
 * records and then reads every preset. Presets use the same line format and can be gzip-compressed
 * and base64-encoded, and installing one deserializes its bundled blueprints into the content
 * database. Preview code spawns rider and ghost units around the editor's main unit and keeps them
 * posed through anchor components. Much of the engine access goes through reflection on private
 * members, and most failures are caught and dropped without a signal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.Workshop;
using DM;
using BepInEx;

namespace CalviLor
{
    /// <summary>
    /// Every member is static, so there is exactly one set of active settings, shared by every
    /// caller; loading a record, resetting or installing a preset overwrites these fields in place,
    /// and nothing here synchronizes access.
    /// </summary>
    public static class SQOLUnitModeManager
    {
        /// <summary>
        /// Backing store for per-unit records: Load fills it from disk, SaveUnitRecord adds,
        /// updates or removes entries and then calls Save, and FindUnitRecord searches it by GUID
        /// first and by name only among GUID-less records.
        /// </summary>
        public static UnitModeDatabase db = new UnitModeDatabase();
        /// <summary>
        /// In-memory list of presets: LoadAllPresets clears and refills it from the preset folder,
        /// CreatePresetFromCurrent appends to it, and its Count feeds the default name "Full Unit
        /// Set N" when no other name is available.
        /// </summary>
        public static System.Collections.Generic.List<UnitModePreset> savedPresets = new System.Collections.Generic.List<UnitModePreset>();
        /// <summary>
        /// Short status text written by SaveUnitRecord and CreatePresetFromCurrent after a
        /// successful save; nothing in this class clears it.
        /// </summary>
        public static string lastSaveStatus = "";
        /// <summary>
        /// The editor's working rider list. Preview objects in ucRiderPreviewObjects are matched to
        /// it by index, and UpdateUCRiderPreviewTransforms rebuilds all previews whenever the two
        /// counts differ.
        /// </summary>
        public static System.Collections.Generic.List<RiderSlotConfig> activeRiders = new System.Collections.Generic.List<RiderSlotConfig>();
        /// <summary>
        /// Per-part lock settings for the editor. EnsureDefaultPartLocks keeps one entry per
        /// LockPartKeys item, a lockMode of 0 means unlocked, and HasAnyPartLock treats any value
        /// above 0 as a lock.
        /// </summary>
        public static System.Collections.Generic.List<PartLockConfig> activePartLocks = new System.Collections.Generic.List<PartLockConfig>();
        /// <summary>
        /// Reset, load and preset-install code replace these slot objects rather than editing them,
        /// so a reference kept from before such a call still points at the old settings.
        /// </summary>
        public static WeaponSlotConfig activeRightWeapon = new WeaponSlotConfig();
        public static WeaponSlotConfig activeLeftWeapon = new WeaponSlotConfig();
        /// <summary>
        /// Unit offset in position and rotation; zero vectors mean no offset, and
        /// HasAnyUnitTransformOffset ignores components within 0.01.
        /// </summary>
        public static Vector3 activeUnitPos = Vector3.zero;
        public static Vector3 activeUnitRot = Vector3.zero;
        /// <summary>
        /// Turn speed multiplier for the main unit; 1 means unchanged, and every "has changes"
        /// check treats values within 0.01 of 1 as unchanged.
        /// </summary>
        public static float activeTurnSpeedMult = 1f;
        /// <summary>
        /// Hover and keep-pose flags: hover counts as a transform offset on its own, and keep-pose
        /// counts as a lock even when no part is locked.
        /// </summary>
        public static bool activeHoverInPlace = false;
        public static bool activeKeepPoseOnDeath = false;
        /// <summary>
        /// Chosen custom base prefab; only ResetActiveState touches it in this class, by clearing
        /// it.
        /// </summary>
        public static GameObject customUnitBasePrefab = null;
        /// <summary>
        /// When not empty this name wins over the editor's selected base display name as the
        /// preset's unitBaseName in CreatePresetFromCurrent.
        /// </summary>
        public static string customUnitBaseName = "";
        /// <summary>
        /// Objects recorded by RecordEditorSpawnedUnits; CleanupLeftoverEditorUnits destroys every
        /// entry and empties the set. Being a HashSet, the same root recorded twice is stored once.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<GameObject> trackedEditorSpawnedObjects = new System.Collections.Generic.HashSet<GameObject>();
        /// <summary>
        /// Set to true by ImportNativeRidersIntoEditor when it copies native riders in, and cleared
        /// by ResetActiveState.
        /// </summary>
        public static bool isUnitModeEdited = false;
        /// <summary>
        /// Riders only count as a change, and only get written as active, when this flag is true; a
        /// rider list with the flag off is still stored but treated as unused by the has-changes
        /// checks.
        /// </summary>
        public static bool activeUseSqolRiders = false;
        /// <summary>
        /// Raised by RestoreVanillaRidersInUC around its SetRider or RespawnUnit call and lowered
        /// in a finally block, so an exception never leaves it set.
        /// </summary>
        public static bool isSuppressingSetRiderHook = false;
        /// <summary>
        /// Raised around each CustomUnitHandler.SaveUnit call made while installing preset
        /// blueprints, and always lowered in a finally block right after.
        /// </summary>
        public static bool isSuppressingSaveHook = false;
        public static bool enableBaseXRay = true;
        public static bool enableRiderXRay = true;
        public static bool enableWeaponXRay = true;
        /// <summary>
        /// FindRecordForBlueprint reads only whether this stack is empty during a unit test: empty
        /// means the live editor record may apply, non-empty switches to a saved-record lookup.
        /// </summary>
        public static System.Collections.Generic.Stack<UnitModeRecord> spawningRecordStack = new System.Collections.Generic.Stack<UnitModeRecord>();
        public static System.Collections.Generic.Stack<PropSpawnBoneTracker> spawningPropBonesStack = new System.Collections.Generic.Stack<PropSpawnBoneTracker>();
        public static System.Collections.Generic.List<string> spawningGuidStack = new System.Collections.Generic.List<string>();
        public static System.Collections.Generic.List<string> spawningNameStack = new System.Collections.Generic.List<string>();
        /// <summary>
        /// One entry per non-null active rider in spawn order, holding null where the rider could
        /// not be resolved or spawned, so index i lines up with activeRiders[i] for highlighting
        /// and transform updates.
        /// </summary>
        public static System.Collections.Generic.List<GameObject> ucRiderPreviewObjects = new System.Collections.Generic.List<GameObject>();
        /// <summary>
        /// Nested rider previews spawned under top-level previews; they are not index-aligned with
        /// anything and are only destroyed in bulk by ClearUCRiderPreviews.
        /// </summary>
        public static System.Collections.Generic.List<GameObject> ucNestedRiderPreviewObjects = new System.Collections.Generic.List<GameObject>();
        /// <summary>
        /// Null means the list must be rebuilt on the next GetCachedUnitPickerList call;
        /// InvalidateUnitPickerCache either nulls it or patches a single entry in place.
        /// </summary>
        private static System.Collections.Generic.List<CachedUnitPickerEntry> cachedUnitPickerList = null;
        /// <summary>
        /// Blueprints created or saved during this session; each rebuild of the picker list appends
        /// them after the content database's own list, and duplicates are then dropped by GUID or
        /// name.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnitBlueprint> sessionCreatedBlueprints = new System.Collections.Generic.List<UnitBlueprint>();
        /// <summary>
        /// Attach keys and their labels are parallel arrays: the label at index i names the key at
        /// index i, and the keys are the bone names GetDataHandlerFieldCandidates understands.
        /// </summary>
        public static readonly string[] AttachBoneKeys = new string[] { "Torso", "Head", "Hip", "ArmLeft", "ArmRight", "LegLeft", "LegRight" };
        public static readonly string[] AttachBoneLabels = new string[] { "Torso", "Head", "Hip", "Arm L", "Arm R", "Leg L", "Leg R" };
        /// <summary>
        /// Lock keys and labels are parallel in the same way; EnsureDefaultPartLocks creates one
        /// lock entry per key here, in this order, when they are missing.
        /// </summary>
        public static readonly string[] LockPartKeys = new string[] { "Head", "Torso", "Hip", "ArmLeft", "ArmRight", "LegLeft", "LegRight" };
        public static readonly string[] LockPartLabels = new string[] { "Head", "Torso", "Hip", "Arm L", "Arm R", "Leg L", "Leg R" };
        /// <summary>
        /// Index into ucRiderPreviewObjects of the preview currently shown with the x-ray material;
        /// -1 means none is highlighted.
        /// </summary>
        private static int highlightedEquippedRiderIdx = -1;
        /// <summary>
        /// Original shared material arrays for each renderer that HighlightEquippedRiderPreview
        /// replaced, so ClearEquippedRiderHighlight can put them back exactly.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Renderer, Material[]> highlightedRiderOrigMats = new System.Collections.Generic.Dictionary<Renderer, Material[]>();

        // --- UI & SPAWNING FIXES FOR WEAPON CLONES ---
        public static WeaponSlotConfig CloneWeaponSlot(WeaponSlotConfig src)
        {
            // A null source yields a fresh default slot instead of failing, so callers can pass
            // preset or record weapons that were never set.
            if (src == null) return new WeaponSlotConfig();
            // Copies every field into a new object while repairing bad values: a blank bone
            // becomes "Torso", scales at or below 0.001 become 1, a range at or below 0.05 becomes
            // 15 before clamping to 0.5..500, and an aim turn speed at or below 0.5 becomes 180
            // before clamping to 5..1440. For example customRange 0.02 gives 15, customRange 800
            // gives 500, and turn speed 2000 gives 1440.
            return new WeaponSlotConfig
            {
                mountedMode = src.mountedMode,
                attachBone = string.IsNullOrEmpty(src.attachBone) ? "Torso" : src.attachBone,
                posX = src.posX, posY = src.posY, posZ = src.posZ,
                rotX = src.rotX, rotY = src.rotY, rotZ = src.rotZ,
                scaleX = src.scaleX <= 0.001f ? 1f : src.scaleX,
                scaleY = src.scaleY <= 0.001f ? 1f : src.scaleY,
                scaleZ = src.scaleZ <= 0.001f ? 1f : src.scaleZ,
                useCustomRange = src.useCustomRange,
                customRange = Mathf.Clamp(src.customRange <= 0.05f ? 15f : src.customRange, 0.5f, 500f),
                mountedAimTarget = src.mountedAimTarget,
                mountedAimTurnSpeed = Mathf.Clamp(src.mountedAimTurnSpeed <= 0.5f ? 180f : src.mountedAimTurnSpeed, 5f, 1440f)
            };
        }

        /// <summary>
        /// For each hand whose weapon prop is spawned, a controller is added only when that slot
        /// has custom settings, but an already present controller is reconfigured even after the
        /// settings were cleared, so it always receives the current slot values.
        /// </summary>
        public static void ApplyUCWeaponPreview(UnitEditorManager manager)
        {
            if (manager == null) return;
            // Both weapons are configured against the first object in the editor's spawned base
            // list; with no main unit there is nothing to attach to and the method does nothing.
            GameObject activeUnitObj = GetEditorMainUnitObject(manager);
            if (activeUnitObj == null) return;

            // Process Right Hand Weapon
            if (manager.RightHandedWeapon != null && manager.RightHandedWeapon.spawnedProp != null)
            {
                GameObject weaponObj = manager.RightHandedWeapon.spawnedProp.gameObject;
                SQOLWeaponController controller = weaponObj.GetComponent<SQOLWeaponController>();
                // The controller test lets a hand that was customised earlier be reconfigured with
                // now-default settings instead of being left with stale ones.
                if (activeRightWeapon.HasAnyCustomSettings() || controller != null)
                {
                    if (controller == null) controller = weaponObj.AddComponent<SQOLWeaponController>();
                    Holdable holdable = weaponObj.GetComponentInChildren<Holdable>(true);
                    // The Holdable is only turned off when mounted mode is on; nothing here turns
                    // it back on when mounted mode is later switched off.
                    if (holdable != null && activeRightWeapon.mountedMode) holdable.enabled = false;
                    // The second argument is the only difference between the two hands: true for
                    // the right weapon here, false for the left one below.
                    controller.Configure(activeUnitObj, true, activeRightWeapon, true);
                }
            }

            // Process Left Hand Weapon
            if (manager.LeftHandedWeapon != null && manager.LeftHandedWeapon.spawnedProp != null)
            {
                GameObject weaponObj = manager.LeftHandedWeapon.spawnedProp.gameObject;
                var controller = weaponObj.GetComponent<SQOLWeaponController>();
                // Same sequence as the right hand, using the left slot settings.
                if (activeLeftWeapon.HasAnyCustomSettings() || controller != null)
                {
                    if (controller == null) controller = weaponObj.AddComponent<SQOLWeaponController>();
                    var holdable = weaponObj.GetComponentInChildren<Holdable>(true);
                    if (holdable != null && activeLeftWeapon.mountedMode) holdable.enabled = false;
                    controller.Configure(activeUnitObj, false, activeLeftWeapon, true);
                }
            }
        }

        /// <summary>
        /// Destroys editor-spawned units in three passes: everything recorded earlier, the editor's
        /// own spawned base objects with each unit's separately spawned objects, and, outside a
        /// test, every remaining Unit in the scene except rider preview anchors and the picker
        /// ghost. Any exception stops the remaining passes silently.
        /// </summary>
        public static void CleanupLeftoverEditorUnits(UnitEditorManager manager)
        {
            try
            {
                // First pass: destroy whatever RecordEditorSpawnedUnits captured; Unity's Destroy
                // is deferred to the end of the frame, so the objects still exist until then.
                foreach (var obj in trackedEditorSpawnedObjects)
                {
                    if (obj != null) UnityEngine.Object.Destroy(obj);
                }
                // The set is emptied right away so the same objects are never destroyed twice by a
                // later call.
                trackedEditorSpawnedObjects.Clear();
                if (manager != null)
                {
                    // spawnedBase is a private field read through reflection; if it cannot be
                    // found the value is null and this pass is skipped.
                    var spawnedField = typeof(UnitEditorManager).GetField("spawnedBase", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    GameObject[] spawnedBase = spawnedField?.GetValue(manager) as GameObject[];
                    if (spawnedBase != null)
                    {
                        foreach (GameObject obj in spawnedBase)
                        {
                            if (obj == null) continue;
                            // A unit's spawnedObjects are destroyed one by one because spawn
                            // results can sit outside the base's hierarchy (the preview code has
                            // to reparent such loose objects), so destroying the base alone would
                            // leave them behind.
                            foreach (var u in obj.GetComponentsInChildren<Unit>(true))
                            {
                                if (u != null && u.spawnedObjects != null)
                                {
                                    for (int i = 0; i < u.spawnedObjects.Length; i++)
                                    {
                                        if (u.spawnedObjects[i] != null) UnityEngine.Object.Destroy(u.spawnedObjects[i]);
                                    }
                                }
                            }
                            UnityEngine.Object.Destroy(obj);
                        }
                    }
                }
                // The third pass, a safety sweep, is deliberately restricted to non-test editor state. During the actual
                // test preview, finding every loaded Unit can catch long-lived dataset/photo-cell objects after
                // someone spawns a new infantry. Never destroy those loaded unit roots during the test.
                if (!UnitEditorManager.isTestingUnit)
                {
                    // Every loose Unit's outermost root is destroyed, except units carrying a
                    // rider preview anchor and anything under the picker ghost root, which are
                    // kept alive because they are this class's own previews.
                    foreach (Unit loose in GameObject.FindObjectsOfType<Unit>())
                    {
                        if (loose == null || loose.gameObject == null) continue;
                        if (loose.GetComponent<SQOLRiderPreviewAnchor>() != null) continue;
                        if (loose.transform.root != null && loose.transform.root.name == "SQOL_XRayGhostRoot") continue;
                        if (loose.spawnedObjects != null)
                        {
                            for (int i = 0; i < loose.spawnedObjects.Length; i++)
                            {
                                if (loose.spawnedObjects[i] != null) UnityEngine.Object.Destroy(loose.spawnedObjects[i]);
                            }
                        }
                        UnityEngine.Object.Destroy(loose.transform.root != null ? loose.transform.root.gameObject : loose.gameObject);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Captures the editor's current base objects, each unit's spawned objects and the root of
        /// every other Unit in the scene, so a later CleanupLeftoverEditorUnits call can destroy
        /// them. Any exception ends the capture with only part of it recorded.
        /// </summary>
        public static void RecordEditorSpawnedUnits(UnitEditorManager manager)
        {
            if (manager == null) return;
            try
            {
                // The same private spawnedBase lookup as the cleanup; a missing field just skips
                // this part of the capture.
                var spawnedField = typeof(UnitEditorManager).GetField("spawnedBase", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                GameObject[] spawnedBase = spawnedField?.GetValue(manager) as GameObject[];
                if (spawnedBase != null)
                {
                    foreach (GameObject obj in spawnedBase)
                    {
                        if (obj == null) continue;
                        trackedEditorSpawnedObjects.Add(obj);
                        foreach (var u in obj.GetComponentsInChildren<Unit>(true))
                        {
                            if (u != null && u.spawnedObjects != null)
                            {
                                for (int i = 0; i < u.spawnedObjects.Length; i++)
                                {
                                    if (u.spawnedObjects[i] != null) trackedEditorSpawnedObjects.Add(u.spawnedObjects[i]);
                                }
                            }
                        }
                    }
                }

                // This sweep runs only outside a test; preview anchors and the
                // ghost root are skipped for the same reason as in the cleanup, and whatever roots
                // it adds are destroyed by the cleanup's first pass.
                if (!UnitEditorManager.isTestingUnit)
                foreach (Unit loose in GameObject.FindObjectsOfType<Unit>())
                {
                    if (loose == null || loose.gameObject == null) continue;
                    if (loose.GetComponent<SQOLRiderPreviewAnchor>() != null) continue;
                    if (loose.transform.root != null && loose.transform.root.name == "SQOL_XRayGhostRoot") continue;
                    trackedEditorSpawnedObjects.Add(loose.transform.root != null ? loose.transform.root.gameObject : loose.gameObject);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns true on the first kind of change it finds: active riders, a unit offset or
        /// hover, a turn speed more than 0.01 from 1, a lock or keep-pose, a customised weapon, or
        /// any custom prop bones held by Main.Instance. For example a turn speed of 1.005 alone
        /// counts as no change, while 1.02 counts.
        /// </summary>
        public static bool HasAnyActiveUnitModeChanges()
        {
            // Riders only count when the rider flag is on, so a kept list with the flag off
            // reports no change.
            if (activeUseSqolRiders && activeRiders != null && activeRiders.Count > 0) return true;
            if (HasAnyUnitTransformOffset(activeUnitPos, activeUnitRot, activeHoverInPlace)) return true;
            if (Mathf.Abs(activeTurnSpeedMult - 1f) > 0.01f) return true;
            if (HasAnyPartLock(activePartLocks) || activeKeepPoseOnDeath) return true;
            if ((activeRightWeapon != null && activeRightWeapon.HasAnyCustomSettings()) ||
                (activeLeftWeapon != null && activeLeftWeapon.HasAnyCustomSettings())) return true;

            if (Main.Instance != null && Main.Instance.customPropBones != null && Main.Instance.customPropBones.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Returns a new rider slot with null strings replaced by empty ones, a blank bone replaced
        /// by "Torso" and turnSpeedMult clamped to 0..5, so for example 7 becomes 5 and -1 becomes
        /// 0; a null source gives a default slot.
        /// </summary>
        public static RiderSlotConfig CloneRiderSlot(RiderSlotConfig src)
        {
            if (src == null) return new RiderSlotConfig();
            return new RiderSlotConfig
            {
                riderGuid = src.riderGuid ?? "",
                riderName = src.riderName ?? "",
                attachBone = string.IsNullOrEmpty(src.attachBone) ? "Torso" : src.attachBone,
                posX = src.posX, posY = src.posY, posZ = src.posZ,
                rotX = src.rotX, rotY = src.rotY, rotZ = src.rotZ,
                mountType = src.mountType,
                lockedLegs = src.lockedLegs,
                killWithMain = src.killWithMain,
                freeWalkMode = src.freeWalkMode,
                weldAttachMode = src.weldAttachMode,
                turnSpeedMult = Mathf.Clamp(src.turnSpeedMult, 0f, 5f),
                preserveNativeMountSettings = src.preserveNativeMountSettings,
                dropOnBattleStart = src.dropOnBattleStart,
                dropDelay = src.dropDelay,
                parachuteSpeed = src.parachuteSpeed,
                bundledBlueprintB64 = src.bundledBlueprintB64 ?? ""
            };
        }

        // --- HOT-RELOAD & PICKER FIXES ---
        public static void InvalidateUnitPickerCache(UnitBlueprint newlySavedBp = null)
        {
            // With a blueprint, it is first remembered for future rebuilds, and if a cached list
            // exists the matching entry is replaced or a new one appended instead of dropping the
            // whole cache. A match is sought by GUID first and then by case-insensitive name; an
            // appended entry is not re-sorted and stays at the end until the next full rebuild.
            if (newlySavedBp != null)
            {
                if (!sessionCreatedBlueprints.Contains(newlySavedBp))
                {
                    sessionCreatedBlueprints.Add(newlySavedBp);
                }
                
                if (cachedUnitPickerList != null)
                {
                    string uGuid = ""; 
                    string uName = ""; 
                    Main.ExtractUnitBlueprintIdentity(newlySavedBp, out uGuid, out uName);
                    // A blueprint whose identity has no name is listed under its asset name
                    // instead.
                    if (string.IsNullOrEmpty(uName)) uName = newlySavedBp.name;

                    int idx = -1;
                    if (!string.IsNullOrEmpty(uGuid))
                    {
                        // GUID match is tried first so two units that share a name but have
                        // different GUIDs are not merged.
                        idx = cachedUnitPickerList.FindIndex(x => x != null && x.guid == uGuid);
                    }
                    if (idx < 0 && !string.IsNullOrEmpty(uName))
                    {
                        idx = cachedUnitPickerList.FindIndex(x => x != null && string.Equals(x.name, uName, StringComparison.OrdinalIgnoreCase));
                    }

                    var entry = new CachedUnitPickerEntry { guid = uGuid, name = uName, blueprint = newlySavedBp };

                    if (idx >= 0) cachedUnitPickerList[idx] = entry;
                    else cachedUnitPickerList.Add(entry);
                    // Returning here keeps the patched cache; only the no-blueprint or no-cache
                    // paths fall through to the reset below.
                    return;
                }
            }
            // Dropping the cache makes the next GetCachedUnitPickerList call rebuild it from the
            // content database and the session list.
            cachedUnitPickerList = null;
        }

        /// <summary>
        /// Walks the current game mode's red and blue team layouts through reflection and swaps
        /// each slot's m_unitBlueprint for a freshly resolved blueprint. With a specific blueprint,
        /// only slots that match it are touched; without one, every slot with a valid GUID is
        /// re-resolved. Any missing type, member or service ends the method silently.
        /// </summary>
        public static void SyncTeamLayoutsWithLatestBlueprints(UnitBlueprint specificBp = null)
        {
            try
            {
                DM.ContentDatabase cdb = DM.ContentDatabase.Instance();
                if (cdb == null) return;

                string uGuid = ""; 
                string uName = "";
                if (specificBp != null)
                {
                    Main.ExtractUnitBlueprintIdentity(specificBp, out uGuid, out uName);
                }

                // The game mode service is looked up by full type name at run time and the
                // parameterless generic ServiceLocator.GetService<T>() is closed over it with
                // MakeGenericMethod; if either is missing the method returns.
                Type gmsType = HarmonyLib.AccessTools.TypeByName("Landfall.TABS.GameMode.GameModeService");
                if (gmsType == null) return;

                System.Reflection.MethodInfo genericGetSvc = null;
                foreach (var m in typeof(ServiceLocator).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                {
                    if (m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)
                    {
                        genericGetSvc = m.MakeGenericMethod(gmsType);
                        break;
                    }
                }

                object gms = genericGetSvc?.Invoke(null, null);
                if (gms == null) return;

                var cgmProp = gmsType.GetProperty("CurrentGameMode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                object cgm = cgmProp?.GetValue(gms, null);
                if (cgm == null) return;

                var layoutsProp = cgm.GetType().GetProperty("TeamLayouts", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                object layouts = layoutsProp?.GetValue(cgm, null);
                if (layouts == null) return;

                var getLayoutMethod = layouts.GetType().GetMethod("GetTeamLayout", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (getLayoutMethod == null) return;

                // Only the red and blue teams are refreshed.
                Team[] activeTeams = new Team[] { Team.Red, Team.Blue };
                for (int t = 0; t < activeTeams.Length; t++)
                {
                    System.Collections.IList list = getLayoutMethod.Invoke(layouts, new object[] { activeTeams[t] }) as System.Collections.IList;
                    if (list == null) continue;

                    for (int i = 0; i < list.Count; i++)
                    {
                        object item = list[i];
                        if (item == null) continue;

                        var fld = item.GetType().GetField("m_unitBlueprint", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        UnitBlueprint currentBpInSlot = fld?.GetValue(item) as UnitBlueprint;
                        if (currentBpInSlot == null) continue;

                        string slotGuid, slotName;
                        Main.ExtractUnitBlueprintIdentity(currentBpInSlot, out slotGuid, out slotName);

                        // A GUID that Main.IsInvalidOrDefaultGuid rejects is treated as absent,
                        // which decides between the GUID path and the name path below.
                        bool isReqSpecific = !Main.IsInvalidOrDefaultGuid(uGuid);
                        bool isSlotSpecific = !Main.IsInvalidOrDefaultGuid(slotGuid);

                        UnitBlueprint freshBp = null;
                        if (specificBp != null)
                        {
                            // When both sides have real GUIDs, only an exact GUID match counts and
                            // names are never compared; when either side lacks one, a
                            // case-insensitive name match is used instead. For example a request
                            // with GUID "12" against a slot with no valid GUID falls back to
                            // comparing names.
                            if (isReqSpecific && isSlotSpecific)
                            {
                                if (uGuid == slotGuid)
                                {
                                    // Name fallback is disabled here so a GUID match can only
                                    // resolve by GUID; if resolving fails, the supplied blueprint
                                    // itself is placed in the slot.
                                    freshBp = ResolveUnitBlueprint(uGuid, uName, false) ?? specificBp;
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(uName) && string.Equals(uName, slotName, StringComparison.OrdinalIgnoreCase))
                            {
                                // On the name path the lookup may fall back to names, and the
                                // supplied blueprint is used when nothing resolves.
                                freshBp = ResolveUnitBlueprint(uGuid, uName, true) ?? specificBp;
                            }
                        }
                        else
                        {
                            // Without a specific blueprint, slots lacking a valid GUID are left as
                            // they are.
                            if (isSlotSpecific)
                            {
                                freshBp = ResolveUnitBlueprint(slotGuid, slotName, false);
                            }
                        }

                        // A slot is only written when a different blueprint object was found; fld
                        // is known to be non-null here because currentBpInSlot could only be read
                        // through it.
                        if (freshBp != null && freshBp != currentBpInSlot)
                        {
                            fld.SetValue(item, freshBp);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces every placed sandbox unit built from the given blueprint with a fresh spawn of
        /// the current version at the same spot, facing the same horizontal direction. Team layouts
        /// are synced first, and removal and placement go through the game mode's placement brush
        /// when its methods can be found, otherwise the blueprint is spawned directly. Nothing
        /// happens while the unit creator is active.
        /// </summary>
        public static void RefreshPlacedSandboxUnitsForBlueprint(UnitBlueprint updatedBp)
        {
            if (updatedBp == null) return;
            if (Main.Instance != null && Main.Instance.IsUCActive()) return;

            try
            {
                SyncTeamLayoutsWithLatestBlueprints(updatedBp);

                string tGuid, tName;
                Main.ExtractUnitBlueprintIdentity(updatedBp, out tGuid, out tName);
                bool hasTargetGuid = !Main.IsInvalidOrDefaultGuid(tGuid);
                bool hasTargetName = !string.IsNullOrEmpty(tName);
                
                // Without a GUID or a name no placed unit could be matched, so the refresh stops
                // here.
                if (!hasTargetGuid && !hasTargetName) return;

                // The replacement is resolved from the database, by name only when the target has
                // no GUID; if nothing resolves the given blueprint is used.
                UnitBlueprint canonical = ResolveUnitBlueprint(tGuid, tName, !hasTargetGuid) ?? updatedBp;

                Unit[] allUnits = GameObject.FindObjectsOfType<Unit>();
                List<Unit> toRefresh = new List<Unit>();

                for (int i = 0; i < allUnits.Length; i++)
                {
                    Unit u = allUnits[i];
                    // Inactive units, riders, preview anchors, squad companions and anything
                    // inside the unit editor are never respawned.
                    if (u == null || u.gameObject == null || !u.gameObject.activeInHierarchy) continue;
                    if (u.IsRider) continue;
                    if (u.GetComponent<SQOLRiderPreviewAnchor>() != null) continue;
                    if (u.GetComponent<SQOLSquadCompanionController>() != null) continue;
                    if (u.GetComponentInParent<UnitEditorManager>() != null) continue;

                    UnitBlueprint bpOnUnit = u.unitBlueprint;
                    if (bpOnUnit == null) continue;

                    // A unit matches when it carries the very same blueprint object; otherwise
                    // GUIDs decide when both sides have one, and names decide only when that test
                    // cannot be made. For example target GUID "5" against a unit with GUID "6" and
                    // the same name does not match.
                    bool match = (bpOnUnit == updatedBp);
                    if (!match)
                    {
                        string uGuid, uName;
                        Main.ExtractUnitBlueprintIdentity(bpOnUnit, out uGuid, out uName);
                        bool uDB = !Main.IsInvalidOrDefaultGuid(uGuid);
                        if (hasTargetGuid && uDB) match = (uGuid == tGuid);
                        else if (hasTargetName && !string.IsNullOrEmpty(uName) && string.Equals(uName, tName, StringComparison.OrdinalIgnoreCase)) match = true;
                    }

                    if (match) toRefresh.Add(u);
                }

                // Nothing matched, so the reflective brush lookup below is skipped entirely.
                if (toRefresh.Count == 0) return;

                // Brush and both methods stay null if any reflection step fails; the loop below
                // then falls back to spawning the blueprint directly.
                object brush = null;
                System.Reflection.MethodInfo removeMeth = null;
                System.Reflection.MethodInfo placeMeth = null;

                try
                {
                    Type gmsType = HarmonyLib.AccessTools.TypeByName("Landfall.TABS.GameMode.GameModeService");
                    if (gmsType != null)
                    {
                        System.Reflection.MethodInfo genericGetSvc = null;
                        foreach (var m in typeof(ServiceLocator).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                        {
                            if (m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)
                            {
                                genericGetSvc = m.MakeGenericMethod(gmsType);
                                break;
                            }
                        }

                        object gms = genericGetSvc?.Invoke(null, null);
                        object cgm = gms?.GetType().GetProperty("CurrentGameMode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(gms, null);
                        
                        if (cgm != null)
                        {
                            // The brush is read from a Brush property first, then from an
                            // m_unitPlacementBrush field, then from a brush field, at any
                            // visibility.
                            var brushProp = cgm.GetType().GetProperty("Brush", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            brush = brushProp?.GetValue(cgm, null);
                            if (brush == null) 
                            {
                                var brushField = cgm.GetType().GetField("m_unitPlacementBrush", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) ?? cgm.GetType().GetField("brush", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                brush = brushField?.GetValue(cgm);
                            }

                            if (brush != null)
                            {
                                removeMeth = brush.GetType().GetMethod("RemoveUnitInternal", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                placeMeth = brush.GetType().GetMethod("PlaceUnitInternal", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            }
                        }
                    }
                }
                catch (Exception) { }

                for (int i = 0; i < toRefresh.Count; i++)
                {
                    Unit oldUnit = toRefresh[i];
                    if (oldUnit == null || oldUnit.gameObject == null) continue;

                    // The respawn point comes from the torso when one is found, else from the unit
                    // root, and the facing is flattened to the horizontal plane so the new unit
                    // stands upright.
                    Transform torso = GetTorsoOrRootTransform(oldUnit.gameObject);
                    Vector3 worldPos = torso != null ? torso.position : oldUnit.transform.position;
                    Vector3 worldFwd = torso != null ? torso.forward : oldUnit.transform.forward;
                    worldFwd.y = 0f;
                    // A torso pointing almost straight up or down flattens to a near-zero vector,
                    // so the root's flattened forward is used instead; if that is also degenerate
                    // the rotation becomes identity. For example torso forward (0,1,0) flattens to
                    // zero and switches to the root.
                    if (worldFwd.sqrMagnitude < 0.0001f)
                    {
                        worldFwd = oldUnit.transform.forward;
                        worldFwd.y = 0f;
                    }

                    var respawnRot = worldFwd.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(worldFwd.normalized, Vector3.up) : Quaternion.identity;

                    // Team and campaign flag are read before the old unit is destroyed, because
                    // they are needed for the respawn after it is gone.
                    Team unitTeam = oldUnit.Team;
                    bool isCampaign = oldUnit.CampaignUnit;

                    // Removal through the brush runs while the old Unit is still alive and before
                    // its object is destroyed.
                    if (brush != null && removeMeth != null)
                    {
                        removeMeth.Invoke(brush, new object[] { oldUnit, unitTeam });
                    }

                    // Every squad companion in the scene is destroyed before each respawn, not
                    // only those belonging to this unit.
                    SQOLSquadCompanionController[] companions = UnityEngine.Object.FindObjectsOfType<SQOLSquadCompanionController>();
                    for (int c = 0; c < companions.Length; c++)
                    {
                        if (companions[c] != null && companions[c].gameObject != null)
                        {
                            UnityEngine.Object.Destroy(companions[c].gameObject);
                        }
                    }

                    if (oldUnit != null && oldUnit.gameObject != null)
                    {
                        UnityEngine.Object.Destroy(oldUnit.gameObject);
                    }

                    if (brush != null && placeMeth != null)
                    {
                        // Arguments are positional: blueprint, team, position and rotation lead,
                        // isCampaign carries over from the old unit, and the remaining values are
                        // fixed.
                        placeMeth.Invoke(brush, new object[] { canonical, unitTeam, worldPos, respawnRot, true, null, false, isCampaign, false, 0 });
                    }
                    else
                    {
                        // Fallback when no brush method was found; the spawned Unit is discarded
                        // through the out parameter.
                        canonical.Spawn(worldPos, respawnRot, unitTeam, out _, 1f, isCampaign, true, 0, null);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Expands a lock part key into the bone keys it covers: limbs cover three bones, for
        /// example "ArmLeft" gives ArmLeft, ElbowLeft and WristLeft, and an unknown key is returned
        /// alone.
        /// </summary>
        public static string[] GetPartBoneGroup(string partKey)
        {
            switch (partKey)
            {
                case "Head": return new string[] { "Head" };
                case "Torso": return new string[] { "Torso" };
                case "Hip": return new string[] { "Hip" };
                case "ArmLeft": return new string[] { "ArmLeft", "ElbowLeft", "WristLeft" };
                case "ArmRight": return new string[] { "ArmRight", "ElbowRight", "WristRight" };
                case "LegLeft": return new string[] { "LegLeft", "KneeLeft", "FootLeft" };
                case "LegRight": return new string[] { "LegRight", "KneeRight", "FootRight" };
                default: return new string[] { partKey };
            }
        }

        /// <summary>
        /// Lists the member names tried in order on the unit's DataHandler for each bone key; an
        /// unknown key gives an empty array, so an exact lookup for it returns null.
        /// </summary>
        public static string[] GetDataHandlerFieldCandidates(string key)
        {
            switch (key)
            {
                case "Head": return new string[] { "head" };
                case "Torso": return new string[] { "torso" };
                case "Hip": return new string[] { "hip" };
                case "ArmLeft": return new string[] { "leftArm", "armLeft" };
                case "ElbowLeft": return new string[] { "leftElbow", "elbowLeft", "leftForearm" };
                case "WristLeft": return new string[] { "leftHand", "wristLeft", "handLeft" };
                case "ArmRight": return new string[] { "rightArm", "armRight" };
                case "ElbowRight": return new string[] { "rightElbow", "elbowRight", "rightForearm" };
                case "WristRight": return new string[] { "rightHand", "wristRight", "handRight" };
                case "LegLeft": return new string[] { "leftLeg", "legLeft", "leftThigh" };
                case "KneeLeft": return new string[] { "leftKnee", "kneeLeft", "leftShin" };
                case "FootLeft": return new string[] { "footLeft", "leftFoot" };
                case "LegRight": return new string[] { "rightLeg", "legRight", "rightThigh" };
                case "KneeRight": return new string[] { "rightKnee", "kneeRight", "rightShin" };
                case "FootRight": return new string[] { "footRight", "rightFoot" };
                default: return new string[0];
            }
        }

        /// <summary>
        /// Reads the named field, or else the property, at any visibility, and accepts a Transform,
        /// a GameObject or any Component, returning the Transform behind it; returns null when
        /// nothing usable is found.
        /// </summary>
        public static Transform ResolveTransformField(object target, string fieldName)
        {
            if (target == null || string.IsNullOrEmpty(fieldName)) return null;
            Type t = target.GetType();
            var f = t.GetField(fieldName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (f != null)
            {
                object val = f.GetValue(target);
                Transform tr = val as Transform;
                // The cast to object tests for a real null reference, and the second test uses
                // Unity's overloaded comparison, which also reports destroyed objects as null, so
                // destroyed values are skipped.
                if ((object)tr != null && tr != null) return tr;
                GameObject go = val as GameObject;
                if ((object)go != null && go != null) return go.transform;
                Component c = val as Component;
                if ((object)c != null && c != null) return c.transform;
            }
            var p = t.GetProperty(fieldName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (p != null)
            {
                object val = p.GetValue(target, null);
                Transform tr = val as Transform;
                if ((object)tr != null && tr != null) return tr;
                GameObject go = val as GameObject;
                if ((object)go != null && go != null) return go.transform;
                Component c = val as Component;
                if ((object)c != null && c != null) return c.transform;
            }
            return null;
        }

        /// <summary>
        /// Always returns something for a non-null unit: the requested bone through its DataHandler
        /// candidates, else the torso, else the unit's root. A blank key means "Torso". For example
        /// "KneeLeft" tries leftKnee, kneeLeft and leftShin before falling back to the torso.
        /// </summary>
        public static Transform GetBoneTransformOnUnit(GameObject unitObj, string boneKey)
        {
            if (unitObj == null) return null;
            string key = string.IsNullOrEmpty(boneKey) ? "Torso" : boneKey;
            try
            {
                // GetComponentInChildren without an argument ignores inactive objects, so a
                // disabled DataHandler sends the lookup straight to the root fallback.
                DataHandler dh = unitObj.GetComponentInChildren<DataHandler>();
                if (dh != null)
                {
                    var candidates = GetDataHandlerFieldCandidates(key);
                    for (int i = 0; i < candidates.Length; i++)
                    {
                        Transform t = ResolveTransformField(dh, candidates[i]);
                        if (t != null) return t;
                    }
                    Transform torso = ResolveTransformField(dh, "torso");
                    if (torso != null) return torso;
                }
            }
            catch (Exception) { }
            return unitObj.transform;
        }

        /// <summary>
        /// Unlike GetBoneTransformOnUnit this has no torso or root fallback and returns null when
        /// the bone is not found, so callers can tell a missing bone apart from the torso.
        /// </summary>
        public static Transform GetExactBoneTransformOnUnit(GameObject unitObj, string boneKey)
        {
            if (unitObj == null || string.IsNullOrEmpty(boneKey)) return null;
            try
            {
                DataHandler dh = unitObj.GetComponentInChildren<DataHandler>();
                if (dh != null)
                {
                    var candidates = GetDataHandlerFieldCandidates(boneKey);
                    for (int i = 0; i < candidates.Length; i++)
                    {
                        Transform t = ResolveTransformField(dh, candidates[i]);
                        if (t != null) return t;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        public static Transform GetTorsoOrRootTransform(GameObject unitObj)
        {
            // Shorthand for a Torso lookup with the root fallback.
            return GetBoneTransformOnUnit(unitObj, "Torso");
        }

        /// <summary>
        /// Appends an unlocked entry for every lock key not yet present and never changes existing
        /// entries, so after a Clear the list holds exactly the seven keys in LockPartKeys order.
        /// Existing duplicates or extra keys are left in place.
        /// </summary>
        public static void EnsureDefaultPartLocks()
        {
            if (activePartLocks == null) activePartLocks = new List<PartLockConfig>();
            for (int i = 0; i < LockPartKeys.Length; i++)
            {
                string key = LockPartKeys[i];
                if (!activePartLocks.Exists(p => p != null && p.partKey == key))
                {
                    activePartLocks.Add(new PartLockConfig { partKey = key, lockMode = 0 });
                }
            }
        }

        /// <summary>
        /// Null entries are skipped and only lockMode above 0 counts, so a list of seven unlocked
        /// entries reports false.
        /// </summary>
        public static bool HasAnyPartLock(List<PartLockConfig> list)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++) if (list[i] != null && list[i].lockMode > 0) return true;
            return false;
        }

        /// <summary>
        /// Returns every active setting to its default, clears the last exported editor blueprint
        /// and destroys the rider previews and the picker ghost.
        /// </summary>
        public static void ResetActiveState()
        {
            customUnitBasePrefab = null; customUnitBaseName = "";
            isUnitModeEdited = false;
            activeUseSqolRiders = false;
            activeRiders.Clear();
            // The lock list is cleared and then refilled, so after a reset it always holds seven
            // unlocked entries instead of being empty.
            activePartLocks.Clear();
            EnsureDefaultPartLocks();
            activeRightWeapon = new WeaponSlotConfig();
            activeLeftWeapon = new WeaponSlotConfig();
            activeUnitPos = Vector3.zero; activeUnitRot = Vector3.zero; activeTurnSpeedMult = 1f; activeHoverInPlace = false; activeKeepPoseOnDeath = false;
            Main.lastExportedEditorBlueprint = null;
            ClearUCRiderPreviews();
            ClearPickerGhostPreview();
        }

        public static bool HasAnyUnitTransformOffset(Vector3 pos, Vector3 rot, bool hover)
        {
            // Hover counts on its own; otherwise any position or rotation component beyond 0.01
            // counts. For example position x 0.005 is ignored while 0.02 counts.
            return (hover || Mathf.Abs(pos.x) > 0.01f || Mathf.Abs(pos.y) > 0.01f || Mathf.Abs(pos.z) > 0.01f || Mathf.Abs(rot.x) > 0.01f || Mathf.Abs(rot.y) > 0.01f || Mathf.Abs(rot.z) > 0.01f);
        }

        // --- STORAGE & SAVING LOGIC ---
        private static string GetFilePath()
        {
            // The folder under the BepInEx plugin path is created on every call if missing, so
            // callers can write without checking.
            string folder = System.IO.Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves");
            if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, "unit_modes.txt");
        }

        private static string GetLegacyJsonFilePath()
        {
            // Older JSON store in the same folder; Load reads it only when the text file does not
            // exist.
            string folder = System.IO.Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves");
            if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, "unit_modes.json");
        }

        private static string SanitizePipe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static float ParseInvFloat(string s, float defVal = 0f)
        {
            if (string.IsNullOrWhiteSpace(s)) return defVal;
            float res;
            if (float.TryParse(s.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out res)) return res;
            return defVal;
        }

        private static int ParseInvInt(string s, int defVal = 0)
        {
            if (string.IsNullOrWhiteSpace(s)) return defVal;
            int res;
            if (int.TryParse(s.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out res)) return res;
            return defVal;
        }

        /// <summary>
        /// Rewrites the whole record file. Each record becomes a block starting with ===UNIT===,
        /// then VER, ID, SQOLRIDERS and UPOS lines, then RIDER, LOCK, PBONE and WEP lines; records
        /// with neither GUID nor name are skipped. Any exception is swallowed, so a failed write
        /// leaves the old file with no signal.
        /// </summary>
        public static void Save()
        {
            try
            {
                System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
                if (db.units != null)
                {
                    for (int u = 0; u < db.units.Count; u++)
                    {
                        var rec = db.units[u];
                        if (rec == null) continue;
                        if (string.IsNullOrWhiteSpace(rec.unitGuid) && string.IsNullOrWhiteSpace(rec.unitName)) continue;
                        lines.Add("===UNIT===");
                        // The reader accepts both VER|2 and VER|3 and otherwise ignores the
                        // version line.
                        lines.Add("VER|3");
                        lines.Add("ID|" + SanitizePipe(rec.unitGuid) + "|" + SanitizePipe(rec.unitName));
                        lines.Add("SQOLRIDERS|" + (rec.useSqolRiders ? "1" : "0"));
                        // Field order is position xyz, rotation xyz, hover, keep-pose, turn speed;
                        // Load reads these by position 1 to 9, so writer and reader must stay in
                        // step.
                        lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "UPOS|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}",
                            rec.unitPosX, rec.unitPosY, rec.unitPosZ, rec.unitRotX, rec.unitRotY, rec.unitRotZ, rec.hoverInPlace ? "1" : "0", rec.keepPoseOnDeath ? "1" : "0", rec.turnSpeedMult));
                        if (rec.riders != null)
                        {
                            for (int r = 0; r < rec.riders.Count; r++)
                            {
                                var rider = rec.riders[r];
                                if (rider == null) continue;
                                // Nineteen positional fields; Load and ParsePresetFromLines read
                                // them by index 1 to 19 and only read each one when the line is
                                // long enough, so trailing fields may be absent.
                                lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "RIDER|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}|{15}|{16}|{17}|{18}",
                                    SanitizePipe(rider.riderGuid), SanitizePipe(rider.riderName), SanitizePipe(string.IsNullOrEmpty(rider.attachBone) ? "Torso" : rider.attachBone), rider.posX, rider.posY, rider.posZ, rider.rotX, rider.rotY, rider.rotZ, rider.mountType, rider.lockedLegs ? "1" : "0", rider.killWithMain ? "1" : "0", rider.freeWalkMode ? "1" : "0", rider.preserveNativeMountSettings ? "1" : "0", rider.dropOnBattleStart ? "1" : "0", rider.dropDelay, rider.parachuteSpeed, rider.weldAttachMode ? "1" : "0", rider.turnSpeedMult));
                            }
                        }
                        if (rec.partLocks != null)
                        {
                            for (int p = 0; p < rec.partLocks.Count; p++)
                            {
                                var pl = rec.partLocks[p];
                                // Only locked parts are written; unlocked entries are rebuilt from
                                // defaults on load.
                                if (pl == null || pl.lockMode <= 0) continue;
                                lines.Add(string.Format("LOCK|{0}|{1}", SanitizePipe(pl.partKey), pl.lockMode));
                            }
                        }
                        if (rec.propBones != null)
                        {
                            for (int p = 0; p < rec.propBones.Count; p++)
                            {
                                var pb = rec.propBones[p];
                                // Prop bone entries need a non-blank bone key to be written.
                                if (pb == null || string.IsNullOrWhiteSpace(pb.boneKey)) continue;
                                lines.Add(string.Format("PBONE|{0}|{1}|{2}", pb.index, SanitizePipe(pb.itemName), SanitizePipe(pb.boneKey)));
                            }
                        }
                        // A weapon line is written only when the slot differs from defaults; the
                        // reader skips any WEP line with fewer than 15 parts.
                        if (rec.rightWeapon != null && rec.rightWeapon.HasAnyCustomSettings())
                        {
                            var w = rec.rightWeapon;
                            lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "WEP|R|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}",
                                w.mountedMode ? "1" : "0", SanitizePipe(string.IsNullOrEmpty(w.attachBone) ? "Torso" : w.attachBone), w.posX, w.posY, w.posZ, w.rotX, w.rotY, w.rotZ, w.scaleX, w.scaleY, w.scaleZ, w.useCustomRange ? "1" : "0", w.customRange, w.mountedAimTarget ? "1" : "0", w.mountedAimTurnSpeed));
                        }
                        if (rec.leftWeapon != null && rec.leftWeapon.HasAnyCustomSettings())
                        {
                            var w = rec.leftWeapon;
                            lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "WEP|L|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}",
                                w.mountedMode ? "1" : "0", SanitizePipe(string.IsNullOrEmpty(w.attachBone) ? "Torso" : w.attachBone), w.posX, w.posY, w.posZ, w.rotX, w.rotY, w.rotZ, w.scaleX, w.scaleY, w.scaleZ, w.useCustomRange ? "1" : "0", w.customRange, w.mountedAimTarget ? "1" : "0", w.mountedAimTurnSpeed));
                        }
                    }
                }
                System.IO.File.WriteAllLines(GetFilePath(), lines.ToArray(), System.Text.Encoding.UTF8);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Clears db and rebuilds it from the text file, or from the legacy JSON file when the text
        /// file is missing, then blanks invalid GUIDs, drops riders that point at their own unit,
        /// prunes empty or placeholder records, saves if anything changed and finally loads all
        /// presets. Because everything runs in one try, an exception partway also skips the preset
        /// load.
        /// </summary>
        public static void Load()
        {
            try
            {
                // Makes sure the editor's own lock list has its default entries, independent of
                // what the file holds.
                EnsureDefaultPartLocks();
                if (db.units == null) db.units = new System.Collections.Generic.List<UnitModeRecord>();
                db.units.Clear();
                string path = GetFilePath();
                if (System.IO.File.Exists(path))
                {
                    string[] lines = System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8);
                    UnitModeRecord current = null;
                    bool hasUseFlag = false;
                    // Infers the rider flag for records written without a SQOLRIDERS line, then
                    // adds the record to db. More than one rider means riders are on; a single
                    // rider means off only when it looks like a plain native mount:
                    // preserveNativeMountSettings set, no free walk or weld, turn speed within
                    // 0.01 of 1, Torso bone and all offsets within 0.005. For example one rider
                    // with posY 0.3 turns the flag on.
                    Action<UnitModeRecord, bool> finalizeRec = (recToFinalize, hasFlag) =>
                    {
                        if (recToFinalize == null) return;
                        if (!hasFlag && recToFinalize.riders != null && recToFinalize.riders.Count > 0)
                        {
                            bool useRiders = (recToFinalize.riders.Count > 1);
                            if (!useRiders && recToFinalize.riders[0] != null)
                            {
                                RiderSlotConfig q = recToFinalize.riders[0];
                                useRiders = !(q.preserveNativeMountSettings && !q.freeWalkMode && !q.weldAttachMode && Mathf.Abs(q.turnSpeedMult - 1f) <= 0.01f &&
                                    string.Equals(q.attachBone ?? "Torso", "Torso", StringComparison.OrdinalIgnoreCase) &&
                                    Mathf.Abs(q.posX) <= 0.005f && Mathf.Abs(q.posY) <= 0.005f && Mathf.Abs(q.posZ) <= 0.005f &&
                                    Mathf.Abs(q.rotX) <= 0.005f && Mathf.Abs(q.rotY) <= 0.005f && Mathf.Abs(q.rotZ) <= 0.005f);
                            }
                            recToFinalize.useSqolRiders = useRiders;
                        }
                        db.units.Add(recToFinalize);
                    };

                    for (int i = 0; i < lines.Length; i++)
                    {
                        string t = (lines[i] ?? "").Trim();
                        if (string.IsNullOrEmpty(t)) continue;

                        // A new block header finishes the previous record; lines before the first
                        // header are ignored because current is still null.
                        if (t == "===UNIT===")
                        {
                            if (current != null) finalizeRec(current, hasUseFlag);
                            current = new UnitModeRecord();
                            hasUseFlag = false;
                        }
                        else if (current != null && (t == "VER|2" || t == "VER|3")) { /* ok */ }
                        else if (current != null && t.StartsWith("SQOLRIDERS|"))
                        {
                            string[] wrr = t.Split('|');
                            // Any value other than "1" means off; seeing the line at all disables
                            // the inference in finalizeRec.
                            current.useSqolRiders = (wrr.Length > 1 && wrr[1].Trim() == "1");
                            hasUseFlag = true;
                        }
                        else if (current != null && t.StartsWith("ID|"))
                        {
                            string[] p = t.Split('|');
                            if (p.Length > 1) current.unitGuid = p[1].Trim();
                            if (p.Length > 2) current.unitName = p[2].Trim();
                        }
                        else if (current != null && t.StartsWith("UPOS|"))
                        {
                            // Each UPOS field is read only if present, so a short line leaves the
                            // remaining fields at their defaults; turn speed is clamped to 0..5
                            // and defaults to 1.
                            string[] u = t.Split('|');
                            if (u.Length > 1) current.unitPosX = ParseInvFloat(u[1], 0f);
                            if (u.Length > 2) current.unitPosY = ParseInvFloat(u[2], 0f);
                            if (u.Length > 3) current.unitPosZ = ParseInvFloat(u[3], 0f);
                            if (u.Length > 4) current.unitRotX = ParseInvFloat(u[4], 0f);
                            if (u.Length > 5) current.unitRotY = ParseInvFloat(u[5], 0f);
                            if (u.Length > 6) current.unitRotZ = ParseInvFloat(u[6], 0f);
                            if (u.Length > 7) current.hoverInPlace = u[7].Trim() == "1";
                            if (u.Length > 8) current.keepPoseOnDeath = u[8].Trim() == "1";
                            if (u.Length > 9) current.turnSpeedMult = Mathf.Clamp(ParseInvFloat(u[9], 1f), 0f, 5f);
                        }
                        else if (current != null && t.StartsWith("RIDER|"))
                        {
                            // Fields missing at the end of a RIDER line keep whatever
                            // RiderSlotConfig starts with; a blank bone becomes "Torso".
                            string[] r = t.Split('|');
                            var rider = new RiderSlotConfig();
                            if (r.Length > 1) rider.riderGuid = r[1].Trim();
                            if (r.Length > 2) rider.riderName = r[2].Trim();
                            if (r.Length > 3) rider.attachBone = string.IsNullOrEmpty(r[3].Trim()) ? "Torso" : r[3].Trim();
                            if (r.Length > 4) rider.posX = ParseInvFloat(r[4], 0f);
                            if (r.Length > 5) rider.posY = ParseInvFloat(r[5], 0f);
                            if (r.Length > 6) rider.posZ = ParseInvFloat(r[6], 0f);
                            if (r.Length > 7) rider.rotX = ParseInvFloat(r[7], 0f);
                            if (r.Length > 8) rider.rotY = ParseInvFloat(r[8], 0f);
                            if (r.Length > 9) rider.rotZ = ParseInvFloat(r[9], 0f);
                            if (r.Length > 10) rider.mountType = ParseInvInt(r[10], 0);
                            if (r.Length > 11) rider.lockedLegs = r[11].Trim() == "1";
                            if (r.Length > 12) rider.killWithMain = r[12].Trim() == "1";
                            if (r.Length > 13) rider.freeWalkMode = r[13].Trim() == "1";
                            if (r.Length > 14) rider.preserveNativeMountSettings = r[14].Trim() == "1";
                            if (r.Length > 15) rider.dropOnBattleStart = r[15].Trim() == "1";
                            if (r.Length > 16) rider.dropDelay = ParseInvFloat(r[16], 0f);
                            if (r.Length > 17) rider.parachuteSpeed = ParseInvFloat(r[17], 0f);
                            if (r.Length > 18) rider.weldAttachMode = r[18].Trim() == "1";
                            if (r.Length > 19) rider.turnSpeedMult = Mathf.Clamp(ParseInvFloat(r[19], 1f), 0f, 5f);
                            current.riders.Add(rider);
                        }
                        else if (current != null && t.StartsWith("LOCK|"))
                        {
                            string[] lk = t.Split('|');
                            // A LOCK line with fewer than three parts is skipped; a lock mode of 0
                            // is kept in the record even though Save never writes one.
                            if (lk.Length < 3) continue;
                            current.partLocks.Add(new PartLockConfig { partKey = lk[1].Trim(), lockMode = ParseInvInt(lk[2], 0) });
                        }
                        else if (current != null && t.StartsWith("PBONE|"))
                        {
                            string[] pbp = t.Split('|');
                            // A PBONE line needs all four parts and a non-blank bone key,
                            // otherwise it is skipped.
                            if (pbp.Length < 4 || string.IsNullOrWhiteSpace(pbp[3])) continue;
                            current.propBones.Add(new PropBoneSlot { index = ParseInvInt(pbp[1], 0), itemName = pbp[2].Trim(), boneKey = pbp[3].Trim() });
                        }
                        else if (current != null && t.StartsWith("WEP|"))
                        {
                            string[] wp = t.Split('|');
                            // WEP lines with fewer than 15 parts are dropped; the aim target and
                            // aim turn speed fields are optional and default to false and 180.
                            // Unlike CloneWeaponSlot, no clamping is done here.
                            if (wp.Length < 15) continue;
                            var slot = new WeaponSlotConfig
                            {
                                mountedMode = wp[2].Trim() == "1",
                                attachBone = string.IsNullOrEmpty(wp[3].Trim()) ? "Torso" : wp[3].Trim(),
                                posX = ParseInvFloat(wp[4], 0f), posY = ParseInvFloat(wp[5], 0f), posZ = ParseInvFloat(wp[6], 0f),
                                rotX = ParseInvFloat(wp[7], 0f), rotY = ParseInvFloat(wp[8], 0f), rotZ = ParseInvFloat(wp[9], 0f),
                                scaleX = ParseInvFloat(wp[10], 1f), scaleY = ParseInvFloat(wp[11], 1f), scaleZ = ParseInvFloat(wp[12], 1f),
                                useCustomRange = wp[13].Trim() == "1", customRange = ParseInvFloat(wp[14], 15f),
                                mountedAimTarget = wp.Length >= 16 && wp[15].Trim() == "1", mountedAimTurnSpeed = wp.Length >= 17 ? ParseInvFloat(wp[16], 180f) : 180f
                            };
                            // Any side letter other than "L" is stored as the right weapon.
                            if (wp[1].Trim() == "L") current.leftWeapon = slot; else current.rightWeapon = slot;
                        }
                    }
                    // The last block has no following header, so it is finished after the loop.
                    if (current != null) finalizeRec(current, hasUseFlag);
                }
                else
                {
                    // Legacy path: the JSON store is read into db and immediately written out in
                    // the text format, so later loads take the text path; the JSON file itself is
                    // not removed here.
                    string jsonPath = GetLegacyJsonFilePath();
                    if (System.IO.File.Exists(jsonPath))
                    {
                        string json = System.IO.File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
                        UnityEngine.JsonUtility.FromJsonOverwrite(json, db);
                        if (db.units == null) db.units = new System.Collections.Generic.List<UnitModeRecord>();
                        Save();
                    }
                }

                // Baseline count so the later check can tell whether pruning removed anything and
                // a rewrite is needed.
                int countBeforeInvalid = db.units.Count;
                bool guidsSanitized = false;
                for (int i = 0; i < db.units.Count; i++)
                {
                    var rec = db.units[i];
                    if (rec == null) continue;
                    // GUIDs that Main.IsInvalidOrDefaultGuid rejects are blanked so the record is
                    // matched by name from now on.
                    if (Main.IsInvalidOrDefaultGuid(rec.unitGuid))
                    {
                        rec.unitGuid = "";
                        guidsSanitized = true;
                    }
                    if (rec.riders != null && rec.riders.Count > 0)
                    {
                        int beforeCount = rec.riders.Count;
                        string normUnitName = System.Text.RegularExpressions.Regex.Replace((rec.unitName ?? "").Trim(), @"\s+", " ");
                        // Removes null riders and riders that are the unit itself, matched by
                        // equal valid GUIDs or by names compared case-insensitively after
                        // collapsing whitespace; for example unit "Big  Knight" loses a rider
                        // named "big knight".
                        rec.riders.RemoveAll(r => r == null || (!Main.IsInvalidOrDefaultGuid(rec.unitGuid) && !Main.IsInvalidOrDefaultGuid(r.riderGuid) && r.riderGuid == rec.unitGuid) || (!string.IsNullOrEmpty(normUnitName) && !string.IsNullOrWhiteSpace(r.riderName) && string.Equals(normUnitName, System.Text.RegularExpressions.Regex.Replace(r.riderName.Trim(), @"\s+", " "), StringComparison.OrdinalIgnoreCase)));
                        if (rec.riders.Count != beforeCount) guidsSanitized = true;
                    }
                }

                // Drops null records, records with no usable identity, records named with the
                // placeholder "unit name", and records where nothing differs from defaults: no
                // active riders, no offset or hover, turn speed within 0.01 of 1, no locks or
                // keep-pose, no prop bones and no customised weapon.
                db.units.RemoveAll(u => 
                    u == null || 
                    (Main.IsInvalidOrDefaultGuid(u.unitGuid) && string.IsNullOrWhiteSpace(u.unitName)) || 
                    string.Equals(u.unitName?.Trim(), "unit name", StringComparison.OrdinalIgnoreCase) || 
                    ((!u.useSqolRiders || u.riders == null || u.riders.Count == 0) && 
                    !HasAnyUnitTransformOffset(new Vector3(u.unitPosX, u.unitPosY, u.unitPosZ), new Vector3(u.unitRotX, u.unitRotY, u.unitRotZ), u.hoverInPlace) && 
                    Mathf.Abs(u.turnSpeedMult - 1f) <= 0.01f && !HasAnyPartLock(u.partLocks) && !u.keepPoseOnDeath && 
                    (u.propBones == null || u.propBones.Count == 0) && 
                    (u.rightWeapon == null || !u.rightWeapon.HasAnyCustomSettings()) && 
                    (u.leftWeapon == null || !u.leftWeapon.HasAnyCustomSettings()))
                );
                // The file is rewritten only when pruning or sanitizing changed something.
                if (db.units.Count != countBeforeInvalid || guidsSanitized) Save();

                // Presets are loaded after the records, and only if nothing above threw.
                LoadAllPresets();
            }
            catch (Exception) { }
        }

        // --- USER FOLDER SET MANAGEMENT (ONE TXT FILE PER SET) ---
        public static string GetPresetsFolder()
        {
            // Creates the preset folder under the record folder if missing and returns its path;
            // each preset lives there as one text file.
            string g = System.IO.Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves", "UnitModeSets");
            if (!System.IO.Directory.Exists(g)) System.IO.Directory.CreateDirectory(g);
            return g;
        }

        private static string GetSafePresetFileName(string name)
        {
            // Removes every invalid file-name and path character, turns spaces into underscores
            // and uses "Unit_Set" for a blank name; for example "Tank? v2" becomes "Tank_v2".
            // Different names can map to the same file, such as "A B" and "A_B".
            string invalidPath = new string(System.IO.Path.GetInvalidFileNameChars()) + new string(System.IO.Path.GetInvalidPathChars());
            string safeName = string.IsNullOrWhiteSpace(name) ? "Unit_Set" : name.Trim();
            foreach (char c in invalidPath)
            {
                safeName = safeName.Replace(c.ToString(), "");
            }
            return safeName.Replace(" ", "_");
        }

        public static string TryExportCustomRiderBase64(string riderGuid, string riderName)
        {
            try
            {
                // Only custom units are exported; built-in units, unresolved riders and any
                // failure all return "".
                UnitBlueprint bp = ResolveUnitBlueprint(riderGuid, riderName, true);
                if (bp == null || !bp.IsCustomUnit) return "";
                // The blueprint is serialized with a default database ID, turned into JSON with
                // JsonUtility and base64-encoded over its UTF-8 bytes;
                // InstallFullUnitPresetIntoDatabase and EnsurePresetRidersInstalled reverse
                // exactly these steps.
                SerializedUnitBlueprint ser = bp.SerializedUnit(default(DatabaseID));
                if (ser == null) return "";
                string json = UnityEngine.JsonUtility.ToJson(ser);
                if (string.IsNullOrEmpty(json)) return "";
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// For each preset rider that no unit in the game resolves to but that carries a bundled
        /// blueprint, decodes it, saves it as a custom unit, adds it to the content database,
        /// patches the picker cache and points the rider's GUID at the new unit. Returns how many
        /// were installed. The try surrounds the whole loop, so an exception on one rider ends the
        /// loop and the count reached so far is returned.
        /// </summary>
        public static int EnsurePresetRidersInstalled(UnitModePreset preset)
        {
            if (preset == null || preset.riders == null) return 0;
            int installedCount = 0;
            try
            {
                DM.ContentDatabase cdb = DM.ContentDatabase.Instance();
                if (cdb == null) return 0;

                Action<RiderSlotConfig> installRider = (r) =>
                {
                    if (r == null) return;
                    // The lookup allows name fallback, so an installed unit with the same name
                    // counts as present and the bundle is not installed.
                    UnitBlueprint existing = ResolveUnitBlueprint(r.riderGuid, r.riderName, true);
                    if (existing != null) return;
                    if (string.IsNullOrEmpty(r.bundledBlueprintB64)) return;

                    // Decoding mirrors TryExportCustomRiderBase64: base64, then UTF-8 JSON, then
                    // JsonUtility, then deserialization against the database's asset loader.
                    byte[] b = Convert.FromBase64String(r.bundledBlueprintB64);
                    string json = Encoding.UTF8.GetString(b);
                    SerializedUnitBlueprint ser = UnityEngine.JsonUtility.FromJson<SerializedUnitBlueprint>(json);
                    if (ser == null) return;

                    UnitBlueprint deser = UnitBlueprint.DeserializedUnit(ser, cdb.AssetLoader, cdb.LandfallContentDatabase);
                    if (deser == null) return;

                    // The save-hook flag is held only for the duration of SaveUnit and is cleared
                    // in finally even if it throws.
                    isSuppressingSaveHook = true;
                    try
                    {
                        CustomUnitHandler.SaveUnit(deser, default(DatabaseID), null);
                    }
                    finally
                    {
                        isSuppressingSaveHook = false;
                    }

                    cdb.AddUserUnitBlueprint(deser);
                    // The new blueprint is added to the session list and the cache, so the
                    // ResolveUnitBlueprint calls made later find it.
                    InvalidateUnitPickerCache(deser);
                    // The rider's GUID is rewritten in the preset to the installed unit's, so
                    // later lookups hit by GUID instead of name.
                    if (deser.Entity != null) r.riderGuid = deser.Entity.GUID.ToString();
                    installedCount++;
                };

                for (int i = 0; i < preset.riders.Count; i++)
                {
                    installRider(preset.riders[i]);
                }
            }
            catch (Exception) { }
            return installedCount;
        }

        /// <summary>
        /// Scales the texture into a size by size sRGB render texture, reads it back, restores the
        /// previously active render texture, releases the temporary one and returns the pixels as
        /// base64 PNG; any failure gives "". For example size 72 gives a 72 by 72 PNG whatever the
        /// source aspect.
        /// </summary>
        public static string EncodeTextureToPngBase64(Texture2D sourceTex, int size = 96)
        {
            if (sourceTex == null) return "";
            try
            {
                RenderTexture rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.Default, RenderTextureReadWrite.sRGB);
                Graphics.Blit(sourceTex, rt);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                byte[] png = ImageConversion.EncodeToPNG(tex);
                UnityEngine.Object.Destroy(tex);
                if (png != null && png.Length > 0) return Convert.ToBase64String(png);
            }
            catch (Exception) { }
            return "";
        }

        public static Texture2D DecodeBase64ToTexture(string b64)
        {
            if (string.IsNullOrWhiteSpace(b64)) return null;
            try
            {
                byte[] bytes = Convert.FromBase64String(b64.Trim());
                // The 2 by 2 texture is only a placeholder; LoadImage resizes it to the decoded
                // image, and a false result returns null.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(tex, bytes)) return tex;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Installs a whole preset: its riders first, then the main unit blueprint renamed to the
        /// preset name with its icon and first rider, then alias and animation records, and finally
        /// a unit-mode record built from the preset's settings. Returns the installed blueprint, or
        /// null when there is no main blueprint or any step fails.
        /// </summary>
        public static UnitBlueprint InstallFullUnitPresetIntoDatabase(UnitModePreset preset, out int installedRidersCount)
        {
            installedRidersCount = 0;
            if (preset == null) return null;

            // Riders are installed before the main unit, so the first rider can be resolved and
            // attached below; they are installed even when the preset has no main blueprint.
            installedRidersCount = EnsurePresetRidersInstalled(preset);

            if (string.IsNullOrEmpty(preset.mainUnitBlueprintB64)) return null;

            try
            {
                DM.ContentDatabase cdb = DM.ContentDatabase.Instance();
                if (cdb == null) return null;

                byte[] bytes = Convert.FromBase64String(preset.mainUnitBlueprintB64);
                string json = Encoding.UTF8.GetString(bytes);
                SerializedUnitBlueprint ser = UnityEngine.JsonUtility.FromJson<SerializedUnitBlueprint>(json);
                if (ser == null) return null;

                UnitBlueprint deser = UnitBlueprint.DeserializedUnit(ser, cdb.AssetLoader, cdb.LandfallContentDatabase);
                if (deser == null) return null;

                // Name precedence is the preset name, then the serialized unit's m_name, then
                // "SQOL Unit".
                string finalName = string.IsNullOrWhiteSpace(preset.presetName) ? (ser.m_name ?? "SQOL Unit") : preset.presetName.Trim();
                if (deser.Entity != null)
                {
                    deser.Entity.Name = finalName;
                }
                deser.name = finalName;

                Texture2D previewTex = preset.GetOrDecodeIconTexture();
                if (previewTex != null)
                {
                    deser.SetIconTexture(previewTex);
                }

                if (preset.riders != null && preset.riders.Count > 0)
                {
                    // Only the first rider becomes the unit's native custom rider, and only when
                    // it resolves to a unit with a non-default database ID.
                    RiderSlotConfig r = preset.riders[0];
                    UnitBlueprint rb = ResolveUnitBlueprint(r.riderGuid, r.riderName, true);
                    if (rb != null && rb.Entity != null && rb.Entity.GUID != default(DatabaseID))
                    {
                        deser.SetCustomRider(rb.Entity.GUID);
                    }
                }

                isSuppressingSaveHook = true;
                try
                {
                    CustomUnitHandler.SaveUnit(deser, default(DatabaseID), null);
                }
                finally
                {
                    isSuppressingSaveHook = false;
                }
                // The new unit is added to the database and the picker cache right after saving,
                // so identity extraction and lookups below can see it.
                cdb.AddUserUnitBlueprint(deser);
                InvalidateUnitPickerCache(deser);

                string mGuid, mName;
                Main.ExtractUnitBlueprintIdentity(deser, out mGuid, out mName);
                if (string.IsNullOrEmpty(mName)) mName = finalName;
                // Alias and animation records are written only when the preset has entries for
                // them.
                if (preset.propAliases != null && preset.propAliases.Count > 0) SQOLUnitAliasManager.SaveUnitRecord(mGuid, mName, preset.propAliases);
                if (preset.animGroups != null && preset.animGroups.Count > 0) SQOLPropAnimManager.SaveUnitRecord(mGuid, mName, preset.animGroups);

                // SaveUnitRecord reads the active editor fields, so these are saved here, replaced
                // with the preset's values for the call and restored in finally, leaving the
                // editor's state as it was.
                bool savedRiders = activeUseSqolRiders;
                Vector3 savedPos = activeUnitPos;
                Vector3 savedRot = activeUnitRot;
                bool savedHover = activeHoverInPlace;
                bool savedKeepPose = activeKeepPoseOnDeath;
                float savedTurnSpeed = activeTurnSpeedMult;
                List<PartLockConfig> savedLocks = activePartLocks;
                WeaponSlotConfig savedRight = activeRightWeapon;
                WeaponSlotConfig savedLeft = activeLeftWeapon;

                try
                {
                    activeUseSqolRiders = preset.useSqolRiders;
                    activeUnitPos = new Vector3(preset.unitPosX, preset.unitPosY, preset.unitPosZ);
                    activeUnitRot = new Vector3(preset.unitRotX, preset.unitRotY, preset.unitRotZ);
                    activeHoverInPlace = preset.hoverInPlace;
                    activeKeepPoseOnDeath = preset.keepPoseOnDeath;
                    activeTurnSpeedMult = preset.turnSpeedMult;
                    // The preset's lock list is used directly rather than copied; SaveUnitRecord
                    // only copies its locked entries into the record.
                    activePartLocks = preset.partLocks ?? new List<PartLockConfig>();
                    activeRightWeapon = CloneWeaponSlot(preset.rightWeapon);
                    activeLeftWeapon = CloneWeaponSlot(preset.leftWeapon);

                    // Riders and prop bones come from the preset; if the preset has no prop bone
                    // list, SaveUnitRecord falls back to snapshotting the live editor.
                    SaveUnitRecord(mGuid, mName, preset.riders, preset.propBones);
                }
                finally
                {
                    activeUseSqolRiders = savedRiders;
                    activeUnitPos = savedPos;
                    activeUnitRot = savedRot;
                    activeHoverInPlace = savedHover;
                    activeKeepPoseOnDeath = savedKeepPose;
                    activeTurnSpeedMult = savedTurnSpeed;
                    activePartLocks = savedLocks;
                    activeRightWeapon = savedRight;
                    activeLeftWeapon = savedLeft;
                }

                return deser;
            }
            catch (Exception) { return null; }
        }

        public static string SerializePresetToCompressedString(UnitModePreset preset, bool includeIconInLines = true)
        {
            if (preset == null) return "";
            // Serializes to plain lines, gzips their UTF-8 bytes and base64-encodes the result,
            // producing a two-line text whose second line starts with "GZ|";
            // ParsePresetFromRawText finds that line to reverse it.
            string plainText = string.Join("\n", SerializePresetToLines(preset, includeIconInLines).ToArray());
            byte[] raw = Encoding.UTF8.GetBytes(plainText);
            using (MemoryStream outStream = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the gzip stream is disposed, and
                // disposing it first flushes the final compressed block so ToArray below holds
                // complete data.
                using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(outStream, System.IO.Compression.CompressionMode.Compress, true))
                {
                    gz.Write(raw, 0, raw.Length);
                }
                string b64 = Convert.ToBase64String(outStream.ToArray());
                return "===UNITSET===\nGZ|" + b64;
            }
        }

        /// <summary>
        /// Reverses the compressed form: base64 to bytes, gunzip in 4096-byte chunks until Read
        /// returns 0, decode UTF-8, split on any newline style and parse. Bad base64 or gzip data
        /// throws to the caller.
        /// </summary>
        private static UnitModePreset DecompressUnitSetBase64(string b64, string fallbackName)
        {
            byte[] compressed = Convert.FromBase64String(b64.Trim());
            using (MemoryStream inStream = new MemoryStream(compressed))
            using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(inStream, System.IO.Compression.CompressionMode.Decompress))
            using (MemoryStream outStream = new MemoryStream())
            {
                byte[] buf = new byte[4096];
                int read;
                while ((read = gz.Read(buf, 0, buf.Length)) > 0)
                {
                    outStream.Write(buf, 0, read);
                }
                string plainText = Encoding.UTF8.GetString(outStream.ToArray());
                string[] lines = plainText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                return ParsePresetFromLines(lines, fallbackName);
            }
        }

        public static UnitModePreset ParsePresetFromRawText(string rawText, string fallbackName)
        {
            // Accepts three forms: text starting with "===UNITSET_GZ===" followed by base64, any
            // text containing a line that starts with "GZ|" (the first such line wins and the rest
            // is ignored), and plain preset lines.
            if (string.IsNullOrWhiteSpace(rawText)) return null;
            string trimmed = rawText.TrimStart();
            if (trimmed.StartsWith("===UNITSET_GZ==="))
            {
                return DecompressUnitSetBase64(trimmed.Substring("===UNITSET_GZ===".Length), fallbackName);
            }
            
            string[] lines = rawText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                string t = (lines[i] ?? "").Trim();
                if (t.StartsWith("GZ|"))
                {
                    return DecompressUnitSetBase64(t.Substring(3), fallbackName);
                }
            }
            return ParsePresetFromLines(lines, fallbackName);
        }

        /// <summary>
        /// Builds the preset's line form: header, version, META, SQOLRIDERS, UPOS, optional MAINBP
        /// and ICON, then ALIAS, PBONE, animation group, RIDER with bundle, LOCK and WEP lines.
        /// Riders without a bundled blueprint get one exported here, and the result is stored back
        /// into the preset rider.
        /// </summary>
        public static System.Collections.Generic.List<string> SerializePresetToLines(UnitModePreset preset, bool includeIconInLines = true)
        {
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            lines.Add("===UNITSET===");
            lines.Add("VER|3");
            lines.Add(string.Format("META|{0}|{1}|{2}", SanitizePipe(preset.presetName), SanitizePipe(preset.unitBaseName), preset.mainPropCount));
            lines.Add("SQOLRIDERS|" + (preset.useSqolRiders ? "1" : "0"));
            // Numbers use the invariant culture so a comma-decimal locale never produces extra
            // separators; the reader also turns commas into dots.
            lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "UPOS|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}", preset.unitPosX, preset.unitPosY, preset.unitPosZ, preset.unitRotX, preset.unitRotY, preset.unitRotZ, preset.hoverInPlace ? "1" : "0", preset.keepPoseOnDeath ? "1" : "0", preset.turnSpeedMult));
            if (!string.IsNullOrEmpty(preset.mainUnitBlueprintB64))
            {
                lines.Add("MAINBP|" + preset.mainUnitBlueprintB64);
            }
            // The icon can be left out so the text stays short while the main blueprint is still
            // included.
            if (includeIconInLines && !string.IsNullOrEmpty(preset.unitIconB64))
            {
                lines.Add("ICON|" + preset.unitIconB64);
            }
            if (preset.propAliases != null)
            {
                for (int i = 0; i < preset.propAliases.Count; i++)
                {
                    var pa = preset.propAliases[i];
                    if (pa == null || string.IsNullOrWhiteSpace(pa.alias)) continue;
                    lines.Add(string.Format("ALIAS|{0}|{1}|{2}", pa.index, SanitizePipe(pa.itemName), SanitizePipe(pa.alias)));
                }
            }
            if (preset.propBones != null)
            {
                for (int i = 0; i < preset.propBones.Count; i++)
                {
                    var pb = preset.propBones[i];
                    if (pb == null || string.IsNullOrWhiteSpace(pb.boneKey)) continue;
                    lines.Add(string.Format("PBONE|{0}|{1}|{2}", pb.index, SanitizePipe(pb.itemName), SanitizePipe(pb.boneKey)));
                }
            }
            if (preset.animGroups != null)
            {
                for (int gi = 0; gi < preset.animGroups.Count; gi++)
                {
                    SQOLPropAnimManager.AppendGroupLines(lines, preset.animGroups[gi]);
                }
            }
            if (preset.riders != null)
            {
                // Maps a rider key to the first rider whose bundle was written, so a repeated
                // rider gets a short reference line instead of the same blob again; keys compare
                // case-insensitively.
                System.Collections.Generic.Dictionary<string, int> bpByKey = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < preset.riders.Count; i++)
                {
                    var r = preset.riders[i];
                    if (r == null) continue;
                    lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "RIDER|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}|{15}|{16}|{17}|{18}",
                        SanitizePipe(r.riderGuid), SanitizePipe(r.riderName), SanitizePipe(string.IsNullOrEmpty(r.attachBone) ? "Torso" : r.attachBone), r.posX, r.posY, r.posZ, r.rotX, r.rotY, r.rotZ, r.mountType, r.lockedLegs ? "1" : "0", r.killWithMain ? "1" : "0", r.freeWalkMode ? "1" : "0", r.preserveNativeMountSettings ? "1" : "0", r.dropOnBattleStart ? "1" : "0", r.dropDelay, r.parachuteSpeed, r.weldAttachMode ? "1" : "0", r.turnSpeedMult));

                    // Key is the GUID when present, otherwise the name; for example riders 0 and 2
                    // with the same GUID produce "RIDERBP|0|..." and later "RIDERBPREF|2|0".
                    string riderKey = !string.IsNullOrEmpty(r.riderGuid) ? ("G:" + r.riderGuid) : ("N:" + r.riderName);
                    int existingIdx;
                    if (bpByKey.TryGetValue(riderKey, out existingIdx))
                    {
                        lines.Add(string.Format("RIDERBPREF|{0}|{1}", i, existingIdx));
                    }
                    else
                    {
                        string b64Blob = r.bundledBlueprintB64;
                        // A missing bundle is exported and cached on the rider, so serializing the
                        // same preset again reuses it.
                        if (string.IsNullOrEmpty(b64Blob))
                        {
                            b64Blob = TryExportCustomRiderBase64(r.riderGuid, r.riderName);
                            r.bundledBlueprintB64 = b64Blob;
                        }
                        // A rider with no exportable blueprint gets no bundle line and is not
                        // registered, so a later rider with the same key tries again.
                        if (!string.IsNullOrEmpty(b64Blob))
                        {
                            bpByKey[riderKey] = i;
                            // The bundle line comes after its RIDER line because the reader only
                            // accepts a bundle for a rider index it has already parsed.
                            lines.Add(string.Format("RIDERBP|{0}|{1}", i, b64Blob));
                        }
                    }
                }
            }

            if (preset.partLocks != null)
            {
                for (int i = 0; i < preset.partLocks.Count; i++)
                {
                    var pl = preset.partLocks[i];
                    if (pl == null || pl.lockMode <= 0) continue;
                    lines.Add(string.Format("LOCK|{0}|{1}", SanitizePipe(pl.partKey), pl.lockMode));
                }
            }
            if (preset.rightWeapon != null && preset.rightWeapon.HasAnyCustomSettings())
            {
                var w = preset.rightWeapon;
                lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "WEP|R|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}",
                    w.mountedMode ? "1" : "0", SanitizePipe(string.IsNullOrEmpty(w.attachBone) ? "Torso" : w.attachBone), w.posX, w.posY, w.posZ, w.rotX, w.rotY, w.rotZ, w.scaleX, w.scaleY, w.scaleZ, w.useCustomRange ? "1" : "0", w.customRange, w.mountedAimTarget ? "1" : "0", w.mountedAimTurnSpeed));
            }
            if (preset.leftWeapon != null && preset.leftWeapon.HasAnyCustomSettings())
            {
                var w = preset.leftWeapon;
                lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "WEP|L|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}",
                    w.mountedMode ? "1" : "0", SanitizePipe(string.IsNullOrEmpty(w.attachBone) ? "Torso" : w.attachBone), w.posX, w.posY, w.posZ, w.rotX, w.rotY, w.rotZ, w.scaleX, w.scaleY, w.scaleZ, w.useCustomRange ? "1" : "0", w.customRange, w.mountedAimTarget ? "1" : "0", w.mountedAimTurnSpeed));
            }
            return lines;
        }

        /// <summary>
        /// Parses preset lines tolerantly: blank and unknown lines are skipped, every field is
        /// optional, and the file name or caller's name is kept when META gives no name. A line
        /// claimed by the animation group parser is not tested against the prefixes that follow it.
        /// </summary>
        public static UnitModePreset ParsePresetFromLines(string[] lines, string fallbackName)
        {
            UnitModePreset p = new UnitModePreset { presetName = fallbackName };
            bool hasUseFlag = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string t = (lines[i] ?? "").Trim();
                if (string.IsNullOrEmpty(t)) continue;
                // Accepted version lines do nothing; other version lines are ignored.
                if (t == "VER|2" || t == "VER|3") { /* ok */ }
                else if (t.StartsWith("SQOLRIDERS|"))
                {
                    string[] wrr = t.Split('|');
                    p.useSqolRiders = (wrr.Length > 1 && wrr[1].Trim() == "1");
                    hasUseFlag = true;
                }
                else if (t.StartsWith("META|"))
                {
                    string[] m = t.Split('|');
                    // A blank META name keeps the fallback name.
                    if (m.Length > 1 && !string.IsNullOrWhiteSpace(m[1])) p.presetName = m[1].Trim();
                    if (m.Length > 2) p.unitBaseName = m[2].Trim();
                    if (m.Length > 3) p.mainPropCount = ParseInvInt(m[3], 0);
                }
                else if (t.StartsWith("MAINBP|")) p.mainUnitBlueprintB64 = t.Substring("MAINBP|".Length).Trim();
                else if (t.StartsWith("ICON|")) p.unitIconB64 = t.Substring("ICON|".Length).Trim();
                else if (t.StartsWith("ALIAS|"))
                {
                    // Splitting into at most four parts keeps any further '|' characters inside
                    // the alias; fewer than four parts skips the line.
                    string[] alp = t.Split(new[] { '|' }, 4);
                    if (alp.Length < 4) continue;
                    p.propAliases.Add(new PropAliasSlot { index = ParseInvInt(alp[1], 0), itemName = alp[2].Trim(), alias = alp[3].Trim() });
                }
                else if (t.StartsWith("PBONE|"))
                {
                    // Same four-part limit for prop bones; a blank bone key skips the entry.
                    string[] pbp = t.Split(new[] { '|' }, 4);
                    if (pbp.Length < 4 || string.IsNullOrWhiteSpace(pbp[3])) continue;
                    p.propBones.Add(new PropBoneSlot { index = ParseInvInt(pbp[1], 0), itemName = pbp[2].Trim(), boneKey = pbp[3].Trim() });
                }
                else if (SQOLPropAnimManager.TryParseGroupSubLine(t, p.animGroups)) { }
                else if (t.StartsWith("UPOS|"))
                {
                    string[] u = t.Split('|');
                    if (u.Length > 1) p.unitPosX = ParseInvFloat(u[1], 0f);
                    if (u.Length > 2) p.unitPosY = ParseInvFloat(u[2], 0f);
                    if (u.Length > 3) p.unitPosZ = ParseInvFloat(u[3], 0f);
                    if (u.Length > 4) p.unitRotX = ParseInvFloat(u[4], 0f);
                    if (u.Length > 5) p.unitRotY = ParseInvFloat(u[5], 0f);
                    if (u.Length > 6) p.unitRotZ = ParseInvFloat(u[6], 0f);
                    if (u.Length > 7) p.hoverInPlace = u[7].Trim() == "1";
                    if (u.Length > 8) p.keepPoseOnDeath = u[8].Trim() == "1";
                    // Turn speed defaults to 1 when missing or unparsable and is clamped to 0..5.
                    if (u.Length > 9) p.turnSpeedMult = Mathf.Clamp(ParseInvFloat(u[9], 1f), 0f, 5f);
                }
                else if (t.StartsWith("RIDER|"))
                {
                    string[] r = t.Split('|');
                    var rider = new RiderSlotConfig();
                    if (r.Length > 1) rider.riderGuid = r[1].Trim();
                    if (r.Length > 2) rider.riderName = r[2].Trim();
                    if (r.Length > 3) rider.attachBone = string.IsNullOrEmpty(r[3].Trim()) ? "Torso" : r[3].Trim();
                    if (r.Length > 4) rider.posX = ParseInvFloat(r[4], 0f);
                    if (r.Length > 5) rider.posY = ParseInvFloat(r[5], 0f);
                    if (r.Length > 6) rider.posZ = ParseInvFloat(r[6], 0f);
                    if (r.Length > 7) rider.rotX = ParseInvFloat(r[7], 0f);
                    if (r.Length > 8) rider.rotY = ParseInvFloat(r[8], 0f);
                    if (r.Length > 9) rider.rotZ = ParseInvFloat(r[9], 0f);
                    if (r.Length > 10) rider.mountType = ParseInvInt(r[10], 0);
                    if (r.Length > 11) rider.lockedLegs = r[11].Trim() == "1";
                    if (r.Length > 12) rider.killWithMain = r[12].Trim() == "1";
                    if (r.Length > 13) rider.freeWalkMode = r[13].Trim() == "1";
                    if (r.Length > 14) rider.preserveNativeMountSettings = r[14].Trim() == "1";
                    if (r.Length > 15) rider.dropOnBattleStart = r[15].Trim() == "1";
                    if (r.Length > 16) rider.dropDelay = ParseInvFloat(r[16], 0f);
                    if (r.Length > 17) rider.parachuteSpeed = ParseInvFloat(r[17], 0f);
                    if (r.Length > 18) rider.weldAttachMode = r[18].Trim() == "1";
                    if (r.Length > 19) rider.turnSpeedMult = Mathf.Clamp(ParseInvFloat(r[19], 1f), 0f, 5f);
                    p.riders.Add(rider);
                }
                else if (t.StartsWith("RIDERBP|"))
                {
                    // Splitting into three parts keeps the base64 blob whole; a bundle whose rider
                    // index has not been parsed yet is dropped.
                    string[] rbb = t.Split(new[] { '|' }, 3);
                    if (rbb.Length == 3)
                    {
                        int idx = ParseInvInt(rbb[1], -1);
                        if (idx >= 0 && idx < p.riders.Count)
                        {
                            p.riders[idx].bundledBlueprintB64 = rbb[2].Trim();
                        }
                    }
                }
                else if (t.StartsWith("RIDERBPREF|"))
                {
                    // Copies the bundle already held by the source rider; both indexes must refer
                    // to riders parsed so far, so a reference that comes before its source's
                    // bundle line copies an empty value.
                    string[] rrf = t.Split('|');
                    if (rrf.Length < 3) continue;
                    int idx = ParseInvInt(rrf[1], -1);
                    int src = ParseInvInt(rrf[2], -1);
                    if (idx >= 0 && idx < p.riders.Count && src >= 0 && src < p.riders.Count)
                    {
                        p.riders[idx].bundledBlueprintB64 = p.riders[src].bundledBlueprintB64;
                    }
                }
                else if (t.StartsWith("LOCK|"))
                {
                    string[] lk = t.Split('|');
                    if (lk.Length < 3) continue;
                    p.partLocks.Add(new PartLockConfig { partKey = lk[1].Trim(), lockMode = ParseInvInt(lk[2], 0) });
                }
                else if (t.StartsWith("WEP|"))
                {
                    string[] wp = t.Split('|');
                    // A WEP line needs at least 15 parts; aim target and aim turn speed are
                    // optional and default to false and 180.
                    if (wp.Length < 15) continue;
                    var slot = new WeaponSlotConfig
                    {
                        mountedMode = wp[2].Trim() == "1",
                        attachBone = string.IsNullOrEmpty(wp[3].Trim()) ? "Torso" : wp[3].Trim(),
                        posX = ParseInvFloat(wp[4], 0f), posY = ParseInvFloat(wp[5], 0f), posZ = ParseInvFloat(wp[6], 0f),
                        rotX = ParseInvFloat(wp[7], 0f), rotY = ParseInvFloat(wp[8], 0f), rotZ = ParseInvFloat(wp[9], 0f),
                        scaleX = ParseInvFloat(wp[10], 1f), scaleY = ParseInvFloat(wp[11], 1f), scaleZ = ParseInvFloat(wp[12], 1f),
                        useCustomRange = wp[13].Trim() == "1", customRange = ParseInvFloat(wp[14], 15f),
                        mountedAimTarget = wp.Length >= 16 && wp[15].Trim() == "1", mountedAimTurnSpeed = wp.Length >= 17 ? ParseInvFloat(wp[16], 180f) : 180f
                    };
                    if (wp[1].Trim() == "L") p.leftWeapon = slot; else p.rightWeapon = slot;
                }
            }
            // Without a SQOLRIDERS line, any rider turns riders on here, unlike the record loader,
            // which infers the flag from the riders' settings.
            if (!hasUseFlag && p.riders != null && p.riders.Count > 0)
            {
                p.useSqolRiders = true;
            }
            return p;
        }

        /// <summary>
        /// Writes the preset to a file named from its current name, first deleting the .txt and
        /// .json files saved under its previous name when the name changed; for example a preset
        /// last saved as "Tank" and now called "Tank2" deletes Tank.txt and writes Tank2.txt.
        /// Errors are swallowed.
        /// </summary>
        public static void SaveSinglePreset(UnitModePreset preset)
        {
            if (preset == null) return;
            try
            {
                string folder = GetPresetsFolder();
                if (!string.IsNullOrEmpty(preset.lastSavedFileName) && preset.lastSavedFileName != preset.presetName)
                {
                    string oldTxt = System.IO.Path.Combine(folder, GetSafePresetFileName(preset.lastSavedFileName) + ".txt");
                    if (System.IO.File.Exists(oldTxt)) System.IO.File.Delete(oldTxt);
                    string legacyJson = System.IO.Path.Combine(folder, GetSafePresetFileName(preset.lastSavedFileName) + ".json");
                    if (System.IO.File.Exists(legacyJson)) System.IO.File.Delete(legacyJson);
                }
                string path = System.IO.Path.Combine(folder, GetSafePresetFileName(preset.presetName) + ".txt");
                // The icon is always included in files.
                System.IO.File.WriteAllLines(path, SerializePresetToLines(preset, true).ToArray(), System.Text.Encoding.UTF8);
                preset.isSavedToFile = true;
                // Recording the saved name lets the next save detect a rename and remove the old
                // file.
                preset.lastSavedFileName = preset.presetName;
            }
            catch (Exception) { }
        }

        public static void DeletePresetFile(UnitModePreset preset)
        {
            if (preset == null) return;
            try
            {
                string folder = GetPresetsFolder();
                // The last saved name is preferred because the file on disk was named from it even
                // if the preset was renamed since.
                string lookupName = !string.IsNullOrEmpty(preset.lastSavedFileName) ? preset.lastSavedFileName : preset.presetName;
                string txtPath = System.IO.Path.Combine(folder, GetSafePresetFileName(lookupName) + ".txt");
                if (System.IO.File.Exists(txtPath)) System.IO.File.Delete(txtPath);
                string jsonPath = System.IO.Path.Combine(folder, GetSafePresetFileName(lookupName) + ".json");
                if (System.IO.File.Exists(jsonPath)) System.IO.File.Delete(jsonPath);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rebuilds savedPresets from every .txt file, then migrates legacy .json presets: each is
        /// given default lists, saved as a text file only when no text preset with the same name
        /// exists (case-insensitive), and then the JSON file is deleted.
        /// </summary>
        public static void LoadAllPresets()
        {
            try
            {
                savedPresets.Clear();
                string folder = GetPresetsFolder();
                string[] txts = System.IO.Directory.GetFiles(folder, "*.txt");
                for (int i = 0; i < txts.Length; i++)
                {
                    string[] lines = System.IO.File.ReadAllLines(txts[i], System.Text.Encoding.UTF8);
                    // The file name is only a fallback; lastSavedFileName below is set from the
                    // parsed name, which can differ from the file's own name.
                    string fallbackName = System.IO.Path.GetFileNameWithoutExtension(txts[i]);
                    UnitModePreset p = ParsePresetFromLines(lines, fallbackName);
                    if (p != null)
                    {
                        p.isSavedToFile = true;
                        p.lastSavedFileName = p.presetName;
                        p.showDeleteConfirm = false;
                        savedPresets.Add(p);
                    }
                }
                string[] presetJsons = System.IO.Directory.GetFiles(folder, "*.json");
                for (int i = 0; i < presetJsons.Length; i++)
                {
                    string json = System.IO.File.ReadAllText(presetJsons[i], System.Text.Encoding.UTF8);
                    // JsonUtility.FromJson creates a new preset object from the file text.
                    UnitModePreset p = UnityEngine.JsonUtility.FromJson<UnitModePreset>(json);
                    if (p != null)
                    {
                        if (string.IsNullOrWhiteSpace(p.presetName))
                        {
                            p.presetName = System.IO.Path.GetFileNameWithoutExtension(presetJsons[i]);
                        }
                        if (p.riders == null) p.riders = new System.Collections.Generic.List<RiderSlotConfig>();
                        if (p.partLocks == null) p.partLocks = new System.Collections.Generic.List<PartLockConfig>();
                        
                        if (!savedPresets.Exists(x => string.Equals(x.presetName, p.presetName, StringComparison.OrdinalIgnoreCase)))
                        {
                            SaveSinglePreset(p);
                            savedPresets.Add(p);
                        }
                        // The JSON file is deleted even when it was skipped as a duplicate name.
                        try { System.IO.File.Delete(presetJsons[i]); } catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        public static string EncodeUnitSetShareCode(UnitModePreset preset)
        {
            if (preset == null) return "";
            // Same text and gzip steps as SerializePresetToCompressedString but always with the
            // icon, and wrapped with a "SQOLU1:" prefix instead of the two-line form.
            string plainText = string.Join("\n", SerializePresetToLines(preset, true).ToArray());
            byte[] raw = Encoding.UTF8.GetBytes(plainText);
            using (MemoryStream outStream = new MemoryStream())
            {
                using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(outStream, System.IO.Compression.CompressionMode.Compress, true))
                {
                    gz.Write(raw, 0, raw.Length);
                }
                return "SQOLU1:" + Convert.ToBase64String(outStream.ToArray());
            }
        }

        public static UnitModePreset DecodeUnitSetShareCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            string trimmed = code.Trim();
            // The prefix check is exact and case-sensitive; anything else returns null.
            if (!trimmed.StartsWith("SQOLU1:")) return null;

            string b64 = trimmed.Substring("SQOLU1:".Length).Trim();
            // Decompression errors are not caught here and reach the caller.
            UnitModePreset p = DecompressUnitSetBase64(b64, "Imported Unit Set");
            // Decoding a share code installs its bundled riders straight away; the main unit
            // blueprint is not installed here.
            EnsurePresetRidersInstalled(p);
            return p;
        }

        /// <summary>
        /// Captures the editor's current unit as a preset: imports native riders when none are
        /// active, finds a base name, snapshots aliases, prop bones, animation groups, the
        /// blueprint and an icon, copies the active settings, saves the preset file and adds it to
        /// savedPresets.
        /// </summary>
        public static UnitModePreset CreatePresetFromCurrent(UnitEditorManager manager, string desiredName)
        {
            // Riders set through the editor's own rider picker are copied in first, so the preset
            // keeps them even when nothing was configured here.
            if (manager != null && activeRiders.Count == 0)
            {
                ImportNativeRidersIntoEditor(manager);
            }

            string baseName = !string.IsNullOrEmpty(customUnitBaseName) ? customUnitBaseName : "";
            try
            {
                if (string.IsNullOrEmpty(baseName) && manager != null)
                {
                    // UnitBases and currentUnitBase are read by reflection and the selected base's
                    // BaseDisplayName field supplies the name; any failure leaves it empty.
                    var basesF = typeof(UnitEditorManager).GetField("UnitBases", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var currentIdxF = typeof(UnitEditorManager).GetField("currentUnitBase", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    Array basesArr = basesF?.GetValue(manager) as Array;
                    int curIdx = currentIdxF != null ? (int)currentIdxF.GetValue(manager) : -1;
                    if (basesArr != null && curIdx >= 0 && curIdx < basesArr.Length)
                    {
                        var selectedBase = basesArr.GetValue(curIdx);
                        var dispF = selectedBase?.GetType().GetField("BaseDisplayName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        baseName = dispF?.GetValue(selectedBase) as string ?? "";
                    }
                }
            }
            catch (Exception) { }

            string mainBpB64 = "";
            string propIconB64 = "";
            Texture2D propIconTex = null;
            int propCount = 0;
            string capturedUnitName = "";
            var capturedAliases = new System.Collections.Generic.List<PropAliasSlot>();
            var capturedBones = new System.Collections.Generic.List<PropBoneSlot>();
            var capturedAnimGroups = new System.Collections.Generic.List<PropAnimGroup>();

            try
            {
                if (manager != null)
                {
                    if (Main.Instance != null)
                    {
                        capturedAliases = Main.Instance.BuildCurrentAliasSlots(manager);
                        capturedBones = Main.Instance.BuildCurrentPropBoneSlots(manager);
                        capturedAnimGroups = Main.Instance.BuildResolvedEditorAnimGroups(manager);
                    }

                    if (manager.UIManager != null)
                    {
                        string rawName = manager.UIManager.GetUnitName();
                        // The placeholder "unit name" is treated as no name.
                        if (!string.IsNullOrWhiteSpace(rawName) && !string.Equals(rawName.Trim(), "unit name", StringComparison.OrdinalIgnoreCase))
                        {
                            capturedUnitName = rawName.Trim();
                        }
                    }

                    var getBpMethod = typeof(UnitEditorManager).GetMethod("GetBlueprint", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                    var bp = getBpMethod?.Invoke(manager, null) as UnitBlueprint;
                    if (bp != null)
                    {
                        if (!string.IsNullOrEmpty(capturedUnitName))
                        {
                            // The name is written onto the blueprint GetBlueprint returned,
                            // including its entity, before it is serialized.
                            bp.name = capturedUnitName;
                            if (bp.Entity != null) bp.Entity.Name = capturedUnitName;
                        }
                        if (manager.UIManager != null)
                        {
                            bp.UnitDescription = manager.UIManager.GetUnitDescrption();
                        }
                        // Number of props on the blueprint, written to META.
                        propCount = (bp.m_props != null) ? bp.m_props.Length : 0;

                        SerializedUnitBlueprint ser = bp.SerializedUnit(default(DatabaseID));
                        if (ser != null)
                        {
                            string json = UnityEngine.JsonUtility.ToJson(ser);
                            if (!string.IsNullOrEmpty(json))
                            {
                                mainBpB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                            }
                        }
                    }

                    var curIconF = typeof(UnitEditorManager).GetField("currentIcon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // Icon sources in order: the editor's current icon, the loaded unit's sprite,
                    // then a fresh photo from the photo UI.
                    Texture2D iconTex = curIconF?.GetValue(manager) as Texture2D;
                    if (iconTex == null)
                    {
                        var loadedUnitF = typeof(UnitEditorManager).GetField("loadedUnit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        UnitBlueprint loadedBp = loadedUnitF?.GetValue(manager) as UnitBlueprint;
                        if (loadedBp != null && loadedBp.Entity != null)
                        {
                            var sprField = loadedBp.Entity.GetType().GetProperty("SpriteIcon", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            Sprite sp = sprField?.GetValue(loadedBp.Entity, null) as Sprite;
                            if (sp != null) iconTex = sp.texture;
                        }
                    }
                    if (iconTex == null && manager.photoUI != null)
                    {
                        try
                        {
                            iconTex = manager.photoUI.TakePhoto();
                        }
                        catch (Exception) { }
                    }
                    if (iconTex != null)
                    {
                        // The icon is shrunk to 72 pixels and decoded back, so the texture kept on
                        // the preset matches the stored PNG bytes.
                        propIconB64 = EncodeTextureToPngBase64(iconTex, 72);
                        if (!string.IsNullOrEmpty(propIconB64))
                        {
                            propIconTex = DecodeBase64ToTexture(propIconB64);
                        }
                    }
                }
            }
            catch (Exception) { }

            // Name precedence: the requested name, else the editor's unit name, else "Full Unit
            // Set N" numbered from the current preset count; for example with both blank and three
            // presets the name is "Full Unit Set 4".
            string finalName = !string.IsNullOrWhiteSpace(desiredName) ? desiredName.Trim() : (!string.IsNullOrEmpty(capturedUnitName) ? capturedUnitName : ("Full Unit Set " + (savedPresets.Count + 1)));
            UnitModePreset p = new UnitModePreset
            {
                presetName = finalName,
                unitBaseName = baseName,
                useSqolRiders = activeUseSqolRiders,
                unitPosX = activeUnitPos.x,
                unitPosY = activeUnitPos.y,
                unitPosZ = activeUnitPos.z,
                unitRotX = activeUnitRot.x,
                unitRotY = activeUnitRot.y,
                unitRotZ = activeUnitRot.z,
                turnSpeedMult = activeTurnSpeedMult,
                hoverInPlace = activeHoverInPlace,
                keepPoseOnDeath = activeKeepPoseOnDeath,
                mainUnitBlueprintB64 = mainBpB64,
                unitIconB64 = propIconB64,
                mainPropCount = propCount,
                propAliases = capturedAliases,
                propBones = capturedBones,
                animGroups = capturedAnimGroups,
                rightWeapon = CloneWeaponSlot(activeRightWeapon),
                leftWeapon = CloneWeaponSlot(activeLeftWeapon),
                iconTexture = propIconTex
            };
            // Riders are cloned so later editor changes do not change the saved preset.
            foreach (var r in activeRiders)
            {
                if (r == null) continue;
                p.riders.Add(CloneRiderSlot(r));
            }
            // Only locked parts are copied, matching what the file writer keeps.
            if (activePartLocks != null)
            {
                foreach (var pl in activePartLocks)
                {
                    if (pl != null && pl.lockMode > 0)
                        p.partLocks.Add(new PartLockConfig { partKey = pl.partKey, lockMode = pl.lockMode });
                }
            }
            SaveSinglePreset(p);
            savedPresets.Add(p);
            lastSaveStatus = "Saved set: " + p.presetName;
            return p;
        }

        /// <summary>
        /// Stores or updates the record for a unit from the active editor settings and the given
        /// riders, or removes the record when nothing differs from defaults, then rewrites the
        /// file. The unit is identified by a valid GUID, else by name; without either nothing is
        /// saved or removed.
        /// </summary>
        public static void SaveUnitRecord(string guid, string unitName, System.Collections.Generic.List<RiderSlotConfig> riders, System.Collections.Generic.List<PropBoneSlot> explicitPropBones = null)
        {
            string cleanGuid = !Main.IsInvalidOrDefaultGuid(guid) ? guid.Trim() : "";
            string cleanName = !string.IsNullOrWhiteSpace(unitName) ? unitName.Trim() : "";
            // The editor's placeholder name never becomes a record name.
            if (string.Equals(cleanName, "unit name", StringComparison.OrdinalIgnoreCase)) cleanName = "";

            if (string.IsNullOrEmpty(cleanGuid) && string.IsNullOrEmpty(cleanName)) return;

            System.Collections.Generic.List<PropBoneSlot> snapshot = explicitPropBones;
            // Without explicit prop bones the live editor is snapshotted, using the cached editor
            // manager or the first one found in the scene.
            if (snapshot == null && Main.Instance != null)
            {
                UnitEditorManager mgr = Main.Instance.cachedEditorManager ?? UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
                snapshot = Main.Instance.BuildCurrentPropBoneSlots(mgr);
            }
            bool keepPropBones = snapshot != null && snapshot.Count > 0;

            // Riders only count when the rider flag is on and the given list is not empty.
            bool userSignedRiders = (activeUseSqolRiders && riders != null && riders.Count > 0);
            bool hasTransforms = (HasAnyUnitTransformOffset(activeUnitPos, activeUnitRot, activeHoverInPlace) || Mathf.Abs(activeTurnSpeedMult - 1f) > 0.01f);
            bool hasLocks = (HasAnyPartLock(activePartLocks) || activeKeepPoseOnDeath);
            bool hasWeapons = (activeRightWeapon != null && activeRightWeapon.HasAnyCustomSettings()) || (activeLeftWeapon != null && activeLeftWeapon.HasAnyCustomSettings());

            UnitModeRecord existing = null;
            if (!string.IsNullOrEmpty(cleanGuid))
            {
                // A GUID lookup only considers records with valid GUIDs, so a record stored
                // earlier by name alone is not reused and a new record is created.
                existing = db.units.Find(u => u != null && !Main.IsInvalidOrDefaultGuid(u.unitGuid) && u.unitGuid == cleanGuid);
            }
            else if (!string.IsNullOrEmpty(cleanName))
            {
                // The name lookup only considers records without a GUID, so a GUID-keyed record
                // with the same name is never overwritten by name.
                existing = db.units.Find(u => u != null && string.Equals(u.unitName, cleanName, StringComparison.OrdinalIgnoreCase) && Main.IsInvalidOrDefaultGuid(u.unitGuid));
            }

            // Nothing to keep: an existing record is removed and the file rewritten, otherwise
            // nothing is written at all.
            if (!userSignedRiders && !hasTransforms && !hasLocks && !keepPropBones && !hasWeapons)
            {
                if (existing != null)
                {
                    db.units.Remove(existing);
                    Save();
                }
                return;
            }

            if (existing == null)
            {
                existing = new UnitModeRecord();
                db.units.Add(existing);
            }
            // Only identity parts supplied in this call overwrite the stored ones, so saving by
            // name keeps an existing GUID.
            if (!string.IsNullOrEmpty(cleanGuid)) existing.unitGuid = cleanGuid;
            if (!string.IsNullOrEmpty(cleanName)) existing.unitName = cleanName;
            
            existing.useSqolRiders = activeUseSqolRiders;
            existing.unitPosX = activeUnitPos.x; existing.unitPosY = activeUnitPos.y; existing.unitPosZ = activeUnitPos.z;
            existing.unitRotX = activeUnitRot.x; existing.unitRotY = activeUnitRot.y; existing.unitRotZ = activeUnitRot.z;
            existing.turnSpeedMult = activeTurnSpeedMult;
            existing.hoverInPlace = activeHoverInPlace;
            // The single stance lock value is zeroed because the per-part locks below replace it;
            // LoadRecordIntoEditor only uses stanceLockMode when a record has no part locks.
            existing.stanceLockMode = 0;
            existing.keepPoseOnDeath = activeKeepPoseOnDeath;

            // The rider list is replaced with clones of the given riders, not of activeRiders.
            existing.riders = new System.Collections.Generic.List<RiderSlotConfig>();
            if (riders != null)
            {
                foreach (var r in riders)
                {
                    if (r == null) continue;
                    existing.riders.Add(CloneRiderSlot(r));
                }
            }
            existing.rightWeapon = CloneWeaponSlot(activeRightWeapon);
            existing.leftWeapon = CloneWeaponSlot(activeLeftWeapon);
            existing.partLocks = new System.Collections.Generic.List<PartLockConfig>();
            if (activePartLocks != null)
            {
                foreach (var pl in activePartLocks)
                {
                    if (pl != null && pl.lockMode > 0)
                        existing.partLocks.Add(new PartLockConfig { partKey = pl.partKey, lockMode = pl.lockMode });
                }
            }
            existing.propBones = new System.Collections.Generic.List<PropBoneSlot>();
            if (snapshot != null)
            {
                for (int pb = 0; pb < snapshot.Count; pb++)
                {
                    PropBoneSlot slot = snapshot[pb];
                    if (slot == null || string.IsNullOrWhiteSpace(slot.boneKey)) continue;
                    // Bone entries are copied with a trimmed key and a null item name turned into
                    // "".
                    existing.propBones.Add(new PropBoneSlot { index = slot.index, itemName = slot.itemName ?? "", boneKey = slot.boneKey.Trim() });
                }
            }
            Save();
            lastSaveStatus = "Saved to unit: " + (string.IsNullOrEmpty(cleanName) ? cleanGuid : cleanName);
        }

        public static UnitModeRecord FindUnitRecord(string guid, string unitName)
        {
            // A valid GUID decides alone and the name is never consulted; otherwise the name is
            // compared case-insensitively among GUID-less records, and the placeholder "unit name"
            // finds nothing.
            if (db.units == null) return null;
            bool hasGuid = !Main.IsInvalidOrDefaultGuid(guid);
            if (hasGuid)
            {
                return db.units.Find(u => u != null && !Main.IsInvalidOrDefaultGuid(u.unitGuid) && u.unitGuid == guid.Trim());
            }
            else if (!string.IsNullOrWhiteSpace(unitName) && !string.Equals(unitName.Trim(), "unit name", StringComparison.OrdinalIgnoreCase))
            {
                string targetName = unitName.Trim();
                return db.units.Find(u => u != null && string.Equals(u.unitName, targetName, StringComparison.OrdinalIgnoreCase) && Main.IsInvalidOrDefaultGuid(u.unitGuid));
            }
            return null;
        }

        /// <summary>
        /// Builds an unsaved record from the active editor state for units spawned during a test;
        /// returns null when nothing differs from defaults. The record has no GUID or name.
        /// </summary>
        public static UnitModeRecord BuildLiveEditorRecord()
        {
            System.Collections.Generic.List<PropBoneSlot> livePropBones = null;
            if (Main.Instance != null)
            {
                UnitEditorManager mgr = Main.Instance.cachedEditorManager ?? UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
                livePropBones = Main.Instance.BuildCurrentPropBoneSlots(mgr);
            }
            bool hasLiveBones = livePropBones != null && livePropBones.Count > 0;
            bool userSignedRiders = (activeUseSqolRiders && activeRiders.Count > 0);
            bool hasTransforms = HasAnyUnitTransformOffset(activeUnitPos, activeUnitRot, activeHoverInPlace) || Mathf.Abs(activeTurnSpeedMult - 1f) > 0.01f;
            // Customised weapons are counted together with locks here; either is enough to build a
            // record.
            bool hasLocks = HasAnyPartLock(activePartLocks) || activeKeepPoseOnDeath || (activeRightWeapon != null && activeRightWeapon.HasAnyCustomSettings()) || (activeLeftWeapon != null && activeLeftWeapon.HasAnyCustomSettings());

            if (!userSignedRiders && !hasTransforms && !hasLocks && !hasLiveBones) return null;

            UnitModeRecord rec = new UnitModeRecord
            {
                useSqolRiders = activeUseSqolRiders,
                unitPosX = activeUnitPos.x, unitPosY = activeUnitPos.y, unitPosZ = activeUnitPos.z,
                unitRotX = activeUnitRot.x, unitRotY = activeUnitRot.y, unitRotZ = activeUnitRot.z,
                turnSpeedMult = activeTurnSpeedMult,
                hoverInPlace = activeHoverInPlace, keepPoseOnDeath = activeKeepPoseOnDeath,
                rightWeapon = CloneWeaponSlot(activeRightWeapon),
                leftWeapon = CloneWeaponSlot(activeLeftWeapon)
            };
            foreach (var r in activeRiders)
            {
                if (r == null) continue;
                rec.riders.Add(CloneRiderSlot(r));
            }
            if (activePartLocks != null)
            {
                foreach (var pl in activePartLocks)
                {
                    if (pl != null && pl.lockMode > 0)
                        rec.partLocks.Add(new PartLockConfig { partKey = pl.partKey, lockMode = pl.lockMode });
                }
            }
            if (livePropBones != null)
            {
                // The live prop bone list is stored as is, not copied.
                rec.propBones = livePropBones;
            }
            return rec;
        }

        /// <summary>
        /// Picks the unit-mode record for a blueprint being spawned. During a test with an empty
        /// spawn stack, only the last exported editor blueprint on the same team gets the live
        /// editor record; with a non-empty stack, and outside tests, custom units use their saved
        /// record. Built-in units never get one.
        /// </summary>
        public static UnitModeRecord FindRecordForBlueprint(UnitBlueprint bp, Team spawningTeam)
        {
            if (bp == null) return null;

            if (UnitEditorManager.isTestingUnit)
            {
                if (spawningRecordStack.Count == 0)
                {
                    if (Main.lastExportedEditorBlueprint != null && bp == Main.lastExportedEditorBlueprint && spawningTeam == Main.lastExportedEditorTeam)
                    {
                        return BuildLiveEditorRecord();
                    }
                    return null;
                }
                else
                {
                    if (!bp.IsCustomUnit) return null;
                    string xGuid, xName;
                    Main.ExtractUnitBlueprintIdentity(bp, out xGuid, out xName);
                    return FindUnitRecord(xGuid, xName);
                }
            }
            else
            {
                if (!bp.IsCustomUnit) return null;
                string uGuid, uName;
                Main.ExtractUnitBlueprintIdentity(bp, out uGuid, out uName);
                return FindUnitRecord(uGuid, uName);
            }
        }

        /// <summary>
        /// Resets every active setting to its default first, so a null record leaves the editor
        /// clean, then copies the record in with weapons and riders cloned.
        /// </summary>
        public static void LoadRecordIntoEditor(UnitModeRecord rec)
        {
            activeUseSqolRiders = false;
            activeRiders.Clear();
            activePartLocks.Clear();
            EnsureDefaultPartLocks();
            activeRightWeapon = new WeaponSlotConfig();
            activeLeftWeapon = new WeaponSlotConfig();
            activeUnitPos = Vector3.zero;
            activeUnitRot = Vector3.zero;
            activeTurnSpeedMult = 1f;
            activeHoverInPlace = false;
            activeKeepPoseOnDeath = false;

            if (rec == null) return;
            
            activeUseSqolRiders = rec.useSqolRiders;
            activeUnitPos = new Vector3(rec.unitPosX, rec.unitPosY, rec.unitPosZ);
            activeUnitRot = new Vector3(rec.unitRotX, rec.unitRotY, rec.unitRotZ);
            // A stored turn speed of exactly zero is taken as unset and becomes 1; other values
            // are clamped to 0..5. For example 0 gives 1, -2 gives 0 and 7 gives 5.
            activeTurnSpeedMult = Mathf.Clamp(((rec.turnSpeedMult <= 0f && Mathf.Abs(rec.turnSpeedMult) < 0.0001f) ? 1f : rec.turnSpeedMult), 0f, 5f);
            activeHoverInPlace = rec.hoverInPlace;
            activeKeepPoseOnDeath = rec.keepPoseOnDeath;
            activeRightWeapon = CloneWeaponSlot(rec.rightWeapon);
            activeLeftWeapon = CloneWeaponSlot(rec.leftWeapon);
            
            if (rec.riders != null)
            {
                foreach (var r in rec.riders)
                {
                    if (r == null) continue;
                    activeRiders.Add(CloneRiderSlot(r));
                }
            }
            
            // Saved locks are matched by key against the seven default entries; unknown keys are
            // ignored, and a saved mode of 0 is copied as well.
            if (rec.partLocks != null && rec.partLocks.Count > 0)
            {
                foreach (var savedP in rec.partLocks)
                {
                    if (savedP == null) continue;
                    var p = activePartLocks.Find(x => x.partKey == savedP.partKey);
                    if (p != null) p.lockMode = savedP.lockMode;
                }
            }
            else if (rec.stanceLockMode > 0)
            {
                // With no per-part locks, the single stance value 2 sets every part to mode 2, and
                // 1 sets only Hip, LegLeft and LegRight to mode 2.
                foreach (var p in activePartLocks)
                {
                    if (rec.stanceLockMode == 2) p.lockMode = 2;
                    else if (rec.stanceLockMode == 1)
                    {
                        if (p.partKey == "Hip" || p.partKey == "LegLeft" || p.partKey == "LegRight") p.lockMode = 2;
                    }
                }
            }
        }

        // --- GAMEMODE PICKER INTEGRATION ---
        private static System.Collections.Generic.List<CachedUnitPickerEntry> cachedExtraUnitBases = null;
        /// <summary>
        /// Built on the first call and then returned as is; nothing in this class clears it. It
        /// lists every unit base in the content database that has a Unit component and is not
        /// already one of the editor's own bases, each wrapped in a new UnitBlueprint holding only
        /// that base, sorted by name.
        /// </summary>
        public static System.Collections.Generic.List<CachedUnitPickerEntry> GetCachedExtraUnitBases(UnitEditorManager manager)
        {
            if (cachedExtraUnitBases != null) return cachedExtraUnitBases;
            cachedExtraUnitBases = new System.Collections.Generic.List<CachedUnitPickerEntry>();

            try
            {
                var existing = new System.Collections.Generic.HashSet<GameObject>();
                if (manager != null && manager.UnitBases != null)
                {
                    for (int i = 0; i < manager.UnitBases.Length; i++)
                    {
                        if (manager.UnitBases[i] != null && manager.UnitBases[i].UnitBaseBlueprint != null && manager.UnitBases[i].UnitBaseBlueprint.UnitBase != null)
                        {
                            existing.Add(manager.UnitBases[i].UnitBaseBlueprint.UnitBase);
                        }
                    }
                }

                DM.ContentDatabase cdb = DM.ContentDatabase.Instance();
                if (cdb != null)
                {
                    var allBases = cdb.GetAllUnitBases();
                    if (allBases != null)
                    {
                        foreach (var go in allBases)
                        {
                            if (go == null || existing.Contains(go)) continue;
                            if (go.GetComponent<Unit>() == null) continue;
                            existing.Add(go);
                            UnitBlueprint dummyBp = ScriptableObject.CreateInstance<UnitBlueprint>();
                            dummyBp.UnitBase = go;
                            // Keys are numbered in discovery order before the sort, so after
                            // sorting they are no longer in sequence.
                            cachedExtraUnitBases.Add(new CachedUnitPickerEntry { guid = "extrabase_" + cachedExtraUnitBases.Count, name = go.name, blueprint = dummyBp });
                        }
                    }
                }
                cachedExtraUnitBases.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception) { }

            return cachedExtraUnitBases;
        }

        /// <summary>
        /// Returns the cached list unless it is missing or a refresh is forced. A rebuild takes
        /// every content database blueprint followed by the session-created ones, falls back to
        /// every loaded UnitBlueprint object only when both are empty, keeps the first blueprint
        /// for each GUID or name, and sorts by name case-insensitively.
        /// </summary>
        public static System.Collections.Generic.List<CachedUnitPickerEntry> GetCachedUnitPickerList(bool forceRefresh = false)
        {
            if (cachedUnitPickerList != null && !forceRefresh) return cachedUnitPickerList;

            cachedUnitPickerList = new System.Collections.Generic.List<CachedUnitPickerEntry>();
            var rawUnits = new System.Collections.Generic.List<UnitBlueprint>();

            try
            {
                DM.ContentDatabase cdb = DM.ContentDatabase.Instance();
                if (cdb != null)
                {
                    var dbItems = cdb.GetAllUnitBlueprints();
                    if (dbItems != null)
                    {
                        foreach (var bp in dbItems)
                        {
                            if (bp != null) rawUnits.Add(bp);
                        }
                    }
                }
            }
            catch (Exception) { }

            for (int i = 0; i < sessionCreatedBlueprints.Count; i++)
            {
                if (sessionCreatedBlueprints[i] != null)
                {
                    rawUnits.Add(sessionCreatedBlueprints[i]);
                }
            }

            if (rawUnits.Count == 0)
            {
                // Resources.FindObjectsOfTypeAll also returns loaded blueprints that are not part
                // of any scene.
                var sceneBps = Resources.FindObjectsOfTypeAll<UnitBlueprint>();
                foreach (var bp in sceneBps)
                {
                    if (bp != null) rawUnits.Add(bp);
                }
            }

            var seenMap = new System.Collections.Generic.HashSet<string>();
            for (int i = 0; i < rawUnits.Count; i++)
            {
                UnitBlueprint bp = rawUnits[i];
                if (bp == null) continue;

                string uGuid, uName;
                Main.ExtractUnitBlueprintIdentity(bp, out uGuid, out uName);
                if (string.IsNullOrEmpty(uName)) uName = bp.name;

                // GUID is the key when present, otherwise the name, compared case-sensitively; for
                // example a second blueprint without GUID named "Knight" is dropped, and a
                // database blueprint wins over a session one with the same key because it is added
                // first.
                string uniqueKey = !string.IsNullOrEmpty(uGuid) ? uGuid : uName;
                if (seenMap.Contains(uniqueKey)) continue;
                seenMap.Add(uniqueKey);

                cachedUnitPickerList.Add(new CachedUnitPickerEntry { guid = uGuid, name = uName, blueprint = bp });
            }

            cachedUnitPickerList.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            return cachedUnitPickerList;
        }

        /// <summary>
        /// Looks a unit up from a GUID string and optional name. A whole-number GUID becomes a
        /// database ID; an "a_b" GUID tries the two numbers in both orders; then the picker list is
        /// searched for the exact GUID string; and finally, if allowed, for an entry whose listed
        /// name or asset name equals the name case-insensitively. Returns null when all steps fail.
        /// </summary>
        public static UnitBlueprint ResolveUnitBlueprint(string guidStr, string fallbackName, bool allowNameFallback = true)
        {
            bool hasGuid = !Main.IsInvalidOrDefaultGuid(guidStr);
            try
            {
                if (hasGuid)
                {
                    DM.ContentDatabase cdb = DM.ContentDatabase.Instance();
                    if (cdb != null)
                    {
                        string cleanGuid = guidStr.Trim();
                        int intId;
                        if (int.TryParse(cleanGuid, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out intId))
                        {
                            var dbId = new DatabaseID(intId);
                            var b = cdb.GetUnitBlueprint(dbId);
                            if (b != null) return b;
                        }
                        else if (cleanGuid.Contains("_"))
                        {
                            string[] split = cleanGuid.Split('_');
                            int a, b;
                            if (split.Length == 2 && int.TryParse(split[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out a) && int.TryParse(split[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out b))
                            {
                                // For example "7_42" tries DatabaseID(42, 7) first and then
                                // DatabaseID(7, 42).
                                var bp = cdb.GetUnitBlueprint(new DatabaseID(b, a)) ?? cdb.GetUnitBlueprint(new DatabaseID(a, b));
                                if (bp != null) return bp;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // This call may rebuild the picker list when the cache was invalidated.
            var activeList = GetCachedUnitPickerList(false);
            if (hasGuid)
            {
                string cleanGuid = guidStr.Trim();
                for (int i = 0; i < activeList.Count; i++)
                {
                    if (activeList[i].guid == cleanGuid && activeList[i].blueprint != null)
                    {
                        return activeList[i].blueprint;
                    }
                }
            }

            if (allowNameFallback && !string.IsNullOrEmpty(fallbackName))
            {
                for (int i = 0; i < activeList.Count; i++)
                {
                    // The list is sorted by name, so with duplicate names the first one
                    // alphabetically by listed name wins.
                    if (activeList[i].blueprint != null && 
                        (string.Equals(activeList[i].name, fallbackName, StringComparison.OrdinalIgnoreCase) || string.Equals(activeList[i].blueprint.name, fallbackName, StringComparison.OrdinalIgnoreCase)))
                    {
                        return activeList[i].blueprint;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The editor's main unit is the first entry of its private spawnedBase array; all previews
        /// anchor to it, and null means there is nothing to preview against.
        /// </summary>
        public static GameObject GetEditorMainUnitObject(UnitEditorManager manager)
        {
            if (manager == null) return null;
            var spawnedBaseF = typeof(UnitEditorManager).GetField("spawnedBase", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            GameObject[] spawnedBase = spawnedBaseF?.GetValue(manager) as GameObject[];
            if (spawnedBase != null && spawnedBase.Length > 0) return spawnedBase[0];
            return null;
        }

        /// <summary>
        /// Stops the editor from showing its own rider next to the previews built here: clears its
        /// has-rider flag and current rider ID, destroys every spawned base object after the first
        /// and replaces the array with a one-element array.
        /// </summary>
        public static void EnsureNoNativeDuplicateRiderInUC(UnitEditorManager manager)
        {
            if (manager == null) return;
            try
            {
                var hasRiderF = typeof(UnitEditorManager).GetField("m_hasRider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var curRiderF = typeof(UnitEditorManager).GetField("m_currentRider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                hasRiderF?.SetValue(manager, false);
                // A default database ID is how GetNativeEditorRiders recognises that no rider is
                // set.
                curRiderF?.SetValue(manager, default(DatabaseID));

                var spawnedBaseF = typeof(UnitEditorManager).GetField("spawnedBase", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                GameObject[] spawnedBase = spawnedBaseF?.GetValue(manager) as GameObject[];
                if (spawnedBase != null && spawnedBase.Length > 1)
                {
                    for (int i = 1; i < spawnedBase.Length; i++)
                    {
                        if (spawnedBase[i] != null) UnityEngine.Object.Destroy(spawnedBase[i]);
                    }
                    spawnedBaseF.SetValue(manager, new GameObject[] { spawnedBase[0] });
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the editor's native riders: the loaded unit's rider list, or else the single
        /// rider set by the editor's own flags. Once EnsureNoNativeDuplicateRiderInUC has cleared
        /// those flags, only the loaded unit's list can supply riders.
        /// </summary>
        public static System.Collections.Generic.List<UnitBlueprint> GetNativeEditorRiders(UnitEditorManager manager)
        {
            var list = new System.Collections.Generic.List<UnitBlueprint>();
            if (manager == null) return list;

            try
            {
                var loadedUnitF = typeof(UnitEditorManager).GetField("loadedUnit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                UnitBlueprint loadedUnit = loadedUnitF?.GetValue(manager) as UnitBlueprint;

                if (loadedUnit != null && loadedUnit.UnitRiders != null && loadedUnit.UnitRiders.Length > 0)
                {
                    for (int i = 0; i < loadedUnit.UnitRiders.Length; i++)
                    {
                        if (loadedUnit.UnitRiders[i] != null) list.Add(loadedUnit.UnitRiders[i]);
                    }
                }

                if (list.Count == 0)
                {
                    var hasRiderF = typeof(UnitEditorManager).GetField("m_hasRider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var curRiderF = typeof(UnitEditorManager).GetField("m_currentRider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                    if (hasRiderF != null && (bool)hasRiderF.GetValue(manager) && curRiderF != null)
                    {
                        DatabaseID rid = (DatabaseID)curRiderF.GetValue(manager);
                        if (rid != default(DatabaseID))
                        {
                            // The ID's string form goes through ResolveUnitBlueprint's
                            // whole-number or "a_b" parsing; the empty name means only the GUID
                            // paths can succeed.
                            UnitBlueprint bp = ResolveUnitBlueprint(rid.ToString(), "", true);
                            if (bp != null) list.Add(bp);
                        }
                    }
                }
            }
            catch (Exception) { }

            return list;
        }

        /// <summary>
        /// Runs only when no riders are active. Each native rider becomes a Torso slot with zero
        /// offsets, locked legs, kill-with-main and native mount settings kept; if any were added,
        /// riders are switched on, the state is marked edited and the editor's own copy is removed.
        /// </summary>
        public static bool ImportNativeRidersIntoEditor(UnitEditorManager manager)
        {
            if (manager == null || activeRiders.Count > 0) return false;

            var nativeRiders = GetNativeEditorRiders(manager);
            if (nativeRiders.Count == 0) return false;

            for (int i = 0; i < nativeRiders.Count; i++)
            {
                UnitBlueprint nb = nativeRiders[i];
                if (nb == null) continue;

                string g, n;
                Main.ExtractUnitBlueprintIdentity(nb, out g, out n);
                // A blueprint without an identity name uses its asset name.
                if (string.IsNullOrEmpty(n)) n = nb.name;

                activeRiders.Add(new RiderSlotConfig
                {
                    riderGuid = g,
                    riderName = n,
                    attachBone = "Torso",
                    posX = 0f, posY = 0f, posZ = 0f,
                    rotX = 0f, rotY = 0f, rotZ = 0f,
                    mountType = 0,
                    lockedLegs = true,
                    killWithMain = true,
                    freeWalkMode = false,
                    preserveNativeMountSettings = true
                });
            }

            if (activeRiders.Count > 0)
            {
                activeUseSqolRiders = true;
                isUnitModeEdited = true;
                EnsureNoNativeDuplicateRiderInUC(manager);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the preview riders and hands control back to the editor: sets its first native
        /// rider again, or respawns the unit through its private RespawnUnit when there is none.
        /// The suppress flag is held during that call and cleared in finally.
        /// </summary>
        public static void RestoreVanillaRidersInUC(UnitEditorManager manager)
        {
            ClearUCRiderPreviews();
            if (manager == null) return;
            try
            {
                var nativeRiders = GetNativeEditorRiders(manager);
                isSuppressingSetRiderHook = true;
                try
                {
                    if (nativeRiders.Count > 0 && nativeRiders[0] != null)
                    {
                        manager.SetRider(nativeRiders[0]);
                    }
                    else
                    {
                        // AccessTools.Method finds the method by name at any visibility; if it is
                        // missing nothing is called.
                        var respawnMeth = HarmonyLib.AccessTools.Method(typeof(UnitEditorManager), "RespawnUnit", null, null);
                        respawnMeth?.Invoke(manager, null);
                    }
                }
                finally
                {
                    isSuppressingSetRiderHook = false;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Puts every stored material array back on its renderer, skipping renderers already
        /// destroyed, and always resets the highlighted index, even when nothing was stored.
        /// </summary>
        public static void ClearEquippedRiderHighlight()
        {
            if (highlightedRiderOrigMats.Count > 0)
            {
                foreach (var kv in highlightedRiderOrigMats)
                {
                    if (kv.Key != null)
                    {
                        kv.Key.sharedMaterials = kv.Value;
                    }
                }
                highlightedRiderOrigMats.Clear();
            }
            highlightedEquippedRiderIdx = -1;
        }

        /// <summary>
        /// Shows one rider preview in the x-ray material. Turning x-ray off or passing an
        /// out-of-range or empty slot clears any highlight; the same index again does nothing;
        /// otherwise the old highlight is cleared and every renderer of the new preview is
        /// switched, keeping its original materials. Any exception restores the originals.
        /// </summary>
        public static void HighlightEquippedRiderPreview(int riderIndex, bool xrayEnabled)
        {
            if (!xrayEnabled || riderIndex < 0 || riderIndex >= ucRiderPreviewObjects.Count || ucRiderPreviewObjects[riderIndex] == null)
            {
                if (highlightedEquippedRiderIdx != -1 || highlightedRiderOrigMats.Count > 0)
                {
                    ClearEquippedRiderHighlight();
                }
                return;
            }

            if (highlightedEquippedRiderIdx == riderIndex) return;
            ClearEquippedRiderHighlight();
            // The index is recorded before the work, so a repeat call for the same rider returns
            // early even if the material swap stopped partway.
            highlightedEquippedRiderIdx = riderIndex;
            GameObject previewRoot = ucRiderPreviewObjects[riderIndex];
            if (previewRoot == null) return;

            try
            {
                // The x-ray material is created once and shared with the picker ghost, so its
                // colour is whichever of the two creators ran first.
                if (pickerGhostXrayMat == null)
                {
                    Shader s = Shader.Find("GUI/Text Shader");
                    if (s != null)
                    {
                        pickerGhostXrayMat = new Material(s);
                        pickerGhostXrayMat.color = new Color(0.15f, 0.95f, 1.0f, 0.65f);
                    }
                }
                if (pickerGhostXrayMat == null) return;

                var rends = previewRoot.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rends.Length; i++)
                {
                    Renderer r = rends[i];
                    if (r == null) continue;
                    // The original shared array is kept per renderer so
                    // ClearEquippedRiderHighlight can restore it exactly.
                    highlightedRiderOrigMats[r] = r.sharedMaterials;
                    Material[] tgt = new Material[r.sharedMaterials.Length];
                    for (int m = 0; m < tgt.Length; m++) tgt[m] = pickerGhostXrayMat;
                    r.sharedMaterials = tgt;
                }
            }
            catch (Exception) { ClearEquippedRiderHighlight(); }
        }

        // --- PICKER GHOST PREVIEW ---
        private static GameObject pickerGhostRoot = null;
        /// <summary>
        /// Key of the entry the ghost was built for; an empty string means none. It stays set after
        /// a failed build so repeated calls for the same hovered entry return early instead of
        /// retrying.
        /// </summary>
        private static string pickerGhostUnitKey = "";
        private static Material pickerGhostXrayMat = null;

        /// <summary>
        /// Lower-cases, strips the first matching prefix among "unitbase_", "label_", "unit_" and
        /// "base_", removes underscores, hyphens and spaces, and maps four alternate names; for
        /// example "UnitBase_Humanoid" becomes "humanoid" and then "wobbler".
        /// </summary>
        public static string NormalizeUnitBaseKey(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string k = raw.Trim().ToLowerInvariant();
            if (k.StartsWith("unitbase_")) k = k.Substring(9);
            else if (k.StartsWith("label_")) k = k.Substring(6);
            else if (k.StartsWith("unit_")) k = k.Substring(5);
            else if (k.StartsWith("base_")) k = k.Substring(5);
            k = k.Replace("_", "").Replace("-", "").Replace(" ", "");
            if (k == "elephant") return "mammoth";
            if (k == "humanoid") return "wobbler";
            if (k == "skeleton") return "stiffy";
            if (k == "hobbit") return "halfling";
            return k;
        }

        public static void ClearPickerGhostPreview()
        {
            // Destroys the ghost and forgets its key, so the next hover builds a new one.
            if (pickerGhostRoot != null)
            {
                UnityEngine.Object.Destroy(pickerGhostRoot);
                pickerGhostRoot = null;
            }
            pickerGhostUnitKey = "";
        }

        /// <summary>
        /// Every material slot of every renderer, inactive ones included, is replaced by the x-ray
        /// material; originals are not kept because the ghost is destroyed rather than restored.
        /// </summary>
        private static void ApplyXRayMaterialToHierarchy(GameObject root, Material xrayMat)
        {
            if (root == null || xrayMat == null) return;
            var rends = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                var r = rends[i];
                if (r == null) continue;
                Material[] mats = new Material[r.sharedMaterials.Length];
                for (int m = 0; m < mats.Length; m++) mats[m] = xrayMat;
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Turns a spawned unit into an inert display copy: removes spawn freeze components, makes
        /// rigidbodies kinematic, disables colliders and disables every MonoBehaviour present at
        /// that moment. Components added afterwards stay enabled.
        /// </summary>
        private static void StripAllBehaviorsAndPhysics(GameObject root)
        {
            if (root == null) return;
            var freezers = root.GetComponentsInChildren<SpawnFreezeBody>(true);
            for (int fz = 0; fz < freezers.Length; fz++) { if (freezers[fz] != null) UnityEngine.Object.Destroy(freezers[fz]); }
            SQOLPhysicsHelper.SetAllRigidbodiesKinematic(root, true);
            SQOLPhysicsHelper.SetAllCollidersEnabled(root, false);
            var scripts = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < scripts.Length; i++)
            {
                if (scripts[i] != null) scripts[i].enabled = false;
            }
        }

        /// <summary>
        /// Builds a static mesh copy of a prefab under the target root, one child per mesh, placed
        /// and rotated relative to the prefab root and scaled by its world scale. Skinned meshes
        /// are drawn with a plain MeshRenderer in their stored pose without bones, and every
        /// submesh slot, at least one, gets the x-ray material.
        /// </summary>
        private static void CopyPrefabMeshesIntoGhost(GameObject sourcePrefab, GameObject targetRoot, Material xrayMat)
        {
            if (sourcePrefab == null || targetRoot == null || xrayMat == null) return;
            
            var mf = sourcePrefab.GetComponentsInChildren<MeshFilter>(true);
            Transform sourceRootTransform = sourcePrefab.transform;

            for (int i = 0; i < mf.Length; i++)
            {
                if (mf[i] == null || mf[i].sharedMesh == null) continue;
                GameObject go = new GameObject("GhostMesh");
                go.transform.SetParent(targetRoot.transform, false);
                go.transform.localPosition = sourceRootTransform.InverseTransformPoint(mf[i].transform.position);
                go.transform.localRotation = Quaternion.Inverse(sourceRootTransform.rotation) * mf[i].transform.rotation;
                go.transform.localScale = mf[i].transform.lossyScale;
                MeshFilter f = go.AddComponent<MeshFilter>();
                f.sharedMesh = mf[i].sharedMesh;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                int smCount = Mathf.Max(1, mf[i].sharedMesh.subMeshCount);
                Material[] mats = new Material[smCount];
                for (int m = 0; m < smCount; m++) mats[m] = xrayMat;
                r.sharedMaterials = mats;
            }

            var smr = sourcePrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < smr.Length; i++)
            {
                if (smr[i] == null || smr[i].sharedMesh == null) continue;
                GameObject go = new GameObject("GhostSkinnedMesh");
                go.transform.SetParent(targetRoot.transform, false);
                go.transform.localPosition = sourceRootTransform.InverseTransformPoint(smr[i].transform.position);
                go.transform.localRotation = Quaternion.Inverse(sourceRootTransform.rotation) * smr[i].transform.rotation;
                go.transform.localScale = smr[i].transform.lossyScale;
                MeshFilter f = go.AddComponent<MeshFilter>();
                f.sharedMesh = smr[i].sharedMesh;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                int smCount = Mathf.Max(1, smr[i].sharedMesh.subMeshCount);
                Material[] mats = new Material[smCount];
                for (int m = 0; m < smCount; m++) mats[m] = xrayMat;
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Shows an x-ray ghost of the hovered picker unit beside the editor's main unit. Disabled
        /// x-ray or no hovered blueprint clears it; the same key again does nothing. Keys starting
        /// with "base_" get a mesh copy of the base prefab; others spawn the blueprint, gather
        /// loose spawned objects under its root, make it inert and x-ray it, and anchor it so it
        /// follows the main unit.
        /// </summary>
        public static void UpdatePickerGhostPreview(UnitEditorManager manager, CachedUnitPickerEntry hoveredEntry, bool xrayEnabled)
        {
            if (!xrayEnabled || manager == null || hoveredEntry == null || hoveredEntry.blueprint == null)
            {
                if (pickerGhostRoot != null || !string.IsNullOrEmpty(pickerGhostUnitKey))
                {
                    ClearPickerGhostPreview();
                }
                return;
            }

            // The GUID is the key when present, otherwise the name.
            string key = !string.IsNullOrEmpty(hoveredEntry.guid) ? hoveredEntry.guid : hoveredEntry.name;
            if (pickerGhostUnitKey == key) return;
            ClearPickerGhostPreview();
            pickerGhostUnitKey = key;

            GameObject mainUnit = GetEditorMainUnitObject(manager);
            if (mainUnit == null) return;

            try
            {
                if (pickerGhostXrayMat == null)
                {
                    Shader s = Shader.Find("GUI/Text Shader");
                    if (s != null)
                    {
                        pickerGhostXrayMat = new Material(s);
                        pickerGhostXrayMat.color = new Color(0.15f, 0.95f, 1.0f, 0.55f);
                    }
                }
                if (pickerGhostXrayMat == null) return;

                // The ghost stands 1.85 units to the main unit's right with the same rotation.
                Vector3 spawnPos = mainUnit.transform.position + (mainUnit.transform.right * 1.85f);
                Quaternion spawnRot = mainUnit.transform.rotation;

                if (key.StartsWith("base_"))
                {
                    GameObject source = hoveredEntry.blueprint.UnitBase;
                    if (source == null) return;
                    
                    // The root's name is what the editor cleanup passes look for, so units under
                    // it are never destroyed there.
                    pickerGhostRoot = new GameObject("SQOL_XRayGhostRoot");
                    pickerGhostRoot.transform.position = spawnPos;
                    pickerGhostRoot.transform.rotation = spawnRot;
                    CopyPrefabMeshesIntoGhost(source, pickerGhostRoot, pickerGhostXrayMat);
                }
                else
                {
                    TFBGames.UnitPoolInfo? poolInfo = null;
                    Unit spawnUnit = default(Unit);
                    GameObject[] spawnedObjs = hoveredEntry.blueprint.Spawn(spawnPos, spawnRot, manager.currentTeam, out spawnUnit, 1f, false, false, 0, poolInfo);
                    
                    if (spawnedObjs != null && spawnedObjs.Length > 0 && spawnedObjs[0] != null)
                    {
                        pickerGhostRoot = spawnedObjs[0];
                        for (int i = 1; i < spawnedObjs.Length; i++)
                        {
                            // Spawned objects without a parent are moved under the ghost root so
                            // destroying the root removes them too; keeping world position leaves
                            // them where they spawned.
                            if (spawnedObjs[i] != null && spawnedObjs[i].transform.parent == null)
                            {
                                spawnedObjs[i].transform.SetParent(pickerGhostRoot.transform, true);
                            }
                        }
                        
                        // The grip is set before StripAllBehaviorsAndPhysics disables the holding
                        // handler's behaviour.
                        EnforceTwoHandedWeaponGrip(spawnUnit);
                        StripAllBehaviorsAndPhysics(pickerGhostRoot);
                        ApplyXRayMaterialToHierarchy(pickerGhostRoot, pickerGhostXrayMat);
                        
                        // The anchor is added after stripping, so it stays enabled; it gets the
                        // same 1.85 right offset used for the spawn position.
                        var anchor = pickerGhostRoot.AddComponent<SQOLRiderPreviewAnchor>();
                        anchor.Setup(mainUnit.transform, new RiderSlotConfig { posX = 1.85f, posY = 0f, posZ = 0f }, spawnUnit);
                    }
                }
            }
            catch (Exception) { ClearPickerGhostPreview(); pickerGhostUnitKey = key; }
        }

        public static void ClearUCRiderPreviews()
        {
            // The highlight is cleared first so original materials go back onto renderers that
            // still exist; nested previews are destroyed before the top-level ones.
            ClearEquippedRiderHighlight();
            for (int i = 0; i < ucNestedRiderPreviewObjects.Count; i++)
            {
                if (ucNestedRiderPreviewObjects[i] != null)
                {
                    UnityEngine.Object.Destroy(ucNestedRiderPreviewObjects[i]);
                }
            }
            ucNestedRiderPreviewObjects.Clear();

            for (int i = 0; i < ucRiderPreviewObjects.Count; i++)
            {
                if (ucRiderPreviewObjects[i] != null)
                {
                    UnityEngine.Object.Destroy(ucRiderPreviewObjects[i]);
                }
            }
            ucRiderPreviewObjects.Clear();
        }

        /// <summary>
        /// Spawns previews for the riders saved in a rider's own unit record, recursing into their
        /// records in turn. Saved records are used, not the active editor state. The depth limit of
        /// 4 with the first call at depth 1 allows three nested levels, and visitedIds holds the
        /// keys along the current path so a unit that rides itself through a chain is skipped.
        /// </summary>
        private static void SpawnNestedRiderPreviewsRecursive(UnitBlueprint hostBp, GameObject hostObj, Team team, System.Collections.Generic.HashSet<string> visitedIds, int depth)
        {
            if (hostBp == null || hostObj == null || depth >= 4) return;

            string hostGuid, hostName;
            Main.ExtractUnitBlueprintIdentity(hostBp, out hostGuid, out hostName);
            var myRec = FindUnitRecord(hostGuid, hostName);
            if (myRec == null || myRec.riders == null || myRec.riders.Count == 0) return;

            MountPos[] builtInSeats = hostObj.GetComponentsInChildren<MountPos>(true);
            int currentMountedSlotIdx = 0;

            for (int i = 0; i < myRec.riders.Count; i++)
            {
                var rCfg = myRec.riders[i];
                if (rCfg == null) continue;

                // Mounted riders take the next built-in seat index and others get -1; the counter
                // moves before the checks below, so a skipped rider still uses up a seat. For
                // example riders mounted, free-walk, mounted get seats 0, -1 and 1.
                int assignedMountIdx = (!rCfg.freeWalkMode && !rCfg.weldAttachMode) ? currentMountedSlotIdx++ : -1;

                string rKey = !Main.IsInvalidOrDefaultGuid(rCfg.riderGuid) ? ("G:" + rCfg.riderGuid) : ("N:" + (rCfg.riderName ?? "").Trim().ToLowerInvariant());
                // A rider with neither a valid GUID nor a name, or one already on the current
                // path, is skipped.
                if (string.IsNullOrEmpty(rKey) || rKey == "N:" || visitedIds.Contains(rKey)) continue;

                var rBp = ResolveUnitBlueprint(rCfg.riderGuid, rCfg.riderName, true);
                if (rBp == null) continue;

                Transform mountTrans;
                Vector3 effPos, effRot;
                ResolveRiderPreviewAnchor(hostObj, builtInSeats, assignedMountIdx, rCfg, out mountTrans, out effPos, out effRot);

                try
                {
                    Vector3 wPos = mountTrans.TransformPoint(effPos);
                    Quaternion wRot = mountTrans.rotation * Quaternion.Euler(effRot);

                    TFBGames.UnitPoolInfo? pInfo = null;
                    Unit rUnit = default(Unit);
                    GameObject[] spawnedObjs = rBp.Spawn(wPos, wRot, team, out rUnit, 1f, false, false, 0, pInfo);

                    if (spawnedObjs != null && spawnedObjs.Length > 0 && spawnedObjs[0] != null)
                    {
                        GameObject rObj = spawnedObjs[0];
                        for (int so = 1; so < spawnedObjs.Length; so++)
                        {
                            if (spawnedObjs[so] != null && spawnedObjs[so].transform.parent == null) spawnedObjs[so].transform.SetParent(rObj.transform, true);
                        }
                        var freezers = rObj.GetComponentsInChildren<SpawnFreezeBody>(true);
                        for (int fz = 0; fz < freezers.Length; fz++) { if (freezers[fz] != null) UnityEngine.Object.Destroy(freezers[fz]); }

                        // Rigidbodies are made kinematic only during a test or outside battle;
                        // colliders are disabled in every case.
                        if (Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit || !SQOLGameStateHelper.IsBattleState())
                        {
                            SQOLPhysicsHelper.SetAllRigidbodiesKinematic(rObj, true);
                        }

                        SQOLPhysicsHelper.SetAllCollidersEnabled(rObj, false);
                        EnforceTwoHandedWeaponGrip(rUnit);
                        var rAnchor = rObj.AddComponent<SQOLRiderPreviewAnchor>();
                        rAnchor.Setup(mountTrans, effPos, effRot, rUnit);
                        ucNestedRiderPreviewObjects.Add(rObj);

                        // The key is added only for the recursive call and removed after it, so
                        // the same unit can still appear in sibling branches.
                        visitedIds.Add(rKey);
                        SpawnNestedRiderPreviewsRecursive(rBp, rObj, team, visitedIds, depth + 1);
                        visitedIds.Remove(rKey);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// A unit whose blueprint holds its weapon with two hands and has no left weapon gets both
        /// hands set to TwoHanded; the blueprint field name holdinigWithTwoHands is used as
        /// spelled.
        /// </summary>
        public static void EnforceTwoHandedWeaponGrip(Unit u)
        {
            if (u == null || u.unitBlueprint == null) return;
            try
            {
                if (u.unitBlueprint.holdinigWithTwoHands && u.unitBlueprint.LeftWeapon == null && u.holdingHandler != null)
                {
                    u.holdingHandler.rightHandActivity = HoldingHandler.HandActivity.TwoHanded;
                    u.holdingHandler.leftHandActivity = HoldingHandler.HandActivity.TwoHanded;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Chooses where a rider preview hangs. A mounted rider attached to "Torso"
        /// (case-insensitive) with a valid seat index uses that built-in seat; otherwise the rider
        /// hangs on its attach bone, falling back to the unit root. The rider's offsets are used
        /// unchanged either way.
        /// </summary>
        public static void ResolveRiderPreviewAnchor(GameObject mainUnitObj, MountPos[] builtInSeats, int mountedSlotIdx, RiderSlotConfig rCfg, out Transform mountParent, out Vector3 effectiveLocalPos, out Vector3 effectiveLocalEuler)
        {
            string attachBone = string.IsNullOrEmpty(rCfg.attachBone) ? "Torso" : rCfg.attachBone;
            bool useNativeMountSlot = !rCfg.freeWalkMode && attachBone.ToLowerInvariant() == "torso" && builtInSeats != null && mountedSlotIdx >= 0 && mountedSlotIdx < builtInSeats.Length && builtInSeats[mountedSlotIdx] != null;

            if (useNativeMountSlot)
            {
                MountPos seat = builtInSeats[mountedSlotIdx];
                // The first time a seat is used, its transform is captured in an added component;
                // later calls find that component and keep the first capture.
                var poseCapture = seat.GetComponent<SQOLOriginalMountPose>();
                if (poseCapture == null)
                {
                    poseCapture = seat.gameObject.AddComponent<SQOLOriginalMountPose>();
                    poseCapture.Capture(seat.transform);
                }
                
                mountParent = seat.transform;
                effectiveLocalPos = new Vector3(rCfg.posX, rCfg.posY, rCfg.posZ);
                effectiveLocalEuler = new Vector3(rCfg.rotX, rCfg.rotY, rCfg.rotZ);
            }
            else
            {
                mountParent = GetBoneTransformOnUnit(mainUnitObj, attachBone);
                if (mountParent == null) mountParent = mainUnitObj.transform;
                effectiveLocalPos = new Vector3(rCfg.posX, rCfg.posY, rCfg.posZ);
                effectiveLocalEuler = new Vector3(rCfg.rotX, rCfg.rotY, rCfg.rotZ);
            }
        }

        /// <summary>
        /// Destroys and respawns every rider preview from the active riders. Each non-null rider
        /// adds exactly one slot, holding null when it cannot be resolved or spawned, so preview
        /// indexes match activeRiders. Each spawned rider is made non-colliding, anchored to its
        /// seat or bone, and followed by its own saved nested riders.
        /// </summary>
        public static void RefreshUCRiderPreviews(UnitEditorManager manager)
        {
            ClearUCRiderPreviews();
            if (manager == null) return;
            if (activeRiders.Count == 0) return;
            // The editor's own rider is removed before the previews are spawned so it does not
            // appear twice.
            EnsureNoNativeDuplicateRiderInUC(manager);
            GameObject mainUnitObj = GetEditorMainUnitObject(manager);
            if (mainUnitObj == null) return;

            MountPos[] builtInSeats = mainUnitObj.GetComponentsInChildren<MountPos>(true);
            int currentMountedSlotIdx = 0;

            for (int i = 0; i < activeRiders.Count; i++)
            {
                var rCfg = activeRiders[i];
                if (rCfg == null) continue;

                bool isMounted = !rCfg.freeWalkMode && !rCfg.weldAttachMode;
                // Only mounted riders use up built-in seats, in list order; free-walk and welded
                // riders never take one.
                int assignedMountIdx = isMounted ? currentMountedSlotIdx : -1;
                if (isMounted) currentMountedSlotIdx++;

                var rBp = ResolveUnitBlueprint(rCfg.riderGuid, rCfg.riderName, true);
                if (rBp == null)
                {
                    ucRiderPreviewObjects.Add(null);
                    continue;
                }

                Transform mountTrans;
                Vector3 effPos, effRot;
                ResolveRiderPreviewAnchor(mainUnitObj, builtInSeats, assignedMountIdx, rCfg, out mountTrans, out effPos, out effRot);

                try
                {
                    Vector3 wPos = mountTrans.TransformPoint(effPos);
                    Quaternion wRot = mountTrans.rotation * Quaternion.Euler(effRot);

                    TFBGames.UnitPoolInfo? pInfo = null;
                    Unit rUnit = default(Unit);
                    GameObject[] spawnedObjs = rBp.Spawn(wPos, wRot, manager.currentTeam, out rUnit, 1f, false, false, 0, pInfo);

                    if (spawnedObjs != null && spawnedObjs.Length > 0 && spawnedObjs[0] != null)
                    {
                        GameObject rObj = spawnedObjs[0];
                        for (int so = 1; so < spawnedObjs.Length; so++)
                        {
                            if (spawnedObjs[so] != null && spawnedObjs[so].transform.parent == null)
                            {
                                spawnedObjs[so].transform.SetParent(rObj.transform, true);
                            }
                        }
                        var freezers = rObj.GetComponentsInChildren<SpawnFreezeBody>(true);
                        for (int fz = 0; fz < freezers.Length; fz++) { if (freezers[fz] != null) UnityEngine.Object.Destroy(freezers[fz]); }
                        // Colliders are always disabled on top-level previews; their rigidbodies
                        // are not made kinematic here.
                        SQOLPhysicsHelper.SetAllCollidersEnabled(rObj, false);
                        EnforceTwoHandedWeaponGrip(rUnit);

                        var anchor = rObj.AddComponent<SQOLRiderPreviewAnchor>();
                        anchor.Setup(mountTrans, effPos, effRot, rUnit);
                        ucRiderPreviewObjects.Add(rObj);

                        // The top rider's key is placed on the path first, so a nested record that
                        // lists this rider again is skipped.
                        System.Collections.Generic.HashSet<string> visitedIds = new System.Collections.Generic.HashSet<string>();
                        string rKey = !Main.IsInvalidOrDefaultGuid(rCfg.riderGuid) ? ("G:" + rCfg.riderGuid) : ("N:" + (rCfg.riderName ?? "").Trim().ToLowerInvariant());
                        if (!string.IsNullOrEmpty(rKey) && rKey != "N:") visitedIds.Add(rKey);
                        SpawnNestedRiderPreviewsRecursive(rBp, rObj, manager.currentTeam, visitedIds, 1);
                    }
                    else
                    {
                        ucRiderPreviewObjects.Add(null);
                    }
                }
                catch (Exception) { ucRiderPreviewObjects.Add(null); }
            }
        }

        /// <summary>
        /// Moves existing previews instead of respawning them: a count mismatch with activeRiders
        /// triggers a full refresh, otherwise each preview's anchor gets its re-resolved parent and
        /// offsets. Nested previews are not updated here.
        /// </summary>
        public static void UpdateUCRiderPreviewTransforms(UnitEditorManager manager)
        {
            if (ucRiderPreviewObjects.Count != activeRiders.Count)
            {
                RefreshUCRiderPreviews(manager);
                return;
            }
            GameObject mainUnitObj = GetEditorMainUnitObject(manager);
            MountPos[] builtInSeats = mainUnitObj != null ? mainUnitObj.GetComponentsInChildren<MountPos>(true) : null;

            int currentMountedSlotIdx = 0;
            for (int i = 0; i < activeRiders.Count; i++)
            {
                var obj = ucRiderPreviewObjects[i];
                var rCfg = activeRiders[i];
                if (rCfg == null) continue;

                bool isMounted = !rCfg.freeWalkMode && !rCfg.weldAttachMode;
                int assignedMountIdx = isMounted ? currentMountedSlotIdx : -1;
                // The seat counter advances even for missing previews, so seat assignment stays
                // the same as in RefreshUCRiderPreviews.
                if (isMounted) currentMountedSlotIdx++;

                if (obj == null || mainUnitObj == null) continue;

                Transform mountTrans;
                Vector3 effPos, effRot;
                ResolveRiderPreviewAnchor(mainUnitObj, builtInSeats, assignedMountIdx, rCfg, out mountTrans, out effPos, out effRot);

                var a = obj.GetComponent<SQOLRiderPreviewAnchor>();
                if (a != null)
                {
                    if (mountTrans != null) a.SetMountParent(mountTrans);
                    a.UpdateRawOffset(effPos, effRot);
                }
            }
        }

        /// <summary>
        /// Adds the position controller only when an offset or hover is set, but keeps updating an
        /// existing controller even after the offsets return to zero so it receives the zero
        /// values; only position and rotation are passed on.
        /// </summary>
        public static void ApplyUCMainUnitPosPreview(UnitEditorManager manager)
        {
            if (manager == null) return;
            GameObject mainUnitObj = GetEditorMainUnitObject(manager);
            if (mainUnitObj == null) return;

            bool hasManualTransforms = HasAnyUnitTransformOffset(activeUnitPos, activeUnitRot, activeHoverInPlace);
            var anchorCtrl = mainUnitObj.GetComponent<SQOLMainUnitPositionController>();

            if (!hasManualTransforms && anchorCtrl == null) return;

            if (anchorCtrl == null)
            {
                anchorCtrl = mainUnitObj.AddComponent<SQOLMainUnitPositionController>();
            }
            anchorCtrl.ApplyEditorPreviewTransform(manager.UnitSpawnPoint, activeUnitPos, activeUnitRot);
        }

        /// <summary>
        /// Same pattern for part locks: a lock controller is added only when a lock or keep-pose is
        /// set, and an existing one is always reconfigured; the active lock list is passed by
        /// reference, not copied.
        /// </summary>
        public static void ApplyUCPosePreview(UnitEditorManager manager)
        {
            if (manager == null) return;
            GameObject mainUnitObj = GetEditorMainUnitObject(manager);
            if (mainUnitObj == null) return;

            bool hasAnyLock = HasAnyPartLock(activePartLocks) || activeKeepPoseOnDeath;
            var lockCtrl = mainUnitObj.GetComponent<SQOLPartLockController>();

            if (!hasAnyLock && lockCtrl == null) return;

            if (lockCtrl == null)
            {
                lockCtrl = mainUnitObj.AddComponent<SQOLPartLockController>();
            }
            lockCtrl.Configure(activePartLocks, activeKeepPoseOnDeath, true);
        }
    }
}
