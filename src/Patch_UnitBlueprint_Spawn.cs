/*
 * Wraps the game's nine-argument UnitBlueprint.Spawn with a Harmony prefix and postfix so that
 * saved per-unit settings are applied to every unit the game spawns. The prefix looks up the saved
 * record and pushes this spawn's record, prop-bone tracker, guid and name onto shared stacks in
 * SQOLUnitModeManager, so nested spawns can tell they are inside another spawn. It also moves or
 * stores the unit's offset and sorts the record's rider slots into mounted, welded and free-walk
 * groups, and temporarily swaps the blueprint's rider fields. The postfix restores the fields
 * before doing anything else, and pops those stacks only when it finishes. It also configures the spawned root, spawns and
 * wires the welded and free-walk companions, collects every related object into the returned array
 * and cleanup lists, and starts prop animation groups. SpawnBackupState carries data from prefix
 * to postfix, and each push in the prefix must be matched by one pop in the postfix.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// No target is given in the attribute, so Harmony calls TargetMethod below to pick the method
    /// to patch.
    /// </summary>
    [HarmonyPatch]
    public class Patch_UnitBlueprint_Spawn
    {
        /// <summary>
        /// Scans the public instance methods of UnitBlueprint and returns the first one named Spawn
        /// that takes exactly nine parameters, so other Spawn overloads are never patched. Returns
        /// null when no such overload exists.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type type = typeof(UnitBlueprint);
            MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public);
            foreach (var m in methods)
            {
                if (m.Name == "Spawn" && m.GetParameters().Length == 9) return m;
            }
            return null;
        }
        /// <summary>
        /// Per-call state that Harmony hands from Prefix to Postfix through the __state parameter.
        /// Each Spawn call gets its own instance, so a companion spawned from inside a Postfix
        /// cannot overwrite its parent's data.
        /// </summary>
        private class SpawnBackupState
        {
            /// <summary>
            /// Saved settings for this blueprint. This stays null for companions, for blueprints
            /// with no saved record, or when no lookup was needed, and in that case Postfix skips
            /// the whole per-record block.
            /// </summary>
            public UnitModeRecord record;
            /// <summary>
            /// Kept in the same order as the mounted blueprint array written into Riders. Postfix
            /// pairs the n-th mounted unit it finds with entry n of this list.
            /// </summary>
            public List<RiderSlotConfig> mountedConfigs = new List<RiderSlotConfig>();
            public List<RiderSlotConfig> weldConfigs = new List<RiderSlotConfig>();
            public List<RiderSlotConfig> freeWalkConfigs = new List<RiderSlotConfig>();
            /// <summary>
            /// True only once the guid and name entries were added. Postfix removes the last guid
            /// and name entries only when this is set.
            /// </summary>
            public bool pushedIdentity;
            /// <summary>
            /// Set when a position offset exists but the spawn is neither an editor test nor a
            /// battle. The position is then left alone and pendingWorldLift is handed to a position
            /// controller in Postfix instead.
            /// </summary>
            public bool delayLiftUntilBattle;
            public Vector3 pendingWorldLift;
            // Original Riders array, restored after the spawn — a filtered array
            // (mounted riders only) is injected so vanilla never spawns weld/freewalk riders.
            public bool hadRidersOverride;
            public UnitBlueprint[] origRiders;
            /// <summary>
            /// Saved only together with hadRidersOverride. Postfix writes back all three values,
            /// even if the patched Spawn threw.
            /// </summary>
            public bool origHasCustomRider;
            public DatabaseID origCustomRider;
        }

        /// <summary>
        /// Reflection handles to the blueprint's rider fields, looked up once per type load. If any
        /// of the three is missing, the Riders override in Prefix is skipped entirely, and only
        /// mounted riders spawned by the nested path in Postfix get the custom setup.
        /// </summary>
        private static FieldInfo ridersField =
            typeof(UnitBlueprint).GetField(
                "Riders",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static FieldInfo hasCustomRiderField =
            typeof(UnitBlueprint).GetField(
                "m_hasCustomRider",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private static FieldInfo customRiderField =
            typeof(UnitBlueprint).GetField(
                "m_customRider",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Harmony binds these parameters to the target's parameters by name, so the names must
        /// stay exactly as written. __state is assigned before the try block, so Postfix always
        /// receives an object even after an early return or a swallowed exception.
        /// </summary>
        private static void Prefix(
            UnitBlueprint __instance,
            ref Vector3 posistion,
            ref Quaternion rotation,
            Team team,
            bool isCampaignUnit,
            bool spawnRiders,
            out SpawnBackupState __state)
        {
            __state = new SpawnBackupState();
            try
            {
                // Returns before anything is pushed, so pushedIdentity stays false.
                if (__instance == null) return;

                string guid, name;
                Main.ExtractUnitBlueprintIdentity(__instance, out guid, out name);
                // Trims, collapses each run of whitespace to one space and lowercases the name.
                // For example "  Big   Knight " becomes "big knight", and a null or blank name
                // becomes an empty string.
                string normalizedName = !string.IsNullOrWhiteSpace(name) ? System.Text.RegularExpressions.Regex.Replace(name.Trim(), @"\s+", " ").ToLowerInvariant() : "";

                // A spawn counts as a companion when it is nested five or more levels deep, or
                // when its guid or normalized name is already being spawned further up the chain.
                // A companion never resolves a record, so it adds no riders of its own and
                // recursion stops there.
                bool isCompanion = SQOLUnitModeManager.spawningRecordStack.Count >= 5;
                if (!isCompanion && !Main.IsInvalidOrDefaultGuid(guid))
                {
                    if (SQOLUnitModeManager.spawningGuidStack.Contains(guid)) isCompanion = true;
                }
                if (!isCompanion && !string.IsNullOrEmpty(normalizedName))
                {
                    if (SQOLUnitModeManager.spawningNameStack.Contains(normalizedName)) isCompanion = true;
                }

                // A record is looked up only during an editor unit test or when the database holds
                // at least one unit.
                bool shouldResolveRecord = Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit || (SQOLUnitModeManager.db.units != null && SQOLUnitModeManager.db.units.Count > 0);
                UnitModeRecord record = (isCompanion || !shouldResolveRecord) ? null : SQOLUnitModeManager.FindRecordForBlueprint(__instance, team);
                __state.record = record;

                // The stack is pushed even when record is null, so its depth always equals the
                // number of patched Spawn calls in progress. Postfix pops one entry per call.
                SQOLUnitModeManager.spawningRecordStack.Push(record);
                
                // Each spawn gets a fresh tracker whose index starts at 0 over the record's prop
                // bones, or over an empty list when there is no record.
                SQOLUnitModeManager.spawningPropBonesStack.Push(new PropSpawnBoneTracker 
                { 
                    bones = record != null && record.propBones != null ? record.propBones : new List<PropBoneSlot>(), 
                    nextPropIndex = 0 
                });
                
                // An invalid guid is stored as an empty string, so the guid and name lists stay
                // the same length and Postfix can remove the last entry from each.
                SQOLUnitModeManager.spawningGuidStack.Add(!Main.IsInvalidOrDefaultGuid(guid) ? guid : "");
                SQOLUnitModeManager.spawningNameStack.Add(normalizedName);
                __state.pushedIdentity = true;

                if (record != null)
                {
                    Vector3 t = new Vector3(record.unitPosX, record.unitPosY, record.unitPosZ);
                    Vector3 r = new Vector3(record.unitRotX, record.unitRotY, record.unitRotZ);

                    // In a test or battle, the offset is applied directly in the spawn's own
                    // frame. For example, with a 90° yaw, t = (0,2,1) rotates to (1,2,0), and a
                    // spawn point of (10,0,10) becomes (11,2,10). The Euler rotation r is applied
                    // after the spawn rotation, so it is relative to the unit.
                    if (SQOLUnitModeManager.HasAnyUnitTransformOffset(t, r, record.hoverInPlace))
                    {
                        bool isTestingRun = Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit
                            || SQOLGameStateHelper.IsBattleState();
                        if (isTestingRun)
                        {
                            posistion = posistion + rotation * t;
                            rotation = rotation * Quaternion.Euler(r);
                        }
                        else
                        {
                            // Outside a test or battle, only the rotation changes now. The lift is
                            // stored already rotated into world space, so Postfix does not need
                            // the rotation to apply it later.
                            __state.delayLiftUntilBattle = true;
                            __state.pendingWorldLift = rotation * t;
                            rotation = rotation * Quaternion.Euler(r);
                        }
                    }
                }

                bool hasMounted =
                    record != null && record.useSqolRiders &&
                    record.riders != null && record.riders.Count > 0;

                // The count includes the entry this call just pushed, so a value above 1 means
                // this Spawn runs inside another patched Spawn.
                bool hasNestedMounted =
                    SQOLUnitModeManager.spawningRecordStack.Count > 1;

                // Rider slots are sorted when the game will spawn riders itself, or when this is a
                // nested spawn, where Postfix spawns the mounted riders by hand.
                if ((spawnRiders || hasNestedMounted) && hasMounted)
                {
                    List<UnitBlueprint> mounted = new List<UnitBlueprint>();

                    for (int i = 0; i < record.riders.Count; i++)
                    {
                        RiderSlotConfig cfg = record.riders[i];
                        if (cfg == null) continue;

                        string normalizedRiderName = !string.IsNullOrWhiteSpace(cfg.riderName) ? System.Text.RegularExpressions.Regex.Replace(cfg.riderName.Trim(), @"\s+", " ").ToLowerInvariant() : "";
                        // Skips any slot that names this same unit, or any unit already being
                        // spawned up the chain, by guid or by normalized name. This keeps a unit
                        // from spawning itself as its own rider, directly or through a loop.
                        bool riderIsCompanion = (!Main.IsInvalidOrDefaultGuid(guid) && !Main.IsInvalidOrDefaultGuid(cfg.riderGuid) && guid == cfg.riderGuid)
                            || (!Main.IsInvalidOrDefaultGuid(cfg.riderGuid) && SQOLUnitModeManager.spawningGuidStack.Contains(cfg.riderGuid))
                            || (!string.IsNullOrEmpty(normalizedName) && !string.IsNullOrEmpty(normalizedRiderName) && normalizedName == normalizedRiderName)
                            || (!string.IsNullOrEmpty(normalizedRiderName) && SQOLUnitModeManager.spawningNameStack.Contains(normalizedRiderName));
                            
                        if (riderIsCompanion) continue;

                        // Free-walk is checked first, so a slot flagged both free-walk and weld is
                        // handled as free-walk.
                        if (cfg.freeWalkMode)
                        {
                            __state.freeWalkConfigs.Add(cfg);
                            continue;
                        }

                        if (cfg.weldAttachMode)
                        {
                            __state.weldConfigs.Add(cfg);
                            continue;
                        }

                        // A mounted slot whose blueprint cannot be resolved is dropped from both
                        // lists. This keeps mounted and mountedConfigs the same length and order.
                        UnitBlueprint m =
                            SQOLUnitModeManager.ResolveUnitBlueprint(
                                cfg.riderGuid,
                                cfg.riderName,
                                true);

                        if (m != null)
                        {
                            mounted.Add(m);
                            __state.mountedConfigs.Add(cfg);
                        }
                    }

                    // Only when the game itself will spawn riders: the custom-rider flag is
                    // cleared and Riders is replaced by the resolved mounted blueprints, or by
                    // null when none resolved. Welded and free-walk slots are therefore never
                    // spawned by the game, because Postfix spawns them. The previous values are
                    // saved first so Postfix can restore them.
                    if (spawnRiders && ridersField != null && hasCustomRiderField != null && customRiderField != null)
                    {
                        __state.hadRidersOverride = true;
                        __state.origRiders = ridersField.GetValue(__instance) as UnitBlueprint[];
                        __state.origHasCustomRider = (bool)hasCustomRiderField.GetValue(__instance);
                        __state.origCustomRider = (DatabaseID)customRiderField.GetValue(__instance);
                        hasCustomRiderField.SetValue(__instance, false);
                        ridersField.SetValue(__instance, mounted.Count > 0 ? mounted.ToArray() : null);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs after the patched Spawn. The blueprint fields are restored before the early return
        /// on an empty result, and the shared stacks are unwound in the finally block, so both are
        /// released even when nothing spawned.
        /// </summary>
        private static void Postfix(
            UnitBlueprint __instance,
            ref GameObject[] __result,
            ref Landfall.TABS.Unit unitToSpawn,
            Vector3 posistion,
            Quaternion rotation,
            Team team,
            bool isCampaignUnit,
            bool spawnRiders,
            SpawnBackupState __state)
        {
            GameObject mainGo = null;
            // Reused as the ref output of every companion Spawn call below, so each holds the unit
            // from the latest call of its kind.
            Landfall.TABS.Unit mountedUnit = null;
            Landfall.TABS.Unit weldedUnit = null;
            Landfall.TABS.Unit freeWalkUnit = null;
            Landfall.TABS.Unit squadUnit = null;

            try
            {
                // Restore the original Riders array on the blueprint instance.
                if (__state != null && __state.hadRidersOverride && __instance != null)
                {
                    // Restoring here, before companions are spawned, means any later Spawn of this
                    // same blueprint reads its own rider settings again.
                    if (ridersField != null) ridersField.SetValue(__instance, __state.origRiders);
                    if (hasCustomRiderField != null) hasCustomRiderField.SetValue(__instance, __state.origHasCustomRider);
                    if (customRiderField != null) customRiderField.SetValue(__instance, __state.origCustomRider);
                }

                if (__result == null || __result.Length == 0 || __result[0] == null) return;
                mainGo = __result[0];

                // objs starts as the game's result with the main unit at index 0, and grows as
                // companions are found or spawned. extraToConfigIdx maps an index in record.riders
                // to that slot's spawned root, for the prop animation player at the end.
                List<GameObject> objs = new List<GameObject>(__result);
                Dictionary<int, GameObject> extraToConfigIdx = new Dictionary<int, GameObject>();
                UnitModeRecord record = __state != null ? __state.record : null;

                if (record != null)
                {
                    // Applied only when the multiplier differs from 1 by more than 0.01. For
                    // example, 1.005 is ignored and 1.2 is applied. An existing controller is
                    // reused rather than added twice.
                    if (Mathf.Abs(record.turnSpeedMult - 1f) > 0.01f)
                    {
                        SQOLTurnSpeedController turn = mainGo.GetComponent<SQOLTurnSpeedController>();
                        if (turn == null) turn = mainGo.AddComponent<SQOLTurnSpeedController>();
                        turn.Configure(record.turnSpeedMult);
                    }

                    // --- ALTERED WEAPONS (PIKE, AXE, ETC) ---
                    WeaponHandler weaponHandler = mainGo.GetComponentInChildren<WeaponHandler>(true);
                    if (weaponHandler != null)
                    {
                        // Each hand is set up only when the unit has a weapon in that hand and the
                        // record has custom settings for it. The bool argument tells Configure
                        // whether this is the right hand (true) or the left (false).
                        if (weaponHandler.rightWeapon != null && record.rightWeapon != null && record.rightWeapon.HasAnyCustomSettings())
                        {
                            SQOLWeaponController rightCtrl = weaponHandler.rightWeapon.gameObject.GetComponent<SQOLWeaponController>() ?? weaponHandler.rightWeapon.gameObject.AddComponent<SQOLWeaponController>();
                            rightCtrl.Configure(mainGo, true, record.rightWeapon, false);
                        }
                        if (weaponHandler.leftWeapon != null && record.leftWeapon != null && record.leftWeapon.HasAnyCustomSettings())
                        {
                            SQOLWeaponController leftCtrl = weaponHandler.leftWeapon.gameObject.GetComponent<SQOLWeaponController>() ?? weaponHandler.leftWeapon.gameObject.AddComponent<SQOLWeaponController>();
                            leftCtrl.Configure(mainGo, false, record.leftWeapon, false);
                        }
                    }

                    List<GameObject> weldSpawned = new List<GameObject>();

                    // In the nested case the game spawned no riders, so each mounted slot is
                    // spawned here at the MountPos with the same index. When there are fewer mount
                    // points than slots, the main unit's own position and rotation are used.
                    if (!spawnRiders && __state.mountedConfigs.Count > 0)
                    {
                        MountPos[] mountPositions = mainGo.GetComponentsInChildren<MountPos>(true);
                        Landfall.TABS.Unit mainUnit = mainGo.GetComponent<Landfall.TABS.Unit>() ?? unitToSpawn;

                        for (int i = 0; i < __state.mountedConfigs.Count; i++)
                        {
                            RiderSlotConfig cfg = __state.mountedConfigs[i];
                            if (cfg == null) continue;

                            UnitBlueprint m = SQOLUnitModeManager.ResolveUnitBlueprint(cfg.riderGuid, cfg.riderName, true);
                            if (m == null) continue;

                            Transform seat = i < mountPositions.Length && mountPositions[i] != null ? mountPositions[i].transform : null;
                            Vector3 pos = seat != null ? seat.position : mainGo.transform.position;
                            Quaternion rot = seat != null ? seat.rotation : mainGo.transform.rotation;

                            GameObject[] mountedSpawned = m.Spawn(pos, rot, team, ref mountedUnit, 1f, isCampaignUnit, true, 0, null);
                            // A failed spawn is skipped, and its slot adds nothing to objs or to
                            // the holder.
                            if (mountedSpawned == null || mountedSpawned.Length == 0 || mountedUnit == null) continue;
                            for (int spawnedIdx = 0; spawnedIdx < mountedSpawned.Length; spawnedIdx++)
                            {
                                if (mountedSpawned[spawnedIdx] != null && !objs.Contains(mountedSpawned[spawnedIdx]))
                                {
                                    objs.Add(mountedSpawned[spawnedIdx]);
                                }
                            }

                            // Uses an existing Mount on the rider or adds one. EnterMount is
                            // called only when both the main unit and a real seat exist, but the
                            // rider is marked as a rider either way.
                            Mount mount = mountedUnit.GetComponentInChildren<Mount>(true);
                            if (mount == null) mount = mountedUnit.gameObject.AddComponent<Mount>();
                            if (mainUnit != null && seat != null)
                            {
                                mount.EnterMount(null, mainUnit, i);
                            }
                            mountedUnit.IsRider = true;
                            if (mountedUnit.api != null) mountedUnit.api.SetIsRider(true, true);

                            RiderHolder mainHolder = mainGo.GetComponent<RiderHolder>();
                            if (mainHolder == null)
                            {
                                mainHolder = mainGo.AddComponent<RiderHolder>();
                                mainHolder.riders = new List<GameObject>();
                            }
                            if (mainHolder.riders == null) mainHolder.riders = new List<GameObject>();
                            // Only the first object of the rider's spawn is registered with the
                            // main unit's holder, and never twice.
                            if (!mainHolder.riders.Contains(mountedSpawned[0]))
                            {
                                mainHolder.riders.Add(mountedSpawned[0]);
                            }
                        }
                    }

                    // Units spawned by the spawned units themselves are registered with
                    // the main unit's holder so they live exactly as long as their owner.
                    HashSet<Landfall.TABS.Unit> extrasRegistered = new HashSet<Landfall.TABS.Unit>();
                    // The upper bound is fixed before the loop, so objects appended inside it are
                    // not scanned again here. Index 0 is the main unit, and entry 0 of each
                    // spawnedObjects is skipped the same way. Units found here go into
                    // extrasRegistered, so the mounted pairing below does not count them as
                    // mounted riders.
                    int preMountCount = objs.Count;
                    for (int i = 1; i < preMountCount; i++)
                    {
                        if (objs[i] == null) continue;
                        Landfall.TABS.Unit root = objs[i].GetComponent<Landfall.TABS.Unit>();
                        if (root == null || root == unitToSpawn || root.spawnedObjects == null) continue;
                        for (int s = 1; s < root.spawnedObjects.Length; s++)
                        {
                            GameObject extra = root.spawnedObjects[s];
                            if (extra == null) continue;
                            Landfall.TABS.Unit extraUnit = extra.GetComponent<Landfall.TABS.Unit>();
                            if (extraUnit != null && extraUnit != root)
                            {
                                extrasRegistered.Add(extraUnit);
                                if (!weldSpawned.Contains(extra)) weldSpawned.Add(extra);
                                RiderHolder mainHolderExtra = mainGo.GetComponent<RiderHolder>();
                                if (mainHolderExtra == null)
                                {
                                    mainHolderExtra = mainGo.AddComponent<RiderHolder>();
                                    mainHolderExtra.riders = new List<GameObject>();
                                }
                                if (mainHolderExtra.riders == null) mainHolderExtra.riders = new List<GameObject>();
                                if (!mainHolderExtra.riders.Contains(extra))
                                    mainHolderExtra.riders.Add(extra);
                            }
                            if (!objs.Contains(extra))
                            {
                                objs.Add(extra);
                            }
                            // Collisions with the main unit are ignored for every extra object,
                            // whether it is a unit or not.
                            SQOLPhysicsHelper.IgnoreHierarchyCollisions(mainGo, extra);
                        }
                    }
                    // Pairs each distinct unit in objs, in list order and skipping the main unit
                    // and the extras found above, with mountedConfigs and MountPos by that same
                    // running count. The n-th such unit gets slot n, and this holds both for
                    // riders the game spawned and for riders spawned by hand above.
                    if (__state.mountedConfigs.Count > 0)
                    {
                        MountPos[] mountPositions = mainGo.GetComponentsInChildren<MountPos>(true);
                        HashSet<Landfall.TABS.Unit> mountedRegistered = new HashSet<Landfall.TABS.Unit>();

                        for (int i = 1; i < objs.Count; i++)
                        {
                            if (objs[i] == null) continue;
                            Landfall.TABS.Unit mountedRootUnit = objs[i].GetComponent<Landfall.TABS.Unit>();
                            if (mountedRootUnit == null ||
                                mountedRootUnit == unitToSpawn ||
                                extrasRegistered.Contains(mountedRootUnit) ||
                                mountedRegistered.Contains(mountedRootUnit))
                            {
                                continue;
                            }

                            // The count is read before the Add, so the first mounted unit gets 0,
                            // the second 1, and so on.
                            int mountedIdx = mountedRegistered.Count;
                            mountedRegistered.Add(mountedRootUnit);
                            weldSpawned.Add(mountedRootUnit.gameObject);

                            // config index of this mounted buddy (same ordering as the filter loop above)
                            if (record.riders != null)
                            {
                                // Finds which entry of record.riders is the mountedIdx-th slot
                                // that is neither free-walk nor weld. For example, with riders
                                // [weld, mounted, free-walk, mounted], mountedIdx 1 maps to index
                                // 3.
                                int mm = 0;
                                for (int i2 = 0; i2 < record.riders.Count; i2++)
                                {
                                    RiderSlotConfig rc = record.riders[i2];
                                    if (rc != null && !rc.freeWalkMode && !rc.weldAttachMode)
                                    {
                                        if (mm == mountedIdx)
                                        {
                                            extraToConfigIdx[i2] = mountedRootUnit.gameObject;
                                            break;
                                        }
                                        mm++;
                                    }
                                }
                            }

                            // The anchor is the matching MountPos. Without one it falls back to
                            // the slot's attach bone, then to the main root, and it is null only
                            // when there is no slot config at all.
                            mountedRootUnit.SetMassMultiplier(0.65f);
                            RiderSlotConfig cfg = mountedIdx < __state.mountedConfigs.Count ? __state.mountedConfigs[mountedIdx] : null;
                            Transform anchor = mountedIdx < mountPositions.Length && mountPositions[mountedIdx] != null
                                ? mountPositions[mountedIdx].transform
                                : cfg != null
                                    ? SQOLUnitModeManager.GetBoneTransformOnUnit(mainGo, cfg.attachBone) ?? mainGo.transform
                                    : null;
                            SQOLPhysicsHelper.IgnoreHierarchyCollisions(mainGo, mountedRootUnit.gameObject);
                            // The bound stops one short, so the unit just added at the end of
                            // weldSpawned is not paired with itself.
                            for (int k = 0; k < weldSpawned.Count - 1; k++)
                            {
                                SQOLPhysicsHelper.IgnoreHierarchyCollisions(weldSpawned[k], mountedRootUnit.gameObject);
                            }
                            // Without a slot config, the rider defaults to locked motion with no
                            // drop delay and no parachute speed.
                            bool lockMotion = true;
                            float dropDelay = 0f;
                            float parachuteSpeed = 0f;
                            float turnSpeedMult = 1f;
                            if (cfg != null)
                            {
                                // Motion stays locked when the slot keeps the game's mount
                                // settings or asks for locked legs.
                                lockMotion = cfg.preserveNativeMountSettings || cfg.lockedLegs;
                                dropDelay = cfg.dropDelay;
                                parachuteSpeed = cfg.parachuteSpeed;
                                turnSpeedMult = cfg.turnSpeedMult;
                            }
                            if (Mathf.Abs(turnSpeedMult - 1f) > 0.01f)
                            {
                                SQOLTurnSpeedController turn = mountedRootUnit.gameObject.GetComponent<SQOLTurnSpeedController>();
                                if (turn == null) turn = mountedRootUnit.gameObject.AddComponent<SQOLTurnSpeedController>();
                                turn.Configure(turnSpeedMult);
                            }
                            SQOLMountedRiderController mountedController = mountedRootUnit.gameObject.GetComponent<SQOLMountedRiderController>();
                            if (mountedController == null) mountedController = mountedRootUnit.gameObject.AddComponent<SQOLMountedRiderController>();
                            mountedController.Init(mountedRootUnit, anchor, lockMotion, dropDelay, parachuteSpeed);
                        }

                        // Runs once after all mounted riders are set up, so the physics engine
                        // sees the new transforms before the next step.
                        SQOLPhysicsHelper.SyncTransforms();
                    }

                    if (__state.weldConfigs.Count > 0)
                    {
                        bool isTestingRun = Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit
                            || SQOLGameStateHelper.IsBattleState();
                        for (int i = 0; i < __state.weldConfigs.Count; i++)
                        {
                            RiderSlotConfig cfg = __state.weldConfigs[i];
                            if (cfg == null) continue;

                            UnitBlueprint m =
                                SQOLUnitModeManager.ResolveUnitBlueprint(
                                    cfg.riderGuid,
                                    cfg.riderName,
                                    true);

                            if (m == null) continue;

                            // An empty attach bone falls back to "Torso". If the bone is not found
                            // on the main unit, its root transform is used.
                            string weldBone = string.IsNullOrEmpty(cfg.attachBone) ? "Torso" : cfg.attachBone;
                            Transform anchor = SQOLUnitModeManager.GetBoneTransformOnUnit(mainGo, weldBone) ?? mainGo.transform;
                            Vector3 lp = new Vector3(cfg.posX, cfg.posY, cfg.posZ);
                            Quaternion lr = Quaternion.Euler(new Vector3(cfg.rotX, cfg.rotY, cfg.rotZ));
                            // Turns the slot's local offset into a world spawn pose on the anchor.
                            // For example, an unrotated anchor of scale 1 at (0,1,0) with lp
                            // (0,0.5,-0.3) gives (0,1.5,-0.3). The rotation is the anchor's
                            // rotation followed by the slot's own.
                            Vector3 pos = anchor.TransformPoint(lp);
                            Quaternion rot = anchor.rotation * lr;

                            GameObject[] weldedSpawned =
                                m.Spawn(
                                    pos,
                                    rot,
                                    team,
                                    ref weldedUnit,
                                    1f,
                                    isCampaignUnit,
                                    true,
                                    0,
                                    null);

                            if (weldedSpawned != null && weldedSpawned.Length > 0 && weldedUnit != null)
                            {
                                objs.AddRange(weldedSpawned);
                                weldSpawned.Add(weldedSpawned[0]);

                                // Maps the i-th weld config to the i-th weld-flagged entry of
                                // record.riders. For example, with riders [mounted, weld,
                                // free-walk, weld], i = 1 maps to index 3.
                                if (record.riders != null)
                                {
                                    int w = 0;
                                    for (int i2 = 0; i2 < record.riders.Count; i2++)
                                    {
                                        RiderSlotConfig rc = record.riders[i2];
                                        if (rc != null && rc.weldAttachMode)
                                        {
                                            if (w == i)
                                            {
                                                extraToConfigIdx[i2] = weldedSpawned[0];
                                                break;
                                            }
                                            w++;
                                        }
                                    }
                                }

                                // Every object from this welded spawn ignores collisions with the
                                // main unit and with all earlier weldSpawned entries. The bound
                                // skips the last entry, which is this spawn's own root.
                                for (int spawnedIdx = 0; spawnedIdx < weldedSpawned.Length; spawnedIdx++)
                                {
                                    if (weldedSpawned[spawnedIdx] == null) continue;

                                    SQOLPhysicsHelper.IgnoreHierarchyCollisions(mainGo, weldedSpawned[spawnedIdx]);
                                    for (int k = 0; k < weldSpawned.Count - 1; k++)
                                    {
                                        if (weldSpawned[k] != null && weldSpawned[k] != weldedSpawned[spawnedIdx])
                                        {
                                            SQOLPhysicsHelper.IgnoreHierarchyCollisions(
                                                weldSpawned[k],
                                                weldedSpawned[spawnedIdx]);
                                        }
                                    }
                                }

                                // Outside testing and battle the welded unit stays frozen as a placeholder.
                                if (!isTestingRun)
                                {
                                    weldedUnit.FreezeBody();
                                }

                                if (Mathf.Abs(cfg.turnSpeedMult - 1f) > 0.01f)
                                {
                                    SQOLTurnSpeedController turn = weldedUnit.gameObject.GetComponent<SQOLTurnSpeedController>();
                                    if (turn == null) turn = weldedUnit.gameObject.AddComponent<SQOLTurnSpeedController>();
                                    turn.Configure(cfg.turnSpeedMult);
                                }
                                SQOLWeldedAttachmentController weldedController = weldedUnit.gameObject.GetComponent<SQOLWeldedAttachmentController>();
                                if (weldedController == null) weldedController = weldedUnit.gameObject.AddComponent<SQOLWeldedAttachmentController>();
                                // The controller gets the main unit, the anchor and the local pose
                                // computed above, plus the slot's kill-with-main flag and drop
                                // delay.
                                weldedController.Init(weldedUnit, unitToSpawn, anchor, lp, lr, cfg.killWithMain, cfg.dropDelay);

                                RiderHolder mainHolderWeld = mainGo.GetComponent<RiderHolder>();
                                if (mainHolderWeld == null)
                                {
                                    mainHolderWeld = mainGo.AddComponent<RiderHolder>();
                                    mainHolderWeld.riders = new List<GameObject>();
                                }
                                if (mainHolderWeld.riders == null) mainHolderWeld.riders = new List<GameObject>();
                                // Only the root object of the welded spawn is registered with the
                                // holder.
                                if (!mainHolderWeld.riders.Contains(weldedSpawned[0]))
                                {
                                    mainHolderWeld.riders.Add(weldedSpawned[0]);
                                }
                            }
                        }

                        SQOLPhysicsHelper.SyncTransforms();
                    }

                    // The stored world lift goes to a position controller together with the hover
                    // flag and every mounted and welded companion collected in weldSpawned.
                    if (__state != null && __state.delayLiftUntilBattle)
                    {
                        SQOLMainUnitPositionController fix = mainGo.GetComponent<SQOLMainUnitPositionController>();
                        if (fix == null) fix = mainGo.AddComponent<SQOLMainUnitPositionController>();
                        fix.ConfigureDelayedBattleLift(__state.pendingWorldLift, record.hoverInPlace, weldSpawned, -1f, 0f);
                    }
                    else if (record.hoverInPlace)
                    {
                        // With no pending lift, a hovering unit holds its current torso height, or
                        // its root height when no torso is found.
                        Transform torso = SQOLUnitModeManager.GetTorsoOrRootTransform(mainGo);
                        float hoverY = torso != null ? torso.position.y : mainGo.transform.position.y;
                        SQOLMainUnitPositionController fix = mainGo.GetComponent<SQOLMainUnitPositionController>();
                        if (fix == null) fix = mainGo.AddComponent<SQOLMainUnitPositionController>();
                        fix.ConfigureBattleHover(true, hoverY, -1f, 0f);
                    }

                    // Free-walk squad: spawned at its own spot relative to the main deploy position.
                    if (__state.freeWalkConfigs.Count > 0)
                    {
                        bool isTestingRun = Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit
                            || SQOLGameStateHelper.IsBattleState();
                        for (int i = 0; i < __state.freeWalkConfigs.Count; i++)
                        {
                            RiderSlotConfig cfg = __state.freeWalkConfigs[i];
                            if (cfg == null) continue;

                            UnitBlueprint m =
                                SQOLUnitModeManager.ResolveUnitBlueprint(
                                    cfg.riderGuid,
                                    cfg.riderName,
                                    true);

                            if (m == null) continue;

                            // In a test or battle the full relative offset is used. Otherwise the
                            // height is dropped and the companion spawns level with the main unit.
                            // For example, with no rotation, a base of (5,0,5) and a slot of
                            // (2,3,0), it spawns at (7,3,5) in a test and at (7,0,5) otherwise.
                            Vector3 relPos = new Vector3(cfg.posX, cfg.posY, cfg.posZ);
                            Vector3 relGround = new Vector3(cfg.posX, 0f, cfg.posZ);
                            Vector3 pos = posistion + rotation * (isTestingRun ? relPos : relGround);
                            Quaternion rot = rotation * Quaternion.Euler(new Vector3(cfg.rotX, cfg.rotY, cfg.rotZ));

                            // mainLift is the height the companion is raised to later: the main
                            // unit's pending lift, if any, plus the slot's own height rotated into
                            // world space. In a test or battle it spawns already raised, so
                            // landingY is simply the record's height plus the slot's. For example,
                            // 1 + 2 gives 3.
                            Vector3 mainLift =
                                (__state.delayLiftUntilBattle ? __state.pendingWorldLift : Vector3.zero)
                                + rotation * new Vector3(0f, cfg.posY, 0f);
                            float landingY = mainLift.y;
                            if (isTestingRun)
                            {
                                landingY = (record != null ? record.unitPosY : 0f) + cfg.posY;
                            }

                            GameObject[] freeWalkSpawned =
                                m.Spawn(
                                    pos,
                                    rot,
                                    team,
                                    ref freeWalkUnit,
                                    1f,
                                    false,
                                    true,
                                    0,
                                    null);

                            if (freeWalkSpawned != null && freeWalkSpawned.Length > 0 && freeWalkUnit != null)
                            {
                                objs.AddRange(freeWalkSpawned);

                                if (record.riders != null)
                                {
                                    int f = 0;
                                    for (int i2 = 0; i2 < record.riders.Count; i2++)
                                    {
                                        RiderSlotConfig rc = record.riders[i2];
                                        if (rc != null && rc.freeWalkMode)
                                        {
                                            if (f == i)
                                            {
                                                extraToConfigIdx[i2] = freeWalkSpawned[0];
                                                break;
                                            }
                                            f++;
                                        }
                                    }
                                }

                                // gentleLift means the companion starts raised and is let down
                                // after a delay. For example, drop on battle start with dropDelay
                                // 0.5 and landingY 3 sets gentleLift and liftPositionController,
                                // with gentleDelay 0.5. With dropDelay 0, both are false,
                                // gentleDelay is -1, and the parachute below is added instead
                                // because 3 > 0.35.
                                bool gentleLift = cfg.dropOnBattleStart && cfg.dropDelay > 0.05f && landingY > 0.15f;
                                bool liftPositionController =
                                    (landingY > 0.15f && !cfg.dropOnBattleStart) || gentleLift;
                                float gentleDelay = gentleLift ? cfg.dropDelay : -1f;
                                if (Mathf.Abs(cfg.turnSpeedMult - 1f) > 0.01f)
                                {
                                    SQOLTurnSpeedController turn = freeWalkUnit.gameObject.GetComponent<SQOLTurnSpeedController>();
                                    if (turn == null) turn = freeWalkUnit.gameObject.AddComponent<SQOLTurnSpeedController>();
                                    turn.Configure(cfg.turnSpeedMult);
                                }
                                // Outside a test or battle the companion is frozen. A delayed lift
                                // is set up only when mainLift is longer than 0.05, since 0.05² =
                                // 0.0025.
                                if (!isTestingRun)
                                {
                                    freeWalkUnit.FreezeBody();

                                    if (mainLift.sqrMagnitude > 0.0025f)
                                    {
                                        SQOLMainUnitPositionController fix = freeWalkUnit.gameObject.GetComponent<SQOLMainUnitPositionController>();
                                        if (fix == null) fix = freeWalkUnit.gameObject.AddComponent<SQOLMainUnitPositionController>();
                                        fix.ConfigureDelayedBattleLift(mainLift, liftPositionController, null, gentleDelay, cfg.parachuteSpeed);
                                    }
                                }
                                else if (liftPositionController)
                                {
                                    // In a test or battle an elevated companion already stands at
                                    // its height, so it hovers at its current torso or root
                                    // height.
                                    Transform torso = SQOLUnitModeManager.GetTorsoOrRootTransform(freeWalkUnit.gameObject);
                                    float hoverY = torso != null ? torso.position.y : freeWalkUnit.transform.position.y;
                                    SQOLMainUnitPositionController fix = freeWalkUnit.gameObject.GetComponent<SQOLMainUnitPositionController>();
                                    if (fix == null) fix = freeWalkUnit.gameObject.AddComponent<SQOLMainUnitPositionController>();
                                    fix.ConfigureBattleHover(true, hoverY, gentleDelay, cfg.parachuteSpeed);
                                }

                                if (cfg.dropOnBattleStart && landingY > 0.35f && !gentleLift)
                                {
                                    SQOLParachuteController parachute = freeWalkUnit.gameObject.GetComponent<SQOLParachuteController>();
                                    if (parachute == null) parachute = freeWalkUnit.gameObject.AddComponent<SQOLParachuteController>();
                                    parachute.Init(cfg.parachuteSpeed);
                                }
                                // Added without checking for an existing controller. It gets the
                                // main unit, the full relative offset, the kill-with-main flag and
                                // whether this is a placement outside a test or battle.
                                SQOLSquadCompanionController squadController = freeWalkUnit.gameObject.AddComponent<SQOLSquadCompanionController>();
                                squadController.Init(freeWalkUnit, unitToSpawn, relPos, cfg.killWithMain, !isTestingRun);

                                // Register with the holder immediately so it despawns with the main unit.
                                RiderHolder mainHolderFW = mainGo.GetComponent<RiderHolder>();
                                if (mainHolderFW == null)
                                {
                                    mainHolderFW = mainGo.AddComponent<RiderHolder>();
                                    mainHolderFW.riders = new List<GameObject>();
                                }
                                if (mainHolderFW.riders == null) mainHolderFW.riders = new List<GameObject>();
                                if (!mainHolderFW.riders.Contains(freeWalkSpawned[0]))
                                {
                                    mainHolderFW.riders.Add(freeWalkSpawned[0]);
                                }
                            }
                        }
                    }

                    // Added when any part is locked or the pose should be kept on death. An
                    // existing controller is reused.
                    if (SQOLUnitModeManager.HasAnyPartLock(record.partLocks) || record.keepPoseOnDeath)
                    {
                        SQOLPartLockController lockCtrl = mainGo.GetComponent<SQOLPartLockController>();
                        if (lockCtrl == null)
                            lockCtrl = mainGo.AddComponent<SQOLPartLockController>();
                        lockCtrl.Configure(record.partLocks, record.keepPoseOnDeath, false);
                    }
                }

                // From here on the code runs for every spawn, with or without a record. all starts
                // from objs plus the squad unit's own spawnedObjects.
                List<GameObject> all = new List<GameObject>(objs);
                squadUnit = unitToSpawn ?? mainGo.GetComponent<Landfall.TABS.Unit>();

                if (squadUnit != null && squadUnit.spawnedObjects != null)
                {
                    for (int i = 0; i < squadUnit.spawnedObjects.Length; i++)
                    {
                        if (squadUnit.spawnedObjects[i] != null && !all.Contains(squadUnit.spawnedObjects[i]))
                        {
                            all.Add(squadUnit.spawnedObjects[i]);
                        }
                    }
                }

                // all.Count is read again on every pass, so objects appended during the loop are
                // scanned too. Each unit adds its spawnedObjects and holder riders, and the
                // Contains checks stop duplicates, so the walk ends once nothing new is found.
                // Index 0, the main unit, is not expanded here.
                for (int i = 1; i < all.Count; i++)
                {
                    GameObject extra = all[i];
                    if (extra == null) continue;

                    Landfall.TABS.Unit extraUnit = extra.GetComponent<Landfall.TABS.Unit>();
                    if (extraUnit != null && extraUnit != squadUnit && extraUnit.spawnedObjects != null)
                    {
                        for (int j = 0; j < extraUnit.spawnedObjects.Length; j++)
                        {
                            if (extraUnit.spawnedObjects[j] != null && !all.Contains(extraUnit.spawnedObjects[j]))
                            {
                                all.Add(extraUnit.spawnedObjects[j]);
                            }
                        }
                    }

                    RiderHolder holder = extra.GetComponent<RiderHolder>();
                    if (holder != null && holder.riders != null)
                    {
                        for (int j = 0; j < holder.riders.Count; j++)
                        {
                            GameObject childRider = holder.riders[j];
                            if (childRider != null && !all.Contains(childRider))
                            {
                                all.Add(childRider);
                            }
                        }
                    }
                }

                // The returned array is replaced only when something besides the main unit was
                // found. When it is replaced, the squad unit's spawnedObjects becomes that same
                // array.
                if (all.Count > 1)
                {
                    __result = all.ToArray();
                    if (squadUnit != null) // Syncs TABS squad system if it exists
                    {
                        squadUnit.spawnedObjects = __result;
                    }
                    
                    RiderHolder mainHolder = __result[0].GetComponent<RiderHolder>();
                    if (mainHolder == null)
                    {
                        mainHolder = __result[0].AddComponent<RiderHolder>();
                        mainHolder.riders = new List<GameObject>();
                    }
                    if (mainHolder.riders == null) mainHolder.riders = new List<GameObject>();

                    // Every spawned sibling gets cleanup registration with the main unit.
                    SQOLAttachedUnitCleanup attachedCleanup = __result[0].GetComponent<SQOLAttachedUnitCleanup>();
                    if (attachedCleanup == null) attachedCleanup = __result[0].AddComponent<SQOLAttachedUnitCleanup>();

                    // Every extra object is registered for cleanup and ignores collisions with the
                    // main unit, but only objects that carry a Unit are added to the holder's
                    // riders.
                    for (int i = 1; i < all.Count; i++)
                    {
                        GameObject extra = all[i];
                        if (extra == null) continue;

                        attachedCleanup.Register(extra);
                        SQOLPhysicsHelper.IgnoreHierarchyCollisions(__result[0], extra);

                        if (extra.GetComponent<Landfall.TABS.Unit>() != null && !mainHolder.riders.Contains(extra))
                        {
                            mainHolder.riders.Add(extra);
                        }
                    }
                }

                // --- PROP ANIMATION GROUPS ---
                // Editor test groups take precedence; otherwise the saved record for this blueprint is used.
                List<PropAnimGroup> resolvedGroups = null;
                // Editor test groups are used only for the outermost spawn. This call's entry is
                // still on the stack, so a depth of one means no patched Spawn is still running
                // above it.
                if (Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit && SQOLUnitModeManager.spawningRecordStack.Count == 1
                    && Main.Instance != null && Main.Instance.editorAnimGroups != null
                    && Main.Instance.editorAnimGroups.Count > 0)
                {
                    Landfall.TABS.UnitEditor.UnitEditorManager um =
                        UnityEngine.Object.FindObjectOfType<Landfall.TABS.UnitEditor.UnitEditorManager>();
                    resolvedGroups = Main.Instance.BuildResolvedEditorAnimGroups(um);
                }
                else if (SQOLPropAnimManager.units.Count > 0)
                {
                    // Looked up by blueprint guid and name. The player receives a new list built
                    // from CloneGroup results, not the record's own group list.
                    Main.ExtractUnitBlueprintIdentity(__instance, out string blueprintGuid, out string blueprintName);
                    UnitPropAnimRecord unitRecord = SQOLPropAnimManager.FindUnitRecord(blueprintGuid, blueprintName);
                    if (unitRecord != null && unitRecord.groups != null && unitRecord.groups.Count > 0)
                    {
                        resolvedGroups = new List<PropAnimGroup>(unitRecord.groups.Count);
                        for (int g = 0; g < unitRecord.groups.Count; g++)
                        {
                            resolvedGroups.Add(SQOLPropAnimManager.CloneGroup(unitRecord.groups[g]));
                        }
                    }
                }
                if (resolvedGroups != null && resolvedGroups.Count > 0)
                {
                    SQOLPropAnimGroupPlayer ap = __result[0].GetComponent<SQOLPropAnimGroupPlayer>();
                    if (ap == null) ap = __result[0].AddComponent<SQOLPropAnimGroupPlayer>();
                    // The player gets the main unit, the groups, and the map from rider slot index
                    // to spawned companion root. Slots whose spawn failed have no entry in that
                    // map.
                    ap.InitInBattle(__result[0], resolvedGroups, extraToConfigIdx);
                }

            }
            catch (Exception)
            {
            }
            finally
            {
                // Pop stacks after the companion Spawn calls, so those calls still see this
                // unit's record, guid and name on the stacks.
                if (SQOLUnitModeManager.spawningRecordStack.Count > 0)
                {
                    SQOLUnitModeManager.spawningRecordStack.Pop();
                }
                if (SQOLUnitModeManager.spawningPropBonesStack.Count > 0)
                {
                    SQOLUnitModeManager.spawningPropBonesStack.Pop();
                }
                if (__state != null && __state.pushedIdentity)
                {
                    if (SQOLUnitModeManager.spawningGuidStack.Count > 0) SQOLUnitModeManager.spawningGuidStack.RemoveAt(SQOLUnitModeManager.spawningGuidStack.Count - 1);
                    if (SQOLUnitModeManager.spawningNameStack.Count > 0) SQOLUnitModeManager.spawningNameStack.RemoveAt(SQOLUnitModeManager.spawningNameStack.Count - 1);
                }
            }
        }
    }
}
