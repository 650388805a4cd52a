/*
 * Harmony prefix and postfix around CameraSpinner.Update that let a free camera mode replace the
 * spinner's own limits and camera placement. The prefix stores the spinner's original limits once
 * and the camera's local angles once. When Main.isCameraOverrideEnabled is set, it widens those
 * limits, handles a one-shot reset request, and consumes the pan, look and zoom input queued on
 * Main, scaled by Time.deltaTime. When the override is off, it puts the stored limits back
 * instead. The postfix runs after Update and overwrites the camera's local position and rotation
 * from the private yPos and distance plus Main's pan offset and pitch.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CalviLor
{
    [HarmonyPatch(typeof(CameraSpinner), "Update")]
    public class Patch_CameraSpinner_Update
    {
        /// <summary>
        /// Static snapshot of the first CameraSpinner's limits, shared by every instance that
        /// passes through this patch.
        /// </summary>
        private static float origMaxY;
        private static float origMinY;
        private static float origMinDist;
        private static float origMaxDist;
        private static float origFovFactor;

        /// <summary>
        /// Reflection handles to private CameraSpinner fields; any of them may be null if lookup
        /// fails, so each use is guarded by a null check.
        /// </summary>
        private static FieldInfo yPosField = typeof(CameraSpinner).GetField("yPos", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo distanceField = typeof(CameraSpinner).GetField("distance", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo minDistanceField = typeof(CameraSpinner).GetField("minDistance", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo maxDistanceField = typeof(CameraSpinner).GetField("maxDistance", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo distanceVelField = typeof(CameraSpinner).GetField("distanceVelocity", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo upDownVelField = typeof(CameraSpinner).GetField("upDownVelocity", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Set once and never cleared, so the first snapshot is the one restored from then on.
        /// </summary>
        private static bool savedOrig = false;
        /// <summary>
        /// Captured on the first frame that has a renderingCamera; it is the base that pitch is
        /// added to and what a reset or disable restores.
        /// </summary>
        private static Vector3 origCamLocalEuler = Vector3.zero;
        private static bool savedCamEuler = false;

        private static void Prefix(CameraSpinner __instance)
        {
            if (!savedOrig)
            {
                origMaxY = __instance.m_zoomedInMaxY;
                origMinY = __instance.m_zoomedInMinY;
                origFovFactor = __instance.m_zoomFieldOfViewFactor;
                if (minDistanceField != null) origMinDist = (float)minDistanceField.GetValue(__instance);
                if (maxDistanceField != null) origMaxDist = (float)maxDistanceField.GetValue(__instance);
                savedOrig = true;
            }

            if (!savedCamEuler && __instance.renderingCamera != null)
            {
                origCamLocalEuler = __instance.renderingCamera.transform.localEulerAngles;
                savedCamEuler = true;
            }

            if (Main.isCameraOverrideEnabled)
            {
                // While the override is on, these widened limits and the zero zoom FOV factor are
                // what the game's Update runs with this frame.
                __instance.m_zoomedInMaxY = 999f;
                __instance.m_zoomedInMinY = -999f;
                __instance.m_zoomFieldOfViewFactor = 0f;
                if (minDistanceField != null) minDistanceField.SetValue(__instance, 0.05f);
                if (maxDistanceField != null) maxDistanceField.SetValue(__instance, 999f);

                // One-shot reset: yPos 0, distance 5.1, both velocities 0, FOV 45, original angles
                // and zero pitch, then the flag is cleared so it happens only once.
                if (Main.requestCameraReset)
                {
                    if (yPosField != null) yPosField.SetValue(__instance, 0f);
                    if (distanceField != null) distanceField.SetValue(__instance, 5.1f);
                    if (distanceVelField != null) distanceVelField.SetValue(__instance, 0f);
                    if (upDownVelField != null) upDownVelField.SetValue(__instance, 0f);
                    if (__instance.renderingCamera != null)
                    {
                        __instance.renderingCamera.fieldOfView = 45f;
                        if (savedCamEuler) __instance.renderingCamera.transform.localEulerAngles = origCamLocalEuler;
                    }
                    Main.customPitchAngle = 0f;
                    Main.requestCameraReset = false;
                }

                if (Main.pendingPanInput != Vector2.zero)
                {
                    // Pan accumulates over frames, for example input x 1 with camMoveSpeed 2 at
                    // deltaTime 0.02 adds 0.04; the input is zeroed so each queued value is
                    // applied once.
                    Main.customPanOffset.x += Main.pendingPanInput.x * Main.camMoveSpeed * Time.deltaTime;
                    Main.customPanOffset.y += Main.pendingPanInput.y * Main.camMoveSpeed * Time.deltaTime;
                    Main.pendingPanInput = Vector2.zero;
                }

                if (Mathf.Abs(Main.pendingLookInput) > 0.001f)
                {
                    // Pitch stays within ±89 degrees, for example 88 plus a step of 5 becomes 89.
                    Main.customPitchAngle = Mathf.Clamp(Main.customPitchAngle + (Main.pendingLookInput * Main.camLookSpeed * Time.deltaTime), -89f, 89f);
                    Main.pendingLookInput = 0f;
                }

                // Values within 0.001 of zero count as no input; zoom needs the distance field to
                // be present.
                if (Mathf.Abs(Main.pendingZoomInput) > 0.001f && distanceField != null)
                {
                    float currDist = (float)distanceField.GetValue(__instance);
                    // Floored at 0.05, matching the minDistance set above, for example 0.1 plus a
                    // step of -0.2 gives 0.05, not -0.1.
                    currDist = Mathf.Max(0.05f, currDist + (Main.pendingZoomInput * Main.camZoomSpeed * Time.deltaTime));
                    distanceField.SetValue(__instance, currDist);
                    Main.pendingZoomInput = 0f;
                }
            }
            else if (savedOrig)
            {
                // Override off: the stored limits are written back every frame.
                __instance.m_zoomedInMaxY = origMaxY;
                __instance.m_zoomedInMinY = origMinY;
                __instance.m_zoomFieldOfViewFactor = origFovFactor;
                if (minDistanceField != null) minDistanceField.SetValue(__instance, origMinDist);
                if (maxDistanceField != null) maxDistanceField.SetValue(__instance, origMaxDist);

                // Angles are restored only while a pitch is still applied, and pitch is zeroed
                // here, so this runs once per disable rather than every frame.
                if (savedCamEuler && __instance.renderingCamera != null && Mathf.Abs(Main.customPitchAngle) > 0.001f)
                {
                    __instance.renderingCamera.transform.localEulerAngles = origCamLocalEuler;
                    Main.customPitchAngle = 0f;
                }
            }
        }

        private static void Postfix(CameraSpinner __instance)
        {
            // Runs after Update, so these writes replace whatever placement Update gave the camera
            // this frame.
            if (Main.isCameraOverrideEnabled && __instance.renderingCamera != null && yPosField != null && distanceField != null)
            {
                float yP = (float)yPosField.GetValue(__instance);
                float dist = (float)distanceField.GetValue(__instance);
                // The camera sits distance units back along local -z, raised by yPos plus the
                // vertical pan offset, and shifted sideways by the horizontal pan offset.
                __instance.renderingCamera.transform.localPosition = new Vector3(Main.customPanOffset.x, yP + Main.customPanOffset.y, -dist);

                if (savedCamEuler)
                {
                    // Only the x angle takes the pitch; y and z stay at their captured values.
                    __instance.renderingCamera.transform.localRotation = Quaternion.Euler(origCamLocalEuler.x + Main.customPitchAngle, origCamLocalEuler.y, origCamLocalEuler.z);
                }
            }
        }
    }
}
