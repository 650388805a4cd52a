/*
 * Each frame, before and after CameraSpinner.Update runs, this patch either frees the camera from
 * its built-in limits or puts the saved limits back, depending on Main.isCameraOverrideEnabled.
 * The first Prefix call records the original limits. While the override is on, Prefix widens those
 * limits, carries out a one-shot reset request, and uses up the pan and zoom input queued in Main.
 * Postfix then places the rendering camera from the spinner's height, its distance and the
 * accumulated pan offset. All of this state lives in static fields shared with Main.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// Harmony Patch: Redirects native camera constraints, captures restore defaults, and applies custom panning
    /// </summary>
    [HarmonyPatch(typeof(CameraSpinner), "Update")]
    public class Patch_CameraSpinner_Update
    {
        /// <summary>
        /// Reflection handles to private instance fields of CameraSpinner. Any of them is null if
        /// no field has that name, so every use checks for null first.
        /// </summary>
        static FieldInfo yPosField = typeof(CameraSpinner).GetField("yPos", BindingFlags.NonPublic | BindingFlags.Instance);
        static FieldInfo distanceField = typeof(CameraSpinner).GetField("distance", BindingFlags.NonPublic | BindingFlags.Instance);
        static FieldInfo minDistanceField = typeof(CameraSpinner).GetField("minDistance", BindingFlags.NonPublic | BindingFlags.Instance);
        static FieldInfo maxDistanceField = typeof(CameraSpinner).GetField("maxDistance", BindingFlags.NonPublic | BindingFlags.Instance);
        static FieldInfo distanceVelField = typeof(CameraSpinner).GetField("distanceVelocity", BindingFlags.NonPublic | BindingFlags.Instance);
        static FieldInfo upDownVelField = typeof(CameraSpinner).GetField("upDownVelocity", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// These are static, so one snapshot serves the whole process. The first CameraSpinner to
        /// reach Prefix supplies the values that any instance is restored to later.
        /// </summary>
        private static bool savedOrig = false;
        private static float origMaxY;
        private static float origMinY;
        private static float origMinDist;
        private static float origMaxDist;
        private static float origFovFactor;

        static void Prefix(CameraSpinner __instance)
        {
            // The snapshot has to come before the override writes below, or the 999 and 0.05
            // values would be saved as the defaults.
            if (!savedOrig)
            {
                origMaxY = __instance.m_zoomedInMaxY;
                origMinY = __instance.m_zoomedInMinY;
                origFovFactor = __instance.m_zoomFieldOfViewFactor;
                if (minDistanceField != null) origMinDist = (float)minDistanceField.GetValue(__instance);
                if (maxDistanceField != null) origMaxDist = (float)maxDistanceField.GetValue(__instance);
                savedOrig = true;
            }

            if (Main.isCameraOverrideEnabled)
            {
                // These lines replace the zoomed-in vertical bounds with ±999 and set the
                // field-of-view factor to 0. They run every frame while the override is on.
                __instance.m_zoomedInMaxY = 999f;
                __instance.m_zoomedInMinY = -999f;
                __instance.m_zoomFieldOfViewFactor = 0f;

                if (minDistanceField != null) minDistanceField.SetValue(__instance, 0.05f);
                if (maxDistanceField != null) maxDistanceField.SetValue(__instance, 999f);

                // This is a one-shot reset. It sets yPos to 0 and distance to 5.1, zeroes both
                // velocities so no leftover motion carries on, and sets the field of view to 45.
                // The flag is then cleared, so the reset runs only once per request.
                if (Main.requestCameraReset)
                {
                    if (yPosField != null) yPosField.SetValue(__instance, 0f);
                    if (distanceField != null) distanceField.SetValue(__instance, 5.1f);
                    if (distanceVelField != null) distanceVelField.SetValue(__instance, 0f);
                    if (upDownVelField != null) upDownVelField.SetValue(__instance, 0f);
                    if (__instance.renderingCamera != null) __instance.renderingCamera.fieldOfView = 45f;
                    Main.requestCameraReset = false;
                }

                if (Main.pendingPanInput != Vector2.zero)
                {
                    // Queued pan input is scaled by speed and frame time, added to the offset, and
                    // then cleared. For example, input (1, 0) with camMoveSpeed 2 and deltaTime
                    // 0.02 adds 0.04 to x.
                    Main.customPanOffset.x += Main.pendingPanInput.x * Main.camMoveSpeed * Time.deltaTime;
                    Main.customPanOffset.y += Main.pendingPanInput.y * Main.camMoveSpeed * Time.deltaTime;
                    Main.pendingPanInput = Vector2.zero;
                }

                // The 0.001 dead zone skips near-zero input. The distance is clamped to the same
                // 0.05 minimum set above. For example, distance 0.1 with zoom -1, speed 5 and
                // deltaTime 0.02 gives 0, which is clamped to 0.05. If distanceField is null, the
                // input is never cleared.
                if (Mathf.Abs(Main.pendingZoomInput) > 0.001f && distanceField != null)
                {
                    float currentDist = (float)distanceField.GetValue(__instance);
                    currentDist = Mathf.Max(0.05f, currentDist + (Main.pendingZoomInput * Main.camZoomSpeed * Time.deltaTime));
                    distanceField.SetValue(__instance, currentDist);
                    Main.pendingZoomInput = 0f;
                }
            }
            else
            {
                // Because the snapshot above runs first, this check always passes here. The
                // original limits are written back on every frame while the override is off.
                if (savedOrig)
                {
                    __instance.m_zoomedInMaxY = origMaxY;
                    __instance.m_zoomedInMinY = origMinY;
                    __instance.m_zoomFieldOfViewFactor = origFovFactor;
                    if (minDistanceField != null) minDistanceField.SetValue(__instance, origMinDist);
                    if (maxDistanceField != null) maxDistanceField.SetValue(__instance, origMaxDist);
                }
            }
        }

        static void Postfix(CameraSpinner __instance)
        {
            // This runs after Update, so the position set here replaces the one Update produced
            // for this frame.
            if (Main.isCameraOverrideEnabled && __instance.renderingCamera != null && yPosField != null && distanceField != null)
            {
                float currentY = (float)yPosField.GetValue(__instance);
                float currentDist = (float)distanceField.GetValue(__instance);

                // The camera sits at x equal to the pan offset, at height yPos plus the vertical
                // pan, and distance units along local negative Z.
                __instance.renderingCamera.transform.localPosition = new Vector3(
                    Main.customPanOffset.x,
                    currentY + Main.customPanOffset.y,
                    -currentDist
                );
            }
        }
    }
}
