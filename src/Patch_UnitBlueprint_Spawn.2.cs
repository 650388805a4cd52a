/*
 * Extends the 9-parameter UnitBlueprint.Spawn with the unit mode record found for the blueprint
 * and team. Prefix pushes that record onto SQOLUnitModeManager.spawningRecordStack and applies the
 * position and rotation offsets, deferring the lift outside test and battle. It also swaps in a
 * filtered Riders list, saving the original rider fields in a SpawnBackupState. Postfix pops the
 * stack, restores those fields, wires mounted riders to mount points and sets up hover or
 * delayed-lift controllers. It then spawns free-walk companions as separate units and adds part
 * locks.
 */
using System;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine.UI;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using System.Reflection;

namespace CalviLor
{
    /// <summary>
    /// 兵种蓝图生成时应用单位模式记录（偏移、骑手、伙伴、部件锁定）的补丁
    /// </summary>
    [HarmonyPatch]
    public class Patch_UnitBlueprint_Spawn
    {
        /// <summary>
        /// Private blueprint fields accessed by reflection. Any of them may be null if not found,
        /// and the rider override only happens when all three resolved.
        /// </summary>
        private static FieldInfo ridersField = typeof(UnitBlueprint).GetField("Riders", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private static FieldInfo hasCustomRiderField = typeof(UnitBlueprint).GetField("m_hasCustomRider", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private static FieldInfo customRiderField = typeof(UnitBlueprint).GetField("m_customRider", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// Per-call state handed from Prefix to Postfix through Harmony's __state. It holds the
        /// record, the deferred lift, the original rider fields to restore, and the rider configs
        /// split by mode.
        /// </summary>
        private class SpawnBackupState
        {
            public UnitModeRecord record;
            public bool delayLiftUntilBattle;
            public Vector3 pendingWorldLift;
            public bool hadRidersOverride;
            public UnitBlueprint[] origRiders;
            public bool origHasCustomRider;
            public Landfall.TABS.DatabaseID origCustomRider;
            /// <summary>
            /// mountedConfigs stays index-aligned with the filtered Riders array, so Postfix can
            /// pair the nth attached rider with the nth config.
            /// </summary>
            public List<RiderSlotConfig> mountedConfigs = new List<RiderSlotConfig>();
            public List<RiderSlotConfig> freeWalkConfigs = new List<RiderSlotConfig>();
        }

        /// <summary>
        /// Picks the public instance Spawn overload with exactly 9 parameters as the patch target;
        /// returns null if no overload matches.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod()
        {
            var methods = typeof(UnitBlueprint).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (var m in methods)
            {
                if (m.Name == "Spawn" && m.GetParameters().Length == 9)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// The posistion and rotation refs let Prefix change where the original Spawn places the
        /// unit.
        /// </summary>
        static void Prefix(UnitBlueprint __instance, ref Vector3 posistion, ref Quaternion rotation, Team team, bool isCampaignUnit, bool spawnRiders, out SpawnBackupState __state)
        {
            // Created before anything else, so Postfix receives a state object even when Prefix
            // returns early or throws.
            __state = new SpawnBackupState();
            try
            {
                if (__instance == null)
                {
                    return;
                }

                var record = SQOLUnitModeManager.FindRecordForBlueprint(__instance, team);
                __state.record = record;
                // The record, possibly null, stays on the shared stack while the original Spawn
                // runs; Postfix pops it.
                SQOLUnitModeManager.spawningRecordStack.Push(record);

                if (record != null)
                {
                    Vector3 unitOffset = new Vector3(record.unitPosX, record.unitPosY, record.unitPosZ);
                    Vector3 unitRotOffset = new Vector3(record.unitRotX, record.unitRotY, record.unitRotZ);
                    // The transform is only changed when HasAnyUnitTransformOffset reports an
                    // offset, rotation or hover setting to apply.
                    if (SQOLUnitModeManager.HasAnyUnitTransformOffset(unitOffset, unitRotOffset, record.hoverInPlace))
                    {
                        bool isTestOrBattle = UnitEditorManager.isTestingUnit || SQOLGameStateHelper.IsBattleState();
                        if (isTestOrBattle)
                        {
                            // The offset is in the unit's local frame. With rotation
                            // Euler(0,90,0), an offset of (1,0,0) moves the spawn point by
                            // (0,0,-1).
                            posistion += rotation * unitOffset;
                            rotation = rotation * Quaternion.Euler(unitRotOffset);
                        }
                        else
                        {
                            // Outside test and battle the rotation still applies now. The position
                            // offset is kept as pendingWorldLift and handed to a
                            // SQOLMainUnitPositionController in Postfix.
                            __state.delayLiftUntilBattle = true;
                            __state.pendingWorldLift = rotation * unitOffset;
                            rotation = rotation * Quaternion.Euler(unitRotOffset);
                        }
                    }
                }

                // Decides whether the record's rider entries replace the blueprint's own riders.
                bool usingManualRiders = false;
                if (record != null && record.riders != null && record.riders.Count > 0)
                {
                    // Two or more rider entries always count as manual.
                    if (record.riders.Count > 1)
                    {
                        usingManualRiders = true;
                    }
                    else
                    {
                        var single = record.riders[0];
                        // A single entry counts as manual unless it only mirrors the native mount.
                        // That means native settings are preserved, it is not free-walk, it is
                        // attached to Torso (null is treated as Torso), and every position and
                        // rotation component is within 0.005. For example, posY 0.01 makes it
                        // manual.
                        if (single != null && !(single.preserveNativeMountSettings && !single.freeWalkMode && string.Equals(single.attachBone ?? "Torso", "Torso", StringComparison.OrdinalIgnoreCase) && Mathf.Abs(single.posX) <= 0.005f && Mathf.Abs(single.posY) <= 0.005f && Mathf.Abs(single.posZ) <= 0.005f && Mathf.Abs(single.rotX) <= 0.005f && Mathf.Abs(single.rotY) <= 0.005f && Mathf.Abs(single.rotZ) <= 0.005f))
                        {
                            usingManualRiders = true;
                        }
                    }
                }

                // Riders are only rewritten when the original Spawn is asked to spawn riders.
                if (spawnRiders && usingManualRiders)
                {
                    string mainGuid;
                    string mainName;
                    Main.ExtractUnitBlueprintIdentity(__instance, out mainGuid, out mainName);
                    // Names are trimmed and runs of whitespace collapsed to one space, so " Knight
                    // Rider" and "knight rider" compare equal below, ignoring case.
                    string normalizedMainName = string.IsNullOrWhiteSpace(mainName)
                        ? ""
                        : System.Text.RegularExpressions.Regex.Replace(mainName.Trim(), @"\s+", " ");
                    List<UnitBlueprint> filteredRiders = new List<UnitBlueprint>();
                    for (int ri = 0; ri < record.riders.Count; ri++)
                    {
                        var cfg = record.riders[ri];
                        if (cfg == null)
                        {
                            continue;
                        }

                        // Entries that point back to the main unit, by a valid matching GUID or by
                        // normalized name, are skipped so a unit is never listed as its own rider.
                        bool isSelfByGuid = !Main.IsInvalidOrDefaultGuid(mainGuid) && !Main.IsInvalidOrDefaultGuid(cfg.riderGuid) && mainGuid == cfg.riderGuid;
                        string normalizedCfgName = string.IsNullOrWhiteSpace(cfg.riderName)
                            ? ""
                            : System.Text.RegularExpressions.Regex.Replace(cfg.riderName.Trim(), @"\s+", " ");
                        bool isSelfByName = !string.IsNullOrEmpty(normalizedMainName) && !string.IsNullOrWhiteSpace(normalizedCfgName) && string.Equals(normalizedMainName, normalizedCfgName, StringComparison.OrdinalIgnoreCase);

                        if (isSelfByGuid || isSelfByName)
                        {
                            continue;
                        }

                        // Free-walk entries are not attached to the blueprint; Postfix spawns them
                        // as separate companion units.
                        if (cfg.freeWalkMode)
                        {
                            __state.freeWalkConfigs.Add(cfg);
                        }
                        else
                        {
                            // Mounted entries whose blueprint cannot be resolved are dropped
                            // together with their config, keeping filteredRiders and
                            // mountedConfigs aligned.
                            var rider = SQOLUnitModeManager.ResolveUnitBlueprint(cfg.riderGuid, cfg.riderName);
                            if (rider != null)
                            {
                                filteredRiders.Add(rider);
                                __state.mountedConfigs.Add(cfg);
                            }
                        }
                    }

                    // The override needs all three reflected fields. Otherwise the blueprint keeps
                    // its riders, while mountedConfigs and freeWalkConfigs are still filled.
                    if (ridersField != null && hasCustomRiderField != null && customRiderField != null)
                    {
                        __state.hadRidersOverride = true;
                        // The originals are saved so Postfix can put them back after the spawn,
                        // leaving the blueprint unchanged for later spawns.
                        __state.origRiders = ridersField.GetValue(__instance) as UnitBlueprint[];
                        __state.origHasCustomRider = (bool)hasCustomRiderField.GetValue(__instance);
                        __state.origCustomRider = (Landfall.TABS.DatabaseID)customRiderField.GetValue(__instance);

                        // The custom-rider flag is cleared and Riders is set to the filtered list.
                        // It becomes null when no mounted rider survived, for example when every
                        // entry was free-walk or pointed back to the main unit.
                        hasCustomRiderField.SetValue(__instance, false);
                        ridersField.SetValue(__instance, filteredRiders.Count > 0 ? filteredRiders.ToArray() : null);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Treats __result[0] as the main unit's object and the later entries as its rider objects.
        /// </summary>
        static void Postfix(UnitBlueprint __instance, ref GameObject[] __result, Unit unitToSpawn, Vector3 posistion, Quaternion rotation, Team team, bool isCampaignUnit, bool spawnRiders, SpawnBackupState __state)
        {
            try
            {
                // Pops the entry Prefix pushed; the count check avoids throwing on an empty stack.
                if (SQOLUnitModeManager.spawningRecordStack.Count > 0)
                {
                    SQOLUnitModeManager.spawningRecordStack.Pop();
                }

                // Restoring happens before the record check, so the blueprint fields come back
                // even when nothing else is configured.
                if (__state != null && __state.hadRidersOverride && __instance != null)
                {
                    if (ridersField != null) ridersField.SetValue(__instance, __state.origRiders);
                    if (hasCustomRiderField != null) hasCustomRiderField.SetValue(__instance, __state.origHasCustomRider);
                    if (customRiderField != null) customRiderField.SetValue(__instance, __state.origCustomRider);
                }

                var record = __state != null ? __state.record : null;
                // Without a record or a spawned main object there is nothing to configure.
                if (record == null || __result == null || __result.Length == 0 || __result[0] == null)
                {
                    return;
                }

                // Starts from the original spawn result. Free-walk companions are appended later,
                // and the list replaces __result only in that branch.
                var allRiderObjs = new List<GameObject>(__result);
                var mountedRiderObjs = new List<GameObject>();

                if (__state.mountedConfigs.Count > 0)
                {
                    // Mount points are searched in the main unit's hierarchy, including inactive
                    // objects.
                    var mountPoints = __result[0].GetComponentsInChildren<MountPos>(true);
                    HashSet<Unit> attachedRiders = new HashSet<Unit>();

                    // Index 0 is skipped as the main unit; null entries, duplicates and
                    // unitToSpawn itself are ignored.
                    for (int ri = 1; ri < __result.Length; ri++)
                    {
                        if (__result[ri] == null) continue;
                        var riderUnit = __result[ri].GetComponent<Unit>();
                        if (riderUnit != null && riderUnit != unitToSpawn && !attachedRiders.Contains(riderUnit))
                        {
                            // configIndex counts the riders already attached, so the nth distinct
                            // rider gets the nth config and the nth mount point. With three riders
                            // and two mount points, the third rider gets a null attach bone.
                            int configIndex = attachedRiders.Count;
                            attachedRiders.Add(riderUnit);
                            mountedRiderObjs.Add(riderUnit.gameObject);

                            // Each attached rider's mass multiplier is set to 0.65.
                            riderUnit.SetMassMultiplier(0.65f);
                            Transform attachBone = (configIndex < mountPoints.Length && mountPoints[configIndex] != null) ? mountPoints[configIndex].transform : null;

                            // Collisions are turned off between this rider and the main unit, and
                            // between this rider and each rider attached before it. As a result,
                            // every pair of mounted bodies ends up ignoring each other.
                            SQOLPhysicsHelper.IgnoreHierarchyCollisions(__result[0], riderUnit.gameObject);
                            for (int k = 0; k < mountedRiderObjs.Count - 1; k++)
                            {
                                SQOLPhysicsHelper.IgnoreHierarchyCollisions(mountedRiderObjs[k], riderUnit.gameObject);
                            }

                            bool perRiderPreserveNative = true;
                            float perRiderDropDelay = 0f;
                            float perRiderParachuteSpeed = 0f;
                            if (configIndex < __state.mountedConfigs.Count && __state.mountedConfigs[configIndex] != null)
                            {
                                var c = __state.mountedConfigs[configIndex];
                                // Without a matching config the rider keeps its native mount
                                // settings; lockedLegs also forces native settings on.
                                perRiderPreserveNative = c.preserveNativeMountSettings || c.lockedLegs;
                                perRiderDropDelay = c.dropDelay;
                                perRiderParachuteSpeed = c.parachuteSpeed;
                            }

                            // An existing controller on the rider is reused and reinitialized
                            // instead of adding a second one.
                            var mctrl = riderUnit.gameObject.GetComponent<SQOLMountedRiderController>();
                            if (mctrl == null) mctrl = riderUnit.gameObject.AddComponent<SQOLMountedRiderController>();
                            mctrl.Init(riderUnit, attachBone, perRiderPreserveNative, perRiderDropDelay, perRiderParachuteSpeed);
                        }
                    }

                    // Called once after all riders are attached rather than once per rider.
                    SQOLPhysicsHelper.SyncTransforms();
                }

                if (__state.delayLiftUntilBattle)
                {
                    var posCtrl = __result[0].GetComponent<SQOLMainUnitPositionController>();
                    if (posCtrl == null) posCtrl = __result[0].AddComponent<SQOLMainUnitPositionController>();
                    // Passes the deferred offset from Prefix, the record's hover flag and the
                    // mounted rider objects to the main unit's position controller. The last two
                    // arguments use the slots that carry a companion's parachute delay and speed
                    // further below.
                    posCtrl.ConfigureDelayedBattleLift(__state.pendingWorldLift, record.hoverInPlace, mountedRiderObjs, -1f, 0f);
                }
                else if (record.hoverInPlace)
                {
                    // When the offset was applied directly, hover mode takes the current torso
                    // height, or the root height, as the reference for ConfigureBattleHover.
                    var torso = SQOLUnitModeManager.GetTorsoOrRootTransform(__result[0]);
                    float referenceY = torso != null ? torso.position.y : __result[0].transform.position.y;
                    var posCtrl = __result[0].GetComponent<SQOLMainUnitPositionController>();
                    if (posCtrl == null) posCtrl = __result[0].AddComponent<SQOLMainUnitPositionController>();
                    posCtrl.ConfigureBattleHover(true, referenceY, -1f, 0f);
                }

                // Companions are spawned only when riders were requested and Prefix saved at least
                // one free-walk entry.
                if (spawnRiders && __state.freeWalkConfigs.Count > 0)
                {
                    bool isTestOrBattle = UnitEditorManager.isTestingUnit || SQOLGameStateHelper.IsBattleState();
                    for (int i = 0; i < __state.freeWalkConfigs.Count; i++)
                    {
                        var cfg = __state.freeWalkConfigs[i];
                        if (cfg == null) continue;

                        var riderBP = SQOLUnitModeManager.ResolveUnitBlueprint(cfg.riderGuid, cfg.riderName);
                        if (riderBP == null) continue;

                        Vector3 relPosLocalized = new Vector3(cfg.posX, cfg.posY, cfg.posZ);
                        Vector3 relPosLevel = new Vector3(cfg.posX, 0f, cfg.posZ);
                        // In test or battle the full local offset is used. Otherwise Y is dropped
                        // from the spawn point and carried in pendingWorldLift instead.
                        Vector3 worldPos = posistion + rotation * (isTestOrBattle ? relPosLocalized : relPosLevel);
                        Quaternion worldRot = rotation * Quaternion.Euler(new Vector3(cfg.rotX, cfg.rotY, cfg.rotZ));

                        Unit companionUnit = null;
                        // Combines the main unit's deferred lift with the companion's own rotated
                        // height. With no deferred main lift, identity rotation and posY 2, this
                        // gives (0,2,0) and a battleStartLift of 2.
                        Vector3 pendingWorldLift = ((__state.delayLiftUntilBattle) ? __state.pendingWorldLift : Vector3.zero) + (rotation * new Vector3(0f, cfg.posY, 0f));
                        float battleStartLift = pendingWorldLift.y;

                        if (isTestOrBattle)
                        {
                            // In test or battle the lift is record.unitPosY plus cfg.posY, for
                            // example 1 + 2 = 3. The record is non-null here because of the
                            // earlier return.
                            battleStartLift = (record != null ? record.unitPosY : 0f) + cfg.posY;
                        }

                        // The companion is spawned from its own blueprint on the same team, and
                        // companionUnit is filled through the ref parameter.
                        GameObject[] riderSpawns = riderBP.Spawn(worldPos, worldRot, team, ref companionUnit, 1f, false, false, 0, default(TFBGames.UnitPoolInfo?));
                        if (riderSpawns != null && riderSpawns.Length > 0 && companionUnit != null)
                        {
                            allRiderObjs.AddRange(riderSpawns);
                            // With dropOnBattleStart, dropDelay 0.5 and lift 2, the drop is
                            // deferred: needsLift is true and the parachute delay is 0.5. With
                            // dropDelay 0 nothing is deferred and needsLift is false. A delay of
                            // -1 means no deferred parachute.
                            bool deferDropUntilBattleStart = cfg.dropOnBattleStart && cfg.dropDelay > 0.05f && battleStartLift > 0.15f;
                            // && binds before ||, so the companion is held up when it is above
                            // 0.15 and not dropping, or when its drop is deferred.
                            bool needsLiftUntilBattle = battleStartLift > 0.15f && !cfg.dropOnBattleStart || deferDropUntilBattleStart;
                            float parachuteDelayUntilBattle = deferDropUntilBattleStart ? cfg.dropDelay : -1f;

                            // Outside test and battle the companion body is frozen. A position
                            // controller is added only when the pending lift is longer than 0.05
                            // (squared length 0.0025).
                            if (!isTestOrBattle)
                            {
                                companionUnit.FreezeBody();
                                if (pendingWorldLift.sqrMagnitude > 0.0025f)
                                {
                                    var ctrl = companionUnit.gameObject.GetComponent<SQOLMainUnitPositionController>();
                                    if (ctrl == null) ctrl = companionUnit.gameObject.AddComponent<SQOLMainUnitPositionController>();
                                    ctrl.ConfigureDelayedBattleLift(pendingWorldLift, needsLiftUntilBattle, null, parachuteDelayUntilBattle, cfg.parachuteSpeed);
                                }
                            }
                            else if (needsLiftUntilBattle)
                            {
                                // In test or battle a companion that must stay lifted hovers at
                                // its current torso height, or its root height.
                                var companionTorso = SQOLUnitModeManager.GetTorsoOrRootTransform(companionUnit.gameObject);
                                float companionReferenceY = companionTorso != null ? companionTorso.position.y : companionUnit.transform.position.y;
                                var posCtrl = companionUnit.gameObject.GetComponent<SQOLMainUnitPositionController>();
                                if (posCtrl == null) posCtrl = companionUnit.gameObject.AddComponent<SQOLMainUnitPositionController>();
                                posCtrl.ConfigureBattleHover(true, companionReferenceY, parachuteDelayUntilBattle, cfg.parachuteSpeed);
                            }

                            // An immediate drop gets a parachute only above 0.35. Deferred drops
                            // skip this and pass their delay to the position controller instead.
                            if (cfg.dropOnBattleStart && battleStartLift > 0.35f && !deferDropUntilBattleStart)
                            {
                                var parachuteController = companionUnit.gameObject.GetComponent<SQOLParachuteController>();
                                if (parachuteController == null) parachuteController = companionUnit.gameObject.AddComponent<SQOLParachuteController>();
                                parachuteController.Init(cfg.parachuteSpeed);
                            }

                            // A new squad controller is always added. It links the companion to
                            // unitToSpawn with its local offset, the killWithMain flag, and a flag
                            // that is true outside test and battle.
                            var squad = companionUnit.gameObject.AddComponent<SQOLSquadCompanionController>();
                            squad.Init(companionUnit, unitToSpawn, relPosLocalized, cfg.killWithMain, !isTestOrBattle);

                            // The companion's first spawned object is registered once on the main
                            // unit's RiderHolder, which is created with an empty list if missing.
                            var anchor = __result[0].GetComponent<RiderHolder>();
                            if (anchor == null)
                            {
                                anchor = __result[0].AddComponent<RiderHolder>();
                                anchor.riders = new List<GameObject>();
                            }
                            if (anchor.riders == null) anchor.riders = new List<GameObject>();
                            if (!anchor.riders.Contains(riderSpawns[0]))
                            {
                                anchor.riders.Add(riderSpawns[0]);
                            }
                        }
                    }

                    // The result and unitToSpawn.spawnedObjects become the original objects plus
                    // every companion object, so the companions are returned as part of this
                    // spawn.
                    __result = allRiderObjs.ToArray();
                    if (unitToSpawn != null)
                    {
                        unitToSpawn.spawnedObjects = __result;
                    }
                }

                // Part locks are configured whenever the record locks any part or keeps its pose
                // on death, regardless of riders.
                if (SQOLUnitModeManager.HasAnyPartLock(record.partLocks) || record.keepPoseOnDeath)
                {
                    var partLockCtrl = __result[0].GetComponent<SQOLPartLockController>();
                    if (partLockCtrl == null) partLockCtrl = __result[0].AddComponent<SQOLPartLockController>();
                    partLockCtrl.Configure(record.partLocks, record.keepPoseOnDeath, false);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
