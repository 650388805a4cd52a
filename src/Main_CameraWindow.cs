/*
 * Draws an IMGUI window that lets the user unlock and steer the game camera by hand. The method
 * only reads and writes fields on Main. Sliders set the move, zoom and look speeds, held buttons
 * write direction values into pendingPanInput, pendingLookInput and pendingZoomInput, and the
 * reset button zeroes the stored offsets and raises requestCameraReset. Nothing here moves the
 * camera or clears the pending values, so whatever reads them decides how they are applied and
 * consumed. When the override is off, only a hint label is shown.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CalviLor
{
    public partial class Main : BaseUnityPlugin
    {
        private void DrawCameraWindow(int id)
        {
            GUILayout.Space(5);
            // Tints the toggle green while the override is on. GUI.backgroundColor stays in effect
            // for every later control, which is why it is set back to white right after each
            // tinted control or group.
            GUI.backgroundColor = isCameraOverrideEnabled ? new Color(0.5f, 1f, 0.5f) : Color.white;
            if (GUILayout.Button(isCameraOverrideEnabled ? "🔒 UNLOCK CAMERA: ON" : "🔒 UNLOCK CAMERA: OFF", GUILayout.Height(30)))
            {
                isCameraOverrideEnabled = !isCameraOverrideEnabled;
            }
            GUI.backgroundColor = Color.white;

            if (isCameraOverrideEnabled)
            {
                GUILayout.Space(5);
                GUILayout.BeginHorizontal();
                // The slider ranges bound the speeds: move 1–30, zoom 1–50 and look 5–120. The
                // labels beside them echo the current value, the first two with one decimal and
                // look speed with none.
                GUILayout.Label("MOVE SPEED:", GUILayout.Width(95)); camMoveSpeed = GUILayout.HorizontalSlider(camMoveSpeed, 1f, 30f);
                GUILayout.Label(camMoveSpeed.ToString("F1"), GUILayout.Width(35));
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Label("ZOOM SPEED:", GUILayout.Width(95)); camZoomSpeed = GUILayout.HorizontalSlider(camZoomSpeed, 1f, 50f);
                GUILayout.Label(camZoomSpeed.ToString("F1"), GUILayout.Width(35));
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Label("LOOK SPEED:", GUILayout.Width(95)); camLookSpeed = GUILayout.HorizontalSlider(camLookSpeed, 5f, 120f);
                GUILayout.Label(camLookSpeed.ToString("F0"), GUILayout.Width(35));
                GUILayout.EndHorizontal();

                GUILayout.Space(5);
                GUILayout.Label("PAN CAMERA (MOVE POSITION)", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter });
                
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                GUI.backgroundColor = new Color(0.8f, 0.8f, 1f);
                // RepeatButton keeps returning true while it is held, so the axis is set to 1 or
                // -1 only while it is pressed. A released button leaves the field untouched here.
                if (GUILayout.RepeatButton("▲ UP", GUILayout.Width(70), GUILayout.Height(28))) pendingPanInput.y = 1f;
                GUI.backgroundColor = Color.white;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                GUI.backgroundColor = new Color(0.8f, 0.8f, 1f);
                if (GUILayout.RepeatButton("◀ LEFT", GUILayout.Width(70), GUILayout.Height(28))) pendingPanInput.x = -1f;
                if (GUILayout.RepeatButton("▼ DOWN", GUILayout.Width(70), GUILayout.Height(28))) pendingPanInput.y = -1f;
                if (GUILayout.RepeatButton("RIGHT ▶", GUILayout.Width(70), GUILayout.Height(28))) pendingPanInput.x = 1f;
                GUI.backgroundColor = Color.white;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.Space(5);
                // The label shows the pitch negated, to match LOOK UP writing -1, so a
                // customPitchAngle of -15 reads as 15°.
                GUILayout.Label(string.Format("LOOK / TILT ANGLE ({0:F0}°)", -customPitchAngle), new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter });
                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(0.65f, 0.9f, 1f);
                if (GUILayout.RepeatButton("🔼 LOOK UP", GUILayout.Height(28))) pendingLookInput = -1f;
                GUI.backgroundColor = new Color(1f, 0.85f, 0.55f);
                // This is a plain Button rather than a repeat button, because snapping the pitch
                // back to level needs just one click.
                if (GUILayout.Button("0°", GUILayout.Width(36), GUILayout.Height(28))) customPitchAngle = 0f;
                GUI.backgroundColor = new Color(0.65f, 0.9f, 1f);
                if (GUILayout.RepeatButton("🔽 LOOK DOWN", GUILayout.Height(28))) pendingLookInput = 1f;
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                GUILayout.Space(5);
                GUILayout.Label("ZOOM CAMERA", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter });
                GUILayout.BeginHorizontal();
                GUI.backgroundColor = new Color(0.5f, 1f, 0.5f);
                if (GUILayout.RepeatButton("➕ ZOOM IN", GUILayout.Height(28))) pendingZoomInput = -1f;
                GUI.backgroundColor = new Color(1f, 0.5f, 0.5f);
                if (GUILayout.RepeatButton("➖ ZOOM OUT", GUILayout.Height(28))) pendingZoomInput = 1f;
                GUI.backgroundColor = Color.white;
                GUILayout.EndHorizontal();

                GUILayout.Space(8);
                GUI.backgroundColor = new Color(1f, 0.8f, 0.4f);
                if (GUILayout.Button("🔄 RESET CAMERA", GUILayout.Height(25)))
                {
                    // Clears the three stored adjustments here and leaves the rest of the reset to
                    // the code that checks requestCameraReset.
                    customPanOffset = Vector2.zero;
                    customZoomDelta = 0f;
                    customPitchAngle = 0f;
                    requestCameraReset = true;
                }
                GUI.backgroundColor = Color.white;
            }
            else
            {
                GUILayout.Space(15);
                GUILayout.Label("Turn on 'Unlock Camera'\nto uncap zoom, pan & tilt freely.", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Italic });
            }

            // Called last so the buttons above get the mouse first. The 10000-wide rect covers the
            // full width of a 25-pixel strip at the top of the window, which serves as the drag
            // handle.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }
    }
}
