/*
 * Drives the Unit Mode window on the stock units and checks the preview unit in the scene, the
 * saved files and the text on screen. The tests cover unit position with hover and undo, part
 * locks on the preview's bones, per-unit records in unit_modes.txt, riders, and unit sets with
 * their files, icons and clipboard codes. Helpers open the window on a tab, click its buttons,
 * find the single preview unit by name and read a save file as text. Tests that check a restart
 * pass the first session's plugin path to the second Open, or write a save file by hand before the
 * session starts.
 */
using System;
using System.IO;
using System.Linq;
using DM;
using Host;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CalviLor.Tests
{
    public class UnitModeTests
    {
        /// <summary>
        /// The window's title, which each click and type command uses to find the window.
        /// </summary>
        private const string W = "Unit Mode";

        /// <summary>Starts the game, opens the Unit Mode window and, when given, one of its tabs.</summary>
        private static Session Open(string tab = null, string pluginPath = null)
        {
            Session s = new Session(pluginPath);
            s.Run("click | OPEN");
            s.Run("click QoL Hub | Unit Mode");
            if (tab != null) s.Run("click " + W + " | " + tab);
            return s;
        }

        private static string Click(Session s, string label)
        {
            // The reply from Run is passed back to the caller.
            return s.Run("click " + W + " | " + label);
        }

        /// <summary>The editor's preview of the edited unit (the spawned base, named after it).</summary>
        private static Unit Preview(string baseName = "Humanoid")
        {
            // Single throws when no unit, or more than one, has this name, so each call also
            // checks that exactly one preview of that base exists.
            return Object.FindObjectsOfType<Unit>().Single(u => u.name == baseName);
        }

        private static string Saves(Session s, string file)
        {
            string path = Path.Combine(s.PluginPath, "ZalnelorQoLSaves", file);
            // A missing file reads as an empty string, so DoesNotContain checks pass before the
            // first save.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        private static string Screen(Session s)
        {
            return s.Run("print");
        }

        private static void Near(Vector3 expected, Vector3 actual)
        {
            // The tolerance of 0.01 is looser than in the transform tests, since it is also
            // applied to Euler angles and to bone rotations after a frame.
            Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + ", got " + actual);
        }

        private static string[] PropNames(Session s)
        {
            // Names come in the order of the editor's equipped list.
            return s.Editor.EquipedClothes.Select(w => w.prop.name).ToArray();
        }

        // ---------------------------------------------------------------- unit position

        [Fact]
        public void UnitPositionMovesAndTiltsThePreviewWithUndoAndResetAll()
        {
            using (Session s = Open("UNIT POS"))
            {
                s.Run("type " + W + " | UnitPosYField | 2");
                s.Run("type " + W + " | UnitRotYField | 90");
                Near(new Vector3(0f, 2f, 0f), Preview().transform.position);
                Near(new Vector3(0f, 90f, 0f), Preview().transform.eulerAngles);
                // Raising Y above the ground switches hover on by itself.
                Assert.Contains("HOVER / FLOAT AT ALTITUDE: ON", Screen(s));

                // RESET ALL puts position and rotation back to zero, turns hover off and is itself
                // one undo step.
                Click(s, "RESET ALL");
                Near(Vector3.zero, Preview().transform.position);
                Near(Vector3.zero, Preview().transform.eulerAngles);
                Assert.Contains("HOVER / FLOAT AT ALTITUDE: OFF", Screen(s));

                // The undo button shows how many steps are stored; this one takes back the reset,
                // including the value shown in the field.
                Click(s, "UNDO (1)");
                Near(new Vector3(0f, 2f, 0f), Preview().transform.position);
                Near(new Vector3(0f, 90f, 0f), Preview().transform.eulerAngles);
                Assert.Contains("[TextField] \"2.00\" {UnitPosYField}", Screen(s));
            }
        }

        [Fact]
        public void UnitPositionRulesHoverSignAndOneUndoPerDrag()
        {
            using (Session s = Open("UNIT POS"))
            {
                // Lowering Y again leaves hover on; only its button turns it off.
                s.Run("type " + W + " | UnitPosYField | 3");
                s.Run("type " + W + " | UnitPosYField | 0");
                Assert.Contains("HOVER / FLOAT AT ALTITUDE: ON", Screen(s));
                Click(s, "HOVER / FLOAT");
                Assert.Contains("HOVER / FLOAT AT ALTITUDE: OFF", Screen(s));

                // A slider drag and the sign button are one undo step each.
                s.Run("slide " + W + " | #1 | 4");
                Assert.Contains("UNDO (1)", Screen(s));
                // The sign button flips the dragged X from 4 to -4 and adds a second undo step.
                Click(s, "+@1");
                Near(new Vector3(-4f, 0f, 0f), Preview().transform.position);
                // Each undo takes back one step: first the sign, then the whole drag at once.
                Click(s, "UNDO (2)");
                Near(new Vector3(4f, 0f, 0f), Preview().transform.position);
                Click(s, "UNDO (1)");
                Near(Vector3.zero, Preview().transform.position);
            }
        }

        // ---------------------------------------------------------------- part locks

        [Fact]
        public void PartLocksHoldThePreviewBones()
        {
            using (Session s = Open("LOCK"))
            {
                // The bones are read from the preview unit's DataHandler, and each lock state is
                // checked on that bone's Rigidbody.
                DataHandler body = Preview().GetComponent<DataHandler>();
                // Immovable makes every bone's Rigidbody kinematic.
                Click(s, "ALL IMMOVABLE");
                Assert.True(body.hip.GetComponent<Rigidbody>().isKinematic);
                Assert.True(body.head.GetComponent<Rigidbody>().isKinematic);

                // Head cycles on: immovable -> unlocked, and the others stay held.
                Click(s, "LOCKED (IMMOVABLE)");
                Assert.False(body.head.GetComponent<Rigidbody>().isKinematic);
                Assert.True(body.torso.GetComponent<Rigidbody>().isKinematic);

                // Movable: the bone keeps the rotation it had when locked.
                Click(s, "ALL MOVABLE");
                Assert.False(body.hip.GetComponent<Rigidbody>().isKinematic);
                // The head is turned by hand, and one frame later the lock has put its stored
                // rotation back.
                body.head.localRotation = Quaternion.Euler(40f, 0f, 0f);
                s.Run("frames 1");
                Near(Vector3.zero, body.head.localEulerAngles);

                // This button toggles what happens on death; the screen then shows the other
                // setting.
                Click(s, "ON DEATH: NORMAL RAGDOLL");
                Assert.Contains("ON DEATH: KEEP FROZEN POSE", Screen(s));
                Click(s, "ALL UNLOCKED");
                // The UNLOCKED label is cut out first, so any LOCKED ( that is left would mean a
                // part is still held.
                Assert.DoesNotContain("LOCKED (", Screen(s).Replace("UNLOCKED (NORMAL)", ""));
                body.head.localRotation = Quaternion.Euler(40f, 0f, 0f);
                s.Run("frames 1");
                // With no lock, the rotation set by hand is still there after the frame.
                Near(new Vector3(40f, 0f, 0f), body.head.localEulerAngles);
            }
        }

        // ---------------------------------------------------------------- save / reset / restore

        [Fact]
        public void SaveToCurrentUnitIsRestoredOnLoadAndAtTheNextStart()
        {
            string path;
            using (Session s = Open("UNIT POS"))
            {
                path = s.PluginPath;
                s.Run("type " + W + " | UnitPosYField | 2");
                Click(s, "SAVE TO CURRENT UNIT");
                // The record starts with an ID line keyed by the unit's id and name.
                Assert.Contains("ID|4002|Knight", Saves(s, "unit_modes.txt"));
                // The second field of the UPOS line holds the Y lift of 2.
                Assert.Contains("UPOS|0|2|0|0|0|0|1|0", Saves(s, "unit_modes.txt"));
                Assert.Contains("Saved to unit: Knight", Screen(s));

                // A unit with no record gets a preview at zero and a field that shows 0.00.
                s.Run("load Viking");
                Near(Vector3.zero, Preview().transform.position);
                Assert.Contains("\"0.00\" {UnitPosYField}", Screen(s));
                s.Run("load Knight");
                Near(new Vector3(0f, 2f, 0f), Preview().transform.position);
            }
            // The second session starts from the same plugin folder and reads the record at
            // start-up.
            using (Session s = Open("UNIT POS", path))
            {
                Near(new Vector3(0f, 2f, 0f), Preview().transform.position);
                Assert.Contains("\"2.00\" {UnitPosYField}", Screen(s));
            }
        }

        [Fact]
        public void GameSaveUnitWritesTheRecordAndTheFirstRiderAsCustomRider()
        {
            using (Session s = Open("RIDERS"))
            {
                Click(s, "ADD RIDER");
                Click(s, "+ Viking");
                Click(s, "ADD RIDER");
                Click(s, "+ Peasant");
                // The game's save writes the unit as a new custom unit and also writes its Unit
                // Mode record.
                s.Run("save Knight");

                // Last picks the newest custom unit with this name, which is the one just saved.
                UnitBlueprint saved = ContentDatabase.Instance().GetAllUnitBlueprints().Last(u => u.IsCustomUnit && u.Entity.Name == "Knight");
                // Only the first rider goes into the game's blueprint, while both riders stay in
                // the Unit Mode record.
                Assert.Equal("Viking", saved.UnitRiders.Single().Entity.Name);
                string file = Saves(s, "unit_modes.txt");
                Assert.Contains("ID|" + saved.Entity.GUID + "|Knight", file);
                Assert.Contains("RIDER|4001|Viking|", file);
                Assert.Contains("RIDER|4003|Peasant|", file);

                // Loading the saved unit (the newest "Knight") brings both slots back.
                s.Run("load Viking");
                Assert.Contains("RIDERS (0)", Screen(s));
                s.Run("load Knight");
                Assert.Contains("RIDERS (2)", Screen(s));
            }
        }

        [Fact]
        public void TheFileReadAtStartDropsRecordsWithNothingToApply()
        {
            // A fresh folder under the temp path, unique for each run, so no earlier save files
            // are read.
            string path = Path.Combine(Path.GetTempPath(), "sqol-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(path, "ZalnelorQoLSaves"));
            // The file is written before the session starts: a Knight record with a comma lift,
            // itself as a rider and a hip lock; a Viking record whose UPOS fields are all zero;
            // and a record with id 0.
            File.WriteAllLines(Path.Combine(path, "ZalnelorQoLSaves", "unit_modes.txt"), new[]
            {
                "===UNIT===", "ID|4002|Knight", "UPOS|0|1,5|0|0|0|0|0|0", "RIDER|4002|Knight|Torso", "LOCK|Hip|2",
                "===UNIT===", "ID|4001|Viking", "UPOS|0|0|0|0|0|0|0|0",
                "===UNIT===", "ID|0|unit name", "UPOS|0|3|0|0|0|0|0|0",
            });
            using (Session s = Open("LOCK", path))
            {
                // The Knight keeps its lift and lock (a comma reads as a decimal point), loses
                // itself as a rider; the empty and the placeholder records are gone from the file.
                Near(new Vector3(0f, 1.5f, 0f), Preview().transform.position);
                Assert.True(Preview().GetComponent<DataHandler>().hip.GetComponent<Rigidbody>().isKinematic);
                Assert.Contains("RIDERS (0)", Screen(s));
                string file = Saves(s, "unit_modes.txt");
                Assert.Contains("ID|4002|Knight", file);
                Assert.DoesNotContain("RIDER|", file);
                Assert.DoesNotContain("Viking", file);
                Assert.DoesNotContain("unit name", file);
            }
        }

        [Fact]
        public void ResetUnitAsksFirstThenRemovesTheRecord()
        {
            using (Session s = Open("UNIT POS"))
            {
                s.Run("type " + W + " | UnitPosYField | 2");
                Click(s, "SAVE TO CURRENT UNIT");

                // Reset first asks for confirmation, and NO leaves both the record and the preview
                // as they were.
                Click(s, "RESET UNIT");
                Click(s, "NO");
                Assert.Contains("ID|4002|Knight", Saves(s, "unit_modes.txt"));
                Near(new Vector3(0f, 2f, 0f), Preview().transform.position);

                Click(s, "RESET UNIT");
                // Confirming removes the record from the file and sets the preview back to zero.
                Click(s, "SURE?");
                Assert.DoesNotContain("Knight", Saves(s, "unit_modes.txt"));
                Near(Vector3.zero, Preview().transform.position);
                Assert.Contains("Cleared Unit Mode data for this unit.", Screen(s));
                // Loading the Knight again finds no record, so the preview stays at zero.
                s.Run("load Knight");
                Near(Vector3.zero, Preview().transform.position);
            }
        }

        [Fact]
        public void UnsavedEditsLeaveThePreviewWhenAnotherUnitIsLoaded()
        {
            using (Session s = Open("RIDERS"))
            {
                Click(s, "ADD RIDER");
                Click(s, "+ Viking");
                Click(s, "LOCK");
                Click(s, "ALL IMMOVABLE");
                Click(s, "UNIT POS");
                s.Run("type " + W + " | UnitPosYField | 2");

                // The Peasant's preview is named after its Halfling base.
                s.Run("load Peasant");
                Near(Vector3.zero, Preview("Halfling").transform.position);
                // The hip lock made on the Knight does not carry over to the new preview.
                Assert.False(Preview("Halfling").GetComponent<DataHandler>().hip.GetComponent<Rigidbody>().isKinematic);
                // Only one unit is left in the scene, so the Viking rider added earlier was not
                // kept.
                Assert.Single(Object.FindObjectsOfType<Unit>());
            }
        }

        [Fact]
        public void SaveWithoutChangesOrNameWritesNoRecord()
        {
            using (Session s = Open("UNIT POS"))
            {
                // Nothing edited: the button leaves the file alone.
                Click(s, "SAVE TO CURRENT UNIT");
                Assert.DoesNotContain("Knight", Saves(s, "unit_modes.txt"));

                // A new unit with no name and no id cannot be keyed.
                s.Run("clear");
                s.Run("type " + W + " | UnitPosYField | 2");
                // The session keeps its UNIT POS tab, so the lift of 2 is typed into a unit with
                // no name and no id.
                Click(s, "SAVE TO CURRENT UNIT");
                Assert.Contains("Type a Unit Name or save the unit in TABS first!", Screen(s));
                // No UPOS line is written after the refusal.
                Assert.DoesNotContain("UPOS", Saves(s, "unit_modes.txt"));
            }
        }

        // ---------------------------------------------------------------- unit sets

        [Fact]
        public void SetIsSavedWithItsIconAndAppliedToAnotherUnit()
        {
            using (Session s = Open("RIDERS"))
            {
                Click(s, "ADD RIDER");
                Click(s, "+ Viking");
                Click(s, "UNIT POS");
                s.Run("type " + W + " | UnitPosYField | 2");
                Click(s, "SETS");
                // The set is written to a file named after the unit in the UnitModeSets folder.
                Click(s, "SAVE CURRENT FULL UNIT");
                string set = Saves(s, Path.Combine("UnitModeSets", "Knight.txt"));
                // The META line holds the unit's name and its Humanoid base.
                Assert.Contains("META|Knight|Humanoid|3", set);
                Assert.Contains("RIDER|4001|Viking|", set);
                Assert.Contains("ICON|", set);
                Assert.Contains("MAINBP|", set);
                // The saved icon is shown in the set list as an image box.
                Assert.Contains("[Box] (image)", Screen(s));

                // Without Load Full Main Unit only the Unit Mode part goes onto the Peasant.
                s.Run("load Peasant");
                Near(Vector3.zero, Preview("Halfling").transform.position);
                // This click switches the option off, so APPLY puts only the Unit Mode part onto
                // the Peasant.
                Click(s, "Load Full Main Unit");
                Click(s, "APPLY");
                // The Peasant's own props stay, while the set's lift and rider are added.
                Assert.Equal(new[] { "Leather Belt", "Boots" }, PropNames(s));
                Near(new Vector3(0f, 2f, 0f), Preview("Halfling").transform.position);
                Assert.Contains("Applied set: Knight", Screen(s));
                Assert.Contains("RIDERS (1)", Screen(s));

                // With it, the whole Knight comes back: base, props and name.
                s.Run("load Peasant");
                // The second click switches the option back on, so APPLY also brings the Knight's
                // base, props and name.
                Click(s, "Load Full Main Unit");
                Click(s, "APPLY");
                Assert.Equal(new[] { "Knight Helmet", "Chest Plate", "Gauntlets" }, PropNames(s));
                Assert.Equal("Knight", s.Editor.UIManager.GetUnitName());
                // The preview has the Humanoid base again, so it is found under that default name.
                Near(new Vector3(0f, 2f, 0f), Preview().transform.position);
            }
        }

        [Fact]
        public void SetsAreRenamedSavedSearchedAndDeleted()
        {
            using (Session s = Open("SETS"))
            {
                // One set is saved from the Knight, and one more after the Viking is loaded.
                Click(s, "SAVE CURRENT FULL UNIT");
                s.Run("load Viking");
                Click(s, "SAVE CURRENT FULL UNIT");
                string folder = Path.Combine(s.PluginPath, "ZalnelorQoLSaves", "UnitModeSets");

                // Typing a new name into the set's name field brings up the [S] button, and
                // clicking it renames the file.
                s.Run("type " + W + " | #2 | Paladin");
                Assert.Contains("[Button] [S]", Screen(s));
                Click(s, "[S]");
                Assert.True(File.Exists(Path.Combine(folder, "Paladin.txt")));
                Assert.False(File.Exists(Path.Combine(folder, "Knight.txt")));
                Assert.DoesNotContain("[S]", Screen(s));

                // The search matches part of a name without regard to case and hides the sets that
                // do not match.
                s.Run("type " + W + " | UnitPresetSearchField | vik");
                Assert.DoesNotContain("\"Paladin\"", Screen(s));
                Assert.Contains("\"Viking\"", Screen(s));
                // This X clears the search; with the search empty, the next X is the set's delete
                // button.
                Click(s, "X");
                Assert.Contains("\"Paladin\"", Screen(s));

                Click(s, "X");
                // Delete asks first: NO keeps the file and DEL? removes it.
                Click(s, "NO");
                Assert.True(File.Exists(Path.Combine(folder, "Paladin.txt")));
                Click(s, "X");
                Click(s, "DEL?");
                Assert.False(File.Exists(Path.Combine(folder, "Paladin.txt")));
                Assert.Contains("SETS (1)", Screen(s));
            }
        }

        [Fact]
        public void SetCodeCarriesItsCustomRiderIntoAnotherGame()
        {
            string code;
            using (Session s = Open("RIDERS"))
            {
                s.Run("load Viking");
                // Saving the loaded Viking under a new name makes the custom unit Raider, which is
                // then used as the rider.
                s.Run("save Raider");
                s.Run("load Knight");
                Click(s, "ADD RIDER");
                Click(s, "+ Raider");
                Click(s, "SETS");
                Click(s, "SAVE CURRENT FULL UNIT");
                // CODE puts the set code on the clipboard, and the clip command with no argument
                // reads it back.
                Click(s, "CODE");
                code = s.Run("clip");
                Assert.StartsWith("SQOLU1:", code);
                Assert.Contains("Copied Unit Set code: Knight", Screen(s));
            }
            // This session has no plugin path passed in, and the check below requires its game to
            // have no Raider yet.
            using (Session s = Open("SETS"))
            {
                Assert.DoesNotContain(ContentDatabase.Instance().GetAllUnitBlueprints(), u => u.Entity.Name == "Raider");
                // The clip command with text puts that text on the clipboard for the import to
                // read.
                s.Run("clip " + code);
                Click(s, "PASTE & IMPORT");
                Assert.Contains("Imported Unit Set: Knight", Screen(s));
                Assert.True(File.Exists(Path.Combine(s.PluginPath, "ZalnelorQoLSaves", "UnitModeSets", "Knight.txt")));
                UnitBlueprint raider = ContentDatabase.Instance().GetAllUnitBlueprints().Single(u => u.Entity.Name == "Raider");
                Assert.True(raider.IsCustomUnit);
                // Importing also registers the rider as a custom unit, keyed by its GUID in
                // CustomUnitHandler.SavedUnits.
                Assert.True(CustomUnitHandler.SavedUnits.ContainsKey(raider.Entity.GUID));

                // A second import of the same code gets its own name.
                Click(s, "PASTE & IMPORT");
                Assert.Contains("Imported Unit Set: Knight (2)", Screen(s));
                Assert.Single(ContentDatabase.Instance().GetAllUnitBlueprints(), u => u.Entity.Name == "Raider");
            }
        }

        [Fact]
        public void DamagedOrForeignCodesAreReportedNotImported()
        {
            using (Session s = Open("SETS"))
            {
                // The text has the code prefix but cannot be decoded as base64, so decoding fails.
                s.Run("clip SQOLU1:not*base64");
                Click(s, "PASTE & IMPORT");
                Assert.Contains("Failed to decode SQOLU1 set code.", Screen(s));
                // Text without the prefix is refused before any decoding.
                s.Run("clip just some text");
                Click(s, "PASTE & IMPORT");
                Assert.Contains("Clipboard does not contain a valid SQOLU1:... code.", Screen(s));
                Assert.Contains("SETS (0)", Screen(s));
                // Neither failed import leaves a file behind in the sets folder.
                Assert.Empty(Directory.GetFiles(Path.Combine(s.PluginPath, "ZalnelorQoLSaves", "UnitModeSets")));
            }
        }
    }
}
