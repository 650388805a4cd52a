/*
 * Exercises the RIDERS tab of Unit Mode: adding, editing, reordering, duplicating, importing,
 * undoing and clearing rider slots. Each edit is checked in three places: the slot list in
 * SQOLUnitModeManager.activeRiders, the rider previews placed on the editor's main unit, and the
 * tab's printed text. Every Do call asserts that its command returns "", so a missing control
 * fails at once. Positions are compared to within 0.01 through Near, because previews are placed
 * by the game's transforms.
 */
using System.Collections.Generic;
using System.Linq;
using Host;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CalviLor.Tests
{
    /// <summary>The RIDERS tab of the Unit Mode window, run from the game's start through the host.</summary>
    public class RiderTests
    {
        /// <summary>
        /// Window title used by every command in this class, emoji included.
        /// </summary>
        private const string W = "🧬 Unit Mode";

        /// <summary>Starts the game, optionally switches the editor's base, and opens the RIDERS tab.</summary>
        private static Session Riders(int unitBase = -1)
        {
            // A negative unitBase keeps the game's starting base. Otherwise the base is switched
            // before the window opens, so the previews are built on that base.
            Session s = new Session();
            if (unitBase >= 0) s.Run("base " + unitBase);
            s.Run("click | OPEN");
            s.Run("click QoL Hub | Unit Mode");
            s.Run("click " + W + " | RIDERS");
            return s;
        }

        /// <summary>
        /// Do builds "verb window | rest", for example "click 🧬 Unit Mode | RIDERS", and requires
        /// an empty reply.
        /// </summary>
        private static void Do(Session s, string verb, string rest)
        {
            Assert.Equal("", s.Run(verb + " " + W + " | " + rest));
        }

        /// <summary>Opens the picker and picks the unit as a new rider.</summary>
        private static void Pick(Session s, string unit)
        {
            Do(s, "click", "ADD RIDER");
            Do(s, "click", "+ " + unit);
        }

        /// <summary>
        /// Slots returns the live static list rather than a copy. That is why a RiderSlotConfig
        /// taken from it can still be read after later clicks, as the settings test does with r.
        /// </summary>
        private static List<RiderSlotConfig> Slots => SQOLUnitModeManager.activeRiders;

        /// <summary>The rider previews standing on the edited unit, in slot order.</summary>
        private static string[] PreviewNames()
        {
            // A slot whose preview object is null is shown as "-", so a missing preview shows up
            // in the compared array instead of throwing.
            return SQOLUnitModeManager.ucRiderPreviewObjects.Select(g => g == null ? "-" : g.name).ToArray();
        }

        private static Vector3 PreviewHip(int slot)
        {
            return SQOLUnitModeManager.ucRiderPreviewObjects[slot].GetComponent<Unit>().data.hip.position;
        }

        /// <summary>The editor's preview of the edited unit (the spawned base).</summary>
        private static Unit MainUnit(string baseName = "Humanoid")
        {
            // The main unit is the only unit with the base's name that has no rider-preview
            // anchor.
            return Object.FindObjectsOfType<Unit>().Single(u => u.name == baseName && u.GetComponent<SQOLRiderPreviewAnchor>() == null);
        }

        private static void Near(Vector3 expected, Vector3 actual)
        {
            // A distance under 0.01 counts as equal, and the message shows both vectors when it
            // fails.
            Assert.True((expected - actual).magnitude < 0.01f, "expected " + expected + ", got " + actual);
        }

        private static void Seat(RiderSlotConfig r, float x, float y, float z)
        {
            Near(new Vector3(x, y, z), new Vector3(r.posX, r.posY, r.posZ));
        }

        /// <summary>
        /// The picker's search filters the list: "pea" keeps Peasant and hides Viking. A picked
        /// rider starts on the Torso bone with no offset, the picker closes, and the offset and the
        /// bone then move the preview.
        /// </summary>
        [Fact]
        public void PickingARiderAddsASlotAndAPreviewThatFollowsItsOffsetAndBone()
        {
            using (Session s = Riders())
            {
                Do(s, "click", "ADD RIDER");
                Do(s, "click", "🔄");
                Do(s, "type", "RiderPickerSearchField | pea");
                string picker = s.Run("print");
                Assert.Contains("+ Peasant", picker);
                Assert.DoesNotContain("+ Viking", picker);
                Do(s, "click", "+ Peasant");

                Assert.Equal("Peasant", Slots.Single().riderName);
                Assert.Equal("4003", Slots[0].riderGuid);
                Assert.Equal("Torso", Slots[0].attachBone);
                Assert.Equal(new[] { "Peasant" }, PreviewNames());
                DataHandler main = MainUnit().data;
                // The default bone is Torso, so with no offset the preview's hip is at the main
                // unit's torso.
                Near(main.torso.position, PreviewHip(0));
                string screen = s.Run("print");
                Assert.Contains("1. Peasant [Lock:Torso | Die]", screen);
                Assert.DoesNotContain("CLOSE PICKER", screen);

                Do(s, "type", "RiderPosYField | 1.5");
                Do(s, "type", "RiderRotYField | 90");
                Assert.Equal(1.5f, Slots[0].posY);
                Near(main.torso.position + new Vector3(0f, 1.5f, 0f), PreviewHip(0));
                Assert.Equal(90f, SQOLUnitModeManager.ucRiderPreviewObjects[0].transform.eulerAngles.y, 1);

                Do(s, "click", "Head");
                Assert.Equal("Head", Slots[0].attachBone);
                // Changing the bone to Head keeps the 1.5 Y offset, so the hip is expected at the
                // head plus 1.5 up.
                Near(main.head.position + new Vector3(0f, 1.5f, 0f), PreviewHip(0));
            }
        }

        /// <summary>
        /// On the Horse base, a locked rider on the torso is placed at the horse's MountPos seat
        /// plus its offset. Free walk places it at the torso plus the offset instead.
        /// </summary>
        [Fact]
        public void RiderSettingsChangeTheSlotAndTheModeMovesThePreviewOffTheSeat()
        {
            // The Horse has a seat: a locked rider on the torso sits on it, a free-walking one does not.
            using (Session s = Riders(2))
            {
                // Horse is base 2 here, chosen through Riders(2).
                Pick(s, "Viking");
                DataHandler horse = MainUnit("Horse").data;
                Vector3 seat = MainUnit("Horse").GetComponentInChildren<MountPos>().transform.position;
                Near(seat, PreviewHip(0));

                // Step buttons: a new step is "1", shown as "+1"; the sign button flips the value.
                Do(s, "click", "+ Add");
                // The new step "1" appears as "+1" and adds 1 to X. "+@1" is the first "+"
                // control, the sign button, and it turns 1 into -1.
                Do(s, "click", "+1");
                Assert.Equal(1f, Slots[0].posX);
                Do(s, "click", "+@1");
                Assert.Equal(-1f, Slots[0].posX);
                Near(seat + new Vector3(-1f, 0f, 0f), PreviewHip(0));

                // "Sit & Hold" in the first dropdown sets mountType to 2. Lock Legs and Die w/
                // Main start on, so one click turns each off.
                Do(s, "select", "#1 | Sit & Hold");
                Do(s, "click", "Lock Legs");
                Do(s, "click", "Die w/ Main");
                Do(s, "click", "+1s");
                Do(s, "click", "Slow");
                RiderSlotConfig r = Slots[0];
                Assert.Equal(2, r.mountType);
                Assert.False(r.lockedLegs);
                Assert.False(r.killWithMain);
                Assert.Equal(1f, r.dropDelay);
                Assert.Equal(2.5f, r.parachuteSpeed);
                // The summary reads "[Lock:Torso@delay/🪂speed | Fight]". Fight stands where Die
                // did, because killWithMain is now off.
                Assert.Contains("1. Viking [Lock:Torso@1.0s/🪂2.5 | Fight]", s.Run("print"));

                Do(s, "click", "FREE WALK");
                Assert.True(r.freeWalkMode);
                // In free walk the seat is ignored and the preview goes to the horse's torso plus
                // the (-1, 0, 0) offset.
                Near(horse.torso.position + new Vector3(-1f, 0f, 0f), PreviewHip(0));
                Do(s, "click", "AIR: HOVER IN PLACE");
                Assert.True(r.dropOnBattleStart);
                Do(s, "click", "AIR: DROP TO GROUND");
                Assert.False(r.dropOnBattleStart);
                // A typed delay in free walk turns dropping back on.
                Do(s, "type", "RiderDropDelayField | 4.5");
                Do(s, "type", "RiderFallSpeedField | 7");
                // Typing a drop delay in free walk turns dropOnBattleStart on again, even though
                // DROP TO GROUND had just turned it off.
                Assert.True(r.dropOnBattleStart);
                Assert.Equal(4.5f, r.dropDelay);
                Assert.Equal(7f, r.parachuteSpeed);
                Assert.Contains("1. Viking [Walk:Drop@4.5s/🪂7.0 | Fight]", s.Run("print"));

                Do(s, "click", "LOCKED MOUNT");
                Assert.False(r.freeWalkMode);
                // Back in LOCKED MOUNT the preview returns to the seat, still keeping the -1 X
                // offset.
                Near(seat + new Vector3(-1f, 0f, 0f), PreviewHip(0));

                Do(s, "click", "ALL DIE W/ MAIN");
                Assert.True(r.killWithMain);
            }
        }

        /// <summary>
        /// Viking gets X 0.7 and Peasant gets Z -0.4. A plain move carries a rider's offsets with
        /// it, while Keep Seat Coords leaves the offsets in their rows and swaps only the riders.
        /// </summary>
        [Fact]
        public void ReorderMovesRidersWithTheirCoordsOrKeepsTheSeatCoords()
        {
            using (Session s = Riders())
            {
                Pick(s, "Viking");
                Do(s, "type", "RiderPosXField | 0.7");
                Pick(s, "Peasant");
                Do(s, "type", "RiderPosZField | -0.4");
                Vector3 torso = MainUnit().data.torso.position;

                // Without Keep Seat Coords a rider takes its own coordinates to its new place.
                Do(s, "click", "▼");
                // The first ▼ belongs to row 1 (Viking), so the two rows swap. Each rider keeps
                // its own coordinates, and the selected rider becomes #2.
                Assert.Equal(new[] { "Peasant", "Viking" }, Slots.Select(r => r.riderName));
                Seat(Slots[0], 0f, 0f, -0.4f);
                Seat(Slots[1], 0.7f, 0f, 0f);
                Assert.Equal(new[] { "Peasant", "Viking" }, PreviewNames());
                Near(torso + new Vector3(0.7f, 0f, 0f), PreviewHip(1));
                Assert.Contains("RIDER #2: Viking", s.Run("print"));

                // With it the seats stay where they are and the riders swap between them.
                Do(s, "click", "Keep Seat Coords");
                // With Keep Seat Coords on, moving row 2 up swaps the riders, but (0, 0, -0.4)
                // stays in row 1 and (0.7, 0, 0) in row 2.
                Do(s, "click", "▲@2");
                Assert.Equal(new[] { "Viking", "Peasant" }, Slots.Select(r => r.riderName));
                Seat(Slots[0], 0f, 0f, -0.4f);
                Seat(Slots[1], 0.7f, 0f, 0f);
                Assert.Equal(new[] { "Viking", "Peasant" }, PreviewNames());
                Near(torso + new Vector3(0f, 0f, -0.4f), PreviewHip(0));

                // ▲ on the first row and ▼ on the last do nothing.
                Do(s, "click", "▲@1");
                Do(s, "click", "▼@2");
                Assert.Equal(new[] { "Viking", "Peasant" }, Slots.Select(r => r.riderName));

                // Duplicate (shifted +0.5 on X), remove, clear.
                Do(s, "click", "📄@2");
                Assert.Equal(new[] { "Viking", "Peasant", "Peasant" }, PreviewNames());
                // The duplicate of row 2 gets its X moved by +0.5: 0.7 + 0.5 = 1.2.
                Seat(Slots[2], 1.2f, 0f, 0f);
                Assert.Contains("RIDER #3: Peasant", s.Run("print"));
                // Removing row 1 takes away the Viking and its preview, which leaves two Peasant
                // previews.
                Do(s, "click", "X@1");
                Assert.Equal(new[] { "Peasant", "Peasant" }, Slots.Select(r => r.riderName));
                Assert.Equal(2, SQOLUnitModeManager.ucRiderPreviewObjects.Count);
                Do(s, "click", "CLEAR");
                Assert.Empty(Slots);
                Assert.Empty(SQOLUnitModeManager.ucRiderPreviewObjects);
                Assert.Empty(Object.FindObjectsOfType<SQOLRiderPreviewAnchor>());
            }
        }

        /// <summary>
        /// When there are no slots, a rider set through the game's own "rider" command stays native
        /// and can be imported as a slot that keeps the native mount settings. When slots exist,
        /// the game's pick replaces slot 0, and "rider none" clears every slot.
        /// </summary>
        [Fact]
        public void ARiderPickedInTheGameBecomesSlotZeroAndClearingItThereClearsTheSlots()
        {
            using (Session s = Riders())
            {
                // With no slots the game's rider stays native, and can be imported.
                Assert.Equal("", s.Run("rider Peasant"));
                Assert.Empty(Slots);
                Assert.Contains("IMPORT NATIVE RIDER(S) TO EDIT (1)", s.Run("print"));
                Do(s, "click", "IMPORT NATIVE RIDER(S)");
                Assert.Equal("Peasant", Slots.Single().riderName);
                // Exactly one Peasant unit must exist after the import, so the native rider is not
                // shown twice.
                Assert.True(Slots[0].preserveNativeMountSettings);
                Assert.Equal(new[] { "Peasant" }, PreviewNames());
                Assert.Single(Object.FindObjectsOfType<Unit>(), u => u.name == "Peasant");
                Do(s, "click", "CLEAR");

                // With slots, the game's pick replaces slot 0 and its preview.
                Pick(s, "Viking");
                Pick(s, "Peasant");
                // The game's pick replaces slot 0 in both the slot list and the previews, and
                // leaves slot 1 (Peasant) as it was.
                Assert.Equal("", s.Run("rider Knight"));
                Assert.Equal(new[] { "Knight", "Peasant" }, Slots.Select(r => r.riderName));
                Assert.Equal("4002", Slots[0].riderGuid);
                Assert.Equal(new[] { "Knight", "Peasant" }, PreviewNames());
                Assert.Single(Object.FindObjectsOfType<Unit>(), u => u.name == "Knight");
                Assert.Contains("1. Knight [Lock:Torso | Die]", s.Run("print"));

                // Clearing the game's rider also clears every slot and every preview anchor.
                Assert.Equal("", s.Run("rider none"));
                Assert.Empty(Slots);
                Assert.Empty(Object.FindObjectsOfType<SQOLRiderPreviewAnchor>());
                Assert.Contains("RIDERS (0)", s.Run("print"));
            }
        }

        /// <summary>
        /// The typed Y is not an undo step: the last undo leaves Y at 1. Worked through: the Hip
        /// click and the Hold pick give UNDO (2), and RESET makes it UNDO (3). Undo 3 brings back Y
        /// 1 on the Hip, undo 2 brings back mountType 0, and undo 1 brings back Torso with Y still
        /// 1.
        /// </summary>
        [Fact]
        public void UndoStepsBackEachEditAndResetPosRotZeroesTheOffset()
        {
            using (Session s = Riders())
            {
                Pick(s, "Viking");
                Vector3 torso = MainUnit().data.torso.position;
                Do(s, "type", "RiderPosYField | 1");
                Do(s, "click", "Hip");
                Do(s, "select", "#1 | Hold");
                // Two undo steps are expected at this point, counting the Hip click and the Hold
                // pick.
                Assert.Contains("UNDO (2)", s.Run("print"));

                Do(s, "click", "RESET POS/ROT");
                Seat(Slots[0], 0f, 0f, 0f);
                Near(MainUnit().data.hip.position, PreviewHip(0));
                Assert.Contains("\"0.00\" {RiderPosYField}", s.Run("print"));

                // The undo button's label carries the step count, so each click has to name the
                // current count.
                Do(s, "click", "UNDO (3)");
                Seat(Slots[0], 0f, 1f, 0f);
                Near(MainUnit().data.hip.position + Vector3.up, PreviewHip(0));
                Assert.Contains("\"1.00\" {RiderPosYField}", s.Run("print"));
                Do(s, "click", "UNDO (2)");
                Assert.Equal(0, Slots[0].mountType);
                Do(s, "click", "UNDO (1)");
                Assert.Equal("Torso", Slots[0].attachBone);
                // With the undo history empty the bone is back on Torso, but the 1 typed into Y
                // stays, so the hip sits one unit above the torso.
                Near(torso + Vector3.up, PreviewHip(0));
                Assert.DoesNotContain("UNDO (", s.Run("print"));

                // Selecting another rider starts a fresh undo history.
                Pick(s, "Knight");
                Do(s, "type", "RiderPosXField | 2");
                Do(s, "click", "Head");
                Do(s, "click", "1. Viking");
                // Selecting another row starts a new undo history, so the edits made on Knight
                // leave no UNDO button.
                Assert.DoesNotContain("UNDO (", s.Run("print"));
            }
        }
    }
}
