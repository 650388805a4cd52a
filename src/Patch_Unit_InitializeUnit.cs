/*
 * Postfix on Unit.InitializeUnit that places riders for the unit mode record currently being
 * spawned. It peeks the record on top of SQOLUnitModeManager.spawningRecordStack and keeps only
 * riders that are not in free-walk mode. Each kept rider is paired by index with a MountPos found
 * among the unit's children, including inactive ones. A matched mount is repositioned, and when
 * there is no match a new MountPos object is created on the chosen bone. Reused mounts get an
 * SQOLOriginalMountPose so Torso offsets are measured from their first captured pose. Unless a
 * reused mount preserves native settings, the mount's joint and behaviour fields are then set from
 * the config.
 */
using Landfall.TABS;
using Landfall.TABS.GameMode;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace CalviLor
{
    [HarmonyPatch(typeof(Unit), "InitializeUnit")]
    public class Patch_Unit_InitializeUnit
    {
        private static void Postfix(Unit __instance)
        {
            try
            {
                // Peek, not Pop, leaves the record on the stack for any other unit initialized
                // during the same spawn.
                if (__instance == null || SQOLUnitModeManager.spawningRecordStack.Count == 0) return;
                UnitModeRecord record = SQOLUnitModeManager.spawningRecordStack.Peek();

                if (record == null || record.riders == null || record.riders.Count == 0) return;

                // Indices below refer to this filtered list, so the i-th mounted rider pairs with
                // the i-th MountPos, skipping free-walk riders.
                List<RiderSlotConfig> mountedRiders = new List<RiderSlotConfig>();
                for (int i = 0; i < record.riders.Count; i++)
                {
                    if (record.riders[i] != null && !record.riders[i].freeWalkMode)
                    {
                        mountedRiders.Add(record.riders[i]);
                    }
                }

                if (mountedRiders.Count == 0) return;

                MountPos[] existingMounts = __instance.gameObject.GetComponentsInChildren<MountPos>(true);
                int totalRiderSlots = mountedRiders.Count;

                for (int i = 0; i < totalRiderSlots; i++)
                {
                    RiderSlotConfig cfg = mountedRiders[i];
                    // A null or empty bone name means Torso.
                    string bone = string.IsNullOrEmpty(cfg.attachBone) ? "Torso" : cfg.attachBone;

                    Transform boneTransform = SQOLUnitModeManager.GetBoneTransformOnUnit(__instance.gameObject, bone);
                    // If the bone isn't found, the unit's root transform is used.
                    if (boneTransform == null) boneTransform = __instance.transform;

                    MountPos targetMount = null;
                    if (i < existingMounts.Length && existingMounts[i] != null)
                    {
                        targetMount = existingMounts[i];
                        SQOLOriginalMountPose orig = targetMount.GetComponent<SQOLOriginalMountPose>();
                        // The original pose is captured only the first time; later runs reuse it,
                        // so offsets do not stack, for example origLocalPos y 1 with posY 0.5
                        // gives 1.5 on every respawn.
                        if (orig == null)
                        {
                            orig = targetMount.gameObject.AddComponent<SQOLOriginalMountPose>();
                            orig.Capture(targetMount.transform);
                        }
                        // Torso mounts return to their captured parent, and the config is applied
                        // as an offset to the original position and a rotation after the original
                        // one.
                        if (string.Equals(bone, "Torso", StringComparison.OrdinalIgnoreCase))
                        {
                            if (orig.origParent != null && targetMount.transform.parent != orig.origParent)
                            {
                                targetMount.transform.SetParent(orig.origParent, false);
                            }
                            targetMount.transform.localPosition = orig.origLocalPos + new Vector3(cfg.posX, cfg.posY, cfg.posZ);
                            targetMount.transform.localRotation = orig.origLocalRot * Quaternion.Euler(new Vector3(cfg.rotX, cfg.rotY, cfg.rotZ));
                        }
                        else
                        {
                            // On other bones the mount is reparented, and the config values become
                            // its absolute local pose.
                            targetMount.transform.SetParent(boneTransform, false);
                            targetMount.transform.localPosition = new Vector3(cfg.posX, cfg.posY, cfg.posZ);
                            targetMount.transform.localEulerAngles = new Vector3(cfg.rotX, cfg.rotY, cfg.rotZ);
                        }
                    }
                    else
                    {
                        // The new mount is named by its slot index and parented to the bone.
                        GameObject mountObj = new GameObject("SQOL_MountPos_" + i);
                        mountObj.transform.SetParent(boneTransform, false);
                        targetMount = mountObj.AddComponent<MountPos>();
                        targetMount.transform.localPosition = new Vector3(cfg.posX, cfg.posY, cfg.posZ);
                        targetMount.transform.localEulerAngles = new Vector3(cfg.rotX, cfg.rotY, cfg.rotZ);
                    }

                    // New mounts always take the config settings; reused ones take them unless
                    // preserveNativeMountSettings is set.
                    if (i >= existingMounts.Length || existingMounts[i] == null || !cfg.preserveNativeMountSettings)
                    {
                        // mountType is clamped to 0..2, for example 5 becomes 2.
                        targetMount.mountType = (MountPos.MountType)Mathf.Clamp(cfg.mountType, 0, 2);
                        targetMount.LockedLegs = cfg.lockedLegs;
                        targetMount.killRiderIfVehicleDies = cfg.killWithMain;
                        targetMount.neverLetGo = true;
                        targetMount.EnableCollision = false;
                        targetMount.jointStrength = 35f;
                        targetMount.angularJointStrength = 35f;
                        targetMount.angles = 5f;
                    }

                    // A null explosion list is replaced with an empty array.
                    if (targetMount.explosionsToProtectAgainst == null)
                    {
                        targetMount.explosionsToProtectAgainst = new Explosion[0];
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
