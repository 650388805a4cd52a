/*
 * Each test starts a full game Session, drives it through text commands passed to Session.Run, and
 * checks the result from outside. The tests cover what start-up sets up, the hub buttons that open
 * and close each tool window, and whether the scroll wheel reaches the game when the pointer is
 * over a window. Windows are looked up by title through IMGUIRecorder. The assembly attribute
 * turns off parallel test runs, so only one Session is alive at a time.
 */
using System.IO;
using Host;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalviLor.Tests
{
    public class StartupTests
    {
        [Fact]
        public void AwakePatchesTheEditorAndSetsUpTheSaves()
        {
            // The using block disposes the Session when the test ends, whether the asserts pass or
            // fail.
            using (Session s = new Session())
            {
                Assert.Equal(99999, s.Editor.GetMaxClothingCount());
                Assert.Equal(99999, s.Editor.GetMaxAbilityCount());
                // The save folder sits directly under the session's plugin path, and the other
                // tests read and write their files in it.
                Assert.True(Directory.Exists(Path.Combine(s.PluginPath, "ZalnelorQoLSaves")));
                Assert.NotNull(Object.FindObjectOfType<HoverXRayGlobalManager>());
            }
        }

        [Fact]
        public void HubButtonsOpenAndCloseWindows()
        {
            using (Session s = new Session())
            {
                s.Run("click | OPEN");
                string[] windows = { "Transform|Transform Tools", "Equipped Cards|X-Ray Prop List", "M-Equip|M-Equip", "Power Tools|Power Tools",
                    "Outfit Sets|Saved Outfit Sets", "Workshop|👕 SQOL Workshop", "Camera Tools|Camera Tools", "Unit Mode|🧬 Unit Mode", "SETTINGS|UI Theme Settings" };
                foreach (string pair in windows)
                {
                    string[] p = pair.Split('|');
                    // The window must not be open yet; a window that is found but whose title does
                    // not start with the expected text counts as absent.
                    Assert.Null(IMGUIRecorder.FindWindow(p[1]) is IMGUIWindow w0 && w0.Title.StartsWith(p[1]) ? w0 : null);
                    // The test requires an empty reply from Run, which it takes as the hub button
                    // having been found and clicked.
                    Assert.Equal("", s.Run("click QoL Hub | " + p[0]));
                    Assert.StartsWith(p[1], IMGUIRecorder.FindWindow(p[1]).Title);
                }
                // A second click on a hub button that is already open closes its window again.
                s.Run("click QoL Hub | Transform");
                Assert.DoesNotContain("Transform Tools", s.Run("print"));
                // Minimising leaves only the OPEN button on screen, and the hub window itself is
                // gone.
                s.Run("click QoL Hub | [-] MIN");
                Assert.Contains("OPEN", s.Run("print"));
                Assert.Null(IMGUIRecorder.FindWindow("QoL Hub"));
            }
        }

        [Fact]
        public void TheWheelOverAWindowDoesNotReachTheGame()
        {
            using (Session s = new Session())
            {
                // The scroll content is captured before any window opens, so its position can be
                // read before and after each wheel step.
                RectTransform grid = Object.FindObjectOfType<UnityEngine.UI.ScrollRect>().content;
                s.Run("click | OPEN");
                s.Run("click QoL Hub | Workshop");
                Rect workshop = IMGUIRecorder.FindWindow("👕 SQOL Workshop").Rect;
                // The pointer is placed 30 and 60 pixels inside the workshop window's corner, so
                // it is over the window.
                s.Run("mouse " + (workshop.x + 30) + " " + (workshop.y + 60));
                s.Run("wheel -1");
                Assert.Equal(0f, grid.anchoredPosition.y);
                s.Run("mouse 300 500");
                s.Run("wheel -1");
                // Once the pointer is away from any window, the same wheel step moves the grid to
                // 95, checked to one decimal place.
                Assert.Equal(95f, grid.anchoredPosition.y, 1);
            }
        }
    }
}
