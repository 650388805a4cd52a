using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using BepInEx;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.Workshop;
using Landfall.TABS.UnitEditor;

namespace CalviLor
{
    /// <summary>
    /// Every member is static, so the editor state below is shared by all callers. A method that
    /// temporarily swaps the active fields, as InstallFullUnitPresetIntoDatabase does, must restore
    /// them before returning, or the editor will show the swapped values.
    /// </summary>
    public static class SQOLUnitModeManager
    {
        /// <summary>
        /// In-memory list of per-unit records. Load refills it from the text file and Save writes
        /// the whole list back, so a change to db.units persists only after a Save call.
        /// </summary>
        public static UnitModeDatabase db = new UnitModeDatabase();
        /// <summary>
        /// Presets shown in the library. LoadAllPresets clears the list and refills it from the
        /// presets folder, and CreatePresetFromCurrent appends each preset it has just written.
        /// </summary>
        public static List<UnitModePreset> savedPresets = new List<UnitModePreset>();
        /// <summary>
        /// Status text set after a successful unit record save or preset creation; nothing in this
        /// class clears it.
        /// </summary>
        public static string lastSaveStatus = "";
        
        // Aktif UC widget'ı state'leri
        public static List<RiderSlotConfig> activeRiders = new List<RiderSlotConfig>();
        /// <summary>
        /// AttachBoneKeys and AttachBoneLabels are parallel arrays: the label at index i names the
        /// key at index i, so both must be edited together. The keys are bone names that
        /// GetDataHandlerFieldCandidates knows how to map.
        /// </summary>
        public static readonly string[] AttachBoneKeys  = new string[] { "Torso", "Head", "Hip", "ArmLeft", "ArmRight", "LegLeft", "LegRight" };
        public static readonly string[] AttachBoneLabels = new string[] { "Torso", "Head", "Hip", "Arm L", "Arm R", "Leg L", "Leg R" };
        /// <summary>
        /// Parts that EnsureDefaultPartLocks seeds into activePartLocks, one entry each.
        /// LockPartLabels below is the display twin in the same order. LoadRecordIntoEditor applies
        /// saved locks only to keys seeded from this array.
        /// </summary>
        public static readonly string[] LockPartKeys = new string[] {
            "Head","Torso","Hip","ArmLeft","ArmRight","LegLeft","LegRight"
        };
        public static readonly string[] LockPartLabels = new string[] {
            "Head","Torso","Hip","Arm L","Arm R","Leg L","Leg R"
        };
        /// <summary>
        /// After EnsureDefaultPartLocks there is one PartLockConfig per part key. A lockMode above
        /// 0 marks a lock, and entries at 0 are skipped wherever locks are saved, copied or tested.
        /// </summary>
        public static List<PartLockConfig> activePartLocks = new List<PartLockConfig>();
        /// <summary>
        /// Main-unit offsets edited in the editor. HasAnyUnitTransformOffset treats any component
        /// within 0.01 of zero as no offset.
        /// </summary>
        public static Vector3 activeUnitPos = Vector3.zero;
        public static Vector3 activeUnitRot = Vector3.zero;
        public static bool activeHoverInPlace = false;
        public static bool activeKeepPoseOnDeath = false;
        /// <summary>
        /// ResetActiveState clears both base fields. CreatePresetFromCurrent uses a non-empty
        /// customUnitBaseName as the preset's base name instead of reading the editor's current
        /// base through reflection.
        /// </summary>
        public static GameObject customUnitBasePrefab = null;
        public static string customUnitBaseName = "";
        /// <summary>
        /// Objects queued by RecordEditorSpawnedUnits for CleanupLeftoverEditorUnits. A set is used
        /// so that an object reached both through a spawned base and through the scene sweep is
        /// stored once.
        /// </summary>
        public static readonly HashSet<GameObject> trackedEditorSpawnedObjects = new HashSet<GameObject>();

        /// <summary>
        /// Raised by ImportNativeRidersIntoEditor and lowered by ResetActiveState.
        /// </summary>
        public static bool isUnitModeEdited = false;

        public static bool isSuppressingSetRiderHook = false;

        /// <summary>
        /// True only while this class runs CustomUnitHandler.SaveUnit. Every place that raises it
        /// resets it in a finally block, so an exception cannot leave it raised.
        /// </summary>
        public static bool isSuppressingSaveHook = false;

        public static bool enableBaseXRay = true;
        public static bool enableRiderXRay = true;
        public static bool enableWeaponXRay = true;
        public static WeaponSlotConfig activeRightWeapon = new WeaponSlotConfig();
        public static WeaponSlotConfig activeLeftWeapon = new WeaponSlotConfig();
        /// <summary>
        /// FindRecordForBlueprint builds a live editor record in test mode only while this stack is
        /// empty.
        /// </summary>
        public static Stack<UnitModeRecord> spawningRecordStack = new Stack<UnitModeRecord>();
        /// <summary>
        /// RefreshUCRiderPreviews keeps this list index-aligned with activeRiders. A rider whose
        /// blueprint or spawn fails gets a null entry so later indices still match.
        /// UpdateUCRiderPreviewTransforms and HighlightEquippedRiderPreview both index it by rider
        /// position.
        /// </summary>
        public static List<UnityEngine.GameObject> ucRiderPreviewObjects = new List<UnityEngine.GameObject>();

        /// <summary>Editörde az önce spawn edilmiş sandbox objelerini izler; reload öncesi temizlik için.</summary>
        public static void RecordEditorSpawnedUnits(UnitEditorManager manager)
        {
            // Nothing is tracked without a manager; the scene sweep further down also runs only
            // when a manager is passed.
            if (manager == null) return;
            try
            {
                // spawnedBase is a private field of the editor manager, read through reflection.
                // If GetField finds nothing, only the scene sweep below queues objects.
                FieldInfo spawnedBaseField = typeof(UnitEditorManager).GetField("spawnedBase", BindingFlags.NonPublic | BindingFlags.Instance);
                GameObject[] spawnedBases = spawnedBaseField?.GetValue(manager) as GameObject[];
                if (spawnedBases != null)
                {
                    for (int i = 0; i < spawnedBases.Length; i++)
                    {
                        if (spawnedBases[i] == null) continue;
                        trackedEditorSpawnedObjects.Add(spawnedBases[i]);
                        // Inactive children are included by the true argument, so units under
                        // disabled parts are still found. Each unit's spawnedObjects entries are
                        // queued as well, so they are destroyed together with the base.
                        Unit[] units = spawnedBases[i].GetComponentsInChildren<Unit>(true);
                        for (int uIdx = 0; uIdx < units.Length; uIdx++)
                        {
                            Unit u = units[uIdx];
                            if (u != null && u.spawnedObjects != null)
                            {
                                for (int p = 0; p < u.spawnedObjects.Length; p++)
                                {
                                    if (u.spawnedObjects[p] != null)
                                        trackedEditorSpawnedObjects.Add(u.spawnedObjects[p]);
                                }
                            }
                        }
                    }
                }

                // FindObjectsOfType returns only active objects, so inactive units are not
                // tracked. The whole root is tracked so its other children are destroyed with it.
                // This sweep runs only outside a test, like the cleanup's own.
                Unit[] sceneUnits = UnityEngine.Object.FindObjectsOfType<Unit>();
                if (!UnitEditorManager.isTestingUnit)
                for (int i = 0; i < sceneUnits.Length; i++)
                {
                    Unit u = sceneUnits[i];
                    if (u == null || u.gameObject == null) continue;
                    // Rider previews carry SQOLRiderPreviewAnchor and the picker ghost lives under
                    // SQOL_XRayGhostRoot. The preview methods below own both, so they are kept out
                    // of the cleanup set.
                    if (u.GetComponent<SQOLRiderPreviewAnchor>() != null) continue;
                    if (u.transform.root != null && u.transform.root.name == "SQOL_XRayGhostRoot") continue;
                    GameObject rootObj = u.transform.root != null ? u.transform.root.gameObject : u.gameObject;
                    trackedEditorSpawnedObjects.Add(rootObj);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Oyun Unit bileşenlerini de içeren sahnedeki spawn kopyalarını temizler.
        /// </summary>
        public static void CleanupLeftoverEditorUnits(UnitEditorManager manager)
        {
            // Objects queued by RecordEditorSpawnedUnits are destroyed first, and the set is then
            // cleared so the next round starts empty. Null checks use Unity's overloaded
            // comparison, so objects destroyed in an earlier frame are skipped.
            try
            {
                foreach (GameObject g in trackedEditorSpawnedObjects)
                {
                    if (g != null) UnityEngine.Object.Destroy(g);
                }
                trackedEditorSpawnedObjects.Clear();

                if (manager != null)
                {
                    // The manager's current spawned bases are destroyed too, along with their
                    // units' spawnedObjects, whether or not they were tracked. Object.Destroy is
                    // deferred to the end of the frame, so objects queued above still pass these
                    // null checks in the same frame.
                    FieldInfo spawnedBaseField = typeof(UnitEditorManager).GetField("spawnedBase", BindingFlags.NonPublic | BindingFlags.Instance);
                    GameObject[] spawnedBases = spawnedBaseField?.GetValue(manager) as GameObject[];
                    if (spawnedBases != null)
                    {
                        for (int i = 0; i < spawnedBases.Length; i++)
                        {
                            if (spawnedBases[i] == null) continue;
                            Unit[] units = spawnedBases[i].GetComponentsInChildren<Unit>(true);
                            for (int uIdx = 0; uIdx < units.Length; uIdx++)
                            {
                                Unit u = units[uIdx];
                                if (u != null && u.spawnedObjects != null)
                                {
                                    for (int p = 0; p < u.spawnedObjects.Length; p++)
                                    {
                                        if (u.spawnedObjects[p] != null)
                                            UnityEngine.Object.Destroy(u.spawnedObjects[p]);
                                    }
                                }
                            }
                            // The spawnedBase array itself is left in place. Its elements become
                            // destroyed objects, which Unity null checks here and in
                            // GetEditorMainUnitObject's callers treat as null.
                            UnityEngine.Object.Destroy(spawnedBases[i]);
                        }
                    }
                }

                // Test modundayken sahnedeki unit'ler temizlenmemeli
                if (!UnitEditorManager.isTestingUnit)
                {
                    // Outside test mode, the root of every remaining unit in the scene is
                    // destroyed, apart from rider previews and the picker ghost. This removes
                    // scene units that were never tracked as well.
                    Unit[] sceneUnits = UnityEngine.Object.FindObjectsOfType<Unit>();
                    for (int i = 0; i < sceneUnits.Length; i++)
                    {
                        Unit u = sceneUnits[i];
                        if (u == null || u.gameObject == null) continue;
                        if (u.GetComponent<SQOLRiderPreviewAnchor>() != null) continue;
                        if (u.transform.root != null && u.transform.root.name == "SQOL_XRayGhostRoot") continue;
                        if (u.spawnedObjects != null)
                        {
                            for (int p = 0; p < u.spawnedObjects.Length; p++)
                            {
                                if (u.spawnedObjects[p] != null)
                                    UnityEngine.Object.Destroy(u.spawnedObjects[p]);
                            }
                        }
                        UnityEngine.Object.Destroy(u.transform.root != null ? u.transform.root.gameObject : u.gameObject);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True when the editor holds anything SaveUnitRecord would persist: riders, an offset or
        /// hover, a part lock, or keep-pose-on-death. The two weapon slots are not considered.
        /// </summary>
        public static bool HasAnyActiveUnitModeChanges()
        {
            if (activeRiders != null && activeRiders.Count > 0) return true;
            if (HasAnyUnitTransformOffset(activeUnitPos, activeUnitRot, activeHoverInPlace)) return true;
            if (HasAnyPartLock(activePartLocks) || activeKeepPoseOnDeath) return true;
            return false;
        }

        /// <summary>Unit picker cache'ini yeni kaydedilen unit ile günceller ya da geçersiz kılar.</summary>
        public static void InvalidateUnitPickerCache(UnitBlueprint newlySavedBp = null)
        {
            // With a blueprint and an existing cache, the entry is patched in place and the method
            // returns. In every other case, meaning no blueprint or no cache yet, the cache is
            // dropped so the next GetCachedUnitPickerList call rebuilds it.
            if (newlySavedBp != null)
            {
                // Yeni kaydedilen unit'i session listesine ekle (ContentDatabase'den hemen gelmeyebilir)
                if (!sessionCreatedBlueprints.Contains(newlySavedBp))
                    sessionCreatedBlueprints.Add(newlySavedBp);

                // Eğer mevcut bir cache varsa, listeyi yeniden taratmadan doğrudan anlık olarak güncelle
                if (cachedUnitPickerList != null)
                {
                    // Identity comes from Main.ExtractUnitBlueprintIdentity. The blueprint's
                    // object name is used when no display name is extracted.
                    string uGuid; string uName;
                    Main.ExtractUnitBlueprintIdentity(newlySavedBp, out uGuid, out uName);
                    if (string.IsNullOrEmpty(uName)) uName = newlySavedBp.name;

                    int idx = -1;
                    if (!string.IsNullOrEmpty(uGuid))
                    {
                        idx = cachedUnitPickerList.FindIndex(x => x != null && x.guid == uGuid);
                    }
                    // Case-insensitive name matching is the fallback when the GUID is empty or not
                    // in the cache. A unit saved again under a new GUID but the same name
                    // therefore replaces its old entry instead of being listed twice.
                    if (idx < 0 && !string.IsNullOrEmpty(uName))
                    {
                        idx = cachedUnitPickerList.FindIndex(x => x != null && string.Equals(x.name, uName, StringComparison.OrdinalIgnoreCase));
                    }

                    CachedUnitPickerEntry newEntry = new CachedUnitPickerEntry
                    {
                        guid = uGuid,
                        name = uName,
                        blueprint = newlySavedBp
                    };

                    // A new entry is appended at the end, so the list is not sorted by name again
                    // until the next full rebuild.
                    if (idx >= 0) cachedUnitPickerList[idx] = newEntry;
                    else cachedUnitPickerList.Add(newEntry);
                    return;
                }
            }
            cachedUnitPickerList = null;
        }

        /// <summary>Editör'de yeni unit yayınlanınca eski takım/layout referanslarını en güncel blueprint instance'ına hizalar.</summary>
        public static void SyncTeamLayoutsWithLatestBlueprints(UnitBlueprint specificBp = null)
        {
            try
            {
                // This local db shadows the static record database for the rest of the method;
                // here it means the content database.
                ContentDatabase db = ContentDatabase.Instance();
                if (db == null) return;

                string targetGuidStr = "";
                string targetName = "";
                if (specificBp != null)
                {
                    Main.ExtractUnitBlueprintIdentity(specificBp, out targetGuidStr, out targetName);
                }

                // GameModeService is found by name and fetched through
                // ServiceLocator.GetService<T>(), so no compile-time reference to the type is
                // needed. A missing link anywhere in the chain ends the method quietly: the type,
                // the service, CurrentGameMode, TeamLayouts or GetTeamLayout.
                Type gameModeServiceType = AccessTools.TypeByName("Landfall.TABS.GameMode.GameModeService");
                if (gameModeServiceType == null) return;

                MethodInfo genericGet = null;
                // Takes the first public static generic GetService with no parameters and closes
                // it over the service type.
                foreach (MethodInfo m in typeof(ServiceLocator).GetMethods(BindingFlags.Static | BindingFlags.Public))
                {
                    if (m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)
                    {
                        genericGet = m.MakeGenericMethod(gameModeServiceType);
                        break;
                    }
                }

                object svc = genericGet?.Invoke(null, null);
                if (svc == null) return;

                PropertyInfo curGmProp = gameModeServiceType.GetProperty("CurrentGameMode", BindingFlags.Instance | BindingFlags.Public);
                object currentGameMode = curGmProp?.GetValue(svc, null);
                if (currentGameMode == null) return;

                PropertyInfo teamLayoutsProp = currentGameMode.GetType().GetProperty("TeamLayouts", BindingFlags.Instance | BindingFlags.Public);
                object teamLayoutsData = teamLayoutsProp?.GetValue(currentGameMode, null);
                if (teamLayoutsData == null) return;

                MethodInfo getTeamLayout = teamLayoutsData.GetType().GetMethod("GetTeamLayout", BindingFlags.Instance | BindingFlags.Public);
                if (getTeamLayout == null) return;

                // Only the red and blue layouts are walked. Each layout is treated as a
                // non-generic IList whose entries hold their blueprint in a field named
                // m_unitBlueprint.
                Team[] teams = new Team[] { Team.Red, Team.Blue };
                for (int tIdx = 0; tIdx < teams.Length; tIdx++)
                {
                    var layout = getTeamLayout.Invoke(teamLayoutsData, new object[] { teams[tIdx] }) as System.Collections.IList;
                    if (layout == null) continue;

                    for (int i = 0; i < layout.Count; i++)
                    {
                        object transferable = layout[i];
                        if (transferable == null) continue;
                        FieldInfo bpField = transferable.GetType().GetField("m_unitBlueprint", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                        UnitBlueprint existingBp = bpField?.GetValue(transferable) as UnitBlueprint;
                        if (existingBp == null) continue;

                        // Eski layout'taki mevcut bp'nin kimlik bilgilerini extract et
                        Main.ExtractUnitBlueprintIdentity(existingBp, out string existingGuid, out string existingName);

                        UnitBlueprint validUpdatedBp = null;

                        // An entry matching the just-saved unit, by valid GUID or by
                        // case-insensitive name, is pointed at the database's current instance, or
                        // at specificBp itself when that lookup finds nothing. Example: specificBp
                        // has GUID 1234 and a layout entry holds an older object with GUID 1234,
                        // so the entry is replaced with ResolveUnitBlueprint("1234", name).
                        if (specificBp != null && ((!Main.IsInvalidOrDefaultGuid(targetGuidStr) && targetGuidStr == existingGuid) || (!string.IsNullOrWhiteSpace(targetName) && string.Equals(targetName, existingName, StringComparison.OrdinalIgnoreCase))))
                        {
                            validUpdatedBp = ResolveUnitBlueprint(targetGuidStr, targetName) ?? specificBp;
                        }
                        else if (!Main.IsInvalidOrDefaultGuid(existingGuid))
                        {
                            validUpdatedBp = ResolveUnitBlueprint(existingGuid, existingName);
                        }

                        // The field is written only when the reference actually changes; entries
                        // already pointing at the current instance are not touched.
                        if (validUpdatedBp != null && validUpdatedBp != existingBp)
                        {
                            bpField.SetValue(transferable, validUpdatedBp);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Varolan unit düzenlenip kaydedildiğinde (yayınlandığında), eski blueprint'i referans alan 
        /// ve sahnede aktif spawn edilmiş durumda bulunan unit objelerini (sandbox'taki gibi) 
        /// canlı olarak silip yeni blueprint ile aynı koordinata ve takıma respawn eder.
        /// </summary>
        public static void RefreshPlacedSandboxUnitsForBlueprint(UnitBlueprint updatedBp)
        {
            if (updatedBp == null) return;
            // Returns before touching layouts or the scene whenever Main reports the UC as active.
            if (Main.Instance != null && Main.Instance.IsUCActive()) return;

            try
            {
                // Layouts are synced first, so the team layouts already reference the new
                // blueprint before scene units are respawned from it.
                SyncTeamLayoutsWithLatestBlueprints(updatedBp);


                Main.ExtractUnitBlueprintIdentity(updatedBp, out string uGuid, out string uName);
                bool hasGuid = !Main.IsInvalidOrDefaultGuid(uGuid);
                bool hasName = !string.IsNullOrEmpty(uName);

                // Without a usable GUID or name, scene units could only be matched by reference,
                // so the method stops here.
                if (!hasGuid && !hasName) return;

                // Çapraz eşleştirme için doğru resolve edilmiş bp nesnesini al
                UnitBlueprint cachedOrResolved = ResolveUnitBlueprint(uGuid, uName) ?? updatedBp;

                // The scan skips inactive units, riders, rider previews, squad companions and
                // anything under an editor manager, leaving the placed units as respawn
                // candidates.
                Unit[] allSceneUnits = UnityEngine.Object.FindObjectsOfType<Unit>();
                List<Unit> toRespawn = new List<Unit>();
                for (int i = 0; i < allSceneUnits.Length; i++)
                {
                    Unit u = allSceneUnits[i];
                    if (u == null || u.gameObject == null || !u.gameObject.activeInHierarchy) continue;
                    if (u.IsRider || u.GetComponent<SQOLRiderPreviewAnchor>() != null) continue;
                    if (u.GetComponent<SQOLSquadCompanionController>() != null) continue;
                    if (u.GetComponentInParent<UnitEditorManager>() != null) continue;

                    UnitBlueprint sceneBp = u.unitBlueprint;
                    if (sceneBp == null) continue;

                    // A reference match is tried first. Otherwise a valid equal GUID counts as the
                    // same unit, and failing that a case-insensitive equal name. Example: a scene
                    // unit built from an older blueprint object with the same GUID matches even
                    // though the references differ.
                    bool matches = (sceneBp == updatedBp);
                    if (!matches)
                    {
                        Main.ExtractUnitBlueprintIdentity(sceneBp, out string sGuid, out string sName);
                        if (hasGuid && !Main.IsInvalidOrDefaultGuid(sGuid) && sGuid == uGuid)
                        {
                            matches = true;
                        }
                        else if (hasName && !string.IsNullOrEmpty(sName) && string.Equals(sName, uName, StringComparison.OrdinalIgnoreCase))
                        {
                            matches = true;
                        }
                    }

                    if (matches)
                    {
                        toRespawn.Add(u);
                    }
                }

                // Matches are collected into a list before anything is destroyed or placed, so the
                // scan is never disturbed by changes to the scene.
                if (toRespawn.Count == 0) return;

                // Brush reflection objelerini al
                object editorBrush = null;
                MethodInfo removeUnitInternalMethod = null;
                MethodInfo placeUnitInternalMethod = null;

                // The placement brush is looked up through a Brush property first, then through
                // two field names. Any failure leaves editorBrush null, which switches respawning
                // to a direct blueprint spawn below.
                try
                {
                    Type gameModeServiceType = HarmonyLib.AccessTools.TypeByName("Landfall.TABS.GameMode.GameModeService");
                    if (gameModeServiceType != null)
                    {
                        MethodInfo genericGet = null;
                        foreach (MethodInfo m in typeof(ServiceLocator).GetMethods(BindingFlags.Static | BindingFlags.Public))
                        {
                            if (m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0)
                            {
                                genericGet = m.MakeGenericMethod(gameModeServiceType);
                                break;
                            }
                        }

                        object svc = genericGet?.Invoke(null, null);
                        object currentGameMode = svc?.GetType().GetProperty("CurrentGameMode", BindingFlags.Instance | BindingFlags.Public)?.GetValue(svc, null);

                        if (currentGameMode != null)
                        {
                            PropertyInfo brushProp = currentGameMode.GetType().GetProperty("Brush", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            editorBrush = brushProp?.GetValue(currentGameMode, null);

                            if (editorBrush == null)
                            {
                                FieldInfo brushField = currentGameMode.GetType().GetField("m_unitPlacementBrush", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                                    ?? currentGameMode.GetType().GetField("brush", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                editorBrush = brushField?.GetValue(currentGameMode);
                            }

                            if (editorBrush != null)
                            {
                                removeUnitInternalMethod = editorBrush.GetType().GetMethod("RemoveUnitInternal", BindingFlags.Instance | BindingFlags.Public);
                                placeUnitInternalMethod = editorBrush.GetType().GetMethod("PlaceUnitInternal", BindingFlags.Instance | BindingFlags.Public);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                for (int i = 0; i < toRespawn.Count; i++)
                {
                    Unit u = toRespawn[i];
                    if (u == null || u.gameObject == null) continue;

                    // Facing comes from the torso's forward vector flattened onto the ground
                    // plane. Example: a torso forward of (0, 0.99, 0.14) flattens to (0, 0, 0.14),
                    // whose squared length 0.0196 is above 0.0001, so the unit respawns facing +Z.
                    // A torso pointing straight up flattens to near zero, so the root's forward is
                    // tried instead, and identity is used if that is also near zero.
                    Transform torso = GetTorsoOrRootTransform(u.gameObject) ?? u.transform;
                    Vector3 spawnPos = u.transform.position;
                    Vector3 flatF = torso.forward;
                    flatF.y = 0f;
                    if (flatF.sqrMagnitude < 0.0001f)
                    {
                        flatF = u.transform.forward;
                        flatF.y = 0f;
                    }
                    Quaternion spawnRot = flatF.sqrMagnitude > 0.0001f
                        ? Quaternion.LookRotation(flatF.normalized, Vector3.up)
                        : Quaternion.identity;

                    // Team and campaign flag are captured before removal, so the respawned unit
                    // keeps the same side and campaign status.
                    Team team = u.Team;
                    bool isCampaignUnit = u.CampaignUnit;

                    // RemoveUnitInternal receives the unit and its team. Without the brush the
                    // unit is only destroyed.
                    if (editorBrush != null && removeUnitInternalMethod != null)
                    {
                        removeUnitInternalMethod.Invoke(editorBrush, new object[] { u, team });
                    }

                    // Sahnedeki companion GameObject'lerini de sil
                    SQOLSquadCompanionController[] comps = UnityEngine.Object.FindObjectsOfType<SQOLSquadCompanionController>();
                    // This destroys every squad companion in the scene, not only those belonging
                    // to this unit, and it repeats for each unit being respawned.
                    for (int c = 0; c < comps.Length; c++)
                    {
                        if (comps[c] != null && comps[c].gameObject != null)
                            UnityEngine.Object.Destroy(comps[c].gameObject);
                    }

                    if (u != null && u.gameObject != null)
                    {
                        UnityEngine.Object.Destroy(u.gameObject);
                    }

                    // PlaceUnitInternal takes ten arguments: blueprint, team, position and
                    // rotation, then six values passed through as shown. Of those six, only the
                    // campaign flag varies. Without the brush, the blueprint spawns the unit
                    // directly at the same pose and team.
                    if (editorBrush != null && placeUnitInternalMethod != null)
                    {
                        placeUnitInternalMethod.Invoke(editorBrush, new object[] { cachedOrResolved, team, spawnPos, spawnRot, true, null, false, isCampaignUnit, false, 0 });
                    }
                    else
                    {
                        Unit respawnedUnit = null;
                        cachedOrResolved.Spawn(spawnPos, spawnRot, team, ref respawnedUnit, 1f, isCampaignUnit, true);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static string[] GetPartBoneGroup(string partKey)
        {
            // Maps a lock part to every bone it covers, e.g. ArmLeft gives ArmLeft, ElbowLeft and
            // WristLeft. An unknown key maps to itself alone. A null key also reaches default and
            // yields an array holding null.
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

        public static string[] GetDataHandlerFieldCandidates(string key)
        {
            // Lists the DataHandler member names to try for each bone key, in order. Several
            // spellings are kept per bone, and the first that resolves wins. Unknown keys return
            // an empty array, which makes GetExactBoneTransformOnUnit return null.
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

        public static Transform ResolveTransformField(object target, string fieldName)
        {
            // Looks the name up as a field first, then as a property, public or not. A Transform,
            // a GameObject or any Component value is turned into a Transform. Unity's null checks
            // treat a destroyed object as missing, so the search moves on to the property or
            // returns null.
            if (target == null || string.IsNullOrEmpty(fieldName)) return null;
            Type type = target.GetType();

            FieldInfo fi = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi != null)
            {
                object val = fi.GetValue(target);
                Transform tx = val as Transform;
                if (tx != null) return tx;
                GameObject gx = val as GameObject;
                if (gx != null) return gx.transform;
                Component cx = val as Component;
                if (cx != null) return cx.transform;
            }

            PropertyInfo pi = type.GetProperty(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (pi != null)
            {
                object val = pi.GetValue(target, null);
                Transform tx = val as Transform;
                if (tx != null) return tx;
                GameObject gx = val as GameObject;
                if (gx != null) return gx.transform;
                Component cx = val as Component;
                if (cx != null) return cx.transform;
            }

            return null;
        }

        public static Transform GetBoneTransformOnUnit(GameObject unitObj, string boneKey)
        {
            if (unitObj == null) return null;
            // A null or empty key means Torso.
            string key = string.IsNullOrEmpty(boneKey) ? "Torso" : boneKey;

            try
            {
                // The first DataHandler in the hierarchy is used. If no candidate resolves, the
                // torso is tried and then the unit's root, so a non-null unitObj always yields a
                // transform, even when the lookup throws.
                DataHandler dh = unitObj.GetComponentInChildren<DataHandler>();
                if (dh != null)
                {
                    string[] candidates = GetDataHandlerFieldCandidates(key);
                    for (int c = 0; c < candidates.Length; c++)
                    {
                        Transform resolved = ResolveTransformField(dh, candidates[c]);
                        if (resolved != null) return resolved;
                    }
                    // Fallback to Torso
                    Transform torso = ResolveTransformField(dh, "torso");
                    if (torso != null) return torso;
                }
            }
            catch { }

            return unitObj.transform;
        }

        public static Transform GetExactBoneTransformOnUnit(GameObject unitObj, string boneKey)
        {
            // Unlike GetBoneTransformOnUnit, this has no fallback. It returns null when the key is
            // empty, unknown or unresolved, or when the lookup throws, so callers can tell a
            // missing bone apart from the torso.
            if (unitObj == null || string.IsNullOrEmpty(boneKey)) return null;

            try
            {
                DataHandler dh = unitObj.GetComponentInChildren<DataHandler>();
                if (dh != null)
                {
                    string[] candidates = GetDataHandlerFieldCandidates(boneKey);
                    for (int c = 0; c < candidates.Length; c++)
                    {
                        Transform resolved = ResolveTransformField(dh, candidates[c]);
                        if (resolved != null) return resolved;
                    }
                }
            }
            catch { }

            return null;
        }

        public static Transform GetTorsoOrRootTransform(GameObject unitObj)
        {
            return GetBoneTransformOnUnit(unitObj, "Torso");
        }

        public static void EnsureDefaultPartLocks()
        {
            // Idempotent: only keys missing from the list are added, with lockMode 0, and existing
            // entries are kept, including any with other keys. Example: a list holding only Head
            // at mode 2 gains six zero-mode entries in LockPartKeys order.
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

        public static bool HasAnyPartLock(List<PartLockConfig> list)
        {
            // A list counts as locked if any non-null entry has lockMode above 0. Null or empty
            // lists count as unlocked.
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && list[i].lockMode > 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the editor to a blank unit. Riders and locks are cleared, the seven zero-mode
        /// locks are reseeded, and offsets, hover and keep-pose are reset. Rider previews and the
        /// picker ghost are destroyed. The weapon slots are not reset here.
        /// </summary>
        public static void ResetActiveState()
        {
            customUnitBasePrefab = null;
            customUnitBaseName = "";
            isUnitModeEdited = false;
            activeRiders.Clear();
            activePartLocks.Clear();
            EnsureDefaultPartLocks();
            activeUnitPos = Vector3.zero;
            activeUnitRot = Vector3.zero;
            activeHoverInPlace = false;
            activeKeepPoseOnDeath = false;
            Main.lastExportedEditorBlueprint = null;
            ClearUCRiderPreviews();
            ClearPickerGhostPreview();
        }

        /// <summary>
        /// Each component counts only when its magnitude is above 0.01. Example: pos (0.005, 0, 0),
        /// zero rotation and hover off gives false, while hover on gives true whatever the vectors
        /// hold.
        /// </summary>
        public static bool HasAnyUnitTransformOffset(Vector3 pos, Vector3 rot, bool hover)
        {
            return hover
                || Mathf.Abs(pos.x) > 0.01f || Mathf.Abs(pos.y) > 0.01f || Mathf.Abs(pos.z) > 0.01f
                || Mathf.Abs(rot.x) > 0.01f || Mathf.Abs(rot.y) > 0.01f || Mathf.Abs(rot.z) > 0.01f;
        }

        // File I/O Processing
        private static string GetFilePath()
        {
            // The save folder under the plugin path is created on each call if missing, so callers
            // never need to check for it.
            string folder = Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return Path.Combine(folder, "unit_modes.txt");
        }

        /// <summary>
        /// Path of the older JSON database. Load reads it only when the text file does not exist
        /// yet, then migrates it.
        /// </summary>
        private static string GetLegacyJsonFilePath()
        {
            string folder = Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return Path.Combine(folder, "unit_modes.json");
        }

        private static string SanitizePipe(string s)
        {
            // Keeps free text from breaking the pipe-delimited format: pipes become slashes and
            // line breaks become spaces, then the result is trimmed. Example: "Red|Blue\nGuard "
            // becomes "Red/Blue Guard". Null or empty input gives an empty string.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static float ParseInvFloat(string s, float defVal = 0f)
        {
            // Commas are turned into dots before an invariant-culture parse, so either decimal
            // separator is accepted. Example: "1,5" gives 1.5. "1,000.5" becomes "1.000.5", which
            // fails to parse and yields defVal, as does blank input.
            if (string.IsNullOrWhiteSpace(s)) return defVal;
            if (float.TryParse(s.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float res))
                return res;
            return defVal;
        }

        private static int ParseInvInt(string s, int defVal = 0)
        {
            // Integer twin of ParseInvFloat: invariant culture, and defVal on blank or unparseable
            // input.
            if (string.IsNullOrWhiteSpace(s)) return defVal;
            if (int.TryParse(s.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int res))
                return res;
            return defVal;
        }

        public static void Save()
        {
            try
            {
                // Rewrites the whole file from db.units. Each record becomes a block: a ===UNIT===
                // marker, an ID line, a UPOS line with six floats and two 0/1 flags, one RIDER
                // line per rider and one LOCK line per active lock. Load reads the same layout by
                // position, so a field added here needs the matching index in Load.
                List<string> lines = new List<string>();
                if (db.units != null)
                {
                    for (int i = 0; i < db.units.Count; i++)
                    {
                        UnitModeRecord u = db.units[i];
                        if (u == null) continue;
                        // Records with neither GUID nor name are dropped, since Load could never
                        // match them to a unit again.
                        if (string.IsNullOrWhiteSpace(u.unitGuid) && string.IsNullOrWhiteSpace(u.unitName)) continue;

                        lines.Add("===UNIT===");
                        lines.Add($"ID|{SanitizePipe(u.unitGuid)}|{SanitizePipe(u.unitName)}");
                        // The invariant culture keeps dot decimals even under a comma-decimal
                        // system locale, and ParseInvFloat reads them back.
                        lines.Add(string.Format(CultureInfo.InvariantCulture, "UPOS|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}",
                            u.unitPosX, u.unitPosY, u.unitPosZ, u.unitRotX, u.unitRotY, u.unitRotZ,
                            u.hoverInPlace ? "1" : "0", u.keepPoseOnDeath ? "1" : "0"));
 
                        if (u.riders != null)
                        {
                            for (int r = 0; r < u.riders.Count; r++)
                            {
                                RiderSlotConfig cfg = u.riders[r];
                                if (cfg == null) continue;
                                // RIDER field order after the tag: guid, name, bone (empty becomes
                                // Torso), three position and three rotation values, and mountType.
                                // Then come lockedLegs, killWithMain, freeWalkMode,
                                // preserveNativeMountSettings and dropOnBattleStart as 0/1, and
                                // finally dropDelay and parachuteSpeed: 17 fields in all.
                                lines.Add(string.Format(CultureInfo.InvariantCulture, "RIDER|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}|{15}|{16}",
                                    SanitizePipe(cfg.riderGuid), SanitizePipe(cfg.riderName), SanitizePipe(string.IsNullOrEmpty(cfg.attachBone) ? "Torso" : cfg.attachBone),
                                    cfg.posX, cfg.posY, cfg.posZ, cfg.rotX, cfg.rotY, cfg.rotZ,
                                    cfg.mountType, cfg.lockedLegs ? "1" : "0", cfg.killWithMain ? "1" : "0", cfg.freeWalkMode ? "1" : "0", cfg.preserveNativeMountSettings ? "1" : "0",
                                    cfg.dropOnBattleStart ? "1" : "0", cfg.dropDelay, cfg.parachuteSpeed));
                            }
                        }
 
                        if (u.partLocks != null)
                        {
                            for (int p = 0; p < u.partLocks.Count; p++)
                            {
                                PartLockConfig cfg = u.partLocks[p];
                                // Zero-mode locks are not written. On load only the listed locks
                                // are restored, and LoadRecordIntoEditor leaves every other part
                                // at 0.
                                if (cfg == null || cfg.lockMode <= 0) continue;
                                lines.Add(string.Format("LOCK|{0}|{1}", SanitizePipe(cfg.partKey), cfg.lockMode));
                            }
                        }
                    }
                }
                // Any failure, including the file write, is swallowed. The old file may then
                // remain, and the caller gets no sign of the error.
                File.WriteAllLines(GetFilePath(), lines.ToArray(), System.Text.Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }

        public static void Load()
        {
            try
            {
                // db.units is emptied before reading, so a missing or unreadable file leaves an
                // empty list.
                EnsureDefaultPartLocks();
                if (db.units == null) db.units = new List<UnitModeRecord>();
                db.units.Clear();

                string path = GetFilePath();
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
                    // cur is the record being filled, and each ===UNIT=== line closes the previous
                    // one. Lines before the first marker are ignored because cur is still null.
                    // The last record is added after the loop.
                    UnitModeRecord cur = null;

                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = (lines[i] ?? "").Trim();
                        if (string.IsNullOrEmpty(line)) continue;

                        if (line == "===UNIT===")
                        {
                            if (cur != null) db.units.Add(cur);
                            cur = new UnitModeRecord();
                        }
                        else if (line.StartsWith("ID|") && cur != null)
                        {
                            // The length checks let a short line keep the record's defaults for
                            // its missing trailing fields.
                            string[] parts = line.Split('|');
                            if (parts.Length > 1) cur.unitGuid = parts[1].Trim();
                            if (parts.Length > 2) cur.unitName = parts[2].Trim();
                        }
                        else if (line.StartsWith("UPOS|") && cur != null)
                        {
                            string[] parts = line.Split('|');
                            if (parts.Length > 1) cur.unitPosX = ParseInvFloat(parts[1]);
                            if (parts.Length > 2) cur.unitPosY = ParseInvFloat(parts[2]);
                            if (parts.Length > 3) cur.unitPosZ = ParseInvFloat(parts[3]);
                            if (parts.Length > 4) cur.unitRotX = ParseInvFloat(parts[4]);
                            if (parts.Length > 5) cur.unitRotY = ParseInvFloat(parts[5]);
                            if (parts.Length > 6) cur.unitRotZ = ParseInvFloat(parts[6]);
                            if (parts.Length > 7) cur.hoverInPlace = parts[7].Trim() == "1";
                            if (parts.Length > 8) cur.keepPoseOnDeath = parts[8].Trim() == "1";
                        }
                        else if (line.StartsWith("RIDER|") && cur != null)
                        {
                            // Indices follow the RIDER layout written by Save; parts[0] is the tag
                            // itself.
                            string[] parts = line.Split('|');
                            RiderSlotConfig cfg = new RiderSlotConfig();
                            if (parts.Length > 1) cfg.riderGuid = parts[1].Trim();
                            if (parts.Length > 2) cfg.riderName = parts[2].Trim();
                            if (parts.Length > 3) cfg.attachBone = string.IsNullOrEmpty(parts[3].Trim()) ? "Torso" : parts[3].Trim();
                            if (parts.Length > 4) cfg.posX = ParseInvFloat(parts[4]);
                            if (parts.Length > 5) cfg.posY = ParseInvFloat(parts[5]);
                            if (parts.Length > 6) cfg.posZ = ParseInvFloat(parts[6]);
                            if (parts.Length > 7) cfg.rotX = ParseInvFloat(parts[7]);
                            if (parts.Length > 8) cfg.rotY = ParseInvFloat(parts[8]);
                            if (parts.Length > 9) cfg.rotZ = ParseInvFloat(parts[9]);
                            if (parts.Length > 10) cfg.mountType = ParseInvInt(parts[10]);
                            if (parts.Length > 11) cfg.lockedLegs = parts[11].Trim() == "1";
                            if (parts.Length > 12) cfg.killWithMain = parts[12].Trim() == "1";
                            if (parts.Length > 13) cfg.freeWalkMode = parts[13].Trim() == "1";
                            if (parts.Length > 14) cfg.preserveNativeMountSettings = parts[14].Trim() == "1";
                            if (parts.Length > 15) cfg.dropOnBattleStart = parts[15].Trim() == "1";
                            if (parts.Length > 16) cfg.dropDelay = ParseInvFloat(parts[16]);
                            if (parts.Length > 17) cfg.parachuteSpeed = ParseInvFloat(parts[17]);
                            cur.riders.Add(cfg);
                        }
                        else if (line.StartsWith("LOCK|") && cur != null)
                        {
                            string[] parts = line.Split('|');
                            // A LOCK line needs both a key and a mode, and shorter lines are
                            // skipped. Duplicate keys are all kept.
                            if (parts.Length < 3) continue;
                            cur.partLocks.Add(new PartLockConfig
                            {
                                partKey = parts[1].Trim(),
                                lockMode = ParseInvInt(parts[2])
                            });
                        }
                    }
                    if (cur != null) db.units.Add(cur);
                }
                else
                {
                    // Migrate legacy unit_modes.json if exists
                    string legacyPath = GetLegacyJsonFilePath();
                    if (File.Exists(legacyPath))
                    {
                        string json = File.ReadAllText(legacyPath, System.Text.Encoding.UTF8);
                        // FromJsonOverwrite fills the existing db object. The text file is then
                        // written at once, so later loads take the text branch and never read the
                        // JSON file again.
                        JsonUtility.FromJsonOverwrite(json, db);
                        if (db.units == null) db.units = new List<UnitModeRecord>();
                        // Hemen yeni metin formatına kaydet
                        Save();
                    }
                }

                // Counted after reading or migration. If the cleanup below changes the count, the
                // file is rewritten.
                int loadedRecords = db.units.Count;
                bool needsSave = false;

                for (int i = 0; i < db.units.Count; i++)
                {
                    UnitModeRecord rec = db.units[i];
                    if (rec == null) continue;

                    // GUIDs that Main judges invalid or default are blanked, so later matching for
                    // that record uses the name.
                    if (Main.IsInvalidOrDefaultGuid(rec.unitGuid))
                    {
                        rec.unitGuid = "";
                        needsSave = true;
                    }

                    if (rec.riders != null && rec.riders.Count > 0)
                    {
                        int originalRiderCount = rec.riders.Count;
                        // Unit and rider names are compared after trimming and collapsing runs of
                        // whitespace, case-insensitively. Example: unit "Iron  Guard" and rider
                        // "iron guard" both become "iron guard", so the rider is removed. A rider
                        // sharing the unit's valid GUID is removed too, so a record never lists
                        // its own unit as a rider.
                        string normUnitName = System.Text.RegularExpressions.Regex.Replace((rec.unitName ?? "").Trim(), "\\s+", " ");
                        rec.riders.RemoveAll(r => 
                        {
                            if (r == null) return true;
                            if (!Main.IsInvalidOrDefaultGuid(rec.unitGuid) && !Main.IsInvalidOrDefaultGuid(r.riderGuid) && r.riderGuid == rec.unitGuid) return true;
                            if (!string.IsNullOrEmpty(normUnitName) && !string.IsNullOrWhiteSpace(r.riderName) && string.Equals(normUnitName, System.Text.RegularExpressions.Regex.Replace(r.riderName.Trim(), "\\s+", " "), StringComparison.OrdinalIgnoreCase)) return true;
                            return false;
                        });
                        if (rec.riders.Count != originalRiderCount) needsSave = true;
                    }
                }

                // Drops records that can no longer do anything: null ones, ones with no usable
                // identity, ones still carrying the placeholder name "unit name", and ones with no
                // riders, no offset, no lock and no keep-pose flag.
                db.units.RemoveAll(u =>
                    u == null
                    || (Main.IsInvalidOrDefaultGuid(u.unitGuid) && string.IsNullOrWhiteSpace(u.unitName))
                    || string.Equals(u.unitName?.Trim(), "unit name", StringComparison.OrdinalIgnoreCase)
                    || ((u.riders == null || u.riders.Count == 0)
                        && !HasAnyUnitTransformOffset(
                            new Vector3(u.unitPosX, u.unitPosY, u.unitPosZ),
                            new Vector3(u.unitRotX, u.unitRotY, u.unitRotZ),
                            u.hoverInPlace)
                        && !HasAnyPartLock(u.partLocks)
                        && !u.keepPoseOnDeath)
                );

                // The file is rewritten only when the cleanup actually changed something.
                if (db.units.Count != loadedRecords || needsSave)
                {
                    Save();
                }

                // Presets load only if the record load got this far; an exception earlier in the
                // method skips them.
                LoadAllPresets();
            }
            catch (Exception)
            {
            }
        }

        // Preset & Multi-Unit Library Processing
        public static string GetPresetsFolder()
        {
            // Presets live in a UnitModeSets subfolder of the save folder, created on demand.
            string folder = Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves", "UnitModeSets");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return folder;
        }

        private static string GetSafePresetFileName(string name)
        {
            // Removes every character the platform rejects in file or path names, then turns
            // spaces into underscores; a blank name becomes "Unit_Set". Example: "Cav/Elite Set"
            // becomes "CavElite_Set". Names that differ only in removed characters therefore share
            // one file.
            string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            string clean = string.IsNullOrWhiteSpace(name) ? "Unit_Set" : name.Trim();
            foreach (char c in invalidChars) clean = clean.Replace(c.ToString(), "");
            return clean.Replace(" ", "_");
        }

        public static string TryExportCustomRiderBase64(string riderGuid, string riderName)
        {
            try
            {
                // Only custom units are exported; any other unit gives an empty string. The result
                // is Base64 of the UTF-8 JSON of the serialized blueprint, the encoding that
                // EnsurePresetRidersInstalled decodes.
                UnitBlueprint bp = ResolveUnitBlueprint(riderGuid, riderName);
                if (bp == null || !bp.IsCustomUnit) return "";

                SerializedUnitBlueprint ser = bp.SerializedUnit(new DatabaseID());
                if (ser == null) return "";

                string json = JsonUtility.ToJson(ser);
                if (string.IsNullOrEmpty(json)) return "";

                return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static int EnsurePresetRidersInstalled(UnitModePreset preset)
        {
            // For each rider that cannot be resolved but carries a bundled blueprint, the blob is
            // decoded from Base64 to UTF-8 JSON to a SerializedUnitBlueprint. The blueprint is
            // then built, saved, registered and patched into the picker cache. Riders that already
            // resolve are skipped, so a second run installs nothing.
            if (preset == null || preset.riders == null) return 0;
            int installedCount = 0;
            try
            {
                ContentDatabase contentDb = ContentDatabase.Instance();
                if (contentDb == null) return 0;

                for (int i = 0; i < preset.riders.Count; i++)
                {
                    RiderSlotConfig cfg = preset.riders[i];
                    if (cfg == null) continue;

                    UnitBlueprint existing = ResolveUnitBlueprint(cfg.riderGuid, cfg.riderName);
                    if (existing != null) continue;

                    if (string.IsNullOrEmpty(cfg.bundledBlueprintB64)) continue;

                    byte[] b64Bytes = Convert.FromBase64String(cfg.bundledBlueprintB64);
                    string json = System.Text.Encoding.UTF8.GetString(b64Bytes);
                    SerializedUnitBlueprint ser = JsonUtility.FromJson<SerializedUnitBlueprint>(json);

                    if (ser == null) continue;

                    UnitBlueprint newBp = UnitBlueprint.DeserializedUnit(ser, contentDb.AssetLoader, contentDb.LandfallContentDatabase);
                    if (newBp == null) continue;

                    // The save runs with the save-hook flag raised, and the finally block clears
                    // the flag even if SaveUnit throws.
                    isSuppressingSaveHook = true;
                    try
                    {
                        CustomUnitHandler.SaveUnit(newBp, new DatabaseID());
                    }
                    finally
                    {
                        isSuppressingSaveHook = false;
                    }
                    contentDb.AddUserUnitBlueprint(newBp);
                    InvalidateUnitPickerCache(newBp);

                    // The rider slot is repointed at the installed unit's GUID. This mutates the
                    // preset passed in, so later resolves and saves use the new GUID.
                    if (newBp.Entity != null)
                    {
                        cfg.riderGuid = newBp.Entity.GUID.ToString();
                    }
                    installedCount++;
                }
            }
            catch (Exception)
            {
            }
            // An exception, such as bad Base64, stops the loop. Riders installed before it stay
            // installed and are included in this count.
            return installedCount;
        }

        public static string EncodeTextureToPngBase64(Texture2D sourceTex, int size = 96)
        {
            if (sourceTex == null) return "";
            try
            {
                // The source is resized by blitting it into a temporary size×size render texture
                // and reading that back into a new RGBA texture, which works even for textures
                // that are not readable on the CPU. The previous active render texture is restored
                // and the temporary one released before encoding. Example: size 72 always yields a
                // 72×72 PNG, whatever the source's aspect ratio.
                RenderTexture rt = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.Default, RenderTextureReadWrite.sRGB);
                Graphics.Blit(sourceTex, rt);
                RenderTexture old = RenderTexture.active;
                RenderTexture.active = rt;

                Texture2D resizedReadable = new Texture2D(size, size, TextureFormat.RGBA32, false);
                resizedReadable.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                resizedReadable.Apply();

                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(rt);

                byte[] pngBytes = resizedReadable.EncodeToPNG();
                // The intermediate texture is destroyed right after encoding, so repeated icon
                // exports do not accumulate textures.
                UnityEngine.Object.Destroy(resizedReadable);

                if (pngBytes != null && pngBytes.Length > 0)
                {
                    return Convert.ToBase64String(pngBytes);
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        public static Texture2D DecodeBase64ToTexture(string b64)
        {
            if (string.IsNullOrWhiteSpace(b64)) return null;
            try
            {
                byte[] bytes = Convert.FromBase64String(b64.Trim());
                // LoadImage replaces the 2×2 size with the decoded image's own dimensions. Blank
                // text, bad Base64 and undecodable bytes all give null.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(tex, bytes))
                {
                    return tex;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static UnitBlueprint InstallFullUnitPresetIntoDatabase(UnitModePreset preset, out int installedRidersCount)
        {
            installedRidersCount = 0;
            if (preset == null) return null;
            
            // Riders are installed before the main unit, so the rider link below can resolve them.
            // This step runs even when the preset has no main blueprint; the method then returns
            // null with the rider count still set.
            installedRidersCount = EnsurePresetRidersInstalled(preset);

            if (string.IsNullOrEmpty(preset.mainUnitBlueprintB64)) return null;

            try
            {
                ContentDatabase contentDb = ContentDatabase.Instance();
                if (contentDb == null) return null;

                byte[] mainBytes = Convert.FromBase64String(preset.mainUnitBlueprintB64);
                string json = System.Text.Encoding.UTF8.GetString(mainBytes);
                SerializedUnitBlueprint ser = JsonUtility.FromJson<SerializedUnitBlueprint>(json);

                if (ser == null) return null;

                UnitBlueprint newBp = UnitBlueprint.DeserializedUnit(ser, contentDb.AssetLoader, contentDb.LandfallContentDatabase);
                if (newBp == null) return null;

                // Name priority: the preset's trimmed name, then the name stored in the serialized
                // blueprint, then "SQOL Unit". The chosen name goes to both the entity and the
                // Unity object name.
                string cleanPresetName = string.IsNullOrWhiteSpace(preset.presetName) ? (ser.m_name ?? "SQOL Unit") : preset.presetName.Trim();
                if (newBp.Entity != null)
                {
                    newBp.Entity.Name = cleanPresetName;
                }
                newBp.name = cleanPresetName;

                // Kaydedilmiş ikon verisini decode et ve uygula
                Texture2D icon = preset.GetOrDecodeIconTexture();
                if (icon != null)
                {
                    newBp.SetIconTexture(icon);
                }

                // Rider linkle
                if (preset.riders != null && preset.riders.Count > 0)
                {
                    // Only the first rider is linked as the blueprint's own custom rider. Any
                    // others exist only in the unit-mode record written below.
                    RiderSlotConfig mainRider = preset.riders[0];
                    UnitBlueprint riderBp = ResolveUnitBlueprint(mainRider.riderGuid, mainRider.riderName);
                    if (riderBp != null && riderBp.Entity != null && riderBp.Entity.GUID != default(DatabaseID))
                    {
                        newBp.SetCustomRider(riderBp.Entity.GUID);
                    }
                }

                // Save hook'unu bastırarak unit'i diske kaydet
                isSuppressingSaveHook = true;
                try
                {
                    CustomUnitHandler.SaveUnit(newBp, new DatabaseID());
                }
                finally
                {
                    isSuppressingSaveHook = false;
                }

                // Sonra UnitPicker listesine ekle
                contentDb.AddUserUnitBlueprint(newBp);
                InvalidateUnitPickerCache(newBp);

                // Alias'ları preset ile geri yükle
                Main.ExtractUnitBlueprintIdentity(newBp, out string uGuid, out string catalogName);
                // Falls back to the preset name when no catalog name can be read, so the alias
                // record and the unit-mode record still have a key.
                if (string.IsNullOrEmpty(catalogName)) catalogName = cleanPresetName;

                if (preset.propAliases != null && preset.propAliases.Count > 0)
                {
                    SQOLUnitAliasManager.SaveUnitRecord(uGuid, catalogName, preset.propAliases);
                }

                // Rider ve Transform offset verilerini records listesine ekle (aktif state geçici olarak preset'e setlenir)
                Vector3 oldPos = activeUnitPos;
                Vector3 oldRot = activeUnitRot;
                bool oldHover = activeHoverInPlace;
                bool oldKeepPose = activeKeepPoseOnDeath;
                // activePartLocks is swapped by reference, not copied, so SaveUnitRecord reads the
                // preset's own list. The finally block puts the editor's list and values back even
                // if saving throws.
                List<PartLockConfig> oldLocks = activePartLocks;

                try
                {
                    activeUnitPos = new Vector3(preset.unitPosX, preset.unitPosY, preset.unitPosZ);
                    activeUnitRot = new Vector3(preset.unitRotX, preset.unitRotY, preset.unitRotZ);
                    activeHoverInPlace = preset.hoverInPlace;
                    activeKeepPoseOnDeath = preset.keepPoseOnDeath;
                    activePartLocks = preset.partLocks ?? new List<PartLockConfig>();

                    // SaveUnitRecord takes riders as an argument but reads offset, hover,
                    // keep-pose and locks from the active fields; that is why those fields are
                    // swapped around this call.
                    SaveUnitRecord(uGuid, catalogName, preset.riders);
                }
                finally
                {
                    activeUnitPos = oldPos;
                    activeUnitRot = oldRot;
                    activeHoverInPlace = oldHover;
                    activeKeepPoseOnDeath = oldKeepPose;
                    activePartLocks = oldLocks;
                }

                return newBp;
            }
            catch (Exception)
            {
                // A failure after the rider step returns null. Riders installed earlier, and a
                // main unit saved before the failure, are not rolled back.
                return null;
            }
        }

        public static string SerializePresetToCompressedString(UnitModePreset preset, bool includeIconInLines = true)
        {
            if (preset == null) return "";
            // The text form is joined with \n, gzipped, and wrapped as Base64 in a two-line block.
            // ParsePresetFromRawText finds the GZ| line and reverses the steps.
            string rawText = string.Join("\n", SerializePresetToLines(preset, includeIconInLines).ToArray());
            byte[] rawBytes = System.Text.Encoding.UTF8.GetBytes(rawText);

            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives disposal of the gzip stream.
                // Disposal flushes the gzip footer, so ToArray must run after this inner using
                // block ends.
                using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
                {
                    gz.Write(rawBytes, 0, rawBytes.Length);
                }
                return "===UNITSET===\nGZ|" + Convert.ToBase64String(ms.ToArray());
            }
        }

        private static UnitModePreset DecompressUnitSetBase64(string b64, string fallbackName)
        {
            byte[] gzBytes = Convert.FromBase64String(b64.Trim());
            using (MemoryStream msCompressed = new MemoryStream(gzBytes))
            using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(msCompressed, System.IO.Compression.CompressionMode.Decompress))
            using (MemoryStream msRaw = new MemoryStream())
            {
                // Decompressed bytes are copied in 4 KB chunks until Read returns 0, then the text
                // is split on any line-break style. Bad Base64 or gzip data throws to the caller.
                byte[] buf = new byte[4096];
                int read;
                while ((read = gz.Read(buf, 0, buf.Length)) > 0)
                {
                    msRaw.Write(buf, 0, read);
                }
                string rawText = System.Text.Encoding.UTF8.GetString(msRaw.ToArray());
                string[] lines = rawText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                return ParsePresetFromLines(lines, fallbackName);
            }
        }

        public static UnitModePreset ParsePresetFromRawText(string rawText, string fallbackName)
        {
            if (string.IsNullOrWhiteSpace(rawText)) return null;

            string trimmed = rawText.TrimStart();
            // Three forms are accepted. The first is text starting with the ===UNITSET_GZ===
            // marker followed directly by Base64. The second is text containing a GZ| line, the
            // form SerializePresetToCompressedString writes. The third is plain preset lines.
            // Blank input returns null.
            if (trimmed.StartsWith("===UNITSET_GZ==="))
            {
                return DecompressUnitSetBase64(trimmed.Substring("===UNITSET_GZ===".Length), fallbackName);
            }

            string[] lines = rawText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = (lines[i] ?? "").Trim();
                // The first GZ| line wins, and all other lines in the text are ignored.
                if (line.StartsWith("GZ|"))
                {
                    return DecompressUnitSetBase64(line.Substring(3), fallbackName);
                }
            }

            return ParsePresetFromLines(lines, fallbackName);
        }

        public static List<string> SerializePresetToLines(UnitModePreset preset, bool includeIconInLines = true)
        {
            List<string> lines = new List<string>();
            // Line order matters to ParsePresetFromLines, because each RIDERBP or RIDERBPREF line
            // must follow the RIDER line it indexes. The preset must be non-null; nothing here
            // checks it.
            lines.Add("===UNITSET===");
            lines.Add($"META|{SanitizePipe(preset.presetName)}|{SanitizePipe(preset.unitBaseName)}|{preset.mainPropCount}");
            lines.Add(string.Format(CultureInfo.InvariantCulture, "UPOS|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}",
                preset.unitPosX, preset.unitPosY, preset.unitPosZ, preset.unitRotX, preset.unitRotY, preset.unitRotZ,
                preset.hoverInPlace ? "1" : "0", preset.keepPoseOnDeath ? "1" : "0"));
 
            // Blueprint and icon lines carry raw Base64, which contains no pipe characters, so
            // they are not sanitized.
            if (!string.IsNullOrEmpty(preset.mainUnitBlueprintB64))
            {
                lines.Add("MAINBP|" + preset.mainUnitBlueprintB64);
            }

            if (includeIconInLines && !string.IsNullOrEmpty(preset.unitIconB64))
            {
                lines.Add("ICON|" + preset.unitIconB64);
            }
 
            if (preset.propAliases != null)
            {
                for (int i = 0; i < preset.propAliases.Count; i++)
                {
                    PropAliasSlot a = preset.propAliases[i];
                    if (a == null || string.IsNullOrWhiteSpace(a.alias)) continue;
                    // Each ALIAS line holds an index, an item name and an alias. Entries with a
                    // blank alias are skipped.
                    lines.Add($"ALIAS|{a.index}|{SanitizePipe(a.itemName)}|{SanitizePipe(a.alias)}");
                }
            }
 
            if (preset.riders != null)
            {
                // Each distinct rider blueprint is embedded only once. The key is "G:" plus the
                // GUID, or "N:" plus the name when there is no GUID, compared case-insensitively.
                // Example: riders 0 and 1 with GUID 77 produce RIDERBP|0|data and then
                // RIDERBPREF|1|0.
                Dictionary<string, int> seenRiders = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < preset.riders.Count; i++)
                {
                    RiderSlotConfig cfg = preset.riders[i];
                    if (cfg == null) continue;
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "RIDER|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}|{15}|{16}",
                        SanitizePipe(cfg.riderGuid), SanitizePipe(cfg.riderName), SanitizePipe(string.IsNullOrEmpty(cfg.attachBone) ? "Torso" : cfg.attachBone),
                        cfg.posX, cfg.posY, cfg.posZ, cfg.rotX, cfg.rotY, cfg.rotZ,
                        cfg.mountType, cfg.lockedLegs ? "1" : "0", cfg.killWithMain ? "1" : "0", cfg.freeWalkMode ? "1" : "0", cfg.preserveNativeMountSettings ? "1" : "0",
                        cfg.dropOnBattleStart ? "1" : "0", cfg.dropDelay, cfg.parachuteSpeed));
 
                    string riderKey = !string.IsNullOrEmpty(cfg.riderGuid) ? "G:" + cfg.riderGuid : "N:" + cfg.riderName;
                    if (seenRiders.TryGetValue(riderKey, out int originalIndex))
                    {
                        lines.Add($"RIDERBPREF|{i}|{originalIndex}");
                    }
                    else
                    {
                        // Missing bundled data is exported on the spot and stored back into the
                        // rider config, so this call mutates the preset. Non-custom riders export
                        // as empty and get no blueprint line.
                        string bpData = cfg.bundledBlueprintB64;
                        if (string.IsNullOrEmpty(bpData))
                        {
                            bpData = TryExportCustomRiderBase64(cfg.riderGuid, cfg.riderName);
                            cfg.bundledBlueprintB64 = bpData;
                        }
                        
                        // A rider enters seenRiders only once it has data. A later duplicate of a
                        // rider with nothing to export therefore tries the export again instead of
                        // pointing at an empty entry.
                        if (!string.IsNullOrEmpty(bpData))
                        {
                            seenRiders[riderKey] = i;
                            lines.Add($"RIDERBP|{i}|{bpData}");
                        }
                    }
                }
            }
 
            if (preset.partLocks != null)
            {
                for (int p = 0; p < preset.partLocks.Count; p++)
                {
                    PartLockConfig cfg = preset.partLocks[p];
                    if (cfg == null || cfg.lockMode <= 0) continue;
                    lines.Add(string.Format("LOCK|{0}|{1}", SanitizePipe(cfg.partKey), cfg.lockMode));
                }
            }
 
            return lines;
        }

        public static UnitModePreset ParsePresetFromLines(string[] lines, string fallbackName)
        {
            // Starts from fallbackName, which a META line overrides only when its name field is
            // non-blank. Unknown tags, including ===UNITSET===, are ignored. The code relies on a
            // new UnitModePreset having non-null riders, partLocks and propAliases lists.
            UnitModePreset p = new UnitModePreset { presetName = fallbackName };
            for (int i = 0; i < lines.Length; i++)
            {
                string line = (lines[i] ?? "").Trim();
                if (string.IsNullOrEmpty(line)) continue;

                if (line.StartsWith("META|"))
                {
                    string[] parts = line.Split('|');
                    if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1])) p.presetName = parts[1].Trim();
                    if (parts.Length > 2) p.unitBaseName = parts[2].Trim();
                    if (parts.Length > 3) p.mainPropCount = ParseInvInt(parts[3]);
                }
                else if (line.StartsWith("MAINBP|"))
                {
                    p.mainUnitBlueprintB64 = line.Substring("MAINBP|".Length).Trim();
                }
                else if (line.StartsWith("ICON|"))
                {
                    p.unitIconB64 = line.Substring("ICON|".Length).Trim();
                }
                else if (line.StartsWith("ALIAS|"))
                {
                    // Splitting into at most four parts keeps any pipe inside the alias text as
                    // part of the alias.
                    string[] parts = line.Split(new[] { '|' }, 4);
                    if (parts.Length < 4) continue;
                    p.propAliases.Add(new PropAliasSlot
                    {
                        index = ParseInvInt(parts[1]),
                        itemName = parts[2].Trim(),
                        alias = parts[3].Trim()
                    });
                }
                else if (line.StartsWith("UPOS|"))
                {
                    string[] parts = line.Split('|');
                    if (parts.Length > 1) p.unitPosX = ParseInvFloat(parts[1]);
                    if (parts.Length > 2) p.unitPosY = ParseInvFloat(parts[2]);
                    if (parts.Length > 3) p.unitPosZ = ParseInvFloat(parts[3]);
                    if (parts.Length > 4) p.unitRotX = ParseInvFloat(parts[4]);
                    if (parts.Length > 5) p.unitRotY = ParseInvFloat(parts[5]);
                    if (parts.Length > 6) p.unitRotZ = ParseInvFloat(parts[6]);
                    if (parts.Length > 7) p.hoverInPlace = parts[7].Trim() == "1";
                    if (parts.Length > 8) p.keepPoseOnDeath = parts[8].Trim() == "1";
                }
                else if (line.StartsWith("RIDER|"))
                {
                    string[] parts = line.Split('|');
                    RiderSlotConfig cfg = new RiderSlotConfig();
                    if (parts.Length > 1) cfg.riderGuid = parts[1].Trim();
                    if (parts.Length > 2) cfg.riderName = parts[2].Trim();
                    if (parts.Length > 3) cfg.attachBone = string.IsNullOrEmpty(parts[3].Trim()) ? "Torso" : parts[3].Trim();
                    if (parts.Length > 4) cfg.posX = ParseInvFloat(parts[4]);
                    if (parts.Length > 5) cfg.posY = ParseInvFloat(parts[5]);
                    if (parts.Length > 6) cfg.posZ = ParseInvFloat(parts[6]);
                    if (parts.Length > 7) cfg.rotX = ParseInvFloat(parts[7]);
                    if (parts.Length > 8) cfg.rotY = ParseInvFloat(parts[8]);
                    if (parts.Length > 9) cfg.rotZ = ParseInvFloat(parts[9]);
                    if (parts.Length > 10) cfg.mountType = ParseInvInt(parts[10]);
                    if (parts.Length > 11) cfg.lockedLegs = parts[11].Trim() == "1";
                    if (parts.Length > 12) cfg.killWithMain = parts[12].Trim() == "1";
                    if (parts.Length > 13) cfg.freeWalkMode = parts[13].Trim() == "1";
                    if (parts.Length > 14) cfg.preserveNativeMountSettings = parts[14].Trim() == "1";
                    if (parts.Length > 15) cfg.dropOnBattleStart = parts[15].Trim() == "1";
                    if (parts.Length > 16) cfg.dropDelay = ParseInvFloat(parts[16]);
                    if (parts.Length > 17) cfg.parachuteSpeed = ParseInvFloat(parts[17]);
                    p.riders.Add(cfg);
                }
                else if (line.StartsWith("RIDERBP|"))
                {
                    // The index must point at a rider that has already been parsed, so a RIDERBP
                    // line that comes before its RIDER line is dropped.
                    string[] parts = line.Split(new[] { '|' }, 3);
                    if (parts.Length == 3)
                    {
                        int rIdx = ParseInvInt(parts[1], -1);
                        if (rIdx >= 0 && rIdx < p.riders.Count)
                        {
                            p.riders[rIdx].bundledBlueprintB64 = parts[2].Trim();
                        }
                    }
                }
                else if (line.StartsWith("RIDERBPREF|"))
                {
                    string[] parts = line.Split('|');
                    if (parts.Length >= 3)
                    {
                        int rIdx = ParseInvInt(parts[1], -1);
                        int refIdx = ParseInvInt(parts[2], -1);
                        if (rIdx >= 0 && rIdx < p.riders.Count && refIdx >= 0 && refIdx < p.riders.Count)
                        {
                            // Copies the string from the referenced rider. That rider's RIDERBP
                            // line must have been read first, which the serializer's line order
                            // ensures.
                            p.riders[rIdx].bundledBlueprintB64 = p.riders[refIdx].bundledBlueprintB64;
                        }
                    }
                }
                else if (line.StartsWith("LOCK|"))
                {
                    string[] parts = line.Split('|');
                    if (parts.Length < 3) continue;
                    p.partLocks.Add(new PartLockConfig
                    {
                        partKey = parts[1].Trim(),
                        lockMode = ParseInvInt(parts[2])
                    });
                }
            }
            return p;
        }

        public static void SaveSinglePreset(UnitModePreset preset)
        {
            if (preset == null) return;
            try
            {
                string folder = GetPresetsFolder();
                // On a rename, files under the previous name, both text and legacy JSON, are
                // deleted before the new file is written. Example: renaming "Knights" to "Royal
                // Knights" deletes Knights.txt and Knights.json and writes Royal_Knights.txt.
                if (!string.IsNullOrEmpty(preset.lastSavedFileName) && preset.lastSavedFileName != preset.presetName)
                {
                    string oldpathTxt = Path.Combine(folder, GetSafePresetFileName(preset.lastSavedFileName) + ".txt");
                    if (File.Exists(oldpathTxt)) File.Delete(oldpathTxt);
                    string oldpathJson = Path.Combine(folder, GetSafePresetFileName(preset.lastSavedFileName) + ".json");
                    if (File.Exists(oldpathJson)) File.Delete(oldpathJson);
                }
                string path = Path.Combine(folder, GetSafePresetFileName(preset.presetName) + ".txt");
                // The file form always includes the icon line.
                File.WriteAllLines(path, SerializePresetToLines(preset, true).ToArray(), System.Text.Encoding.UTF8);
                // Both flags are set only after the write succeeds; an exception leaves them
                // unchanged.
                preset.isSavedToFile = true;
                preset.lastSavedFileName = preset.presetName;
            }
            catch (Exception)
            {
            }
        }

        public static void DeletePresetFile(UnitModePreset preset)
        {
            if (preset == null) return;
            try
            {
                string folder = GetPresetsFolder();
                // Uses the last saved name when one is known, because the file on disk carries
                // that name even after an in-memory rename.
                string baseName = !string.IsNullOrEmpty(preset.lastSavedFileName) ? preset.lastSavedFileName : preset.presetName;
                string path = Path.Combine(folder, GetSafePresetFileName(baseName) + ".txt");
                if (File.Exists(path)) File.Delete(path);
                string pathJson = Path.Combine(folder, GetSafePresetFileName(baseName) + ".json");
                if (File.Exists(pathJson)) File.Delete(pathJson);
            }
            catch (Exception)
            {
            }
        }

        public static void LoadAllPresets()
        {
            try
            {
                // The list is cleared first. A single try covers every file, so one unreadable
                // file stops all files after it from loading.
                savedPresets.Clear();
                string folder = GetPresetsFolder();

                // Yeni format: düz metin .txt
                string[] filesTxt = Directory.GetFiles(folder, "*.txt");
                for (int i = 0; i < filesTxt.Length; i++)
                {
                    string[] lines = File.ReadAllLines(filesTxt[i], System.Text.Encoding.UTF8);
                    string fileName = Path.GetFileNameWithoutExtension(filesTxt[i]);
                    UnitModePreset p = ParsePresetFromLines(lines, fileName);
                    if (p != null)
                    {
                        p.isSavedToFile = true;
                        // lastSavedFileName follows the META name, not the file name on disk.
                        p.lastSavedFileName = p.presetName;
                        p.showDeleteConfirm = false;
                        savedPresets.Add(p);
                    }
                }

                // Eski format: json
                string[] filesJson = Directory.GetFiles(folder, "*.json");
                // Legacy JSON presets are migrated: missing lists are created, and the preset is
                // saved as .txt and listed unless a text preset with the same case-insensitive
                // name already exists. The JSON file is deleted in both cases once it has parsed.
                for (int i = 0; i < filesJson.Length; i++)
                {
                    string json = File.ReadAllText(filesJson[i], System.Text.Encoding.UTF8);
                    UnitModePreset p = JsonUtility.FromJson<UnitModePreset>(json);
                    if (p != null)
                    {
                        if (string.IsNullOrWhiteSpace(p.presetName)) p.presetName = Path.GetFileNameWithoutExtension(filesJson[i]);
                        if (p.riders == null) p.riders = new List<RiderSlotConfig>();
                        if (p.partLocks == null) p.partLocks = new List<PartLockConfig>();

                        if (!savedPresets.Exists(x => string.Equals(x.presetName, p.presetName, StringComparison.OrdinalIgnoreCase)))
                        {
                            SaveSinglePreset(p);
                            savedPresets.Add(p);
                        }
                        try { File.Delete(filesJson[i]); } catch { }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Unit Set Sharing (Base64 Compressed Share Code)
        public static string EncodeUnitSetShareCode(UnitModePreset preset)
        {
            if (preset == null) return "";
            // Uses the same gzip and Base64 packing as SerializePresetToCompressedString, but with
            // an SQOLU1: prefix and no header line. The icon is included, which lengthens the
            // code.
            string rawText = string.Join("\n", SerializePresetToLines(preset, true).ToArray());
            byte[] rawBytes = System.Text.Encoding.UTF8.GetBytes(rawText);

            using (MemoryStream ms = new MemoryStream())
            {
                using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
                {
                    gz.Write(rawBytes, 0, rawBytes.Length);
                }
                return "SQOLU1:" + Convert.ToBase64String(ms.ToArray());
            }
        }

        public static UnitModePreset DecodeUnitSetShareCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            string trimmed = code.Trim();
            // Codes without the exact prefix return null. Substring(7) then skips the prefix's
            // seven characters. Bad Base64 or gzip data is not caught here and throws to the
            // caller.
            if (!trimmed.StartsWith("SQOLU1:")) return null;

            string b64 = trimmed.Substring(7).Trim();
            byte[] gzBytes = Convert.FromBase64String(b64);
            using (MemoryStream msCompressed = new MemoryStream(gzBytes))
            using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(msCompressed, System.IO.Compression.CompressionMode.Decompress))
            using (MemoryStream msRaw = new MemoryStream())
            {
                byte[] buf = new byte[4096];
                int read;
                while ((read = gz.Read(buf, 0, buf.Length)) > 0)
                {
                    msRaw.Write(buf, 0, read);
                }
                string rawText = System.Text.Encoding.UTF8.GetString(msRaw.ToArray());
                string[] lines = rawText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                UnitModePreset p = ParsePresetFromLines(lines, "Imported Unit Set");
                // Decoding also installs bundled riders that are missing from the database, so
                // importing a code can add units as a side effect.
                EnsurePresetRidersInstalled(p);
                return p;
            }
        }

        /// <summary>Editördeki mevcut unit'ten tam bir unit seti oluşturup kaydeder; isim boşsa otomatik isimlendirme kullanılır.</summary>
        public static UnitModePreset CreatePresetFromCurrent(UnitEditorManager manager, string desiredName)
        {
            // With no riders configured yet, the editor's native riders are imported first so the
            // preset captures them.
            if (manager != null && activeRiders.Count == 0)
            {
                ImportNativeRidersIntoEditor(manager);
            }

            string baseName = !string.IsNullOrEmpty(customUnitBaseName) ? customUnitBaseName : "";

            // Aktif unit base adını reflection ile al
            try
            {
                if (string.IsNullOrEmpty(baseName) && manager != null)
                {
                    FieldInfo unitBasesField = typeof(UnitEditorManager).GetField("UnitBases", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    FieldInfo currentBaseField = typeof(UnitEditorManager).GetField("currentUnitBase", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    Array unitBases = unitBasesField?.GetValue(manager) as Array;
                    // currentUnitBase is read as an int index into the UnitBases array; a missing
                    // field gives -1, which skips the lookup. Any reflection error leaves the base
                    // name empty.
                    int currentBaseIdx = currentBaseField != null ? (int)currentBaseField.GetValue(manager) : -1;
                    if (unitBases != null && currentBaseIdx >= 0 && currentBaseIdx < unitBases.Length)
                    {
                        object baseEntry = unitBases.GetValue(currentBaseIdx);
                        FieldInfo displayNameField = baseEntry?.GetType().GetField("BaseDisplayName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        baseName = displayNameField?.GetValue(baseEntry) as string ?? "";
                    }
                }
            }
            catch { }

            string mainBpB64 = "";
            string iconB64 = "";
            Texture2D iconTex = null;
            int propCount = 0;
            string uiUnitName = "";
            var aliasSlots = new List<PropAliasSlot>();

            // Ana unit blueprint'ini, alias'ları ve ikonu topla
            try
            {
                if (manager != null)
                {
                    if (Main.Instance != null)
                    {
                        aliasSlots = Main.Instance.BuildCurrentAliasSlots(manager);
                    }

                    if (manager.UIManager != null)
                    {
                        string typedName = manager.UIManager.GetUnitName();
                        // The placeholder text "unit name" counts as no name.
                        if (!string.IsNullOrWhiteSpace(typedName) && !string.Equals(typedName.Trim(), "unit name", StringComparison.OrdinalIgnoreCase))
                        {
                            uiUnitName = typedName.Trim();
                        }
                    }

                    MethodInfo getBlueprintMethod = typeof(UnitEditorManager).GetMethod("GetBlueprint", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    UnitBlueprint currentBp = getBlueprintMethod?.Invoke(manager, null) as UnitBlueprint;
                    if (currentBp != null)
                    {
                        // A typed name is written into the editor's blueprint before
                        // serialization, so the exported data carries it. This also renames the
                        // live editor blueprint.
                        if (!string.IsNullOrEmpty(uiUnitName))
                        {
                            currentBp.name = uiUnitName;
                            if (currentBp.Entity != null) currentBp.Entity.Name = uiUnitName;
                        }
                        if (manager.UIManager != null)
                        {
                            currentBp.UnitDescription = manager.UIManager.GetUnitDescrption();
                        }
                        propCount = currentBp.m_props != null ? currentBp.m_props.Length : 0;

                        // The blueprint is stored as Base64 of its UTF-8 JSON, the form that
                        // InstallFullUnitPresetIntoDatabase decodes.
                        SerializedUnitBlueprint ser = currentBp.SerializedUnit(new DatabaseID());
                        if (ser != null)
                        {
                            string json = JsonUtility.ToJson(ser);
                            if (!string.IsNullOrEmpty(json))
                            {
                                mainBpB64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
                            }
                        }
                    }

                    // Icon sources, in order: the editor's current icon, then the loaded unit's
                    // sprite texture, then a fresh photo from the photo UI.
                    FieldInfo currentIconField = typeof(UnitEditorManager).GetField("currentIcon", BindingFlags.Instance | BindingFlags.NonPublic);
                    Texture2D sourceIcon = currentIconField?.GetValue(manager) as Texture2D;
                    if (sourceIcon == null)
                    {
                        FieldInfo loadedUnitField = typeof(UnitEditorManager).GetField("loadedUnit", BindingFlags.Instance | BindingFlags.NonPublic);
                        UnitBlueprint loaded = loadedUnitField?.GetValue(manager) as UnitBlueprint;
                        if (loaded != null && loaded.Entity != null)
                        {
                            PropertyInfo spriteIconProp = loaded.Entity.GetType().GetProperty("SpriteIcon", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            Sprite spriteIcon = spriteIconProp?.GetValue(loaded.Entity, null) as Sprite;
                            if (spriteIcon != null) sourceIcon = spriteIcon.texture;
                        }
                    }

                    if (sourceIcon == null && manager.photoUI != null)
                    {
                        try { sourceIcon = manager.photoUI.TakePhoto(); } catch { }
                    }

                    if (sourceIcon != null)
                    {
                        // The icon is shrunk to 72 px and decoded back, so the preset holds both
                        // the saved Base64 and a texture that matches it.
                        iconB64 = EncodeTextureToPngBase64(sourceIcon, 72);
                        if (!string.IsNullOrEmpty(iconB64))
                        {
                            iconTex = DecodeBase64ToTexture(iconB64);
                        }
                    }
                }
            }
            catch { }

            // Name priority: the requested name, then the typed unit name, then "Full Unit Set N",
            // where N is one more than the current preset count. Example: with 3 presets and no
            // names, the result is "Full Unit Set 4". That number is not checked against existing
            // preset names.
            string presetName = !string.IsNullOrWhiteSpace(desiredName)
                ? desiredName.Trim()
                : (!string.IsNullOrEmpty(uiUnitName) ? uiUnitName
                    : "Full Unit Set " + (savedPresets.Count + 1));

            var preset = new UnitModePreset
            {
                presetName = presetName,
                unitBaseName = baseName,
                unitPosX = activeUnitPos.x,
                unitPosY = activeUnitPos.y,
                unitPosZ = activeUnitPos.z,
                unitRotX = activeUnitRot.x,
                unitRotY = activeUnitRot.y,
                unitRotZ = activeUnitRot.z,
                hoverInPlace = activeHoverInPlace,
                keepPoseOnDeath = activeKeepPoseOnDeath,
                mainUnitBlueprintB64 = mainBpB64,
                unitIconB64 = iconB64,
                mainPropCount = propCount,
                propAliases = aliasSlots,
                iconTexture = iconTex
            };

            // Riders and locks are copied field by field, so later editor changes do not alter the
            // saved preset. Zero-mode locks are left out.
            foreach (var r in activeRiders)
            {
                if (r == null) continue;
                preset.riders.Add(new RiderSlotConfig
                {
                    riderGuid = r.riderGuid ?? "",
                    riderName = r.riderName ?? "",
                    attachBone = string.IsNullOrEmpty(r.attachBone) ? "Torso" : r.attachBone,
                    posX = r.posX, posY = r.posY, posZ = r.posZ,
                    rotX = r.rotX, rotY = r.rotY, rotZ = r.rotZ,
                    mountType = r.mountType, lockedLegs = r.lockedLegs,
                    killWithMain = r.killWithMain,
                    freeWalkMode = r.freeWalkMode,
                    preserveNativeMountSettings = r.preserveNativeMountSettings,
                    dropOnBattleStart = r.dropOnBattleStart,
                    dropDelay = r.dropDelay,
                    parachuteSpeed = r.parachuteSpeed
                });
            }

            if (activePartLocks != null)
            {
                foreach (PartLockConfig lck in activePartLocks)
                {
                    if (lck != null && lck.lockMode > 0)
                    {
                        preset.partLocks.Add(new PartLockConfig { partKey = lck.partKey, lockMode = lck.lockMode });
                    }
                }
            }

            // The preset is listed and the status set whether or not the write succeeded, because
            // SaveSinglePreset swallows errors; isSavedToFile tells the two cases apart.
            SaveSinglePreset(preset);
            savedPresets.Add(preset);
            lastSaveStatus = $"Saved set: {preset.presetName}";
            return preset;
        }

        public static void SaveUnitRecord(string guid, string unitName, List<RiderSlotConfig> riders)
        {
            // Invalid GUIDs and the placeholder name are cleared first. If neither identity
            // remains, nothing can key the record and the call does nothing.
            string cleanGuid = !Main.IsInvalidOrDefaultGuid(guid) ? guid.Trim() : "";
            string cleanName = !string.IsNullOrWhiteSpace(unitName) ? unitName.Trim() : "";
            if (string.Equals(cleanName, "unit name", StringComparison.OrdinalIgnoreCase)) cleanName = "";

            if (string.IsNullOrEmpty(cleanGuid) && string.IsNullOrEmpty(cleanName)) return;

            // Only riders come from the arguments; offset, hover, keep-pose and locks are read
            // from the active editor fields.
            bool hasRiders = riders != null && riders.Count > 0;
            bool hasOffset = HasAnyUnitTransformOffset(activeUnitPos, activeUnitRot, activeHoverInPlace);
            bool hasStance = HasAnyPartLock(activePartLocks) || activeKeepPoseOnDeath;

            // Lookup prefers the GUID. A name match is accepted only when the incoming GUID is
            // empty or the stored record has no valid GUID, so units that share a name but differ
            // in GUID keep separate records. Example: saving GUID 55 named "Guard" while a record
            // exists for GUID 44 "Guard" creates a new record.
            UnitModeRecord rec = null;
            if (!string.IsNullOrEmpty(cleanGuid))
            {
                rec = db.units.Find(u => u != null && !Main.IsInvalidOrDefaultGuid(u.unitGuid) && u.unitGuid == cleanGuid);
            }
            if (rec == null && !string.IsNullOrEmpty(cleanName))
            {
                rec = db.units.Find(u => u != null && string.Equals(u.unitName, cleanName, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(cleanGuid) || Main.IsInvalidOrDefaultGuid(u.unitGuid)));
            }

            // With nothing to apply, the unit is back to default: an existing record is removed
            // and the file rewritten, and no new record is created.
            if (!hasRiders && !hasOffset && !hasStance)
            {
                // Revert to default
                if (rec != null)
                {
                    db.units.Remove(rec);
                    Save();
                }
                return;
            }

            if (rec == null)
            {
                rec = new UnitModeRecord();
                db.units.Add(rec);
            }

            // Identity fields are overwritten only with non-empty values, so a record matched by
            // name gains a GUID without losing its name.
            if (!string.IsNullOrEmpty(cleanGuid)) rec.unitGuid = cleanGuid;
            if (!string.IsNullOrEmpty(cleanName)) rec.unitName = cleanName;

            rec.unitPosX = activeUnitPos.x;
            rec.unitPosY = activeUnitPos.y;
            rec.unitPosZ = activeUnitPos.z;
            rec.unitRotX = activeUnitRot.x;
            rec.unitRotY = activeUnitRot.y;
            rec.unitRotZ = activeUnitRot.z;
            rec.hoverInPlace = activeHoverInPlace;
            // stanceLockMode is zeroed because per-part locks replace it. LoadRecordIntoEditor
            // reads stanceLockMode only for records that have no part locks.
            rec.stanceLockMode = 0;
            rec.keepPoseOnDeath = activeKeepPoseOnDeath;

            // The lists are rebuilt from copies, so the record shares no config objects with the
            // editor or the caller.
            rec.riders = new List<RiderSlotConfig>();
            if (riders != null)
            {
                foreach (RiderSlotConfig r in riders)
                {
                    if (r == null) continue;
                    rec.riders.Add(new RiderSlotConfig
                    {
                        riderGuid = r.riderGuid ?? "",
                        riderName = r.riderName ?? "",
                        attachBone = string.IsNullOrEmpty(r.attachBone) ? "Torso" : r.attachBone,
                        posX = r.posX, posY = r.posY, posZ = r.posZ,
                        rotX = r.rotX, rotY = r.rotY, rotZ = r.rotZ,
                        mountType = r.mountType, lockedLegs = r.lockedLegs,
                        killWithMain = r.killWithMain,
                        freeWalkMode = r.freeWalkMode,
                        preserveNativeMountSettings = r.preserveNativeMountSettings,
                        dropOnBattleStart = r.dropOnBattleStart,
                        dropDelay = r.dropDelay,
                        parachuteSpeed = r.parachuteSpeed
                    });
                }
            }

            rec.partLocks = new List<PartLockConfig>();
            if (activePartLocks != null)
            {
                foreach (PartLockConfig lck in activePartLocks)
                {
                    if (lck != null && lck.lockMode > 0)
                    {
                        rec.partLocks.Add(new PartLockConfig { partKey = lck.partKey, lockMode = lck.lockMode });
                    }
                }
            }

            Save();
            lastSaveStatus = "Saved to unit: " + (string.IsNullOrEmpty(cleanName) ? cleanGuid : cleanName);
        }

        public static UnitModeRecord FindUnitRecord(string guid, string unitName)
        {
            if (db.units == null) return null;

            // GUID lookup runs first, then name lookup. A name match is allowed when the caller
            // has no valid GUID, the record has none, or both GUIDs agree.
            bool hasValidGuid = !Main.IsInvalidOrDefaultGuid(guid);
            if (hasValidGuid)
            {
                var recByGuid = db.units.Find(u => u != null && !Main.IsInvalidOrDefaultGuid(u.unitGuid) && u.unitGuid == guid.Trim());
                if (recByGuid != null) return recByGuid;
            }

            if (!string.IsNullOrWhiteSpace(unitName) && !string.Equals(unitName.Trim(), "unit name", StringComparison.OrdinalIgnoreCase))
            {
                string targetName = unitName.Trim();
                var recByName = db.units.Find(u => u != null && string.Equals(u.unitName, targetName, StringComparison.OrdinalIgnoreCase) && (!hasValidGuid || Main.IsInvalidOrDefaultGuid(u.unitGuid) || u.unitGuid == guid.Trim()));
                if (recByName != null)
                {
                    // A record found by name that lacks a GUID adopts the caller's GUID and the
                    // file is saved, so the next lookup succeeds by GUID. This lookup can
                    // therefore write to disk.
                    if (hasValidGuid && Main.IsInvalidOrDefaultGuid(recByName.unitGuid))
                    {
                        recByName.unitGuid = guid.Trim();
                        Save();
                    }
                    return recByName;
                }
            }

            return null;
        }

        public static UnitModeRecord BuildLiveEditorRecord()
        {
            bool hasRiders = activeRiders.Count > 0;
            bool hasOffset = HasAnyUnitTransformOffset(activeUnitPos, activeUnitRot, activeHoverInPlace);
            bool hasStance = HasAnyPartLock(activePartLocks) || activeKeepPoseOnDeath;

            // Returns null rather than an empty record when the editor has nothing to apply. No
            // GUID or name is set; FindRecordForBlueprint hands this record out only for the
            // editor's test unit.
            if (!hasRiders && !hasOffset && !hasStance) return null;

            var rec = new UnitModeRecord
            {
                unitPosX = activeUnitPos.x,
                unitPosY = activeUnitPos.y,
                unitPosZ = activeUnitPos.z,
                unitRotX = activeUnitRot.x,
                unitRotY = activeUnitRot.y,
                unitRotZ = activeUnitRot.z,
                hoverInPlace = activeHoverInPlace,
                keepPoseOnDeath = activeKeepPoseOnDeath
            };

            // Relies on UnitModeRecord supplying non-null riders and partLocks lists, since both
            // are appended to without a check.
            foreach (RiderSlotConfig r in activeRiders)
            {
                if (r == null) continue;
                rec.riders.Add(new RiderSlotConfig
                {
                    riderGuid = r.riderGuid ?? "",
                    riderName = r.riderName ?? "",
                    attachBone = string.IsNullOrEmpty(r.attachBone) ? "Torso" : r.attachBone,
                    posX = r.posX, posY = r.posY, posZ = r.posZ,
                    rotX = r.rotX, rotY = r.rotY, rotZ = r.rotZ,
                    mountType = r.mountType, lockedLegs = r.lockedLegs,
                    killWithMain = r.killWithMain,
                    freeWalkMode = r.freeWalkMode,
                    preserveNativeMountSettings = r.preserveNativeMountSettings,
                    dropOnBattleStart = r.dropOnBattleStart,
                    dropDelay = r.dropDelay,
                    parachuteSpeed = r.parachuteSpeed
                });
            }

            if (activePartLocks != null)
            {
                foreach (PartLockConfig lck in activePartLocks)
                {
                    if (lck != null && lck.lockMode > 0)
                    {
                        rec.partLocks.Add(new PartLockConfig { partKey = lck.partKey, lockMode = lck.lockMode });
                    }
                }
            }

            return rec;
        }

        public static UnitModeRecord FindRecordForBlueprint(UnitBlueprint bp, Team spawningTeam)
        {
            if (bp == null) return null;
 
            // In test mode saved records are ignored. Only the blueprint last exported from the
            // editor, spawning for the team it was exported with, gets the live editor state, and
            // only while spawningRecordStack is empty. Every other unit spawns with no record.
            if (UnitEditorManager.isTestingUnit)
            {
                if (spawningRecordStack.Count == 0 && Main.lastExportedEditorBlueprint != null
                    && bp == Main.lastExportedEditorBlueprint
                    && spawningTeam == Main.lastExportedEditorTeam)
                {
                    return BuildLiveEditorRecord();
                }
                return null;
            }
            else
            {
                // Outside tests, the blueprint's GUID and name are looked up in the saved records.
                // As in FindUnitRecord, this can backfill a GUID and save.
                Main.ExtractUnitBlueprintIdentity(bp, out string guid, out string unitName);
                return FindUnitRecord(guid, unitName);
            }
        }

        public static void LoadRecordIntoEditor(UnitModeRecord rec)
        {
            // The editor is reset first, so a null record leaves a clean default state with seven
            // zero-mode locks.
            activeRiders.Clear();
            activePartLocks.Clear();
            EnsureDefaultPartLocks();
            activeUnitPos = Vector3.zero;
            activeUnitRot = Vector3.zero;
            activeHoverInPlace = false;
            activeKeepPoseOnDeath = false;

            if (rec == null) return;

            activeUnitPos = new Vector3(rec.unitPosX, rec.unitPosY, rec.unitPosZ);
            activeUnitRot = new Vector3(rec.unitRotX, rec.unitRotY, rec.unitRotZ);
            activeHoverInPlace = rec.hoverInPlace;
            activeKeepPoseOnDeath = rec.keepPoseOnDeath;
 
            if (rec.riders != null)
            {
                foreach (RiderSlotConfig r in rec.riders)
                {
                    if (r == null) continue;
                    activeRiders.Add(new RiderSlotConfig
                    {
                        riderGuid = r.riderGuid ?? "",
                        riderName = r.riderName ?? "",
                        attachBone = string.IsNullOrEmpty(r.attachBone) ? "Torso" : r.attachBone,
                        posX = r.posX, posY = r.posY, posZ = r.posZ,
                        rotX = r.rotX, rotY = r.rotY, rotZ = r.rotZ,
                        mountType = r.mountType, lockedLegs = r.lockedLegs,
                        killWithMain = r.killWithMain,
                        freeWalkMode = r.freeWalkMode,
                        preserveNativeMountSettings = r.preserveNativeMountSettings,
                        dropOnBattleStart = r.dropOnBattleStart,
                        dropDelay = r.dropDelay,
                        parachuteSpeed = r.parachuteSpeed
                    });
                }
            }

            // Saved locks are applied only to keys present in the seeded list; unknown keys are
            // ignored.
            if (rec.partLocks != null && rec.partLocks.Count > 0)
            {
                foreach (PartLockConfig savedP in rec.partLocks)
                {
                    if (savedP == null) continue;
                    PartLockConfig targetP = activePartLocks.Find(x => x.partKey == savedP.partKey);
                    if (targetP != null) targetP.lockMode = savedP.lockMode;
                }
            }
            else if (rec.stanceLockMode > 0)
            {
                // Records without per-part locks fall back to the older single stanceLockMode. A
                // value of 2 locks every part at mode 2, a value of 1 locks only Hip and both legs
                // at mode 2, and other values lock nothing.
                foreach (PartLockConfig p in activePartLocks)
                {
                    if (rec.stanceLockMode == 2) p.lockMode = 2;
                    else if (rec.stanceLockMode == 1 && (p.partKey == "Hip" || p.partKey == "LegLeft" || p.partKey == "LegRight"))
                        p.lockMode = 2;
                }
            }
        }

        // Unit picker visuals, ghost preview, rider preview methods
        private static List<CachedUnitPickerEntry> cachedUnitPickerList = null;
        /// <summary>
        /// Blueprints passed to InvalidateUnitPickerCache. They are merged into every rebuild of
        /// the picker list, so a new unit is listed even before the content database returns it.
        /// </summary>
        private static readonly List<UnitBlueprint> sessionCreatedBlueprints = new List<UnitBlueprint>();
        /// <summary>
        /// The current ghost and the key of the entry it shows. A matching key makes
        /// UpdatePickerGhostPreview return without rebuilding.
        /// </summary>
        private static GameObject pickerGhostRoot = null;
        private static string pickerGhostUnitKey = "";
        /// <summary>
        /// Created once from GUI/Text Shader and shared by the picker ghost and the rider
        /// highlight. Whichever method creates it first sets its colour: alpha 0.55 from the ghost
        /// or 0.65 from the highlight.
        /// </summary>
        private static Material pickerGhostXrayMat = null;

        private static List<CachedUnitPickerEntry> cachedExtraUnitBases = null;

        public static List<CachedUnitPickerEntry> GetCachedExtraUnitBases(UnitEditorManager manager)
        {
            // Built once and returned as is on later calls, even for another manager; nothing in
            // this class resets it.
            if (cachedExtraUnitBases != null) return cachedExtraUnitBases;
            cachedExtraUnitBases = new List<CachedUnitPickerEntry>();
            try
            {
                // Bases the editor already offers are excluded. Each new base is added to the same
                // set as it is listed, so every prefab appears only once.
                var existing = new HashSet<GameObject>();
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

                ContentDatabase db = ContentDatabase.Instance();
                IEnumerable<GameObject> allBases = db?.GetAllUnitBases();
                if (allBases != null)
                {
                    foreach (GameObject go in allBases)
                    {
                        if (go == null || existing.Contains(go)) continue;
                        // Only prefabs with a Unit component on their root are offered.
                        if (go.GetComponent<Landfall.TABS.Unit>() == null) continue;

                        existing.Add(go);
                        // Each extra base gets a fresh in-memory UnitBlueprint that holds only the
                        // prefab, so the picker can treat it like any other entry.
                        UnitBlueprint baseBlueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
                        baseBlueprint.UnitBase = go;

                        // Guids are numbered in discovery order before the sort, so the numbers do
                        // not follow alphabetical order.
                        cachedExtraUnitBases.Add(new CachedUnitPickerEntry
                        {
                            guid = "extrabase_" + cachedExtraUnitBases.Count,
                            name = go.name,
                            blueprint = baseBlueprint
                        });
                    }
                }
                cachedExtraUnitBases.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
            }
            return cachedExtraUnitBases;
        }

        public static List<CachedUnitPickerEntry> GetCachedUnitPickerList(bool forceRefresh = false)
        {
            // Returns the cache unless a rebuild is forced. Sources are the content database, then
            // this session's blueprints, and only when both give nothing, every UnitBlueprint that
            // Unity has loaded.
            if (cachedUnitPickerList != null && !forceRefresh) return cachedUnitPickerList;
            cachedUnitPickerList = new List<CachedUnitPickerEntry>();

            var rawBps = new List<UnitBlueprint>();
            try
            {
                ContentDatabase db = ContentDatabase.Instance();
                if (db != null)
                {
                    var bps = db.GetAllUnitBlueprints();
                    if (bps != null)
                    {
                        foreach (UnitBlueprint bp in bps)
                        {
                            if (bp != null) rawBps.Add(bp);
                        }
                    }
                }
            }
            catch { }

            for (int i = 0; i < sessionCreatedBlueprints.Count; i++)
            {
                if (sessionCreatedBlueprints[i] != null)
                {
                    rawBps.Add(sessionCreatedBlueprints[i]);
                }
            }

            if (rawBps.Count == 0)
            {
                var bps = Resources.FindObjectsOfTypeAll<UnitBlueprint>();
                foreach (UnitBlueprint bp in bps)
                {
                    if (bp != null) rawBps.Add(bp);
                }
            }

            var seenKeys = new HashSet<string>();
            for (int i = 0; i < rawBps.Count; i++)
            {
                UnitBlueprint bp = rawBps[i];
                if (bp == null) continue;

                string guid; string uName;
                Main.ExtractUnitBlueprintIdentity(bp, out guid, out uName);
                if (string.IsNullOrEmpty(uName)) uName = bp.name;

                // Entries are deduplicated by GUID, or by name when there is no GUID, keeping the
                // first one seen. Database blueprints come first, so they win over session copies
                // of the same unit.
                string uniqueKey = !string.IsNullOrEmpty(guid) ? guid : uName;
                if (seenKeys.Contains(uniqueKey)) continue;
                seenKeys.Add(uniqueKey);

                cachedUnitPickerList.Add(new CachedUnitPickerEntry
                {
                    guid = guid,
                    name = uName,
                    blueprint = bp
                });
            }

            // Sorted by name, case-insensitively, for display in the picker.
            cachedUnitPickerList.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            return cachedUnitPickerList;
        }

        public static UnitBlueprint ResolveUnitBlueprint(string guidStr, string fallbackName)
        {
            try
            {
                // Resolution has three steps. A GUID that parses as an integer is looked up
                // directly in the content database. Next the picker cache is searched for an equal
                // GUID string. Last it is searched for a case-insensitive match on the entry name
                // or the blueprint's object name. Null when all three fail.
                if (!string.IsNullOrEmpty(guidStr))
                {
                    ContentDatabase contentDb = ContentDatabase.Instance();
                    if (contentDb != null && int.TryParse(guidStr.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int rawGuid))
                    {
                        DatabaseID dbId = new DatabaseID(rawGuid);
                        UnitBlueprint bp = contentDb.GetUnitBlueprint(dbId);
                        if (bp != null) return bp;
                    }
                }
            }
            catch { }

            // This call builds the picker cache if it does not exist yet.
            var cached = GetCachedUnitPickerList();
            if (!string.IsNullOrEmpty(guidStr))
            {
                for (int i = 0; i < cached.Count; i++)
                {
                    if (cached[i].guid == guidStr && cached[i].blueprint != null) return cached[i].blueprint;
                }
            }
            if (!string.IsNullOrEmpty(fallbackName))
            {
                for (int i = 0; i < cached.Count; i++)
                {
                    if (cached[i].blueprint != null &&
                        (string.Equals(cached[i].name, fallbackName, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(cached[i].blueprint.name, fallbackName, StringComparison.OrdinalIgnoreCase))) return cached[i].blueprint;
                }
            }

            return null;
        }

        public static GameObject GetEditorMainUnitObject(UnitEditorManager manager)
        {
            if (manager == null) return null;
            // The first element of the manager's private spawnedBase array is taken as the main
            // unit. The result is null when the field or array is missing or empty.
            FieldInfo spawnedBaseField = typeof(UnitEditorManager).GetField("spawnedBase", BindingFlags.Instance | BindingFlags.NonPublic);
            GameObject[] spawnedBases = spawnedBaseField?.GetValue(manager) as GameObject[];
            if (spawnedBases != null && spawnedBases.Length > 0) return spawnedBases[0];
            return null;
        }

        public static void EnsureNoNativeDuplicateRiderInUC(UnitEditorManager manager)
        {
            if (manager == null) return;
            try
            {
                // The editor's own rider is switched off by clearing its has-rider flag and rider
                // ID. Spawned bases beyond the first are destroyed, and the array is replaced with
                // one holding only the main unit.
                FieldInfo hasRiderField = typeof(UnitEditorManager).GetField("m_hasRider", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo currentRiderField = typeof(UnitEditorManager).GetField("m_currentRider", BindingFlags.Instance | BindingFlags.NonPublic);

                hasRiderField?.SetValue(manager, false);
                currentRiderField?.SetValue(manager, new DatabaseID());

                FieldInfo spawnedBaseField = typeof(UnitEditorManager).GetField("spawnedBase", BindingFlags.Instance | BindingFlags.NonPublic);
                GameObject[] spawnedBases = spawnedBaseField?.GetValue(manager) as GameObject[];
                if (spawnedBases != null && spawnedBases.Length > 1)
                {
                    for (int i = 1; i < spawnedBases.Length; i++)
                    {
                        if (spawnedBases[i] != null) UnityEngine.Object.Destroy(spawnedBases[i]);
                    }
                    spawnedBaseField.SetValue(manager, new GameObject[] { spawnedBases[0] });
                }
            }
            catch { }
        }

        public static List<UnitBlueprint> GetNativeEditorRiders(UnitEditorManager manager)
        {
            List<UnitBlueprint> riders = new List<UnitBlueprint>();
            if (manager == null) return riders;

            try
            {
                // The loaded blueprint's riders are preferred. Only when it has none is the
                // editor's single selected rider ID resolved, and only if the has-rider flag is
                // set and the ID is not the default.
                FieldInfo loadedUnitField = typeof(UnitEditorManager).GetField("loadedUnit", BindingFlags.Instance | BindingFlags.NonPublic);
                UnitBlueprint loaded = loadedUnitField?.GetValue(manager) as UnitBlueprint;
                if (loaded != null && loaded.UnitRiders != null && loaded.UnitRiders.Length > 0)
                {
                    for (int i = 0; i < loaded.UnitRiders.Length; i++)
                    {
                        if (loaded.UnitRiders[i] != null) riders.Add(loaded.UnitRiders[i]);
                    }
                }

                if (riders.Count == 0)
                {
                    FieldInfo hasRiderField = typeof(UnitEditorManager).GetField("m_hasRider", BindingFlags.Instance | BindingFlags.NonPublic);
                    FieldInfo currentRiderField = typeof(UnitEditorManager).GetField("m_currentRider", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (hasRiderField != null && (bool)hasRiderField.GetValue(manager) && currentRiderField != null)
                    {
                        DatabaseID riderId = (DatabaseID)currentRiderField.GetValue(manager);
                        if (riderId != default(DatabaseID))
                        {
                            UnitBlueprint riderBp = ResolveUnitBlueprint(riderId.ToString(), "");
                            if (riderBp != null) riders.Add(riderBp);
                        }
                    }
                }
            }
            catch { }
            return riders;
        }

        public static bool ImportNativeRidersIntoEditor(UnitEditorManager manager)
        {
            // Does nothing when riders already exist, so configured riders are never duplicated or
            // overwritten.
            if (manager == null || activeRiders.Count > 0) return false;
            var nativeRiders = GetNativeEditorRiders(manager);
            if (nativeRiders.Count == 0) return false;

            for (int i = 0; i < nativeRiders.Count; i++)
            {
                UnitBlueprint bp = nativeRiders[i];
                if (bp == null) continue;

                Main.ExtractUnitBlueprintIdentity(bp, out string rGuid, out string rName);
                if (string.IsNullOrEmpty(rName)) rName = bp.name;

                // Imported riders start at the torso with no offset, legs locked, dying with the
                // main unit and keeping their native mount settings.
                activeRiders.Add(new RiderSlotConfig
                {
                    riderGuid = rGuid,
                    riderName = rName,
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

            // Once imported, the native rider is switched off in the editor, so it does not appear
            // twice.
            if (activeRiders.Count > 0)
            {
                isUnitModeEdited = true;
                EnsureNoNativeDuplicateRiderInUC(manager);
                return true;
            }
            return false;
        }

        /// <summary>
        /// -1 means no rider is highlighted. highlightedRiderOrigMats stores each renderer's
        /// original materials so ClearEquippedRiderHighlight can put them back.
        /// </summary>
        private static int highlightedEquippedRiderIdx = -1;
        private static readonly Dictionary<Renderer, Material[]> highlightedRiderOrigMats = new Dictionary<Renderer, Material[]>();

        public static void ClearEquippedRiderHighlight()
        {
            // Renderers destroyed in the meantime fail the null check and are skipped; their
            // entries are dropped with the Clear.
            if (highlightedRiderOrigMats.Count > 0)
            {
                foreach (KeyValuePair<Renderer, Material[]> kvp in highlightedRiderOrigMats)
                {
                    if (kvp.Key != null)
                    {
                        kvp.Key.sharedMaterials = kvp.Value;
                    }
                }
                highlightedRiderOrigMats.Clear();
            }
            highlightedEquippedRiderIdx = -1;
        }

        public static void HighlightEquippedRiderPreview(int riderIndex, bool xrayEnabled)
        {
            // An out-of-range index, a missing preview or x-ray turned off clears any highlight
            // and stops.
            if (!xrayEnabled || riderIndex < 0 || riderIndex >= ucRiderPreviewObjects.Count || ucRiderPreviewObjects[riderIndex] == null)
            {
                if (highlightedEquippedRiderIdx != -1 || highlightedRiderOrigMats.Count > 0)
                {
                    ClearEquippedRiderHighlight();
                }
                return;
            }

            // Calling again with the index already highlighted does nothing, so this can run every
            // frame.
            if (highlightedEquippedRiderIdx == riderIndex) return;

            ClearEquippedRiderHighlight();
            highlightedEquippedRiderIdx = riderIndex;
            GameObject root = ucRiderPreviewObjects[riderIndex];
            if (root == null) return;

            try
            {
                if (pickerGhostXrayMat == null)
                {
                    Shader sh = Shader.Find("GUI/Text Shader");
                    if (sh != null)
                    {
                        pickerGhostXrayMat = new Material(sh);
                        pickerGhostXrayMat.color = new Color(0.15f, 0.95f, 1.0f, 0.65f);
                    }
                }

                if (pickerGhostXrayMat == null) return;

                Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in renderers)
                {
                    if (r == null) continue;
                    // The original array is stored before the swap so it can be restored later;
                    // every material slot then gets the x-ray material.
                    highlightedRiderOrigMats[r] = r.sharedMaterials;
                    
                    Material[] xrayMats = new Material[r.sharedMaterials.Length];
                    for (int m = 0; m < xrayMats.Length; m++)
                    {
                        xrayMats[m] = pickerGhostXrayMat;
                    }
                    r.sharedMaterials = xrayMats;
                }
            }
            catch (Exception)
            {
                // On failure, the renderers already swapped are restored.
                ClearEquippedRiderHighlight();
            }
        }

        public static string NormalizeUnitBaseKey(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Lower-cases the text, strips at most one known prefix, removes underscores, hyphens
            // and spaces, then maps four names to alternates. Example: "UnitBase_Humanoid" becomes
            // "humanoid" and then "wobbler". "Unit_Base-Elephant" loses only "unit_" and ends as
            // "baseelephant", which is not remapped.
            string s = raw.Trim().ToLowerInvariant();
            if (s.StartsWith("unitbase_")) s = s.Substring(9);
            else if (s.StartsWith("label_")) s = s.Substring(6);
            else if (s.StartsWith("unit_")) s = s.Substring(5);
            else if (s.StartsWith("base_")) s = s.Substring(5);

            s = s.Replace("_", "").Replace("-", "").Replace(" ", "");

            if (s == "elephant") return "mammoth";
            if (s == "humanoid") return "wobbler";
            if (s == "skeleton") return "stiffy";
            if (s == "hobbit") return "halfling";
            return s;
        }

        public static void ClearPickerGhostPreview()
        {
            if (pickerGhostRoot != null)
            {
                // Destroying the root also destroys everything parented under it, including
                // spawned objects reparented there. Clearing the key makes the next update
                // rebuild.
                UnityEngine.Object.Destroy(pickerGhostRoot);
                pickerGhostRoot = null;
            }
            pickerGhostUnitKey = "";
        }

        private static void ApplyXRayMaterialToHierarchy(GameObject root, Material xrayMat)
        {
            if (root == null || xrayMat == null) return;

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                if (r == null) continue;
                // Every material slot on every renderer, active or not, gets the one x-ray
                // material. Unlike the rider highlight, the originals are not kept.
                Material[] xrayMats = new Material[r.sharedMaterials.Length];
                for (int m = 0; m < xrayMats.Length; m++)
                {
                    xrayMats[m] = xrayMat;
                }
                r.sharedMaterials = xrayMats;
            }
        }

        private static void StripAllBehaviorsAndPhysics(GameObject root)
        {
            if (root == null) return;

            // Turns a spawned unit into a static display. SpawnFreezeBody components are
            // destroyed, rigidbodies are made kinematic, colliders are disabled and every
            // MonoBehaviour is disabled. Components added afterwards, such as the preview anchor,
            // stay enabled.
            SpawnFreezeBody[] freezeBodies = root.GetComponentsInChildren<SpawnFreezeBody>(true);
            for (int i = 0; i < freezeBodies.Length; i++)
            {
                if (freezeBodies[i] != null) UnityEngine.Object.Destroy(freezeBodies[i]);
            }

            SQOLPhysicsHelper.SetAllRigidbodiesKinematic(root, true);
            SQOLPhysicsHelper.SetAllCollidersEnabled(root, false);

            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] != null) behaviours[i].enabled = false;
            }
        }

        private static void CopyPrefabMeshesIntoGhost(GameObject sourcePrefab, GameObject targetRoot, Material xrayMat)
        {
            if (sourcePrefab == null || targetRoot == null || xrayMat == null) return;

            // Builds a ghost from a prefab without instantiating it. Each mesh becomes a direct
            // child of targetRoot, posed relative to the prefab root.
            Transform sourceRootTr = sourcePrefab.transform;
            MeshFilter[] meshes = sourcePrefab.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < meshes.Length; i++)
            {
                MeshFilter mf = meshes[i];
                if (mf == null || mf.sharedMesh == null) continue;

                GameObject ghostChild = new GameObject("GhostMesh");
                ghostChild.transform.SetParent(targetRoot.transform, false);
                
                // Transform'u kaynak prefab köküne göre göreceli olarak eşleştir
                ghostChild.transform.localPosition = sourceRootTr.InverseTransformPoint(mf.transform.position);
                // Rotation is taken relative to the prefab root. Scale uses the world (lossy)
                // scale, which equals the relative scale only while the prefab root itself has
                // unit scale.
                ghostChild.transform.localRotation = Quaternion.Inverse(sourceRootTr.rotation) * mf.transform.rotation;
                ghostChild.transform.localScale = mf.transform.lossyScale;

                MeshFilter gmf = ghostChild.AddComponent<MeshFilter>();
                gmf.sharedMesh = mf.sharedMesh;

                MeshRenderer gmr = ghostChild.AddComponent<MeshRenderer>();
                // At least one material slot, and one per submesh.
                int matCount = Mathf.Max(1, mf.sharedMesh.subMeshCount);
                Material[] mats = new Material[matCount];
                for (int m = 0; m < matCount; m++) mats[m] = xrayMat;
                gmr.sharedMaterials = mats;
            }

            // Skinned meshes are drawn through a plain MeshRenderer, so they show their stored
            // vertex positions without bone deformation.
            SkinnedMeshRenderer[] skinnedMeshes = sourcePrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skinnedMeshes.Length; i++)
            {
                SkinnedMeshRenderer smr = skinnedMeshes[i];
                if (smr == null || smr.sharedMesh == null) continue;

                GameObject ghostChild = new GameObject("GhostSkinnedMesh");
                ghostChild.transform.SetParent(targetRoot.transform, false);

                ghostChild.transform.localPosition = sourceRootTr.InverseTransformPoint(smr.transform.position);
                ghostChild.transform.localRotation = Quaternion.Inverse(sourceRootTr.rotation) * smr.transform.rotation;
                ghostChild.transform.localScale = smr.transform.lossyScale;

                MeshFilter gmf = ghostChild.AddComponent<MeshFilter>();
                gmf.sharedMesh = smr.sharedMesh;

                MeshRenderer gmr = ghostChild.AddComponent<MeshRenderer>();
                int matCount = Mathf.Max(1, smr.sharedMesh.subMeshCount);
                Material[] mats = new Material[matCount];
                for (int m = 0; m < matCount; m++) mats[m] = xrayMat;
                gmr.sharedMaterials = mats;
            }
        }

        public static void UpdatePickerGhostPreview(UnitEditorManager manager, CachedUnitPickerEntry hoveredEntry, bool xrayEnabled)
        {
            // X-ray turned off, no manager or no hovered blueprint removes any ghost.
            if (!xrayEnabled || manager == null || hoveredEntry == null || hoveredEntry.blueprint == null)
            {
                if (pickerGhostRoot != null || !string.IsNullOrEmpty(pickerGhostUnitKey))
                {
                    ClearPickerGhostPreview();
                }
                return;
            }

            // The ghost is rebuilt only when the hovered entry's key changes. The key is stored
            // before building, so a failed build is not retried on every call for the same entry.
            string key = !string.IsNullOrEmpty(hoveredEntry.guid) ? hoveredEntry.guid : hoveredEntry.name;
            if (pickerGhostUnitKey == key) return;

            ClearPickerGhostPreview();
            pickerGhostUnitKey = key;

            GameObject mainUnitObj = GetEditorMainUnitObject(manager);
            if (mainUnitObj == null) return;

            try
            {
                if (pickerGhostXrayMat == null)
                {
                    Shader sh = Shader.Find("GUI/Text Shader");
                    if (sh != null)
                    {
                        pickerGhostXrayMat = new Material(sh);
                        pickerGhostXrayMat.color = new Color(0.15f, 0.95f, 1.0f, 0.55f);
                    }
                }

                if (pickerGhostXrayMat == null) return;

                // The ghost stands 1.85 units to the main unit's right, facing the same way. The
                // anchor below is given the same 1.85 X offset relative to the main unit.
                Vector3 ghostPos = mainUnitObj.transform.position + (mainUnitObj.transform.right * 1.85f);
                Quaternion ghostRot = mainUnitObj.transform.rotation;

                // Keys starting with "base_" have only a prefab. The ghost is then a mesh copy
                // under a new SQOL_XRayGhostRoot object, which the cleanup sweeps skip by that
                // name.
                if (key.StartsWith("base_"))
                {
                    GameObject prefab = hoveredEntry.blueprint.UnitBase;
                    if (prefab == null) return;
                    pickerGhostRoot = new GameObject("SQOL_XRayGhostRoot");
                    pickerGhostRoot.transform.position = ghostPos;
                    pickerGhostRoot.transform.rotation = ghostRot;
                    CopyPrefabMeshesIntoGhost(prefab, pickerGhostRoot, pickerGhostXrayMat);
                    return;
                }

                Unit ghostUnit = null;
                // Other entries spawn a real unit for the current team. Extra spawned root objects
                // are then parented under the first, so one Destroy removes them all.
                GameObject[] spawned = hoveredEntry.blueprint.Spawn(ghostPos, ghostRot, manager.currentTeam, ref ghostUnit, 1f, false, false);
                if (spawned == null || spawned.Length == 0 || spawned[0] == null) return;

                pickerGhostRoot = spawned[0];

                for (int i = 1; i < spawned.Length; i++)
                {
                    if (spawned[i] != null && spawned[i].transform.parent == null)
                    {
                        spawned[i].transform.SetParent(pickerGhostRoot.transform, true);
                    }
                }

                // The grip is set before behaviours are disabled. Stripping then freezes the unit,
                // and the x-ray material covers all of its renderers.
                EnforceTwoHandedWeaponGrip(ghostUnit);
                StripAllBehaviorsAndPhysics(pickerGhostRoot);
                ApplyXRayMaterialToHierarchy(pickerGhostRoot, pickerGhostXrayMat);

                // The anchor is added after stripping, so it stays enabled and keeps the ghost
                // beside the main unit.
                SQOLRiderPreviewAnchor anchor = pickerGhostRoot.AddComponent<SQOLRiderPreviewAnchor>();
                anchor.Setup(mainUnitObj.transform, new RiderSlotConfig { posX = 1.85f, posY = 0f, posZ = 0f }, ghostUnit);
            }
            catch (Exception)
            {
                // The key is restored after the clear, so the same failing entry is not rebuilt
                // until the hover changes.
                ClearPickerGhostPreview();
                pickerGhostUnitKey = key;
            }
        }

        public static void ClearUCRiderPreviews()
        {
            // The highlight is cleared first, so original materials go back onto renderers before
            // the previews are destroyed.
            ClearEquippedRiderHighlight();
            for (int i = 0; i < ucRiderPreviewObjects.Count; i++)
            {
                if (ucRiderPreviewObjects[i] != null)
                {
                    UnityEngine.Object.Destroy(ucRiderPreviewObjects[i]);
                }
            }
            ucRiderPreviewObjects.Clear();
        }

        public static void EnforceTwoHandedWeaponGrip(Unit u)
        {
            if (u == null || u.unitBlueprint == null) return;
            try
            {
                // Applies when the blueprint holds its weapon with two hands and has no left
                // weapon; both hands are then set to hold, so the preview shows a two-handed grip.
                if (u.unitBlueprint.holdinigWithTwoHands && u.unitBlueprint.LeftWeapon == null)
                {
                    if (u.holdingHandler != null)
                    {
                        u.holdingHandler.rightHandActivity = HoldingHandler.HandActivity.HandHold;
                        u.holdingHandler.leftHandActivity = HoldingHandler.HandActivity.HandHold;
                    }
                }
            }
            catch { }
        }

        public static void ResolveRiderPreviewAnchor(GameObject mainUnitObj, MountPos[] builtInSeats, int mountedSlotIdx, RiderSlotConfig rCfg, out Transform mountParent, out Vector3 effectiveLocalPos, out Vector3 effectiveLocalEuler)
        {
            string attachBone = string.IsNullOrEmpty(rCfg.attachBone) ? "Torso" : rCfg.attachBone;

            // A rider uses one of the main unit's built-in MountPos seats only when it is mounted
            // rather than free-walking, is attached to the torso, and its mounted index has a
            // seat. Example: with two seats, a third mounted torso rider has index 2 and falls
            // back to the torso bone.
            bool usesBuiltInSeat = !rCfg.freeWalkMode
                                 && string.Equals(attachBone, "Torso", StringComparison.OrdinalIgnoreCase)
                                 && builtInSeats != null
                                 && mountedSlotIdx >= 0
                                 && mountedSlotIdx < builtInSeats.Length
                                 && builtInSeats[mountedSlotIdx] != null;

            if (usesBuiltInSeat)
            {
                MountPos seat = builtInSeats[mountedSlotIdx];
                // The seat's original pose is captured once, on first use, by adding
                // SQOLOriginalMountPose. Later calls find the component and keep that first
                // capture.
                SQOLOriginalMountPose poseBackup = seat.GetComponent<SQOLOriginalMountPose>();
                if (poseBackup == null)
                {
                    poseBackup = seat.gameObject.AddComponent<SQOLOriginalMountPose>();
                    poseBackup.Capture(seat.transform);
                }
                mountParent = seat.transform;
                effectiveLocalPos = new Vector3(rCfg.posX, rCfg.posY, rCfg.posZ);
                effectiveLocalEuler = new Vector3(rCfg.rotX, rCfg.rotY, rCfg.rotZ);
            }
            else
            {
                // Riders without a seat attach to the requested bone, which falls back to the
                // torso and then the unit root. Both branches use the same local offsets.
                mountParent = GetBoneTransformOnUnit(mainUnitObj, attachBone);
                if (mountParent == null) mountParent = mainUnitObj.transform;
                effectiveLocalPos = new Vector3(rCfg.posX, rCfg.posY, rCfg.posZ);
                effectiveLocalEuler = new Vector3(rCfg.rotX, rCfg.rotY, rCfg.rotZ);
            }
        }

        public static void RefreshUCRiderPreviews(UnitEditorManager manager)
        {
            // Full rebuild: old previews are destroyed, the native rider is switched off, and each
            // rider is spawned again.
            ClearUCRiderPreviews();
            if (manager == null) return;
            if (activeRiders.Count == 0) return;

            EnsureNoNativeDuplicateRiderInUC(manager);

            GameObject mainUnitObj = GetEditorMainUnitObject(manager);
            if (mainUnitObj == null) return;

            // Seats on inactive children are included.
            MountPos[] builtInSeatsAll = mainUnitObj.GetComponentsInChildren<MountPos>(true);
            int mountedSeatCounter = 0;

            for (int ri = 0; ri < activeRiders.Count; ri++)
            {
                RiderSlotConfig r = activeRiders[ri];
                if (r == null) continue;
                // Mounted riders take seat indices in list order, while free-walking riders get
                // -1. Example: riders [mounted, free, mounted] map to seats 0, -1 and 1.
                int mountedIdx = r.freeWalkMode ? -1 : mountedSeatCounter;
                if (!r.freeWalkMode) mountedSeatCounter++;
                UnitBlueprint bp = ResolveUnitBlueprint(r.riderGuid, r.riderName);
                if (bp == null)
                {
                    // Null placeholders keep ucRiderPreviewObjects aligned with activeRiders.
                    ucRiderPreviewObjects.Add(null);
                    continue;
                }

                ResolveRiderPreviewAnchor(mainUnitObj, builtInSeatsAll, mountedIdx, r, out Transform mountParent, out Vector3 riderLocalPos, out Vector3 riderLocalEuler);
                try
                {
                    // The spawn pose is the bone or seat pose combined with the rider's local
                    // offset and rotation.
                    Vector3 worldPos = mountParent.TransformPoint(riderLocalPos);
                    Quaternion worldRot = mountParent.rotation * Quaternion.Euler(riderLocalEuler);
                    Unit u = null;
                    GameObject[] spawned = bp.Spawn(worldPos, worldRot, manager.currentTeam, ref u, 1f, false, false);
                    if (spawned == null || spawned.Length == 0 || spawned[0] == null)
                    {
                        ucRiderPreviewObjects.Add(null);
                        continue;
                    }

                    GameObject root = spawned[0];
                    for (int sp = 1; sp < spawned.Length; sp++)
                    {
                        if (spawned[sp] != null && spawned[sp].transform.parent == null)
                        {
                            spawned[sp].transform.SetParent(root.transform, true);
                        }
                    }

                    // Unlike the picker ghost, rider previews keep their behaviours and
                    // rigidbodies. Only freeze bodies are removed and colliders turned off, and
                    // the anchor holds the preview in place.
                    SpawnFreezeBody[] lockBodies = root.GetComponentsInChildren<SpawnFreezeBody>(true);
                    for (int lb = 0; lb < lockBodies.Length; lb++)
                    {
                        if (lockBodies[lb] != null) UnityEngine.Object.Destroy(lockBodies[lb]);
                    }

                    SQOLPhysicsHelper.SetAllCollidersEnabled(root, false);
                    EnforceTwoHandedWeaponGrip(u);

                    // The anchor records the parent and offset, so UpdateUCRiderPreviewTransforms
                    // can move the preview without respawning it.
                    SQOLRiderPreviewAnchor anchor = root.AddComponent<SQOLRiderPreviewAnchor>();
                    anchor.Setup(mountParent, riderLocalPos, riderLocalEuler, u);

                    ucRiderPreviewObjects.Add(root);
                }
                catch
                {
                    ucRiderPreviewObjects.Add(null);
                }
            }
        }

        public static void UpdateUCRiderPreviewTransforms(UnitEditorManager manager)
        {
            // A change in rider count forces a full rebuild. Otherwise only the anchors are
            // updated, which avoids respawning when only offsets or bones change.
            if (ucRiderPreviewObjects.Count != activeRiders.Count)
            {
                RefreshUCRiderPreviews(manager);
                return;
            }

            GameObject mainUnitObj = GetEditorMainUnitObject(manager);
            MountPos[] builtInSeatsAll = mainUnitObj != null ? mainUnitObj.GetComponentsInChildren<MountPos>(true) : null;
            int mountedSeatCounter = 0;

            for (int i = 0; i < activeRiders.Count; i++)
            {
                GameObject root = ucRiderPreviewObjects[i];
                RiderSlotConfig r = activeRiders[i];
                if (r == null) continue;

                int mountedIdx = r.freeWalkMode ? -1 : mountedSeatCounter;
                // The seat counter advances before any skip, so indices match those
                // RefreshUCRiderPreviews assigned.
                if (!r.freeWalkMode) mountedSeatCounter++;

                if (root == null || mainUnitObj == null) continue;

                ResolveRiderPreviewAnchor(mainUnitObj, builtInSeatsAll, mountedIdx, r, out Transform mountParent, out Vector3 riderLocalPos, out Vector3 riderLocalEuler);

                SQOLRiderPreviewAnchor anchor = root.GetComponent<SQOLRiderPreviewAnchor>();
                if (anchor != null)
                {
                    if (mountParent != null)
                    {
                        // The parent is reassigned on every call, so a change of bone or seat
                        // moves the preview.
                        anchor.SetMountParent(mountParent);
                    }
                    anchor.UpdateRawOffset(riderLocalPos, riderLocalEuler);
                }
            }
        }

        public static void ApplyUCMainUnitPosPreview(UnitEditorManager manager)
        {
            if (manager == null) return;
            GameObject mainUnitObj = GetEditorMainUnitObject(manager);
            if (mainUnitObj == null) return;

            bool hasOffset = HasAnyUnitTransformOffset(activeUnitPos, activeUnitRot, activeHoverInPlace);
            var ctrl = mainUnitObj.GetComponent<SQOLMainUnitPositionController>();
            // A controller is added only when there is an offset. Once present, it receives the
            // current values every call, zeros included, so clearing the offset still reaches it.
            if (!hasOffset && ctrl == null) return;
            
            if (ctrl == null) ctrl = mainUnitObj.AddComponent<SQOLMainUnitPositionController>();
            ctrl.ApplyEditorPreviewTransform(manager.UnitSpawnPoint, activeUnitPos, activeUnitRot);
        }

        public static void ApplyUCPosePreview(UnitEditorManager manager)
        {
            if (manager == null) return;
            GameObject mainUnitObj = GetEditorMainUnitObject(manager);
            if (mainUnitObj == null) return;

            bool hasStance = HasAnyPartLock(activePartLocks) || activeKeepPoseOnDeath;
            var partLockController = mainUnitObj.GetComponent<SQOLPartLockController>();
            // Same pattern as the position preview. The part-lock controller is added only when a
            // lock or keep-pose is set, and an existing controller is always reconfigured, so it
            // also receives the state after locks are removed.
            if (!hasStance && partLockController == null) return;
            
            if (partLockController == null) partLockController = mainUnitObj.AddComponent<SQOLPartLockController>();
            
            partLockController.Configure(activePartLocks, activeKeepPoseOnDeath, true);
        }
    }
}
