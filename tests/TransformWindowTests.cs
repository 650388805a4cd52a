/*
 * Drives the transform tools of the prop list on the default Knight and checks every edit in two
 * places: the blueprint's saved prop data and the spawned prop's local transform. Saved offsets
 * pack rotation into the position value, so saved and spawned positions differ while the spawned
 * transform holds plain numbers. The tests cover typed fields, sliders, step buttons, undo, copy
 * and paste, group link with a shared pivot, mirror, clone, the step presets file and prop
 * nicknames. Tests that need a restart keep the plugin path and open a second Session on it.
 */
using System.IO;
using Host;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace CalviLor.Tests
{
    public class TransformWindowTests
    {
        // The Knight starts with 1. Knight Helmet (0, 0.2, 0), 2. Chest Plate (0, 0.05, 0.02), 3. Gauntlets (0, 0, 0).
        private static Session OpenPropList(string pluginPath = null)
        {
            // A null path is passed straight to Session; the restart tests pass the path of an
            // earlier session so its saves are read again.
            Session s = new Session(pluginPath);
            s.Run("click | OPEN");
            s.Run("click QoL Hub | Equipped Cards");
            s.Run("click X-Ray Prop List | LIST");
            return s;
        }

        /// <summary>
        /// Indexes are zero-based, so list row "2. Chest Plate" is index 1.
        /// </summary>
        private static PropItemData Saved(Session s, int i) => s.Editor.GetBlueprint().m_propData[i];

        /// <summary>
        /// Reads the live prop in the scene, which must follow each edit just as the saved data
        /// does.
        /// </summary>
        private static Transform Spawned(Session s, int i) => s.Editor.EquipedClothes[i].spawnedProp.transform;

        private static void Near(Vector3 expected, Vector3 actual)
        {
            // Vectors count as equal when they differ by less than 0.002 in length, which allows
            // for float rounding in the packed offsets.
            Assert.True((expected - actual).magnitude < 0.002f, "expected " + expected + " got " + actual);
        }

        /// <summary>
        /// Group link must be switched on before the right-clicks; each right-clicked row is then
        /// marked as a member of the group.
        /// </summary>
        private static void MarkGroup(Session s, params string[] rows)
        {
            s.Run("click QoL Hub | Power Tools");
            s.Run("click Power Tools | GROUP LINK");
            foreach (string row in rows) s.Run("rclick X-Ray Prop List | " + row);
        }

        [Fact]
        public void SelectingAPropRowShowsItAndTypedValuesReachTheBlueprintAndTheSpawnedProp()
        {
            using (Session s = OpenPropList())
            {
                s.Run("click X-Ray Prop List | 2. Chest Plate");
                string screen = s.Run("print");
                Assert.Contains("SELECTED: Chest Plate", screen);
                // The field shows the chest plate's Y of 0.05 with three decimals.
                Assert.Contains("\"0.050\" {PosYField}", screen);

                s.Run("type Transform Tools | ScaleXField | 2.5");
                s.Run("type Transform Tools | PosYField | 0.3");
                s.Run("type Transform Tools | RotYField | 90");

                Near(new Vector3(2.5f, 1f, 1f), Saved(s, 1).m_scale);
                // Y carries rotation 90 and position 0.30: 1000 + 90 * 1000 + 30.
                Near(new Vector3(0f, 91030f, 0.02f), Saved(s, 1).m_positionOffset);
                Near(new Vector3(2.5f, 1f, 1f), Spawned(s, 1).localScale);
                // The spawned prop keeps the plain position of 0.3, while the saved Y holds the
                // packed value.
                Near(new Vector3(0f, 0.3f, 0.02f), Spawned(s, 1).localPosition);
                Assert.Equal(90f, Spawned(s, 1).localEulerAngles.y, 2);
                // The helmet is not selected, so its saved offset keeps its start value.
                Near(new Vector3(0f, 0.2f, 0f), Saved(s, 0).m_positionOffset);
            }
        }

        [Fact]
        public void ASliderAndAStepButtonChangeThePropAndUndoStepsBack()
        {
            using (Session s = OpenPropList())
            {
                s.Run("click X-Ray Prop List | 1. Knight Helmet");
                // The first slider on the screen sets scale X, which moves from 1 to 2.
                s.Run("slide Transform Tools | #1 | 2");
                Near(new Vector3(2f, 1f, 1f), Saved(s, 0).m_scale);
                Near(new Vector3(2f, 1f, 1f), Spawned(s, 0).localScale);

                // A new step on the position X row starts as "1".
                s.Run("click Transform Tools | + Add@4");
                s.Run("click Transform Tools | +1");
                Near(new Vector3(1f, 0.2f, 0f), Saved(s, 0).m_positionOffset);
                Near(new Vector3(1f, 0.2f, 0f), Spawned(s, 0).localPosition);

                // The first undo takes back only the step button; the slider's scale of 2 is still
                // there.
                s.Run("click Transform Tools | ↩ UNDO");
                Near(new Vector3(0f, 0.2f, 0f), Saved(s, 0).m_positionOffset);
                Near(new Vector3(2f, 1f, 1f), Saved(s, 0).m_scale);
                // The second undo takes back the slider as well, on both the saved data and the
                // spawned prop.
                s.Run("click Transform Tools | ↩ UNDO");
                Near(Vector3.one, Saved(s, 0).m_scale);
                Near(Vector3.one, Spawned(s, 0).localScale);
            }
        }

        [Fact]
        public void ATypedValueThatIsNotANumberLeavesThePropAsItWas()
        {
            using (Session s = OpenPropList())
            {
                s.Run("click X-Ray Prop List | 2. Chest Plate");
                // Text that does not parse as a number is not applied to the prop.
                s.Run("type Transform Tools | ScaleZField | abc");
                s.Run("type Transform Tools | PosXField | 0.4");
                // Both the scale and the whole position, including the X typed after the bad
                // entry, must still hold their start values.
                Near(Vector3.one, Saved(s, 1).m_scale);
                Near(new Vector3(0f, 0.05f, 0.02f), Saved(s, 1).m_positionOffset);
                Near(new Vector3(0f, 0.05f, 0.02f), Spawned(s, 1).localPosition);
            }
        }

        [Fact]
        public void CopyThenPastePutsOnePropsTransformOnAnother()
        {
            using (Session s = OpenPropList())
            {
                s.Run("click X-Ray Prop List | 1. Knight Helmet");
                s.Run("type Transform Tools | ScaleYField | 2");
                s.Run("type Transform Tools | PosXField | 0.5");
                s.Run("type Transform Tools | RotZField | 45");
                // The copy holds the helmet's scale, position and rotation, and pasting them onto
                // the gauntlets replaces all three.
                s.Run("click Transform Tools | 📋 COPY");
                s.Run("click X-Ray Prop List | 3. Gauntlets");
                s.Run("click Transform Tools | 📥 PASTE");

                Near(new Vector3(1f, 2f, 1f), Saved(s, 2).m_scale);
                // Z carries rotation 45 and position 0: 1000 + 45 * 1000 + 0 = 46000.
                Near(new Vector3(0.5f, 0.2f, 46000f), Saved(s, 2).m_positionOffset);
                // The pasted Y of 0.2 is the helmet's start height, which was copied along with
                // the typed values.
                Near(new Vector3(0.5f, 0.2f, 0f), Spawned(s, 2).localPosition);
                Assert.Equal(45f, Spawned(s, 2).localEulerAngles.z, 2);
            }
        }

        [Fact]
        public void GroupLinkScalesMovesAndRotatesTheMarkedPropsAboutTheirPivot()
        {
            using (Session s = OpenPropList())
            {
                s.Run("click X-Ray Prop List | 1. Knight Helmet");
                s.Run("type Transform Tools | PosXField | 0.5");
                s.Run("click X-Ray Prop List | 2. Chest Plate");
                s.Run("type Transform Tools | PosXField | -0.5");
                s.Run("type Transform Tools | PosYField | 0.2");
                s.Run("type Transform Tools | PosZField | 0");
                // Pivot of the two: (0, 0.2, 0).
                MarkGroup(s, "1. Knight Helmet", "2. Chest Plate");
                // The status line counts the marked props.
                Assert.Contains("GROUP LINK ACTIVE (2 ITEMS)", s.Run("print"));

                // Scaling about the pivot doubles each prop's distance from it: the helmet at X
                // 0.5 moves to 1 and the chest plate at X -0.5 moves to -1.
                s.Run("type Transform Tools | GrpUniformScaleField | 2");
                Near(new Vector3(2f, 2f, 2f), Saved(s, 0).m_scale);
                Near(new Vector3(1f, 0.2f, 0f), Saved(s, 0).m_positionOffset);
                Near(new Vector3(-1f, 0.2f, 0f), Saved(s, 1).m_positionOffset);

                // Moving the group adds 0.1 to each member's Y, so the pivot moves up to 0.3 as
                // well.
                s.Run("type Transform Tools | GrpPosYField | 0.1");
                Near(new Vector3(1f, 0.3f, 0f), Saved(s, 0).m_positionOffset);

                // Turning by 90 about Y takes the helmet's offset from the pivot, (1, 0, 0), to
                // (0, 0, -1), and the chest plate's (-1, 0, 0) to (0, 0, 1); each saved Y then
                // packs rotation 90 with height 0.3.
                s.Run("type Transform Tools | GrpRotYField | 90");
                Near(new Vector3(0f, 91030f, -1f), Saved(s, 0).m_positionOffset);
                Near(new Vector3(0f, 91030f, 1f), Saved(s, 1).m_positionOffset);
                Near(new Vector3(0f, 0.3f, -1f), Spawned(s, 0).localPosition);
                Assert.Equal(90f, Spawned(s, 1).localEulerAngles.y, 2);
                // The gauntlets are not marked, so the group edit leaves them unchanged.
                Near(Vector3.zero, Saved(s, 2).m_positionOffset);
                Near(Vector3.one, Saved(s, 2).m_scale);
            }
        }

        [Fact]
        public void LockAsNewBaseKeepsTheGroupEditAndUndoGoesBackStepByStep()
        {
            using (Session s = OpenPropList())
            {
                MarkGroup(s, "1. Knight Helmet", "2. Chest Plate");
                s.Run("type Transform Tools | GrpUniformScaleField | 2");
                // Locking keeps the current scale on the props and sets the group field back to
                // 1.000, so the next value is measured from the new base.
                s.Run("click Transform Tools | 📌 LOCK AS NEW BASE");
                Assert.Contains("\"1.000\" {GrpUniformScaleField}", s.Run("print"));
                Near(new Vector3(2f, 2f, 2f), Saved(s, 1).m_scale);

                s.Run("type Transform Tools | GrpUniformScaleField | 2");
                // Typing 2 against the locked base doubles it again: 2 * 2 = 4.
                Near(new Vector3(4f, 4f, 4f), Saved(s, 1).m_scale);

                // Each undo goes back one step: first to the locked scale of 2, then to the start.
                s.Run("click Transform Tools | ↩ UNDO");
                Near(new Vector3(2f, 2f, 2f), Saved(s, 1).m_scale);
                s.Run("click Transform Tools | ↩ UNDO");
                Near(Vector3.one, Saved(s, 0).m_scale);
                Near(Vector3.one, Spawned(s, 1).localScale);
                // Scaling about the pivot had moved the helmet; undoing the scale also puts its
                // position back to its start.
                Near(new Vector3(0f, 0.2f, 0f), Saved(s, 0).m_positionOffset);
            }
        }

        [Fact]
        public void ConfirmMirrorFlipsOnlyTheTickedAxesOfThePropOrTheGroup()
        {
            using (Session s = OpenPropList())
            {
                s.Run("click X-Ray Prop List | 1. Knight Helmet");
                s.Run("type Transform Tools | ScaleXField | 1.5");
                s.Run("type Transform Tools | PosXField | 0.5");
                // No mirror axis is ticked yet, so confirming changes nothing.
                s.Run("click Transform Tools | ✓ CONFIRM MIRROR");
                Near(new Vector3(1.5f, 1f, 1f), Saved(s, 0).m_scale);

                // These clicks tick the Scale X and Pos X axes, and they stay ticked for the group
                // mirror below.
                s.Run("click Transform Tools | Scale X");
                s.Run("click Transform Tools | Pos X");
                s.Run("click Transform Tools | ✓ CONFIRM MIRROR");
                Near(new Vector3(-1.5f, 1f, 1f), Saved(s, 0).m_scale);
                Near(new Vector3(-0.5f, 0.2f, 0f), Saved(s, 0).m_positionOffset);
                Near(new Vector3(-0.5f, 0.2f, 0f), Spawned(s, 0).localPosition);

                MarkGroup(s, "1. Knight Helmet", "2. Chest Plate");
                // In a group, each marked prop has its ticked values negated on their own and not
                // mirrored about the pivot: the helmet's X of -0.5 becomes 0.5 instead of 0, which
                // a mirror about the pivot at -0.25 would give.
                s.Run("click Transform Tools | ✓ CONFIRM MIRROR");
                Near(new Vector3(1.5f, 1f, 1f), Saved(s, 0).m_scale);
                Near(new Vector3(0.5f, 0.2f, 0f), Saved(s, 0).m_positionOffset);
                // The chest plate's X position is 0, so only its scale X shows the flip.
                Near(new Vector3(-1f, 1f, 1f), Saved(s, 1).m_scale);
                Near(new Vector3(-1f, 1f, 1f), Spawned(s, 1).localScale);
                Near(Vector3.one, Saved(s, 2).m_scale);
            }
        }

        [Fact]
        public void CloneAndMirrorAddsAMirroredCopyNamedMirrorAndSelectsIt()
        {
            using (Session s = OpenPropList())
            {
                s.Run("click X-Ray Prop List | 1. Knight Helmet");
                s.Run("type Transform Tools | PosXField | 0.5");
                // With no axis ticked, no copy is added and the blueprint keeps its three props.
                s.Run("click Transform Tools | 📄 CLONE & MIRROR");
                Assert.Equal(3, s.Editor.GetBlueprint().m_propData.Length);

                s.Run("click Transform Tools | Pos X");
                s.Run("click Transform Tools | 📄 CLONE & MIRROR");
                // The 30 frames give the new copy time to spawn before its transform is read.
                s.Run("frames 30");
                Assert.Equal(4, s.Editor.GetBlueprint().m_propData.Length);
                // The prop reference keeps the plain name; the word Mirror shows only in the list
                // label checked below.
                Assert.Equal("Knight Helmet", s.Editor.GetBlueprint().m_props[3].name);
                Near(new Vector3(-0.5f, 0.2f, 0f), Saved(s, 3).m_positionOffset);
                Near(new Vector3(-0.5f, 0.2f, 0f), Spawned(s, 3).localPosition);
                // The source helmet keeps its X of 0.5; only the copy has it flipped.
                Near(new Vector3(0.5f, 0.2f, 0f), Saved(s, 0).m_positionOffset);
                Assert.Contains("4. Knight Helmet (Mirror) [Knight Helmet]", s.Run("print"));

                // The copy is the selected prop now.
                s.Run("type Transform Tools | ScaleYField | 2");
                Near(new Vector3(1f, 2f, 1f), Saved(s, 3).m_scale);
                Near(Vector3.one, Saved(s, 0).m_scale);
            }
        }

        [Fact]
        public void EditedStepsAreSavedToStepPresetsAndUsedAfterARestart()
        {
            // The plugin path is kept so the second session reads the same save folder.
            string pluginPath;
            using (Session s = OpenPropList())
            {
                pluginPath = s.PluginPath;
                s.Run("click X-Ray Prop List | 1. Knight Helmet");
                // Edit mode shows the steps as text fields, so a new step's value can be typed.
                s.Run("click Transform Tools | ✎ STEPS");
                s.Run("click Transform Tools | + Add@4");
                // In edit mode the new step is the text field right after PosXField.
                s.Run("type Transform Tools | #6 | 0.25");
                // Leaving edit mode writes the step presets file, which is read below after the
                // first session is disposed.
                s.Run("click Transform Tools | ✓ DONE");
            }
            string file = Path.Combine(pluginPath, "ZalnelorQoLSaves", "step_presets.json");
            // The posX list holds only the typed value; the step's starting value of "1" was
            // replaced.
            Assert.Equal(new[] { "0.25" }, JsonUtility.FromJson<AxisStepPresetsConfig>(File.ReadAllText(file)).posX.ToArray());

            using (Session s = OpenPropList(pluginPath))
            {
                s.Run("click X-Ray Prop List | 1. Knight Helmet");
                // The button exists only if the restarted session loaded the saved step, because
                // an unknown label does not give an empty reply.
                Assert.Equal("", s.Run("click Transform Tools | +0.25"));
                Near(new Vector3(0.25f, 0.2f, 0f), Saved(s, 0).m_positionOffset);
                Near(new Vector3(0.25f, 0.2f, 0f), Spawned(s, 0).localPosition);
            }
        }

        [Fact]
        public void ANicknameTypedForTheSelectedPropIsListedFoundAndKeptWithTheSavedUnit()
        {
            string pluginPath, names;
            using (Session s = OpenPropList())
            {
                pluginPath = s.PluginPath;
                names = Path.Combine(pluginPath, "ZalnelorQoLSaves", "unit_prop_names.json");
                s.Run("click QoL Hub | Transform");
                s.Run("click X-Ray Prop List | 2. Chest Plate");
                s.Run("type Transform Tools | PropAliasField | Iron Chest");
                // The search matches the nickname without regard to case and hides rows that do
                // not match.
                s.Run("type X-Ray Prop List | PropListSearchField | iron");
                string screen = s.Run("print");
                Assert.Contains("[Button] 2. Iron Chest [Chest Plate]", screen);
                Assert.DoesNotContain("1. Knight Helmet", screen);
                // The X button clears the search, so all rows show again.
                s.Run("click X-Ray Prop List | X");

                // The game's save files the nickname under the unit; loading the unit puts it back on the same prop.
                s.Run("save NickKnight");
                // The nickname file is written during the game's save, under the name the unit was
                // saved as.
                Assert.Contains("\"alias\": \"Iron Chest\"", File.ReadAllText(names));
                // The stock Knight has no nickname, so its row shows the plain prop name.
                s.Run("load Knight");
                s.Run("frames 15");
                Assert.Contains("[Button] 2. Chest Plate", s.Run("print"));
                s.Run("load NickKnight");
                s.Run("frames 15");
                Assert.Contains("[Button] 2. Iron Chest [Chest Plate]", s.Run("print"));

                // A blank nickname removes it; the unit saved again without one drops its record.
                s.Run("click X-Ray Prop List | 2. Iron Chest [Chest Plate]");
                s.Run("type Transform Tools | PropAliasField |");
                Assert.Contains("[Button] 2. Chest Plate", s.Run("print"));
                // Saving again without a name writes the unit under its current name, and with no
                // nickname left its record is removed from the file.
                s.Run("save");
                Assert.DoesNotContain("NickKnight", File.ReadAllText(names));
            }

            // A names file that does not parse is kept aside before the next save writes over it.
            File.WriteAllText(names, "{ broken");
            using (Session s = OpenPropList(pluginPath))
            {
                s.Run("click QoL Hub | Transform");
                s.Run("click X-Ray Prop List | 2. Chest Plate");
                s.Run("type Transform Tools | PropAliasField | Iron Chest");
                s.Run("save NickKnight");
            }
            // The broken text survives only in the .bak copy, and the fresh save still writes the
            // new nickname to the main file.
            Assert.Equal("{ broken", File.ReadAllText(names + ".bak"));
            Assert.Contains("\"alias\": \"Iron Chest\"", File.ReadAllText(names));
        }
    }
}
