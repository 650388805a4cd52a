/*
 * Drives the plug-in's game patches through the host's scripted Session and checks the units,
 * blueprints and UI that result. Each test starts a fresh Session and issues text commands through
 * Run, which returns an empty string on success. Unit Mode settings (riders, unit lift, part lock)
 * are entered through the window and then saved, placed, tested or respawned. The tests then find
 * the resulting units in the scene and compare their transforms and components. Static state on
 * SQOLUnitModeManager and the content database is read directly to confirm what the window
 * changed.
 */
using System.Linq;
using Host;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using Xunit;

namespace CalviLor.Tests
{
    public class GamePatchTests
    {
        /// <summary>
        /// Unit Mode is reached only through the QoL Hub, so the hub has to be opened before any
        /// Unit Mode control exists on the screen.
        /// </summary>
        private static void OpenUnitMode(Session s)
        {
            s.Run("click | OPEN");
            s.Run("click QoL Hub | Unit Mode");
        }

        /// <summary>
        /// AddRider switches to the RIDERS tab, opens the picker and picks the unit. The picker
        /// click is asserted to return "", so a rider that cannot be found fails here rather than
        /// further down the test.
        /// </summary>
        private static void AddRider(Session s, string unit)
        {
            s.Run("click Unit Mode | RIDERS");
            s.Run("click Unit Mode | ADD RIDER");
            Assert.Equal("", s.Run("click Unit Mode | + " + unit));
        }

        /// <summary>The root unit of that name in the scene (placed, tested or previewed).</summary>
        private static Unit[] Units(string name)
        {
            // Only root objects are kept. A unit that is parented into another (for example a
            // rider held on a seat) would otherwise show up twice under the same name.
            return Object.FindObjectsOfType<Unit>().Where(u => u.name == name && u.transform.parent == null).ToArray();
        }

        /// <summary>
        /// The saved record carries a locked Viking on the head and a free-walk Peasant at offset
        /// (2, 2) with a 0.5 s drop. The unit itself is lifted by 1 and has its parts locked as
        /// movable. Placing MyKnight has to rebuild all of this on the spawned unit.
        /// </summary>
        [Fact]
        public void ASavedUnitModeIsAppliedWhenTheUnitSpawnsForBattle()
        {
            using (Session s = new Session())
            {
                OpenUnitMode(s);
                AddRider(s, "Viking");
                s.Run("click Unit Mode | Head");
                s.Run("type Unit Mode | RiderPosYField | 0.3");
                AddRider(s, "Peasant");
                s.Run("click Unit Mode | FREE WALK");
                s.Run("type Unit Mode | RiderPosXField | 2");
                s.Run("type Unit Mode | RiderPosYField | 2");
                s.Run("type Unit Mode | RiderDropDelayField | 0.5");
                s.Run("click Unit Mode | UNIT POS");
                s.Run("type Unit Mode | UnitPosYField | 1");
                s.Run("click Unit Mode | LOCK");
                // The "@3" suffix picks the third control with that label, here the third unlocked
                // part-lock button.
                s.Run("click Unit Mode | 🔓 UNLOCKED (NORMAL)@3");
                s.Run("click Unit Mode | 🦴 LOCKED (MOVABLE)");
                s.Run("save MyKnight");
                s.Run("place MyKnight 5 5");

                Unit knight = Units("MyKnight").Single();
                // Editor rider previews carry SQOLRiderPreviewAnchor, so filtering on it leaves
                // only the rider that was spawned with the placed unit.
                Unit viking = Units("Viking").Single(u => u.GetComponent<SQOLRiderPreviewAnchor>() == null);
                Unit peasant = Units("Peasant").Single(u => u.GetComponent<SQOLRiderPreviewAnchor>() == null);
                // The locked rider sits on a seat made under the head, 0.3 above it.
                Mount mount = viking.GetComponent<Mount>();
                Assert.True(mount.IsMounted);
                // The Head choice is visible in the hierarchy: the seat is parented to the
                // knight's head bone, and its local Y equals the 0.3 typed into RiderPosYField.
                Assert.Same(knight.data.head, mount.Seat.transform.parent);
                Assert.Equal(0.3f, mount.Seat.transform.localPosition.y, 3);
                Assert.NotNull(viking.GetComponent<SQOLMountedRiderController>());
                // The rider's hip is expected to sit at the seat's world height, which is how the
                // test checks that the mounted controller keeps it there.
                Assert.Equal(mount.Seat.transform.position.y, viking.data.hip.position.y, 3);
                // The free-walk rider stands beside the unit, level with it until the battle, and follows it.
                Assert.NotNull(peasant.GetComponent<SQOLSquadCompanionController>());
                // Worked example: the unit is placed at (5, 0, 5), and the rider's X offset of 2
                // gives (7, 0, 5). The Y offset of 2 is not applied while placing, so the rider
                // stays at ground level.
                Assert.Equal(new Vector3(7f, 0f, 5f), peasant.transform.position);
                // Before the battle the unit-position lift of 1 is not yet applied, so the knight
                // still stands at height 0.
                Assert.Equal(0f, knight.transform.position.y);
                Assert.NotNull(knight.GetComponent<SQOLPartLockController>());

                // Starting the battle is what applies the lift, so the same objects are measured
                // again below.
                s.Run("battle");
                // The lift: the unit (with its rider) by 1, the free-walk rider by 1 + 2.
                Assert.Equal(1f, knight.transform.position.y, 3);
                Assert.Equal(mount.Seat.transform.position.y, viking.data.hip.position.y, 3);
                Assert.Equal(3f, peasant.transform.position.y, 3);
                Assert.True(knight.GetComponent<SQOLMainUnitPositionController>().enabled);
                // At the host's 60 frames a second, 40 frames is about 0.67 s, which is past the
                // rider's 0.5 s drop delay.
                s.Run("frames 40");
                // After its 0.5 s drop delay the free-walk rider falls with a parachute; the hip is held.
                Assert.NotNull(peasant.GetComponent<SQOLParachuteController>());
                Assert.False(peasant.data.takeFallDamage);
                Assert.True(knight.data.hip.GetComponent<Rigidbody>().isKinematic);
                // Physics is not simulated: the unit is moved as the battle would, and the rider steers after it.
                knight.transform.position += new Vector3(10f, 0f, 0f);
                // The knight is moved 10 along X by hand. Two frames later the Peasant's torso is
                // expected to have positive X velocity, meaning it is steering after the unit.
                s.Run("frames 2");
                Assert.True(peasant.data.torso.GetComponent<Rigidbody>().velocity.x > 0f);
            }
        }

        /// <summary>
        /// Cavalry has no Unit Mode record, so the stock spawn is expected. The horse stays at its
        /// placed position, its Knight sits on the horse's own MountPos, and nothing from the
        /// CalviLor namespace is attached.
        /// </summary>
        [Fact]
        public void AUnitWithoutARecordSpawnsUnchanged()
        {
            using (Session s = new Session())
            {
                s.Run("place Cavalry 4 4");
                s.Run("battle");
                s.Run("frames 5");
                Unit horse = Units("Cavalry").Single();
                // Several Knights can exist in the scene, so the one whose X equals the placement
                // X of 4 is taken as Cavalry's rider.
                Unit rider = Units("Knight").Single(u => u.transform.position.x == 4f);
                Assert.Equal(new Vector3(4f, 0f, 4f), horse.transform.position);
                Assert.Same(horse.GetComponentInChildren<MountPos>(), rider.GetComponent<Mount>().Seat);
                Assert.DoesNotContain(horse.spawnedObjects.SelectMany(o => o.GetComponents<MonoBehaviour>()), c => c.GetType().Namespace == "CalviLor");
            }
        }

        /// <summary>
        /// No save happens here. "test" has to pick up the Unit Mode state currently in the window,
        /// including the lift of 1 and the rider.
        /// </summary>
        [Fact]
        public void TheEditorsTestGetsTheLiveUnitMode()
        {
            using (Session s = new Session())
            {
                OpenUnitMode(s);
                AddRider(s, "Viking");
                s.Run("click Unit Mode | UNIT POS");
                s.Run("type Unit Mode | UnitPosYField | 1");
                s.Run("test");
                Unit knight = Units("Knight").Single();
                Unit viking = Units("Viking").Single(u => u.GetComponent<SQOLRiderPreviewAnchor>() == null);
                Assert.Equal(1f, knight.transform.position.y, 3);
                Assert.NotNull(viking.GetComponent<SQOLMountedRiderController>());
                // No bone was chosen, so the rider uses the default Torso bone and its seat is
                // parented to the knight's torso.
                Assert.Same(knight.data.torso, viking.GetComponent<Mount>().Seat.transform.parent);
            }
        }

        /// <summary>
        /// The unit is saved and placed, then changed and saved again under the same name. The
        /// board's team layout must point at the newest blueprint, and so must a unit re-placed
        /// from that layout.
        /// </summary>
        [Fact]
        public void AUnitSavedAgainIsPlacedInItsNewestVersion()
        {
            using (Session s = new Session())
            {
                s.Run("save MyKnight");
                s.Run("place MyKnight 5 5");
                s.Run("equip Crown");
                // With no name given, "save" writes over the unit that is being edited. Only one
                // MyKnight blueprint is expected afterwards, as the Single call below requires.
                s.Run("save");
                UnitBlueprint newest = DM.ContentDatabase.Instance().GetAllUnitBlueprints().Single(u => u.Entity.Name == "MyKnight");
                // After the Crown is equipped, the newest blueprint is expected to hold 4 props.
                Assert.Equal(4, newest.m_props.Length);
                Assert.Same(newest, ServiceLocator.GetService<GameModeService>().CurrentGameMode.TeamLayouts.GetTeamLayout(Team.Red).Single().UnitBlueprint);
                // After the battle the board is placed again from the layout: the unit comes back as saved last.
                s.Run("battle");
                // Going back to placement rebuilds the board from the layout, so the unit placed
                // there has to use the newest blueprint and wear the Crown.
                s.Run("placement");
                Unit placed = Units("MyKnight").Single();
                Assert.Same(newest, placed.unitBlueprint);
                Assert.Contains(placed.GetComponentsInChildren<CharacterItem>(), c => c.name == "Crown(Clone)");
            }
        }

        /// <summary>
        /// A prop edited with the Transform tools is checked in three places: in the saved
        /// blueprint, in the JSON held by CustomUnitHandler, and after a full unit set is applied
        /// again.
        /// </summary>
        [Fact]
        public void PropTransformsSurviveSavingLoadingAndRespawning()
        {
            using (Session s = new Session())
            {
                s.Run("click | OPEN");
                s.Run("click QoL Hub | Transform");
                s.Run("click QoL Hub | M-Equip");
                s.Run("equip Gauntlets");
                s.Run("cell 4 click");
                s.Run("frames 15");
                s.Run("type Transform Tools | PosYField | 0.25");
                s.Run("type Transform Tools | RotYField | 90");
                s.Run("type Transform Tools | ScaleXField | 2");
                // The "Left Only" equip choice is stored as UnitRig.EquipType.Secondary, which the
                // asserts below check.
                s.Run("select M-Equip | #1 | Left Only");
                s.Run("save Gauntleteer");
                UnitBlueprint saved = DM.ContentDatabase.Instance().GetAllUnitBlueprints().Single(u => u.Entity.Name == "Gauntleteer");
                PropItemData data = saved.m_propData[3];
                // The stored position offset is not the raw 0.25. Its Y is what
                // Main.EncodePositionOffset gives for a 90° Y rotation and a 0.25 Y offset, and X
                // and Z stay 0.
                Assert.Equal(new Vector3(0f, Main.EncodePositionOffset(new Vector3(0f, 90f, 0f), new Vector3(0f, 0.25f, 0f)).y, 0f), data.m_positionOffset);
                Assert.Equal(new Vector3(2f, 1f, 1f), data.m_scale);
                Assert.Equal(UnitRig.EquipType.Secondary, data.m_equip);
                // The serialized copy is looked up by the blueprint's GUID and must match the
                // in-memory prop data on offset, scale and equip.
                SerializedUnitBlueprint json = JsonUtility.FromJson<SerializedUnitBlueprint>(Landfall.TABS.Workshop.CustomUnitHandler.SavedUnits[saved.Entity.GUID]);
                Assert.Equal(data.m_positionOffset, json.m_propData[3].m_positionOffset);
                Assert.Equal(data.m_scale, json.m_propData[3].m_scale);
                Assert.Equal(data.m_equip, json.m_propData[3].m_equip);

                // A full unit set keeps the unit in its saved form; applying it loads it back.
                s.Run("click QoL Hub | Unit Mode");
                s.Run("click Unit Mode | SETS");
                s.Run("click Unit Mode | SAVE CURRENT FULL UNIT");
                s.Run("clear");
                // After "clear", APPLY has to bring the prop back into slot 3 with the same data.
                // The spawned prop's local transform must show the decoded values again: Y 0.25,
                // 90° Y rotation and a scale of (2, 1, 1).
                s.Run("click Unit Mode | APPLY");
                UnitEditorManager.EquipedClothingWrapper gauntlets = s.Editor.EquipedClothes[3];
                Assert.Equal(data.m_positionOffset, gauntlets.propData.m_positionOffset);
                Assert.Equal(data.m_scale, gauntlets.propData.m_scale);
                Assert.Equal(UnitRig.EquipType.Secondary, gauntlets.propData.m_equip);
                Transform spawned = gauntlets.spawnedProp.transform;
                Assert.Equal(0.25f, spawned.localPosition.y, 3);
                Assert.Equal(90f, spawned.localEulerAngles.y, 2);
                Assert.Equal(new Vector3(2f, 1f, 1f), spawned.localScale);
            }
        }

        /// <summary>
        /// Eight props equipped three times over go past the game's own limit. The test expects 27
        /// spawned props, a counter showing "27 / ∞", and four abilities kept together.
        /// </summary>
        [Fact]
        public void MoreClothingAndAbilitiesThanTheGameAllowsCanBeEquippedAndTheCounterShowsInfinity()
        {
            using (Session s = new Session())
            {
                string[] props = { "Viking Helmet", "Knight Helmet", "Crown", "Fur Cape", "Chest Plate", "Leather Belt", "Gauntlets", "Boots" };
                for (int round = 0; round < 3; round++)
                {
                    foreach (string prop in props) s.Run("equip " + prop);
                }
                // Only wrappers with a spawned prop are counted, so entries without a spawned
                // object do not add to the total.
                Assert.Equal(27, s.Editor.EquipedClothes.Count(w => w.spawnedProp != null));
                PageCounter counter = Object.FindObjectOfType<PageCounter>();
                Assert.Equal("27", counter.PageNumber.text);
                Assert.Equal("∞", counter.Count.text);
                foreach (string ability in new[] { "Dash", "Block", "Heal", "Leap" }) s.Run("ability " + ability);
                Assert.Contains("abilities: Dash, Block, Heal, Leap", s.Run("unit"));
            }
        }

        /// <summary>
        /// PageCounter.Set is called directly to check the limit. 9999 is shown as is, while a
        /// count of 10000 shows "∞" and the page number 12000 is shown as 10000.
        /// </summary>
        [Fact]
        public void ThePageCounterShowsNormalNumbersBelowTenThousand()
        {
            using (Session s = new Session())
            {
                PageCounter counter = Object.FindObjectOfType<PageCounter>();
                counter.Set(5, 9999);
                Assert.Equal("5 / 9999", counter.PageNumber.text + " / " + counter.Count.text);
                counter.Set(12000, 10000);
                Assert.Equal("10000 / ∞", counter.PageNumber.text + " / " + counter.Count.text);
            }
        }

        /// <summary>
        /// Switching the base with "base 1" has to remove the placed Peasant while keeping the
        /// Viking rider preview. "clear" must then reset the static Unit Mode state and the
        /// window's fields.
        /// </summary>
        [Fact]
        public void TheEditorRemovesLeftoverUnitsOnRespawnAndClearUnitResetsUnitMode()
        {
            using (Session s = new Session())
            {
                OpenUnitMode(s);
                AddRider(s, "Viking");
                s.Run("click Unit Mode | UNIT POS");
                s.Run("type Unit Mode | UnitPosYField | 1");
                s.Run("place Peasant 5 5");
                // The new base appears as a Halfling, and the Peasant placed before the switch
                // must be gone.
                s.Run("base 1");
                Assert.Empty(Units("Peasant"));
                Assert.Single(Units("Halfling"));
                Assert.Single(Units("Viking"));

                s.Run("clear");
                // Clear is expected to zero the unit position and switch hover-in-place off, both
                // of which are static on SQOLUnitModeManager.
                Assert.Equal(Vector3.zero, SQOLUnitModeManager.activeUnitPos);
                Assert.False(SQOLUnitModeManager.activeHoverInPlace);
                Assert.Empty(Units("Viking"));
                string screen = s.Run("print");
                Assert.Contains("RIDERS (0)", screen);
                Assert.Contains("\"0.00\" {UnitPosYField}", screen);
            }
        }
    }
}
