/*
 * Tests the hub windows that work with the game's unit editor: the X-Ray Prop List cards and rows,
 * item grid scrolling, M-Equip sides, mass delete and mass copy marks, and saved outfit sets. Each
 * test builds a Session, opens the hub and the named windows through Open, and drives them with
 * text commands. It then checks the editor's equipped clothes, the blueprint, the IMGUI controls
 * recorded by IMGUIRecorder, or files under the plugin folder. Outfit sets are text files in
 * ZalnelorQoLSaves. One test reopens a Session on the same path to see a set survive a restart.
 * Another writes a set file by hand to bring in a prop the game lacks.
 */
using System.IO;
using System.Linq;
using Host;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace CalviLor.Tests
{
    public class EditorWindowTests
    {
        /// <summary>
        /// Title of the prop list window; click, type, slide and rclick commands address it by this
        /// name.
        /// </summary>
        private const string List = "X-Ray Prop List";

        // Opens the hub and the named windows from it.
        private static void Open(Session s, params string[] hubButtons)
        {
            s.Run("click | OPEN");
            // Every hub click must reply with an empty string, so a window button missing from the
            // hub fails the test here rather than at a later step.
            foreach (string b in hubButtons) Assert.Equal("", s.Run("click QoL Hub | " + b));
        }

        /// <summary>
        /// Names of the equipped props in equip order, the order used by the expected arrays.
        /// </summary>
        private static string[] Props(Session s) => s.Editor.EquipedClothes.Select(w => w.prop.name).ToArray();

        /// <summary>
        /// First wrapper with that prop name; once a mirrored clone exists two wrappers share the
        /// name Gauntlets, and this returns the earlier one.
        /// </summary>
        private static UnitEditorManager.EquipedClothingWrapper Prop(Session s, string name) => s.Editor.EquipedClothes.First(w => w.prop.name == name);

        /// <summary>
        /// Anchored y of the first ScrollRect's content, used as the game item grid's scroll
        /// offset, where 0 is the top.
        /// </summary>
        private static float GridY() => Object.FindObjectOfType<ScrollRect>().content.anchoredPosition.y;

        /// <summary>
        /// First recorded control whose text equals the string exactly, suffixes such as " [R]"
        /// included; First throws when none matches.
        /// </summary>
        private static IMGUIControl Control(string window, string text) => IMGUIRecorder.FindWindow(window).Controls.First(c => c.Text == text);

        /// <summary>
        /// Outfit set files are kept in ZalnelorQoLSaves under the session's plugin folder.
        /// </summary>
        private static string Saves(Session s, string file) => Path.Combine(s.PluginPath, "ZalnelorQoLSaves", file);

        // ---- Equipped Cards / X-Ray Prop List ----

        [Fact]
        public void EquippedCardsListThePropsAndOpenTheGamePages()
        {
            using (Session s = new Session())
            {
                Open(s, "Equipped Cards");
                string screen = s.Run("print");
                // In the cards view each prop shows as an icon texture and a numbered label.
                Assert.Contains("[Texture] (image Knight Helmet Icon)", screen);
                Assert.Contains("[Label] #1 Knight Helmet", screen);
                Assert.Contains("[Label] #3 Gauntlets", screen);
                // A card (an image button) opens the game's colour page for its prop.
                s.Run("click " + List + " | @2");
                GameObject itemPage = s.Editor.UIManager.transform.Find("EQUIPEDCLOTHING").gameObject;
                Assert.True(itemPage.activeSelf);
                // The page's SelectedItem text names the prop whose card was clicked.
                Assert.Equal("Chest Plate", itemPage.transform.Find("SelectedItem").GetComponent<Text>().text);

                s.Run("click " + List + " | LIST");
                // In LIST view clicking a row selects its prop, and print then shows it after
                // "SELECTED:".
                Assert.Equal("", s.Run("click " + List + " | 1. Knight Helmet"));
                Assert.Contains("SELECTED: Knight Helmet", s.Run("print"));

                // COLOR opens the same game page, this time for the prop selected in the list.
                s.Run("click " + List + " | COLOR");
                Assert.Equal("Knight Helmet", itemPage.transform.Find("SelectedItem").GetComponent<Text>().text);

                // + ADD CLOTHES hides the colour page and shows the game's content grid in its
                // place.
                s.Run("click " + List + " | + ADD CLOTHES");
                Assert.False(itemPage.activeSelf);
                Assert.True(Object.FindObjectOfType<UnitEditorContentGrid>().gameObject.activeSelf);

                // END selects the last equipped prop.
                s.Run("click " + List + " | END");
                Assert.Contains("SELECTED: Gauntlets", s.Run("print"));
                // END scrolls to the end of the cards: the last card and row show, also after the wheel pulls
                // the list past its end (the colour page hides the catalog, looked for again after 0.5 s).
                Assert.True(Control(List, "#3 Gauntlets").InView);
                s.Run("click " + List + " | COLOR");
                s.Run("frames 40");
                s.Run("mouse 700 500");
                // The wheel is turned far past the last card, and the last card must still be in
                // view afterwards.
                s.Run("wheel -20");
                Assert.True(Control(List, "#3 Gauntlets").InView);
                s.Run("click " + List + " | LIST");
                // Back in LIST view, the last row is also scrolled into view.
                Assert.True(Control(List, "3. Gauntlets").InView);
            }
        }

        [Fact]
        public void PropListSearchesByNameOrAliasAndShowsSideAndColumns()
        {
            using (Session s = new Session())
            {
                Open(s, "Equipped Cards", "M-Equip");
                s.Run("click " + List + " | LIST");
                s.Run("click " + List + " | 3. Gauntlets");
                s.Run("select M-Equip | #1 | Left Only");
                // A one-sided prop's row ends with [L] or [R], following the side picked in
                // M-Equip.
                Assert.Contains("[Button] 3. Gauntlets [L]", s.Run("print"));
                s.Run("select M-Equip | #1 | Right Only");
                Assert.Contains("[Button] 3. Gauntlets [R]", s.Run("print"));

                // CLONE & MIRROR names the copy after the original: an alias.
                s.Run("click Transform Tools | Pos X");
                s.Run("click Transform Tools | CLONE & MIRROR");
                s.Run("frames 15");
                Assert.Contains("[Button] 4. Gauntlets (Mirror) [Gauntlets] [R]", s.Run("print"));

                // Search matches the alias regardless of case: "mirror" keeps row 4 and drops row
                // 3, and "HELM" finds the Knight Helmet.
                s.Run("type " + List + " | PropListSearchField | mirror");
                string screen = s.Run("print");
                Assert.Contains("4. Gauntlets (Mirror)", screen);
                Assert.DoesNotContain("3. Gauntlets", screen);
                s.Run("type " + List + " | PropListSearchField | HELM");
                Assert.Contains("1. Knight Helmet", s.Run("print"));
                Assert.DoesNotContain("2. Chest Plate", s.Run("print"));
                s.Run("type " + List + " | PropListSearchField | dragon");
                // A search with no match shows a message naming the search text in quotes.
                Assert.Contains("No prop matching \"dragon\"", s.Run("print"));
                // X clears the search, and every row shows again.
                s.Run("click " + List + " | X");
                Assert.Contains("2. Chest Plate", s.Run("print"));

                // CARD SIZE: four to a row keeps the four cards on one row, two to a row makes two rows.
                s.Run("click " + List + " | CARDS");
                // At the default card size all four cards share one row, so the first and the
                // fourth have the same y.
                Assert.Equal(Control(List, "#1 Knight Helmet").Rect.y, Control(List, "#4 Gauntlets (Mirror)").Rect.y);
                // Slider #2 set to 2 gives two cards to a row: cards 1 and 2 share a y, and card 3
                // sits lower.
                s.Run("slide " + List + " | #2 | 2");
                Assert.Contains("Big (2/row)", s.Run("print"));
                Assert.Equal(Control(List, "#1 Knight Helmet").Rect.y, Control(List, "#2 Chest Plate").Rect.y);
                Assert.True(Control(List, "#3 Gauntlets [R]").Rect.y > Control(List, "#1 Knight Helmet").Rect.y);
            }
        }

        // ---- Item grid scrolling ----

        [Fact]
        public void ArrowsAndWheelScrollTheGameItemGrid()
        {
            using (Session s = new Session())
            {
                Open(s, "Equipped Cards");
                s.Run("click " + List + " | ▼ DOWN");
                // One ▼ DOWN click moves the grid 800 units per second for one unscaled frame; ▲
                // UP brings it back to 0.
                float step = 800f * Time.unscaledDeltaTime;
                Assert.Equal(step, GridY(), 2);
                s.Run("click " + List + " | ▲ UP");
                Assert.Equal(0f, GridY(), 2);

                // Slider #1 at 4000 is five times the 800 base speed, so the same click now moves
                // 5 × step.
                s.Run("slide " + List + " | #1 | 4000");
                s.Run("click " + List + " | ▼ DOWN");
                Assert.Equal(5f * step, GridY(), 2);

                s.Run("mouse 600 200");
                // With the mouse at x 600 over the grid, one wheel notch down adds 95 to the
                // offset.
                s.Run("wheel -1");
                Assert.Equal(5f * step + 95f, GridY(), 2);
                // The grid stops at its end: 4 rows of 150 in a 400 high view.
                s.Run("wheel -3");
                Assert.Equal(200f, GridY(), 2);
            }
        }

        [Fact]
        public void WheelOnTheRightSideLeavesTheGridAndANewPageStartsAtTheTop()
        {
            using (Session s = new Session())
            {
                // At x 1200 the mouse is off the grid, so the wheel leaves the offset at 0.
                s.Run("mouse 1200 200");
                s.Run("wheel -1");
                Assert.Equal(0f, GridY());

                s.Run("mouse 600 200");
                s.Run("wheel -1");
                Assert.Equal(95f, GridY(), 2);
                // Going to WEAPONS and back to CLOTHINGTYPES resets the offset from 95 to 0.
                s.Run("page WEAPONS");
                s.Run("page CLOTHINGTYPES");
                Assert.Equal(0f, GridY());
            }
        }

        // ---- M-Equip ----

        [Fact]
        public void MEquipSetsTheSelectedPropsSide()
        {
            using (Session s = new Session())
            {
                Open(s, "Equipped Cards", "M-Equip");
                s.Run("click " + List + " | LIST");
                s.Run("click " + List + " | 3. Gauntlets");
                s.Run("select M-Equip | #1 | Left Only");

                UnitEditorManager.EquipedClothingWrapper gauntlets = Prop(s, "Gauntlets");
                // Left Only is stored as EquipType.Secondary on the blueprint's third prop data
                // entry (index 2, the gauntlets).
                Assert.Equal(UnitRig.EquipType.Secondary, s.Editor.GetBlueprint().m_propData[2].m_equip);
                // Left only: the right gauntlet's mesh is hidden, the mirrored left one stays.
                Assert.False(gauntlets.spawnedProp.GetComponentInChildren<MeshFilter>(true).gameObject.activeSelf);
                // The unselected helmet keeps Primary.
                Assert.Equal(UnitRig.EquipType.Primary, Prop(s, "Knight Helmet").propData.m_equip);

                // Both sets Primary again and shows the hidden mesh once more.
                s.Run("select M-Equip | #1 | Both");
                Assert.Equal(UnitRig.EquipType.Primary, gauntlets.propData.m_equip);
                Assert.True(gauntlets.spawnedProp.GetComponentInChildren<MeshFilter>(true).gameObject.activeSelf);
            }
        }

        [Fact]
        public void MEquipInGroupModeSetsEveryMarkedProp()
        {
            using (Session s = new Session())
            {
                Open(s, "Equipped Cards", "M-Equip", "Power Tools");
                s.Run("click " + List + " | LIST");
                // In GROUP LINK mode right-clicking rows links them, and M-Equip then applies its
                // choice to every linked prop: Right Only gives Utility to the helmet and the
                // gauntlets, while the unlinked plate keeps Primary.
                s.Run("click Power Tools | GROUP LINK");
                s.Run("rclick " + List + " | 1. Knight Helmet");
                s.Run("rclick " + List + " | 3. Gauntlets");
                s.Run("select M-Equip | #1 | Right Only");
                Assert.Equal(new[] { UnitRig.EquipType.Utility, UnitRig.EquipType.Primary, UnitRig.EquipType.Utility },
                    s.Editor.EquipedClothes.Select(w => w.propData.m_equip).ToArray());
            }
        }

        // ---- Mass delete ----

        [Fact]
        public void MassDeleteRemovesExactlyTheMarkedProps()
        {
            using (Session s = new Session())
            {
                Open(s, "Equipped Cards", "Power Tools");
                s.Run("click " + List + " | LIST");
                s.Run("click Power Tools | MASS DELETE");
                s.Run("rclick " + List + " | 1. Knight Helmet");
                s.Run("rclick " + List + " | 3. Gauntlets");
                // A row marked for deletion shows the [DEL] prefix.
                Assert.Contains("[DEL] 1. Knight Helmet", s.Run("print"));
                // The spawned helmet is kept so the test can check it is destroyed; == null uses
                // Unity's overloaded equality, under which a destroyed object counts as null.
                CharacterItem helmet = Prop(s, "Knight Helmet").spawnedProp;

                Assert.Equal("", s.Run("click Power Tools | CONFIRM DELETE (2 ITEMS)"));
                Assert.Equal(new[] { "Chest Plate" }, Props(s));
                Assert.True(helmet == null);
            }
        }

        [Fact]
        public void MassDeleteMarksSelectAllClearAndNothingMarked()
        {
            using (Session s = new Session())
            {
                Open(s, "Equipped Cards", "Power Tools");
                s.Run("click " + List + " | LIST");
                s.Run("click Power Tools | MASS DELETE");
                // Nothing marked: no confirm button, nothing removed.
                Assert.StartsWith("not on the screen", s.Run("click Power Tools | CONFIRM DELETE"));
                Assert.Equal(3, Props(s).Length);

                // SELECT ALL PROPS marks all three, and CLEAR (3) unmarks them, so the confirm
                // button disappears.
                s.Run("click Power Tools | SELECT ALL PROPS");
                Assert.Contains("CONFIRM DELETE (3 ITEMS)", s.Run("print"));
                s.Run("click Power Tools | CLEAR (3)");
                Assert.DoesNotContain("CONFIRM DELETE", s.Run("print"));

                // Mass copy switches delete mode off and drops its marks.
                s.Run("rclick " + List + " | 1. Knight Helmet");
                s.Run("click Power Tools | MASS COPY");
                Assert.Contains("MASS DELETE (Right-Click): OFF", s.Run("print"));
                Assert.DoesNotContain("[DEL]", s.Run("print"));
            }
        }

        // ---- Capture outfit sets ----

        [Fact]
        public void MassCopyMarksSaveAnOutfitSet()
        {
            using (Session s = new Session())
            {
                Open(s, "Equipped Cards", "Power Tools");
                s.Run("click " + List + " | LIST");
                s.Run("click Power Tools | MASS COPY");
                s.Run("rclick " + List + " | 2. Chest Plate");
                s.Run("rclick " + List + " | 3. Gauntlets");
                // A row marked for copying shows the [CPY] prefix.
                Assert.Contains("[CPY] 2. Chest Plate", s.Run("print"));
                // After SAVE SET, the Outfit Sets window shows an editable name "Outfit Set 1",
                // and copy mode has been switched off.
                s.Run("click Power Tools | SAVE SET (2 ITEMS)");
                s.Run("click QoL Hub | Outfit Sets");
                string screen = s.Run("print");
                Assert.Contains("[TextField] \"Outfit Set 1\"", screen);
                Assert.Contains("MASS COPY TO SET (Right-Click): OFF", screen);
                // [ S ] writes the set to a file named after the set, with spaces turned into
                // underscores: "Outfit Set 1" becomes Outfit_Set_1.txt.
                s.Run("click Saved Outfit Sets | [ S ]");
                string[] lines = File.ReadAllLines(Saves(s, "Outfit_Set_1.txt"));
                // Layout per prop: a PROP line, then S scale, P position and R rotation, then E, C
                // and T lines. The plate's C and T lines hold two comma-separated values where the
                // gauntlets' hold one.
                Assert.Equal(new[] { "===SET===", "Outfit Set 1", "PROP|Chest Plate", "S|1|1|1", "P|0|0.05|0.02", "R|0|0|0", "E|0", "C|5,0", "T|0,1",
                    "PROP|Gauntlets", "S|1|1|1", "P|0|0|0", "R|0|0|0", "E|0", "C|5", "T|0" }, lines);
            }
        }

        [Fact]
        public void SaveAllEquippedKeepsAliasTransformSideAndColours()
        {
            using (Session s = new Session())
            {
                Open(s, "Equipped Cards", "M-Equip", "Power Tools");
                s.Run("click Power Tools | MASS COPY");
                // With copy mode on but nothing marked there is no SAVE SET.
                Assert.StartsWith("not on the screen", s.Run("click Power Tools | SAVE SET"));

                s.Run("click " + List + " | LIST");
                s.Run("click " + List + " | 3. Gauntlets");
                s.Run("select M-Equip | #1 | Right Only");
                s.Run("click Transform Tools | Pos X");
                s.Run("click Transform Tools | CLONE & MIRROR");
                s.Run("frames 15");
                // The count of 4 includes the mirrored clone.
                s.Run("click Power Tools | SAVE ALL EQUIPPED AS SET (4)");
                s.Run("click Saved Outfit Sets | [ S ]");

                // Carriage returns are stripped so the substring checks hold whatever line ending
                // the file uses.
                string text = File.ReadAllText(Saves(s, "Outfit_Set_1.txt")).Replace("\r", "");
                Assert.Contains("PROP|Knight Helmet\nS|1|1|1\nP|0|0.2|0\nR|0|0|0\nE|0\nC|5\nT|0\n", text);
                // The clone is saved under its original prop name, with an A line holding its
                // alias. Its mirrored x reads -0, and its E line reads 2 where the helmet's reads
                // 0.
                Assert.Contains("PROP|Gauntlets\nA|Gauntlets (Mirror)\nS|1|1|1\nP|-0|0|0\nR|0|0|0\nE|2\nC|5\nT|0", text);
            }
        }

        // ---- Saved Outfit Sets ----

        [Fact]
        public void SavedOutfitSetIsLoadedAtTheNextStartAndAppliedToAnotherUnit()
        {
            string path;
            using (Session s = new Session())
            {
                // The plugin path is kept so the second Session starts on the same save folder.
                path = s.PluginPath;
                Open(s, "Equipped Cards", "Power Tools");
                s.Run("click " + List + " | LIST");
                s.Run("click " + List + " | 3. Gauntlets");
                s.Run("click Transform Tools | Pos X");
                s.Run("click Transform Tools | CLONE & MIRROR");
                s.Run("frames 15");
                s.Run("click Power Tools | SAVE ALL EQUIPPED AS SET (4)");
                s.Run("click Saved Outfit Sets | [ S ]");
            }

            // A second Session on the kept path stands for the next start; the set saved before
            // must be listed as [ SAVED ].
            using (Session s = new Session(path))
            {
                Open(s, "Equipped Cards", "Outfit Sets");
                Assert.Contains("[Label] [ SAVED ]", s.Run("print"));
                s.Run("load Peasant");
                s.Run("click Saved Outfit Sets | APPLY");
                // Applying onto the Peasant appends the set's four props after its belt and boots.
                Assert.Equal(new[] { "Leather Belt", "Boots", "Knight Helmet", "Chest Plate", "Gauntlets", "Gauntlets" }, Props(s));
                // Index 3 is the applied chest plate, placed at the position stored in the set.
                Assert.Equal(new Vector3(0f, 0.05f, 0.02f), s.Editor.EquipedClothes[3].spawnedProp.transform.localPosition);
                s.Run("frames 15");
                // After 15 frames the applied clone is listed again with its alias.
                s.Run("click " + List + " | LIST");
                Assert.Contains("[Button] 6. Gauntlets (Mirror) [Gauntlets]", s.Run("print"));
            }
        }

        [Fact]
        public void ApplyingASetReportsPropsTheGameLacksAndAppliesTheRest()
        {
            // A set from another player, made with a modded prop.
            string path = Path.Combine(Path.GetTempPath(), "sqol-ed7-" + System.Guid.NewGuid().ToString("N"));
            // The hand-written set holds one prop the game has no entry for and a Crown with scale
            // 2 and y 0.3.
            Directory.CreateDirectory(Path.Combine(path, "ZalnelorQoLSaves"));
            File.WriteAllLines(Path.Combine(path, "ZalnelorQoLSaves", "Dragon.txt"), new[] { "===SET===", "Dragon", "PROP|Dragon Wings", "S|1|1|1", "P|0|0|0", "R|0|0|0", "E|0",
                "PROP|Crown", "S|2|2|2", "P|0|0.3|0", "R|0|0|0", "E|0", "C|3", "T|0" });
            using (Session s = new Session(path))
            {
                Open(s, "Outfit Sets");
                s.Run("click Saved Outfit Sets | APPLY");
                // One of the two props is reported missing, and the Crown is still added after the
                // knight's three props, at scale 2.
                Assert.Contains("Missing 1/2 props!", s.Run("print"));
                Assert.Equal(new[] { "Knight Helmet", "Chest Plate", "Gauntlets", "Crown" }, Props(s));
                Assert.Equal(new Vector3(2f, 2f, 2f), Prop(s, "Crown").spawnedProp.transform.localScale);

                // X dismisses the missing-props report.
                s.Run("click Saved Outfit Sets | X");
                Assert.DoesNotContain("Missing", s.Run("print"));
            }
        }

        [Fact]
        public void OutfitSetsAreRenamedDeletedAndSearched()
        {
            using (Session s = new Session())
            {
                Open(s, "Power Tools");
                // Two saves give Outfit Set 1 and Outfit Set 2.
                s.Run("click Power Tools | SAVE ALL EQUIPPED AS SET");
                s.Run("click Power Tools | SAVE ALL EQUIPPED AS SET");
                s.Run("click Saved Outfit Sets | [ S ]");
                // Renaming the first set and saving writes Knight_Gear.txt and removes the file
                // under the old name.
                s.Run("type Saved Outfit Sets | Outfit Set 1 | Knight Gear");
                s.Run("click Saved Outfit Sets | [ S ]");
                Assert.True(File.Exists(Saves(s, "Knight_Gear.txt")));
                Assert.False(File.Exists(Saves(s, "Outfit_Set_1.txt")));

                // Set search ignores case: "knight" finds "Knight Gear" and hides the other set.
                s.Run("type Saved Outfit Sets | OutfitSearchField | knight");
                string screen = s.Run("print");
                Assert.Contains("\"Knight Gear\"", screen);
                Assert.DoesNotContain("\"Outfit Set 2\"", screen);
                s.Run("type Saved Outfit Sets | OutfitSearchField | viking");
                Assert.Contains("No outfit set matching \"viking\"", s.Run("print"));
                // This X clears the search; the next X belongs to a set row and asks for
                // confirmation.
                s.Run("click Saved Outfit Sets | X");

                s.Run("click Saved Outfit Sets | X");
                // NO keeps the set.
                s.Run("click Saved Outfit Sets | NO");
                Assert.Contains("\"Knight Gear\"", s.Run("print"));
                s.Run("click Saved Outfit Sets | X");
                // DEL? deletes the set's file and drops it from the list.
                s.Run("click Saved Outfit Sets | DEL?");
                Assert.False(File.Exists(Saves(s, "Knight_Gear.txt")));
                Assert.DoesNotContain("Knight Gear", s.Run("print"));
            }
        }
    }
}
