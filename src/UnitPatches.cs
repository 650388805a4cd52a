/*
 * Harmony patches that keep custom units consistent across saving, loading, editing and spawning,
 * and that drive a free camera. On save and load, the equip flag, position offset and scale of
 * each prop are copied between the live and serialized blueprints. Saving also stores pending
 * alias slots under the unit's identity and writes the first active rider into the save. The
 * camera patch runs around CameraSpinner.Update: the prefix lifts limits and consumes pan, pitch,
 * zoom and reset requests left in Main's static fields, and the postfix overwrites the camera's
 * local position and rotation. The editor patches swap in a custom base prefab during RespawnUnit,
 * refresh previews afterwards and reset state when a unit is cleared, and InitializeUnit places
 * rider MountPos objects from the record on top of SQOLUnitModeManager.spawningRecordStack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.UI;

namespace CalviLor
{
    // ==========================================
    // SERIALIZED BLUEPRINT PARITY PATCHES
    // ==========================================
    // When the game saves a unit (UnitBlueprint.SerializedUnit), the prop
    // transform fields on the UnitBlueprint instance are copied onto the
    // serialized output so the saved .unit matches the live blueprint.
    // Pending alias slots are saved with the unit's identity, and the first
    // active rider is stamped onto the serialized blueprint.
    [HarmonyPatch(typeof(UnitBlueprint), "SerializedUnit")]
    public class Patch_UnitBlueprint_SerializedUnit
    {
        /// <summary>
        /// Runs after the game has built the serialized blueprint, so the values it copies
        /// overwrite whatever the game wrote for those props.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(UnitBlueprint __instance, ref SerializedUnitBlueprint __result)
        {
            try
            {
                if (__result == null || __instance == null || __result.m_propData == null || __instance.m_propData == null) return;

                // Only indices present in both arrays are copied: with 3 live props and 2
                // serialized entries, indices 0 and 1 are copied and the third live prop is
                // ignored.
                for (int i = 0; i < __result.m_propData.Length && i < __instance.m_propData.Length; i++)
                {
                    __result.m_propData[i].m_equip = __instance.m_propData[i].m_equip;
                    __result.m_propData[i].m_positionOffset = __instance.m_propData[i].m_positionOffset;
                    __result.m_propData[i].m_scale = __instance.m_propData[i].m_scale;
                }

                // Alias slots are one-shot: they are stored with this save and then set to null at
                // the end of this block, so a later save without new slots writes no alias record.
                if (Main.pendingBlueprintAliasSlots != null)
                {
                    // Identity comes from the live blueprint first; the serialized blueprint is
                    // read by reflection only for the parts that came back empty.
                    Main.ExtractUnitBlueprintIdentity(__instance, out string idString, out string nameStr);

                    if (string.IsNullOrEmpty(idString))
                    {
                        // Each reflection step uses null-conditional access, so a missing m_id or
                        // m_GUID field leaves idString empty instead of throwing.
                        FieldInfo idField = __result.GetType().GetField("m_id", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        object idObj = idField?.GetValue(__result);
                        if (idObj != null)
                        {
                            FieldInfo guidField = idObj.GetType().GetField("m_GUID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            object guidObj = guidField?.GetValue(idObj);
                            if (guidObj != null) idString = guidObj.ToString();
                        }
                    }
                    if (string.IsNullOrEmpty(nameStr))
                    {
                        FieldInfo nameField = __result.GetType().GetField("m_name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        // The name falls back to an empty string when the field is missing or
                        // doesn't hold a string.
                        nameStr = (nameField?.GetValue(__result) as string) ?? "";
                    }

                    if (idString == "00000000-0000-0000-0000-000000000000") idString = "";

                    SQOLUnitAliasManager.SaveUnitRecord(idString, nameStr, Main.pendingBlueprintAliasSlots);
                    Main.pendingBlueprintAliasSlots = null;
                }

                // Rider stamping is skipped while isSuppressingSaveHook is set, and only riders[0]
                // is written; any further riders are not stored in the serialized blueprint.
                if (!SQOLUnitModeManager.isSuppressingSaveHook &&
                    SQOLUnitModeManager.activeUseSqolRiders &&
                    SQOLUnitModeManager.activeRiders.Count > 0)
                {
                    RiderSlotConfig activeRider = SQOLUnitModeManager.activeRiders[0];
                    if (activeRider != null)
                    {
                        // The rider is written only if it resolves to a blueprint with an entity,
                        // a non-default GUID and a GUID different from the unit being saved, so a
                        // unit is never saved as its own rider.
                        UnitBlueprint managedRider = SQOLUnitModeManager.ResolveUnitBlueprint(activeRider.riderGuid, activeRider.riderName, true);
                        if (managedRider != null && managedRider.Entity != null &&
                            managedRider.Entity.GUID != default(DatabaseID) &&
                            managedRider.Entity.GUID != __instance.Entity.GUID)
                        {
                            FieldInfo hasRiderField = __result.GetType().GetField("m_hasRider", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            FieldInfo riderField = __result.GetType().GetField("m_rider", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            // m_hasRider and m_rider are found by name, and each value is set only
                            // when its field exists.
                            hasRiderField?.SetValue(__result, true);
                            riderField?.SetValue(__result, managedRider.Entity.GUID);
                        }
                    }
                }

            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Mirror of the save patch: after loading, the same three prop fields are copied from the
    /// serialized data onto the rebuilt blueprint, so a save and load round trip keeps the edited
    /// props.
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), "DeserializedUnit")]
    public class Patch_UnitBlueprint_DeserializedUnit
    {
        [HarmonyPostfix]
        private static void Postfix(SerializedUnitBlueprint data, ref UnitBlueprint __result)
        {
            try
            {
                if (__result == null || data == null) return;

                if (__result.m_propData != null && data.m_propData != null)
                {
                    // Same rule as on save: only indices that exist in both arrays are copied.
                    for (int i = 0; i < __result.m_propData.Length && i < data.m_propData.Length; i++)
                    {
                        __result.m_propData[i].m_equip = data.m_propData[i].m_equip;
                        __result.m_propData[i].m_positionOffset = data.m_propData[i].m_positionOffset;
                        __result.m_propData[i].m_scale = data.m_propData[i].m_scale;
                    }
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The prefix changes CameraSpinner's limits and private fields before its own Update, and the
    /// postfix overrides the camera transform after it, so the game's positioning is replaced each
    /// frame while the override is on.
    /// </summary>
    [HarmonyPatch(typeof(CameraSpinner), "Update")]
    public class Patch_CameraSpinner_Update
    {
        /// <summary>
        /// These static fields hold the vanilla limits from the first CameraSpinner that updates,
        /// and they are reused to restore any instance when the override is turned off.
        /// </summary>
        private static float origMaxY;
        private static float origMinY;
        private static float origMinDist;
        private static float origMaxDist;
        private static float origFovFactor;
        
        // Track whether we have saved the vanilla camera state yet (restores on disable)
        private static bool savedOrig = false;

        private static Vector3 origCamLocalEuler = Vector3.zero;
        private static bool savedCamEuler = false;

        // Caches for private CameraSpinner runtime fields
        private static FieldInfo yPosField = typeof(CameraSpinner).GetField("yPos", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Private field handles are looked up once when the class is initialized; a name that
        /// isn't found gives null, and every use checks for null first.
        /// </summary>
        private static FieldInfo distanceField = typeof(CameraSpinner).GetField("distance", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo minDistanceField = typeof(CameraSpinner).GetField("minDistance", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo maxDistanceField = typeof(CameraSpinner).GetField("maxDistance", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo distanceVelField = typeof(CameraSpinner).GetField("distanceVelocity", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo upDownVelField = typeof(CameraSpinner).GetField("upDownVelocity", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Always lets the original Update run; it only adjusts state beforehand.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(CameraSpinner __instance)
        {
            // Save vanilla CameraSpinner limits initially so we can restore them when disabled
            if (!savedOrig)
            {
                // Captured before any override is applied, because the override below overwrites
                // these same fields every frame.
                origMaxY = __instance.m_zoomedInMaxY;
                origMinY = __instance.m_zoomedInMinY;
                origFovFactor = __instance.m_zoomFieldOfViewFactor;
                
                if (minDistanceField != null) origMinDist = (float)minDistanceField.GetValue(__instance);
                if (maxDistanceField != null) origMaxDist = (float)maxDistanceField.GetValue(__instance);
                
                savedOrig = true;
            }

            // Save the default camera local euler angles for free pitch (up/down turn) animation
            if (!savedCamEuler && __instance.renderingCamera != null)
            {
                // The base rotation is captured only once renderingCamera exists; the reset and
                // pitch code use it only when savedCamEuler is set.
                origCamLocalEuler = __instance.renderingCamera.transform.localEulerAngles;
                savedCamEuler = true;
            }

            if (Main.isCameraOverrideEnabled)
            {
                // Lift the camera limits
                __instance.m_zoomedInMaxY = 999f;
                __instance.m_zoomedInMinY = -999f;
                // Sets the zoom field-of-view factor to zero whenever the override is on; the
                // original value is restored in the else branch.
                __instance.m_zoomFieldOfViewFactor = 0f;
                
                // The 0.05 minimum matches the floor used by manual zoom below, so the manual zoom
                // distance never goes under this minimum.
                if (minDistanceField != null) minDistanceField.SetValue(__instance, 0.05f);
                if (maxDistanceField != null) maxDistanceField.SetValue(__instance, 999f);

                // Apply a reset request by directly resetting game's Camera variables to defaults
                if (Main.requestCameraReset)
                {
                    // A reset sets the vertical offset to 0 and the distance to 5.1, and zeroes
                    // both velocities so that leftover momentum does not move the camera away
                    // again on the next frame.
                    if (yPosField != null) yPosField.SetValue(__instance, 0f);
                    if (distanceField != null) distanceField.SetValue(__instance, 5.1f);
                    if (distanceVelField != null) distanceVelField.SetValue(__instance, 0f);
                    if (upDownVelField != null) upDownVelField.SetValue(__instance, 0f);
                    
                    if (__instance.renderingCamera != null)
                    {
                        __instance.renderingCamera.fieldOfView = 45f; // Default field of view
                        if (savedCamEuler) __instance.renderingCamera.transform.localEulerAngles = origCamLocalEuler;
                    }

                    // The reset is handled once: pitch returns to zero and the request flag is
                    // cleared.
                    Main.customPitchAngle = 0f;
                    Main.requestCameraReset = false;
                }

                // Apply smooth panning inputs to custom offsets BEFORE CameraSpinner executes
                if (Main.pendingPanInput != Vector2.zero)
                {
                    // The pan offset grows by input × speed × deltaTime: with x input 1,
                    // camMoveSpeed 2 and a 0.016 s frame, it moves 0.032 this frame. The input is
                    // then cleared, so it has to be set again every frame for panning to continue.
                    Main.customPanOffset.x += Main.pendingPanInput.x * Main.camMoveSpeed * Time.deltaTime;
                    Main.customPanOffset.y += Main.pendingPanInput.y * Main.camMoveSpeed * Time.deltaTime;
                    Main.pendingPanInput = Vector2.zero;
                }

                // Apply pitch input
                if (Mathf.Abs(Main.pendingLookInput) > 0.001f)
                {
                    // Example: input 1, camLookSpeed 90 and a 0.02 s frame give a 1.8° step;
                    // starting from 88° the clamp stops the angle at 89°, so the camera never
                    // pitches past vertical.
                    float pitchStep = Main.pendingLookInput * Main.camLookSpeed * Time.deltaTime;
                    Main.customPitchAngle = Mathf.Clamp(Main.customPitchAngle + pitchStep, -89f, 89f);
                    Main.pendingLookInput = 0f;
                }

                // Apply manual zoom distance to the game's CameraSpinner 'distance' field BEFORE CameraSpinner executes
                if (Mathf.Abs(Main.pendingZoomInput) > 0.001f && distanceField != null)
                {
                    // The zoom changes the spinner's own distance field: a distance of 5.1 with
                    // input −1, camZoomSpeed 10 and a 0.02 s frame becomes 4.9, and the result
                    // never drops below 0.05.
                    float currentDist = (float)distanceField.GetValue(__instance);
                    float zoomStep = Main.pendingZoomInput * Main.camZoomSpeed * Time.deltaTime;
                    float newDist = Mathf.Max(0.05f, currentDist + zoomStep);
                    distanceField.SetValue(__instance, newDist);
                    Main.pendingZoomInput = 0f;
                }
            }
            else
            {
                // If mod is disabled but we have original values, restore the original CameraSpinner settings
                if (savedOrig)
                {
                    // When the override is off, the vanilla limits are written back every frame;
                    // this happens only if they were captured first.
                    __instance.m_zoomedInMaxY = origMaxY;
                    __instance.m_zoomedInMinY = origMinY;
                    __instance.m_zoomFieldOfViewFactor = origFovFactor;

                    if (minDistanceField != null) minDistanceField.SetValue(__instance, origMinDist);
                    if (maxDistanceField != null) maxDistanceField.SetValue(__instance, origMaxDist);

                    // Restore camera euler angles so game camera stays normal when disabled
                    if (savedCamEuler && __instance.renderingCamera != null)
                    {
                        // Rotation is restored only while a custom pitch is still set, and the
                        // pitch is then zeroed, so the camera's rotation is reset once and the
                        // game controls it again on later frames.
                        if (Mathf.Abs(Main.customPitchAngle) > 0.001f)
                        {
                            __instance.renderingCamera.transform.localEulerAngles = origCamLocalEuler;
                            Main.customPitchAngle = 0f;
                        }
                    }
                }
            }
        }

        [HarmonyPostfix]
        private static void Postfix(CameraSpinner __instance)
        {
            // Needs both private fields, because the camera position is built from the spinner's
            // own y offset and distance once its Update has run.
            if (Main.isCameraOverrideEnabled && __instance.renderingCamera != null && yPosField != null && distanceField != null)
            {
                // Set the camera local position directly from the game's Y offset and zoom distance plus our pan offsets
                float currentYPos = (float)yPosField.GetValue(__instance);
                float currentDistance = (float)distanceField.GetValue(__instance);
                
                // Position the camera at (panX, yPos + panY, -distance) and apply pitch rotation separately
                Vector3 physicalPos = new Vector3(Main.customPanOffset.x, currentYPos + Main.customPanOffset.y, -currentDistance);
                __instance.renderingCamera.transform.localPosition = physicalPos;
                
                // Apply free custom pitch animation (Turn Up / Turn Down) around local pitch axis!
                if (savedCamEuler)
                {
                    float pitch = Main.customPitchAngle;
                    // The rotation is rebuilt from the saved base angles plus the pitch rather
                    // than added to the current rotation, so the pitch is absolute and does not
                    // build up over frames.
                    __instance.renderingCamera.transform.localRotation = Quaternion.Euler(origCamLocalEuler.x + pitch, origCamLocalEuler.y, origCamLocalEuler.z);
                }
            }
        }
    }

    // ==========================================
    // EDITOR RESPAWN PATCHES
    // ==========================================
    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorManager), "RespawnUnit")]
    public class Patch_UnitEditorManager_RespawnUnit
    {
        /// <summary>
        /// Reads the editor's private index of the current unit base, which chooses the UnitBases
        /// entry whose prefab is swapped.
        /// </summary>
        private static readonly FieldInfo curBaseField = typeof(Landfall.TABS.UnitEditor.UnitEditorManager).GetField("currentUnitBase", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Cleans up leftover editor units, then replaces the current base prefab with the custom
        /// one for the duration of RespawnUnit. The original prefab is kept in __state, which
        /// Harmony passes to the postfix so it can be put back. Always returns true, so the
        /// original RespawnUnit always runs.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(Landfall.TABS.UnitEditor.UnitEditorManager __instance, out GameObject __state)
        {
            __state = null;
            try
            {
                SQOLUnitModeManager.CleanupLeftoverEditorUnits(__instance);
                Patch_UnitEditorManager_Start.CaptureAndRestoreDefaultBases(__instance);
                if (__instance != null && SQOLUnitModeManager.customUnitBasePrefab != null && __instance.UnitBases != null && curBaseField != null)
                {
                    int currentIndex = (int)curBaseField.GetValue(__instance);
                    // The index is range-checked and the entry's blueprint is null-checked, so an
                    // out-of-range index leaves the prefab untouched and __state null.
                    if (currentIndex >= 0 && currentIndex < __instance.UnitBases.Length && __instance.UnitBases[currentIndex]?.UnitBaseBlueprint != null)
                    {
                        __state = __instance.UnitBases[currentIndex].UnitBaseBlueprint.UnitBase;
                        __instance.UnitBases[currentIndex].UnitBaseBlueprint.UnitBase = SQOLUnitModeManager.customUnitBasePrefab;
                    }
                }
            }
            catch (Exception) { }

            return true;
        }

        [HarmonyPostfix]
        static void Postfix(Landfall.TABS.UnitEditor.UnitEditorManager __instance, GameObject __state)
        {
            try
            {
                // The prefab is restored only when the prefix actually swapped it, which is the
                // case when __state is non-null.
                if (__state != null && __instance != null && __instance.UnitBases != null && curBaseField != null)
                {
                    int currentIndex = (int)curBaseField.GetValue(__instance);
                    if (currentIndex >= 0 && currentIndex < __instance.UnitBases.Length && __instance.UnitBases[currentIndex]?.UnitBaseBlueprint != null)
                    {
                        __instance.UnitBases[currentIndex].UnitBaseBlueprint.UnitBase = __state;
                    }
                }
                Patch_UnitEditorManager_Start.CaptureAndRestoreDefaultBases(__instance);
                // Spawned units are recorded after the base prefab is restored, and preview work
                // runs only when unit mode has been edited or has active changes.
                SQOLUnitModeManager.RecordEditorSpawnedUnits(__instance);
                if (__instance != null && (SQOLUnitModeManager.isUnitModeEdited || SQOLUnitModeManager.HasAnyActiveUnitModeChanges()))
                {
                    SQOLUnitModeManager.ApplyUCMainUnitPosPreview(__instance);

                    // Rider previews are rebuilt when riders are active and cleared otherwise, so
                    // previews from an earlier rider setup do not remain after a respawn.
                    if (SQOLUnitModeManager.activeUseSqolRiders && SQOLUnitModeManager.activeRiders.Count > 0)
                    {
                        SQOLUnitModeManager.RefreshUCRiderPreviews(__instance);
                    }
                    else
                    {
                        SQOLUnitModeManager.ClearUCRiderPreviews();
                    }
                    // Pose and weapon previews are applied after the position and rider previews.
                    SQOLUnitModeManager.ApplyUCPosePreview(__instance);
                    SQOLUnitModeManager.ApplyUCWeaponPreview(__instance);
                }
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorManager), "RespawnWeapons")]
    public class Patch_UnitEditorManager_RespawnWeapons
    {
        /// <summary>
        /// A respawn of weapons alone reapplies only the weapon preview, under the same condition
        /// used after RespawnUnit.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Landfall.TABS.UnitEditor.UnitEditorManager __instance)
        {
            try
            {
                if (__instance != null && (SQOLUnitModeManager.isUnitModeEdited || SQOLUnitModeManager.HasAnyActiveUnitModeChanges()))
                {
                    SQOLUnitModeManager.ApplyUCWeaponPreview(__instance);
                }
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.UnitEditor.UnitEditorManager), "ClearUnit")]
    public class Patch_UnitEditorManager_ClearUnit
    {
        /// <summary>
        /// Props and highlights are reset before the game clears the unit, while the unit is still
        /// present.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(Landfall.TABS.UnitEditor.UnitEditorManager __instance)
        {
            SQOLPropCleanupHelper.ResetAllEditorPropsAndHighlights(__instance);
        }

        [HarmonyPostfix]
        static void Postfix(Landfall.TABS.UnitEditor.UnitEditorManager __instance)
        {
            try
            {
                // Active unit-mode state is reset first, so the Sync calls below read the cleared
                // state.
                SQOLUnitModeManager.ResetActiveState();
                
                if (Main.Instance != null)
                {
                    // Clear prop lists to prevent stale propNames when the unit changes
                    Main.Instance.customPropNames.Clear();
                    Main.Instance.customPropBones.Clear();
                    Main.Instance.customPropAnims.Clear();

                    // Clear custom animation groups to avoid keeping unit-specific animations when swapping units
                    Main.Instance.editorAnimGroups.Clear();
                    // Both indices go back to 0 because the animation group list they point into
                    // has just been emptied.
                    Main.Instance.selectedAnimGroupIdx = 0;
                    Main.Instance.selectedAnimFrameIdx = 0;

                    // Refresh the selected rider fields
                    Main.Instance.SyncSelectedRiderFields();
                    
                    // Refresh the unit position fields
                    Main.Instance.SyncUnitPosFields();

                    // Refresh selected bone fields
                    Main.Instance.SyncSelectedBoneFields();
                }
            }
            catch (Exception) { }
        }
    }

    // ==========================================
    // MOUNTED RIDER PATCHES
    // ==========================================
    [HarmonyPatch(typeof(Landfall.TABS.Unit), "InitializeUnit")]
    public class Patch_Unit_InitializeUnit
    {
        /// <summary>
        /// Acts only when a unit is spawned with a record on top of spawningRecordStack; Peek
        /// leaves the record on the stack.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Landfall.TABS.Unit __instance)
        {
            try
            {
                if (__instance == null) return;

                // We only apply if there is an active mounted setup in the spawning record stack!
                if (SQOLUnitModeManager.spawningRecordStack.Count == 0) return;

                UnitModeRecord activeRecord = SQOLUnitModeManager.spawningRecordStack.Peek();
                if (activeRecord == null || !activeRecord.useSqolRiders || activeRecord.riders == null || activeRecord.riders.Count == 0) return;

                // Riders in free-walk or weld-attach mode are left out; only the remaining riders
                // get a MountPos.
                List<RiderSlotConfig> validRiders = new List<RiderSlotConfig>();
                for (int i = 0; i < activeRecord.riders.Count; i++)
                {
                    if (activeRecord.riders[i] != null && !activeRecord.riders[i].freeWalkMode && !activeRecord.riders[i].weldAttachMode)
                    {
                        validRiders.Add(activeRecord.riders[i]);
                    }
                }
                if (validRiders.Count == 0) return;

                // Includes inactive children. Existing mounts are paired with valid riders by
                // index: with 2 mounts and 3 riders, riders 0 and 1 reuse mounts and rider 2 gets
                // a new object named SQOL_MountPos_2.
                MountPos[] existingMounts = __instance.gameObject.GetComponentsInChildren<MountPos>(true);
                int count = validRiders.Count;
                
                for (int i = 0; i < count; i++)
                {
                    RiderSlotConfig riderConfig = validRiders[i];
                    // An empty attachBone means "Torso", and a bone that isn't found falls back to
                    // the unit's root transform.
                    string boneName = string.IsNullOrEmpty(riderConfig.attachBone) ? "Torso" : riderConfig.attachBone;
                    
                    Transform targetBone = SQOLUnitModeManager.GetBoneTransformOnUnit(__instance.gameObject, boneName);
                    if (targetBone == null)
                    {
                        targetBone = __instance.transform;
                    }

                    MountPos mountPos = null;
                    if (i < existingMounts.Length && existingMounts[i] != null)
                    {
                        mountPos = existingMounts[i];

                        // The native pose is captured the first time a mount is reused, before
                        // anything moves it, so later offsets are measured from the game's own
                        // placement.
                        SQOLOriginalMountPose pose = mountPos.GetComponent<SQOLOriginalMountPose>();
                        if (pose == null)
                        {
                            pose = mountPos.gameObject.AddComponent<SQOLOriginalMountPose>();
                            pose.Capture(mountPos.transform);
                        }

                        // For Torso, the offsets are added to the native pose: an original local
                        // position of (0, 1, 0) with posY 0.2 gives (0, 1.2, 0), and the rotation
                        // is composed after the original one.
                        if (string.Equals(boneName, "Torso", StringComparison.OrdinalIgnoreCase))
                        {
                            // Keep MountPos under its original parent and offset it from its original pose.
                            if (pose.origParent != null && mountPos.transform.parent != pose.origParent)
                            {
                                mountPos.transform.SetParent(pose.origParent, false);
                            }
                            mountPos.transform.localPosition = pose.origLocalPos + new Vector3(riderConfig.posX, riderConfig.posY, riderConfig.posZ);
                            mountPos.transform.localRotation = pose.origLocalRot * Quaternion.Euler(new Vector3(riderConfig.rotX, riderConfig.rotY, riderConfig.rotZ));
                        }
                        else
                        {
                            // For any other bone, the mount is reparented and the rider's values
                            // become its absolute local position and rotation.
                            mountPos.transform.SetParent(targetBone, false);
                            mountPos.transform.localPosition = new Vector3(riderConfig.posX, riderConfig.posY, riderConfig.posZ);
                            mountPos.transform.localRotation = Quaternion.Euler(new Vector3(riderConfig.rotX, riderConfig.rotY, riderConfig.rotZ));
                        }
                    }
                    else
                    {
                        // A mount created here has no native pose, so the rider's values are used
                        // directly under the target bone.
                        GameObject mountGo = new GameObject("SQOL_MountPos_" + i);
                        mountGo.transform.SetParent(targetBone, false);
                        mountPos = mountGo.AddComponent<MountPos>();
                        mountPos.transform.localPosition = new Vector3(riderConfig.posX, riderConfig.posY, riderConfig.posZ);
                        mountPos.transform.localEulerAngles = new Vector3(riderConfig.rotX, riderConfig.rotY, riderConfig.rotZ);
                    }

                    // New mounts always get these settings; reused mounts get them only when
                    // preserveNativeMountSettings is false. mountType is clamped to 0–2, so a
                    // stored 5 becomes 2.
                    if (i >= existingMounts.Length || existingMounts[i] == null || !riderConfig.preserveNativeMountSettings)
                    {
                        mountPos.mountType = (MountPos.MountType)Mathf.Clamp(riderConfig.mountType, 0, 2);
                        mountPos.LockedLegs = riderConfig.lockedLegs;
                        mountPos.killRiderIfVehicleDies = riderConfig.killWithMain;
                        mountPos.neverLetGo = true;
                        mountPos.EnableCollision = false;
                        mountPos.jointStrength = 35f;
                        mountPos.angularJointStrength = 35f;
                        mountPos.angles = 5f;
                    }

                    // A null explosion list is replaced with an empty array, while an existing
                    // list is left as it is.
                    if (mountPos.explosionsToProtectAgainst == null)
                    {
                        mountPos.explosionsToProtectAgainst = new Explosion[0];
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
