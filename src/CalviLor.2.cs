/*
 * Keeps custom weapons posed on a host unit, scales unit turning, and destroys objects tied to a
 * host when it goes away. SQOLWeaponController is set up through Configure, which records the
 * weapon's starting scale, range, mass and grip pose once and then applies size, range and either
 * a bone-mounted or an in-hand pose. FixedUpdate and LateUpdate reapply that pose every step, and
 * stop once the host's DataHandler reports death by dropping the weapon loose. Mounted weapons aim
 * using a static per-team list of living units that all controllers share and refresh at most
 * every 0.22 s. SQOLTurnSpeedController multiplies turning values once the unit has a positive
 * turn speed, and SQOLAttachedUnitCleanup destroys its registered objects from OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Landfall.TABS;
using BepInEx.Logging;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;
using UnityEngine.EventSystems;
using System.Collections;
using static RenderHeads.Media.AVProVideo.MediaPlayer.OptionsWindows;
using BepInEx;
using System.ComponentModel;
using static Landfall.TABS.MapGenerationSettings;
using static Landfall.TABS.GameplaySettings;
using static HarmonyLib.Code;
using static Landfall.TABS.SpawnPoolToggleHandler;
using System.Data.SqlTypes;
using UnityEngine.Rendering;
using System.Security.Policy;
using UnityEngine.EventSystems;
using static RayfireSweeper;
using UnityEngine.Experimental.GlobalIllumination;
using UnityEngine.ProBuilder.Shapes;
using Landfall.Chat;
using Landfall.CyberChess;
using Landfall.TABS.AI;
using TMPro;
using BepInEx.Configuration;
using HarmonyLib;
using System.Net.NetworkInformation;
using UnityEngine.TextCore;
using Landfall.TABS.GameMode;
using Vectrosity;
using HarmonyLib.Tools;
using static Landfall.TABS.UnitPartEditSettings;
using static Landfall.TABS.UnitBlueprint;
using static CalviLor.ReinforcedArmor;
using static CalviLor.BossRoot.BossRootPlugin;
using static Landfall.TABS.Stats;
using static CalviLor.BossRoot.BossRootPlugin.PassiveSpawnController;
using static UnityEngine.UI.Selectable;
using HarmonyLib;
using System.Reflection.Emit;
using static CalviLor.CustomPlayerTab;
using UnityEngine.Bindings;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using static Landfall.TABS.AI.AIDataHandler;
using static CalviLor.SMLMap;
using static CalviLor.SiegeUnitsLib;
using static CalviLor.ZalnelorSMLMod;
using static CalviLor.BossRoot.BossRootPlugin.AbilityTriggers;
using System.Security.Cryptography;
using Steamworks;
using System.CodeDom;
using Photon.Chat;
using static CalviLor.StaticVariables;
using static CalviLor.SiegeUnitsLib.BeastParty;
using BepInEx;
using static CalviLor.ResourceFarms;
using static CalviLor.SMLMap.MultiScenes;
using static CalviLor.SiegeUnitsLib.SiegeUnitUpgrades;
using static CalviLor.SiegeUnitsLib.Sieger;
using static CalviLor.SiegeUnitsLib.FortressSieger;
using static CalviLor.SiegeUnitsLib.Pierce;
using static CalviLor.SiegeUnitsLib.Orit;
using static CalviLor.BossRoot.BossRootPlugin.CaptureBossregions;
using static CalviLor.ModTabHandler;
using static CalviLor.InChat;
using static CalviLor.PhotonCache;
using static Landfall.TABS.WinningState;
using static CalviLor.ElementalMagesLib;
using static CalviLor.BossRoot.BossRootPlugin.SpecialAbilities;
using static CalviLor.SMLMap.MultiScenes.MultiSceneProgressTracker;
using static CalviLor.SMLMap.MultiScenes.LoadscreenStandaloneTimer;
using static CalviLor.CocaineQuicklink;
using static CalviLor.ViscountInc;
using static CalviLor.BloodedRedux;
using BepInEx;
using Landfall.Network;
using System.Diagnostics.PerformanceData;
using Steamworks.Data;
using static ArenaScrollList;
using static CalviLor.ZalnelorSMLMod.SMCustomTabMod.SMCustomTabModExt;
using static CalviLor.SMLMap.DataSender;
using UnityEngine.Tilemaps;
using static CalviLor.ZalnelorSMLMod.SMCustomTabMod.SMCustomTabImporter;
using static CalviLor.SMLMap.ArenaLoader;
using static CalviLor.MissingDevsPlugin;
using static CalviLor.SMLMap.MultiScenes.SMLMapNormalizer;
using Microsoft.Win32;
using static CalviLor.TabsAssetScanner;
using static CalviLor.AssetBundlePool;
using Netly;
using Steamworks;
using static CalviLor.Fgbygcf;
using static RayfireDemolitionPattern;
using Component = UnityEngine.Component;

namespace CalviLor
{
    /// <summary>
    /// Sits on the weapon object. Configure must run first: until it does, hostUnitObj is null and
    /// cfg is an empty default, so every pose path returns early or only reapplies that default.
    /// </summary>
    public class SQOLWeaponController : MonoBehaviour
    {
        /// <summary>
        /// Starts non-null so IsMountedMode and the update methods can read it before Configure.
        /// Configure replaces it with a clone, so later edits to the caller's slot object do not
        /// reach this weapon.
        /// </summary>
        private WeaponSlotConfig cfg = new WeaponSlotConfig();

        private GameObject hostUnitObj;
        private Unit hostUnit;
        private DataHandler hostData;
        private Weapon weaponComp;
        private Holdable holdableComp;
        private bool isRightHand;
        private bool isEditor;

        // Dynamic original scale capture
        private Vector3 initialLocalScale = Vector3.one;
        /// <summary>
        /// Paired flags and the -1 mass sentinel record the originals only on the first Configure.
        /// Later calls compute from these originals, so reconfiguring never compounds scale, range
        /// or offsets.
        /// </summary>
        private bool capturedInitialScale = false;

        // Dynamic original mass capture
        private float origWeaponMass = -1f;

        // Dynamic original weapon range & holdable data capture
        private float origMaxRange = 2f;
        private bool capturedOrigRange = false;
        private bool capturedOrigHoldData = false;
        private Vector3 origRelPos = Vector3.zero;
        private Vector3 origUpRot = Vector3.up;
        private Vector3 origFwdRot = Vector3.forward;
        private Vector3 origHandLocalPos = Vector3.zero;
        private Quaternion origHandLocalRot = Quaternion.identity;

        /// <summary>
        /// Seconds during which FixedUpdate keeps reapplying scale and range after each Configure.
        /// With a 0.02 s fixed step that is about 13 calls.
        /// </summary>
        private float rangeEnforceTimer = 0.25f;

        /// <summary>
        /// Makes the death release run once, even though both FixedUpdate and LateUpdate check for
        /// death.
        /// </summary>
        private bool releasedOnDeath = false;

        // Mount target and holding arm bones of the host unit.
        private Transform targetAttachTf;
        /// <summary>
        /// Found lazily by bone name and kept, so a missing bone is searched for again on the next
        /// call.
        /// </summary>
        private Transform armUpperTf;
        private Transform armElbowTf;
        private Transform armWristTf;
        private Component armUpperRb;
        private Component armElbowRb;
        private Component armWristRb;
        /// <summary>
        /// Lets the arm be un-stiffened only if this controller stiffened it, so arms it never
        /// touched are not switched back.
        /// </summary>
        private bool editorArmStiffened = false;
        private Quaternion currentMountedAimLocalRot = Quaternion.identity;
        /// <summary>
        /// Reset on every pose change so the first aim after a change snaps to the target instead
        /// of turning there gradually.
        /// </summary>
        private bool initializedMountedAim = false;
        /// <summary>
        /// Static, so one scan serves every weapon controller in the scene until the next scan
        /// time.
        /// </summary>
        private static float nextEnemyScanTime = 0f;
        private static readonly List<Unit> cachedRedTargets = new List<Unit>(128);
        private static readonly List<Unit> cachedBlueTargets = new List<Unit>(128);

        /// <summary>
        /// Guards against a null cfg even though the field is created with a default.
        /// </summary>
        public bool IsMountedMode => cfg != null && cfg.mountedMode;

        /// <summary>
        /// Can be called again to change an existing weapon. The originals are read only on the
        /// first call. Scale and range are applied before the pose so the pose uses the final size.
        /// </summary>
        public void Configure(GameObject unitRoot, bool rightHand, WeaponSlotConfig slotCfg, bool editorMode)
        {
            hostUnitObj = unitRoot;
            // The host's Unit and DataHandler are searched among children, including inactive
            // ones, so they are found even when they are not on the root object.
            hostUnit = unitRoot != null ? unitRoot.GetComponentInChildren<Unit>(true) : null;
            hostData = unitRoot != null ? unitRoot.GetComponentInChildren<DataHandler>(true) : null;
            isRightHand = rightHand;
            isEditor = editorMode;
            releasedOnDeath = false;

            // Works on a copy of the slot, so edits to slotCfg after this call do not change this
            // weapon.
            cfg = SQOLUnitModeManager.CloneWeaponSlot(slotCfg);

            if (!capturedInitialScale)
            {
                capturedInitialScale = true;
                initialLocalScale = transform.localScale;
            }

            if (weaponComp == null) weaponComp = GetComponentInChildren<Weapon>(true);
            // Records the prefab's range before any custom range overwrites weaponComp.maxRange,
            // so turning useCustomRange off later restores it.
            if (weaponComp != null && !capturedOrigRange)
            {
                capturedOrigRange = true;
                origMaxRange = weaponComp.maxRange;
            }

            // Capture original holdable item positioning parameters safely once.
            if (holdableComp == null) holdableComp = GetComponentInChildren<Holdable>(true);
            // The flag is set even when there is no Holdable or holdableData, so the defaults
            // (zero position, up, forward) stay as the base from then on.
            if (!capturedOrigHoldData)
            {
                capturedOrigHoldData = true;
                if (holdableComp != null && holdableComp.holdableData != null)
                {
                    origRelPos = holdableComp.holdableData.relativePosition;
                    origUpRot = holdableComp.holdableData.upRotation;
                    origFwdRot = holdableComp.holdableData.forwardRotation;
                }
                // The local pose is kept as the base for weapons without holdable data, which
                // ApplyHandPoseToWeapon then moves by offsets from this position and rotation.
                origHandLocalPos = transform.localPosition;
                origHandLocalRot = transform.localRotation;
            }

            if (origWeaponMass < 0f)
            {
                Rigidbody rb = GetComponentInChildren<Rigidbody>(true);
                // The first Rigidbody found gives the base mass, never below 0.1. With no
                // Rigidbody, 2 is used.
                origWeaponMass = rb != null ? Mathf.Max(0.1f, rb.mass) : 2f;
            }

            // Arm bones must be cached before the pose step, which may stiffen or release them.
            CacheHoldingArmBones();

            if (hostUnitObj != null)
            {
                // Called again inside ApplyMountOrHandPoseState; both calls go through
                // SQOLPhysicsHelper with the same host and weapon.
                SQOLPhysicsHelper.IgnoreHierarchyCollisions(hostUnitObj, gameObject);
            }

            // Restarts the reapply window so FixedUpdate enforces the new scale and range for
            // about another quarter second.
            rangeEnforceTimer = 0.25f;
            ApplyScaleAndRange();
            ApplyMountOrHandPoseState();
        }

        /// <summary>
        /// Chooses bone names by hand: the right hand reads ArmRight, ElbowRight and WristRight;
        /// the left hand reads the Left names.
        /// </summary>
        private void CacheHoldingArmBones()
        {
            if (hostUnitObj == null) return;

            string armName = isRightHand ? "ArmRight" : "ArmLeft";
            string elbowName = isRightHand ? "ElbowRight" : "ElbowLeft";
            string wristName = isRightHand ? "WristRight" : "WristLeft";

            if (armUpperTf == null) armUpperTf = SQOLUnitModeManager.GetExactBoneTransformOnUnit(hostUnitObj, armName);
            if (armElbowTf == null) armElbowTf = SQOLUnitModeManager.GetExactBoneTransformOnUnit(hostUnitObj, elbowName);
            if (armWristTf == null) armWristTf = SQOLUnitModeManager.GetExactBoneTransformOnUnit(hostUnitObj, wristName);

            // A body is looked up only once its bone is found and only if none is cached yet.
            if (armUpperTf != null && armUpperRb == null) armUpperRb = SQOLPhysicsHelper.GetRigidbody(armUpperTf);
            if (armElbowTf != null && armElbowRb == null) armElbowRb = SQOLPhysicsHelper.GetRigidbody(armElbowTf);
            if (armWristTf != null && armWristRb == null) armWristRb = SQOLPhysicsHelper.GetRigidbody(armWristTf);
        }

        /// <summary>
        /// Sets size from the captured initial scale, adjusts colliders and mass when the size
        /// differs from 1, and writes the weapon's range, with custom ranges also passed to the
        /// host unit's attack distances.
        /// </summary>
        private void ApplyScaleAndRange()
        {
            // Each axis is floored at 0.05, so a zero or negative config never gives a zero or
            // mirrored scale.
            Vector3 scaleFactor = new Vector3(
                Mathf.Max(0.05f, cfg.scaleX),
                Mathf.Max(0.05f, cfg.scaleY),
                Mathf.Max(0.05f, cfg.scaleZ)
            );

            // Multiplies the original scale, not the current one, so repeated calls give the same
            // size. For example, initial (1,1,1) with scale 2 gives 2, and reconfiguring to 0.5
            // gives 0.5, not 1.
            transform.localScale = Vector3.Scale(initialLocalScale, scaleFactor);

            // Force convex collider update if scaling deviates
            bool scaleChanged = Mathf.Abs(cfg.scaleX - 1f) > 0.01f || Mathf.Abs(cfg.scaleY - 1f) > 0.01f || Mathf.Abs(cfg.scaleZ - 1f) > 0.01f;
            // Uses the raw cfg values with a 0.01 tolerance, so a scale of 1.005 counts as
            // unchanged.
            if (scaleChanged)
            {
                MeshCollider[] meshColliders = GetComponentsInChildren<MeshCollider>(true);
                foreach (var mc in meshColliders)
                {
                    if (mc != null && !mc.convex)
                    {
                        // Switches non-convex mesh colliders to convex and never switches them
                        // back.
                        mc.convex = true;
                    }
                }
                // Asks SQOLPhysicsHelper to sync transforms after the collider change.
                SQOLPhysicsHelper.SyncTransforms();

                // Scale the physical mass when the weapon is held in hand
                if (!isEditor && !cfg.mountedMode && origWeaponMass > 0f)
                {
                    // Mass follows volume to the power 0.45, clamped to 0.5 to 4 times the
                    // original. Scale 2 on each axis gives volume 8, 8^0.45 ≈ 2.55, so a base of 2
                    // becomes about 5.1. Scale 0.5 gives 0.125^0.45 ≈ 0.39, which is raised to the
                    // 0.5 floor.
                    float multiplier = Mathf.Max(0.05f, cfg.scaleX) * Mathf.Max(0.05f, cfg.scaleY) * Mathf.Max(0.05f, cfg.scaleZ);
                    float newMass = origWeaponMass * Mathf.Clamp(Mathf.Pow(multiplier, 0.45f), 0.5f, 4.0f);
                    SQOLPhysicsHelper.SetAllRigidbodiesMass(gameObject, newMass);
                }
            }

            if (weaponComp != null)
            {
                // A custom range is floored at 0.5, so 0.2 becomes 0.5. Without a custom range,
                // the captured original range is restored.
                float finalRange = cfg.useCustomRange ? Mathf.Max(0.5f, cfg.customRange) : origMaxRange;
                weaponComp.maxRange = finalRange;

                // Propagate maximum weapon range to unit higher level AI attack awareness variables
                if (cfg.useCustomRange && hostUnit != null)
                {
                    float maxR = finalRange;
                    if (hostUnit.WeaponHandler != null)
                    {
                        // The host's attack distance is the largest range among this weapon and
                        // both handler weapons. A custom 3 with a right weapon of 5 gives 5.
                        if (hostUnit.WeaponHandler.rightWeapon != null && hostUnit.WeaponHandler.rightWeapon.maxRange > maxR) maxR = hostUnit.WeaponHandler.rightWeapon.maxRange;
                        if (hostUnit.WeaponHandler.leftWeapon != null && hostUnit.WeaponHandler.leftWeapon.maxRange > maxR) maxR = hostUnit.WeaponHandler.leftWeapon.maxRange;
                    }
                    // Preferred distance sits 0.3 inside the attack distance with a floor of 0.2:
                    // a range of 5 gives 4.7, and a range of 0.4 gives 0.2.
                    hostUnit.m_AttackDistance = maxR;
                    hostUnit.m_PreferedDistance = Mathf.Max(0.2f, maxR - 0.3f);
                }
            }
        }

        /// <summary>
        /// Passing true sets all three cached arm bodies kinematic. Passing false undoes this only
        /// if this controller stiffened them.
        /// </summary>
        private void SetEditorArmStiffened(bool stiffenInUC)
        {
            if (hostUnitObj == null) return;
            CacheHoldingArmBones();

            if (stiffenInUC)
            {
                editorArmStiffened = true;
                if (armUpperRb != null) SQOLPhysicsHelper.SetKinematic(armUpperRb, true);
                if (armElbowRb != null) SQOLPhysicsHelper.SetKinematic(armElbowRb, true);
                if (armWristRb != null) SQOLPhysicsHelper.SetKinematic(armWristRb, true);
            }
            else if (editorArmStiffened)
            {
                editorArmStiffened = false;
                if (armUpperRb != null) SQOLPhysicsHelper.SetKinematic(armUpperRb, false);
                if (armElbowRb != null) SQOLPhysicsHelper.SetKinematic(armElbowRb, false);
                if (armWristRb != null) SQOLPhysicsHelper.SetKinematic(armWristRb, false);
            }
        }

        /// <summary>
        /// Returns the nearest living unit of the other team to originPos, or null. Red units
        /// search the Blue list; every other team searches the Red list.
        /// </summary>
        private static Unit FindNearestEnemyUnit(Unit selfUnit, Vector3 originPos)
        {
            if (selfUnit == null) return null;

            // The scene-wide search runs at most every 0.22 s across all controllers. Between
            // scans, the cached lists are reused and filtered again for units that have died or
            // been disabled since.
            if (Time.time >= nextEnemyScanTime)
            {
                nextEnemyScanTime = Time.time + 0.22f;
                cachedRedTargets.Clear();
                cachedBlueTargets.Clear();

                // Includes only active units that are not dead. Units on teams other than Red or
                // Blue are left out of both lists.
                Unit[] allUnitsArray = FindObjectsOfType<Unit>();
                for (int i = 0; i < allUnitsArray.Length; i++)
                {
                    Unit u = allUnitsArray[i];
                    if (u == null || !u.gameObject.activeInHierarchy) continue;
                    DataHandler d = u.GetComponentInChildren<DataHandler>();
                    if (d != null && SQOLPhysicsHelper.IsDataHandlerDead(d)) continue;
                    if (u.Team == Team.Red) cachedRedTargets.Add(u);
                    else if (u.Team == Team.Blue) cachedBlueTargets.Add(u);
                }
            }

            // The self check stays because a unit can only appear in its own team's list, and the
            // target list is the other one.
            List<Unit> targets = selfUnit.Team == Team.Red ? cachedBlueTargets : cachedRedTargets;
            Unit best = null;
            float bestDist = float.MaxValue;

            for (int i = 0; i < targets.Count; i++)
            {
                Unit t = targets[i];
                if (t == null || t == selfUnit || !t.gameObject.activeInHierarchy) continue;

                DataHandler td = t.GetComponentInChildren<DataHandler>();
                if (td != null && SQOLPhysicsHelper.IsDataHandlerDead(td)) continue;

                // Distance is measured to the torso when there is one, otherwise to the unit root.
                // Squared distance is enough for comparing.
                Transform torso = td != null && td.torso != null ? td.torso : t.transform;
                float d = (torso.position - originPos).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = t;
                }
            }

            return best;
        }

        private void ApplyMountedPoseAndDirectAim()
        {
            // Places the weapon at the configured offset and rotation in the attach bone's space,
            // then turns it toward an enemy if aiming is on.
            if (targetAttachTf == null) return;

            // Avoid conflict if an active animation group player is overriding the motion parameters
            if (IsDrivenByActiveAnimGroup()) return;

            // The position offset is in the bone's local space, so it scales and turns with the
            // bone.
            Vector3 targetPos = targetAttachTf.TransformPoint(new Vector3(cfg.posX, cfg.posY, cfg.posZ));
            Quaternion userLocalRot = Quaternion.Euler(cfg.rotX, cfg.rotY, cfg.rotZ);
            // Without a target, the weapon keeps this fixed user rotation relative to the bone.
            Quaternion baseWorldRot = targetAttachTf.rotation * userLocalRot;

            // Outside the unit creator, turn the weapon toward the nearest enemy's torso
            if (!isEditor && cfg.mountedAimTarget && hostUnit != null)
            {
                // Aiming happens only outside the editor, when mountedAimTarget is set and the
                // host Unit is known. The search starts from the weapon's target position, not the
                // host.
                Unit bestTarget = FindNearestEnemyUnit(hostUnit, targetPos);
                if (bestTarget != null)
                {
                    DataHandler td = bestTarget.GetComponentInChildren<DataHandler>();
                    Transform aimAnchor = td != null && td.torso != null ? td.torso : bestTarget.transform;
                    Vector3 vecToTarget = aimAnchor.position - targetPos;

                    if (vecToTarget.sqrMagnitude > 0.001f)
                    {
                        // The direction and world up are converted into bone space, so the stored
                        // aim stays relative to the bone while the unit moves.
                        Vector3 parentLocalDir = targetAttachTf.InverseTransformDirection(vecToTarget.normalized);
                        Vector3 parentLocalUp = targetAttachTf.InverseTransformDirection(Vector3.up);
                        // Falls back to the bone-space up axis if the converted up is near zero.
                        if (parentLocalUp.sqrMagnitude < 0.001f) parentLocalUp = Vector3.up;

                        // The user rotation is applied after the look rotation, so the configured
                        // rotation acts as an offset from facing the target.
                        Quaternion targetLocalAimRot = Quaternion.LookRotation(parentLocalDir, parentLocalUp) * userLocalRot;
                        
                        if (!initializedMountedAim)
                        {
                            initializedMountedAim = true;
                            currentMountedAimLocalRot = targetLocalAimRot;
                        }
                        else
                        {
                            // Each rendered frame turns at most mountedAimTurnSpeed × deltaTime
                            // degrees. This method runs from both FixedUpdate and LateUpdate;
                            // only the LateUpdate call advances the turn.
                            float aimStep = Time.inFixedTimeStep ? 0f : cfg.mountedAimTurnSpeed * Time.deltaTime;
                            currentMountedAimLocalRot = Quaternion.RotateTowards(currentMountedAimLocalRot, targetLocalAimRot, aimStep);
                        }
                        
                        baseWorldRot = targetAttachTf.rotation * currentMountedAimLocalRot;
                    }
                }
            }

            // Apply the transform directly
            transform.position = targetPos;
            transform.rotation = baseWorldRot;
        }

        /// <summary>
        /// Detaches the weapon from the unit's hand so the mounted pose is not pulled back into a
        /// grip. It runs every fixed step while mounted.
        /// </summary>
        private void SeverHandJointsAndClearGrip()
        {
            // Remove joints connecting the unit with the weapon
            if (hostUnitObj != null)
            {
                SQOLPhysicsHelper.DestroyJointsBetween(hostUnitObj, gameObject);
            }

            // Cease game engine holdable coupling updates
            if (holdableComp != null && holdableComp.enabled)
            {
                // Disabling the Holdable stops it from posing the weapon against the mounted
                // transform writes.
                holdableComp.enabled = false;
            }

            // Clear the HoldingHandler grip state for this hand
            if (hostUnit != null && hostUnit.holdingHandler != null)
            {
                if (isRightHand)
                {
                    if (holdableComp != null && hostUnit.holdingHandler.rightObject == holdableComp)
                        hostUnit.holdingHandler.rightObject = null;
                    hostUnit.holdingHandler.rightHandActivity = HoldingHandler.HandActivity.None;
                    // The left hand is also freed when the blueprint holds with two hands and has
                    // no left weapon, since in that case the second hand was gripping this weapon
                    // too.
                    if (hostUnit.unitBlueprint != null && hostUnit.unitBlueprint.holdinigWithTwoHands && unitBlueprintIsSingleHanded())
                    {
                        hostUnit.holdingHandler.leftHandActivity = HoldingHandler.HandActivity.None;
                    }
                }
                else
                {
                    if (holdableComp != null && hostUnit.holdingHandler.leftObject == holdableComp)
                        hostUnit.holdingHandler.leftObject = null;
                    hostUnit.holdingHandler.leftHandActivity = HoldingHandler.HandActivity.None;
                }
            }
        }

        /// <summary>
        /// In-hand pose. The config offsets are added to the captured originals, so calling this
        /// every frame does not add them up.
        /// </summary>
        private void ApplyHandPoseToWeapon()
        {
            if (hostUnitObj == null) return;
            // In the editor the arm is made kinematic to hold the pose; in play it is released if
            // this controller had stiffened it.
            SetEditorArmStiffened(isEditor);

            Quaternion localRot = Quaternion.Euler(cfg.rotX, cfg.rotY, cfg.rotZ);

            if (holdableComp != null && holdableComp.holdableData != null)
            {
                // Position offsets add to the original relative position, and the config rotation
                // is applied in front of the original forward and up vectors.
                holdableComp.holdableData.relativePosition = origRelPos + new Vector3(cfg.posX, cfg.posY, cfg.posZ);
                holdableComp.holdableData.forwardRotation = localRot * origFwdRot;
                holdableComp.holdableData.upRotation = localRot * origUpRot;

                // Turns back on the Holdable and HoldingHandler that mounted mode may have
                // disabled, so switching from mounted to in-hand works.
                if (!holdableComp.enabled) holdableComp.enabled = true;
                if (hostUnit != null && hostUnit.holdingHandler != null && !hostUnit.holdingHandler.enabled)
                {
                    hostUnit.holdingHandler.enabled = true;
                }
            }
            else
            {
                // Without holdable data, the weapon's local transform is set directly from the
                // captured local pose.
                transform.localPosition = origHandLocalPos + new Vector3(cfg.posX, cfg.posY, cfg.posZ);
                transform.localRotation = origHandLocalRot * localRot;
            }
        }

        /// <summary>
        /// Runs once per Configure to switch between mounted and in-hand modes. The per-frame
        /// updates then keep the chosen mode applied.
        /// </summary>
        private void ApplyMountOrHandPoseState()
        {
            if (hostUnitObj == null) return;

            SQOLPhysicsHelper.IgnoreHierarchyCollisions(hostUnitObj, gameObject);
            // Makes the next mounted aim snap to its first target.
            initializedMountedAim = false;

            if (cfg.mountedMode)
            {
                // Release editor arm stiffening in mounted mode
                SetEditorArmStiffened(false);

                // The grip is cleared and bodies set kinematic before parenting, so physics and
                // the Holdable do not pull against the bone pose.
                SeverHandJointsAndClearGrip();
                SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, true);

                // An unknown or missing attachBone falls back to the unit's root transform.
                targetAttachTf = SQOLUnitModeManager.GetBoneTransformOnUnit(hostUnitObj, cfg.attachBone) ?? hostUnitObj.transform;

                // Reparenting keeps the world pose, and the next call overwrites the pose anyway.
                if (transform.parent != hostUnitObj.transform)
                {
                    transform.SetParent(hostUnitObj.transform, true);
                }

                ApplyMountedPoseAndDirectAim();
                // Moves the kinematic bodies to the new transform so their physics position
                // matches at once.
                SyncRigidbodiesToTransform();
            }
            else
            {
                // In the editor, bodies are left as they are, and only play mode turns physics
                // back on for a held weapon.
                if (!isEditor)
                {
                    SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, false);
                }

                // Reparents only when a Holdable exists. A weapon without one keeps its current
                // parent and is posed in that parent's space.
                if (transform.parent != hostUnitObj.transform && holdableComp != null)
                {
                    transform.SetParent(hostUnitObj.transform, true);
                }

                ApplyHandPoseToWeapon();
            }
        }

        /// <summary>
        /// True when the blueprint has no LeftWeapon, which SeverHandJointsAndClearGrip uses to
        /// free the left hand as well.
        /// </summary>
        private bool unitBlueprintIsSingleHanded()
        {
            return hostUnit != null && hostUnit.unitBlueprint != null && hostUnit.unitBlueprint.LeftWeapon == null;
        }

        /// <summary>
        /// Only a SQOLPropAnimGroupPlayer on the host root object is checked, not one on child
        /// objects.
        /// </summary>
        private bool IsDrivenByActiveAnimGroup()
        {
            if (hostUnitObj == null) return false;
            SQOLPropAnimGroupPlayer player = hostUnitObj.GetComponent<SQOLPropAnimGroupPlayer>();
            if (player != null && player.IsWeaponDriven(isRightHand))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets every body on the weapon kinematic and moves it to its transform's current position
        /// and rotation, so the bodies follow the directly written pose.
        /// </summary>
        private void SyncRigidbodiesToTransform()
        {
            Component[] allRbs = SQOLPhysicsHelper.GetAllRigidbodies(gameObject);
            for (int i = 0; i < allRbs.Length; i++)
            {
                if (allRbs[i] != null)
                {
                    SQOLPhysicsHelper.SetKinematic(allRbs[i], true);
                    SQOLPhysicsHelper.MoveBody(allRbs[i], allRbs[i].transform.position, allRbs[i].transform.rotation);
                }
            }
        }

        /// <summary>
        /// Unparents the weapon, keeping its world pose, turns its physics back on, and disables
        /// this component so neither update runs again.
        /// </summary>
        private void ReleaseWeaponOnHostDeath()
        {
            // Guarded so the first of FixedUpdate or LateUpdate that sees death does the release.
            if (releasedOnDeath) return;
            releasedOnDeath = true;

            SetEditorArmStiffened(false);

            if (transform.parent != null)
            {
                transform.SetParent(null, true);
            }

            SQOLPhysicsHelper.SetAllRigidbodiesKinematic(gameObject, false);
            // Disabling stops FixedUpdate and LateUpdate. A later Configure resets releasedOnDeath
            // but does not re-enable the component.
            enabled = false;
        }

        /// <summary>
        /// Order: death check first, then the scale and range window, then the pose for the current
        /// mode.
        /// </summary>
        private void FixedUpdate()
        {
            // The death check is skipped in the editor, and when no DataHandler was found the
            // weapon is never released.
            if (!isEditor && hostData != null && SQOLPhysicsHelper.IsDataHandlerDead(hostData))
            {
                ReleaseWeaponOnHostDeath();
                return;
            }

            // Scale and range are reapplied for a short time after Configure.
            if (rangeEnforceTimer > 0f)
            {
                rangeEnforceTimer -= Time.fixedDeltaTime;
                ApplyScaleAndRange();
            }

            // Mounted mode needs a resolved attach bone. If there is none, the in-hand pose path
            // runs instead.
            if (cfg.mountedMode && targetAttachTf != null)
            {
                SeverHandJointsAndClearGrip();
                ApplyMountedPoseAndDirectAim();
                SyncRigidbodiesToTransform();
            }
            else
            {
                // The held pose is written every step because the stored offsets are absolute, not
                // added up.
                ApplyHandPoseToWeapon();
            }
        }

        /// <summary>
        /// Runs after this frame's animation has moved the bones, so the pose written here is the
        /// one shown.
        /// </summary>
        private void LateUpdate()
        {
            // Same death check as FixedUpdate, so a death seen between fixed steps still drops the
            // weapon this frame.
            if (!isEditor && hostData != null && SQOLPhysicsHelper.IsDataHandlerDead(hostData))
            {
                ReleaseWeaponOnHostDeath();
            }
            else if (cfg.mountedMode && targetAttachTf != null)
            {
                // Reapply after animation updates of this frame
                ApplyMountedPoseAndDirectAim();
                // Keeps the bodies matched to the pose written after animation.
                SyncRigidbodiesToTransform();
            }
            else
            {
                ApplyHandPoseToWeapon();
            }
        }
    }

    /// <summary>
    /// Multiplies a unit's turning values once by a factor from 0 to 5. A factor at or below 0.001
    /// also keeps rotation handlers off every fixed step.
    /// </summary>
    public class SQOLTurnSpeedController : MonoBehaviour
    {
        private float targetMultiplier = 1f;
        /// <summary>
        /// Set once the multiplier has been applied, so the values are multiplied only once even
        /// though ApplyNow runs from Configure, Start and FixedUpdate.
        /// </summary>
        private bool applied = false;

        public void Configure(float mult)
        {
            // The factor is clamped to 0 to 5, so 7 becomes 5 and -1 becomes 0.
            targetMultiplier = Mathf.Clamp(mult, 0f, 5f);
            applied = false;
            ApplyNow();
        }

        /// <summary>
        /// Covers the case where Configure was never called: the default factor of 1 is applied and
        /// changes nothing.
        /// </summary>
        private void Start()
        {
            ApplyNow();
        }

        private void FixedUpdate()
        {
            // Retries every fixed step until ApplyNow succeeds, which waits for a positive
            // turnSpeed.
            if (!applied) ApplyNow();

            // When speed is extremely low, enforce active rotation lock frame-by-frame
            if (targetMultiplier <= 0.001f)
            {
                // Rotation handlers are disabled again each step, in case they were turned back
                // on.
                RotationHandler[] handlers = GetComponentsInChildren<RotationHandler>(true);
                foreach (var rh in handlers)
                {
                    if (rh != null)
                    {
                        rh.rotationMultiplier = 0f;
                        rh.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Multiplies turn speed, turnSpeedMultiplier, RotationHandler multipliers and
        /// WheelMovementHandler multipliers, all found among children including inactive ones. With
        /// no Unit, the handlers are still scaled.
        /// </summary>
        private void ApplyNow()
        {
            if (applied) return;
            Unit unit = GetComponentInChildren<Unit>(true);
            // Waits while turnSpeed is zero or less, so a unit whose turn speed has not been set
            // yet is not multiplied early and then overwritten.
            if (unit != null && unit.turnSpeed <= 0f) return;
            applied = true;

            if (unit != null)
            {
                // Multiplying the current values means the factor acts on whatever the unit
                // already has. Calling Configure again, which resets applied, multiplies again: 2
                // then 3 gives 6 times.
                unit.turnSpeedMultiplier *= targetMultiplier;
                unit.turnSpeed *= targetMultiplier;
            }

            RotationHandler[] rhList = GetComponentsInChildren<RotationHandler>(true);
            foreach (var rh in rhList)
            {
                if (rh != null)
                {
                    rh.rotationMultiplier *= targetMultiplier;
                    // A factor at or below 0.001 zeroes the multiplier and also turns the handler
                    // off.
                    if (targetMultiplier <= 0.001f) rh.enabled = false;
                }
            }

            WheelMovementHandler[] whList = GetComponentsInChildren<WheelMovementHandler>(true);
            foreach (var wh in whList)
            {
                if (wh != null)
                {
                    wh.multiplier *= targetMultiplier;
                    // At a factor at or below 0.001, wheel torque is set to 0 as well.
                    if (targetMultiplier <= 0.001f) wh.torque = 0f;
                }
            }
        }
    }

    /// <summary>
    /// Put on a host object. When the host is destroyed, it destroys every registered object,
    /// calling DestroyUnit first on those that have a Unit.
    /// </summary>
    public class SQOLAttachedUnitCleanup : MonoBehaviour
    {
        private readonly List<GameObject> trackedChildren = new List<GameObject>();

        /// <summary>
        /// Skips null, the host itself and duplicates, so no object is processed twice and the host
        /// never tries to destroy itself.
        /// </summary>
        public void Register(GameObject go)
        {
            if (go != null && go != this.gameObject && !trackedChildren.Contains(go))
            {
                trackedChildren.Add(go);
            }
        }

        /// <summary>
        /// A null sequence does nothing, and each item goes through the same filter as Register.
        /// </summary>
        public void RegisterRange(IEnumerable<GameObject> objs)
        {
            if (objs == null) return;
            foreach (var go in objs) Register(go);
        }

        /// <summary>
        /// Entries already destroyed read as null and are skipped.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < trackedChildren.Count; i++)
            {
                GameObject go = trackedChildren[i];
                if (go == null) continue;
                // Each object has its own try block, so an exception on one is swallowed and the
                // loop goes on to the rest.
                try
                {
                    Unit childUnit = go.GetComponent<Unit>();
                    if (childUnit != null)
                    {
                        // DestroyUnit runs before the object itself is destroyed. The second null
                        // check skips Destroy when the object already reads as null.
                        childUnit.DestroyUnit();
                    }
                    if (go != null)
                    {
                        Destroy(go);
                    }
                }
                catch (Exception) { }
            }
            // The list is cleared so no references are kept after the host is gone.
            trackedChildren.Clear();
        }
    }
}
