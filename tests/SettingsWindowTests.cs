/*
 * Tests the Camera Tools and UI Theme Settings windows, and the step presets edited in Unit Mode.
 * Every test opens a window through the QoL Hub, and some reuse one session's PluginPath for a
 * second Session to check what was written under ZalnelorQoLSaves. Camera moves are checked
 * against one host frame of 1/60 s, and themes are read back through the host's "look" text.
 */
using System.IO;
using Host;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using Xunit;

namespace CalviLor.Tests
{
    public class SettingsWindowTests
    {
        // One frame of the host (60 a second): a held camera button moves the camera by speed × this.
        private const float Frame = 1f / 60f;

        /// <summary>
        /// The camera that CameraSpinner renders with; the tests read its local transform.
        /// </summary>
        private static Transform EditorCamera() => Object.FindObjectOfType<CameraSpinner>().renderingCamera.transform;

        /// <summary>
        /// Every saved file is kept under ZalnelorQoLSaves inside the session's plug-in path.
        /// </summary>
        private static string Saves(Session s, string file) => Path.Combine(s.PluginPath, "ZalnelorQoLSaves", file);

        /// <summary>
        /// Passing a previous session's PluginPath starts the game again over the same saved files.
        /// </summary>
        private static Session Open(string window, string pluginPath = null)
        {
            Session s = new Session(pluginPath);
            s.Run("click | OPEN");
            s.Run("click QoL Hub | " + window);
            return s;
        }

        private static void WriteThemeImage(Session s, string name, int width, int height)
        {
            // Writes a blank PNG of the given size into the Themes folder. The size is the only
            // thing the test reads back, as "image WxH".
            File.WriteAllBytes(Path.Combine(Saves(s, "Themes"), name), new Texture2D(width, height).EncodeToPNG());
        }

        /// <summary>
        /// Each button is clicked for a single frame while the camera is unlocked. RESET CAMERA
        /// must then return it to its start: local (0, 0, -5.1) with no rotation.
        /// </summary>
        [Fact]
        public void CameraToolsMoveTheEditorCamera()
        {
            using (Session s = Open("Camera Tools"))
            {
                Transform cam = EditorCamera();
                s.Run("click Camera Tools | UNLOCK CAMERA");
                s.Run("click Camera Tools | ▲ UP");
                s.Run("click Camera Tools | RIGHT ▶");
                s.Run("click Camera Tools | ZOOM OUT");
                s.Run("click Camera Tools | LOOK DOWN");
                // Move speed 4, zoom speed 8, look speed 45 for one frame each.
                Assert.Equal(4f * Frame, cam.localPosition.x, 3);
                Assert.Equal(4f * Frame, cam.localPosition.y, 3);
                // Zooming out moves the camera back from its start at -5.1 by 8/60, to about
                // -5.233.
                Assert.Equal(-(5.1f + 8f * Frame), cam.localPosition.z, 3);
                Assert.Equal(45f * Frame, cam.localEulerAngles.x, 3);

                s.Run("click Camera Tools | RESET CAMERA");
                Assert.Equal(new Vector3(0f, 0f, -5.1f), cam.localPosition);
                Assert.Equal(Vector3.zero, cam.localEulerAngles);
            }
        }

        /// <summary>
        /// While unlocked, wheel zoom can go nearer than -1 and the field of view stays at 45.
        /// Clicking UNLOCK CAMERA again must put back the game's limits: Z at -1.5, field of view
        /// 30, no rotation, and the movement buttons hidden.
        /// </summary>
        [Fact]
        public void LockedAgainTheGamesOwnCameraLimitsReturn()
        {
            using (Session s = Open("Camera Tools"))
            {
                Transform cam = EditorCamera();
                Camera lens = cam.GetComponent<Camera>();
                s.Run("click Camera Tools | UNLOCK CAMERA");
                s.Run("click Camera Tools | LOOK UP");
                // Unlocked, the wheel over the game zooms past the game's nearest distance (1.5) without narrowing the view.
                s.Run("mouse 300 500");
                s.Run("wheel 20");
                s.Run("frames 60");
                Assert.True(cam.localPosition.z > -1f);
                Assert.Equal(45f, lens.fieldOfView);
                Assert.NotEqual(Vector3.zero, cam.localEulerAngles);

                s.Run("click Camera Tools | UNLOCK CAMERA");
                s.Run("frames 2");
                // Locking again clamps the zoom back to -1.5 and restores a field of view of 30.
                Assert.Equal(-1.5f, cam.localPosition.z, 3);
                Assert.Equal(30f, lens.fieldOfView, 3);
                Assert.Equal(Vector3.zero, cam.localEulerAngles);
                // The host reports a missing control as "not on the screen: …", which shows that
                // the movement buttons are gone once the camera is locked again.
                Assert.Equal("not on the screen: Camera Tools | ▲ UP", s.Run("click Camera Tools | ▲ UP"));
            }
        }

        /// <summary>
        /// A 3×2 image, an opacity of 0.5 and a font red of 0.25 are chosen in the first session
        /// and saved. A second session on the same plug-in path must show them on the QoL Hub.
        /// </summary>
        [Fact]
        public void ThemeAppliesToTheWindowsAndIsLoadedAtTheNextStart()
        {
            string pluginPath;
            using (Session s = Open("SETTINGS"))
            {
                pluginPath = s.PluginPath;
                WriteThemeImage(s, "paper.png", 3, 2);
                s.Run("click UI Theme Settings | REFRESH FOLDER");
                // Slider #1 sets the background alpha (0.5) and slider #2 the font's red channel
                // (0.25), as the "look" line below shows.
                s.Run("slide UI Theme Settings | #1 | 0.5");
                s.Run("slide UI Theme Settings | #2 | 0.25");
                s.Run("click UI Theme Settings | paper.png");
                s.Run("click QoL Hub | Camera Tools");
                // The theme is applied to a window that is opened after the change was made, not
                // only to the windows already open.
                Assert.Equal("Camera Tools: font RGBA(0.250, 1.000, 1.000, 1.000), background RGBA(1.000, 1.000, 1.000, 0.500), image 3x2", s.Run("look Camera Tools"));
                s.Run("click UI Theme Settings | SAVE THEME");
                Assert.Contains("\"customBgImageName\": \"paper.png\"", File.ReadAllText(Saves(s, "Themes/theme_config.json")));
            }
            // Only the saved theme_config.json carries the theme over into this second session.
            using (Session s = Open("SETTINGS", pluginPath))
            {
                Assert.Equal("QoL Hub: font RGBA(0.250, 1.000, 1.000, 1.000), background RGBA(1.000, 1.000, 1.000, 0.500), image 3x2", s.Run("look QoL Hub"));
            }
        }

        /// <summary>
        /// Each window is dragged away and then reset. Worked example: Camera Tools at 1665,605
        /// dragged by -500,-300 ends at 1165,305, and the reset brings it back to 1665,605.
        /// </summary>
        [Fact]
        public void ResetWindowPositionsBringsDraggedWindowsBack()
        {
            using (Session s = Open("SETTINGS"))
            {
                s.Run("click QoL Hub | Camera Tools");
                s.Run("drag Camera Tools | -500 -300");
                s.Run("drag QoL Hub | -100 40");
                s.Run("drag UI Theme Settings | -300 200");
                // The window's id and its position are both part of the printed line.
                Assert.Contains("\"Camera Tools\" id=2007 at 1165,305 ", s.Run("print"));
                s.Run("click UI Theme Settings | RESET WINDOW POSITIONS");
                string screen = s.Run("print");
                Assert.Contains("\"UI Theme Settings\" id=2008 at 980,100 ", screen);
                // After the reset each window is back at its own start position.
                Assert.Contains("\"Camera Tools\" id=2007 at 1665,605 ", screen);
                Assert.Contains("\"QoL Hub\" id=1003 at 1705,50 ", screen);
            }
        }

        /// <summary>
        /// Only .png and .jpg files are listed, and NONE goes back to a 1×1 image. Opacity cannot
        /// go below 0.2, and nothing is written until SAVE THEME. A theme file that fails to parse
        /// leads to the default: white font, 0.85 background alpha and a 1×1 image.
        /// </summary>
        [Fact]
        public void ThemeRules()
        {
            string pluginPath;
            using (Session s = Open("SETTINGS"))
            {
                pluginPath = s.PluginPath;
                // Only PNG and JPG files are offered; NONE goes back to the plug-in's own 1×1 background.
                WriteThemeImage(s, "wall.jpg", 4, 4);
                File.WriteAllText(Path.Combine(Saves(s, "Themes"), "notes.txt"), "not an image");
                s.Run("click UI Theme Settings | REFRESH FOLDER");
                // The .txt file is never listed, so clicking it fails as "not on the screen".
                Assert.StartsWith("not on the screen", s.Run("click UI Theme Settings | notes.txt"));
                s.Run("click UI Theme Settings | wall.jpg");
                Assert.EndsWith("image 4x4", s.Run("look QoL Hub"));
                s.Run("click UI Theme Settings | NONE");
                Assert.EndsWith("image 1x1", s.Run("look QoL Hub"));
                // The opacity slider keeps at least 0.2.
                s.Run("slide UI Theme Settings | #1 | 0");
                // The slider was moved to 0, but the background alpha stays at 0.2.
                Assert.Contains("background RGBA(1.000, 1.000, 1.000, 0.200)", s.Run("look QoL Hub"));
                // Changes are not saved until SAVE THEME.
                Assert.False(File.Exists(Saves(s, "Themes/theme_config.json")));
            }
            // A theme file that does not parse leaves the default theme.
            File.WriteAllText(Path.Combine(pluginPath, "ZalnelorQoLSaves", "Themes", "theme_config.json"), "{ broken");
            // The broken file is written while no session is running, so the next Session reads it
            // as it starts.
            using (Session s = Open("SETTINGS", pluginPath))
            {
                Assert.Equal("QoL Hub: font RGBA(1.000, 1.000, 1.000, 1.000), background RGBA(1.000, 1.000, 1.000, 0.850), image 1x1", s.Run("look QoL Hub"));
            }
        }

        /// <summary>
        /// A step of 0.25 added under UNIT POS is saved to step_presets.json under "unitPosX".
        /// After a restart, its "+0.25" button moves the unit 0.25 along X.
        /// </summary>
        [Fact]
        public void StepPresetsEditedInUnitModeAreSavedAndReloaded()
        {
            string pluginPath;
            using (Session s = Open("Unit Mode"))
            {
                pluginPath = s.PluginPath;
                s.Run("click Unit Mode | UNIT POS");
                s.Run("click Unit Mode | ✎ STEPS");
                s.Run("click Unit Mode | + Add");
                // "#2" addresses the second text field on the screen, here the new step that was
                // just added.
                s.Run("type Unit Mode | #2 | 0.25");
                s.Run("click Unit Mode | ✓ DONE");
                // Line breaks are normalized first, so the indented JSON array matches on any
                // platform.
                Assert.Contains("\"unitPosX\": [\n        \"0.25\"\n    ]", File.ReadAllText(Saves(s, "step_presets.json")).Replace("\r", ""));
            }
            using (Session s = Open("Unit Mode", pluginPath))
            {
                s.Run("click Unit Mode | UNIT POS");
                // The reloaded step appears as the button "+0.25", and clicking it changes both
                // activeUnitPos.x and the X text field.
                s.Run("click Unit Mode | +0.25");
                Assert.Equal(0.25f, SQOLUnitModeManager.activeUnitPos.x, 3);
                Assert.Contains("[TextField] \"0.25\" {UnitPosXField}", s.Run("print"));
            }
        }

        /// <summary>
        /// A step that cannot be parsed is saved exactly as typed, and its button leaves the
        /// position at 0. The X in the step editor removes a step and saves the file straight away,
        /// leaving the remaining "1".
        /// </summary>
        [Fact]
        public void StepPresetRules()
        {
            using (Session s = Open("Unit Mode"))
            {
                s.Run("click Unit Mode | UNIT POS");
                s.Run("click Unit Mode | ✎ STEPS");
                s.Run("click Unit Mode | + Add");
                s.Run("click Unit Mode | + Add");
                // A step that does not parse is kept as typed, and its button does nothing.
                s.Run("type Unit Mode | #2 | abc");
                s.Run("click Unit Mode | ✓ DONE");
                Assert.Contains("\"abc\"", File.ReadAllText(Saves(s, "step_presets.json")));
                // The unparsable step still gets a button labelled "abc", but clicking it does not
                // change X.
                s.Run("click Unit Mode | abc");
                Assert.Equal(0f, SQOLUnitModeManager.activeUnitPos.x);
                // X removes a step and saves at once.
                s.Run("click Unit Mode | ✎ STEPS");
                s.Run("click Unit Mode | X");
                Assert.DoesNotContain("\"abc\"", File.ReadAllText(Saves(s, "step_presets.json")));
                // One of the two added steps, still "1", remains in the saved file after the
                // removal.
                Assert.Contains("\"1\"", File.ReadAllText(Saves(s, "step_presets.json")));
            }
        }
    }
}
