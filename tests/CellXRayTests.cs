/*
 * Tests the hover x-ray, right-click marking and weapon x-ray on the game's own equipped-clothing
 * cells and item catalog. Each test runs text commands in its own Session and then inspects scene
 * objects. Helpers gather renderer materials and compare them by reference with the manager's
 * private x-ray material, which they read by reflection. A prop counts as tinted only when every
 * one of its shared materials is that exact instance. Cells and ghost objects are found by their
 * scene names, and every Session is disposed by its using block so nothing carries over between
 * tests.
 */
using System.Linq;
using System.Reflection;
using Host;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace CalviLor.Tests
{
    public class CellXRayTests
    {
        /// <summary>
        /// Window title used as the prefix of the click commands aimed at the Power Tools window.
        /// </summary>
        private const string Tools = "Power Tools";

        /// <summary>Starts the game, opens Power Tools (and more hub windows) and lets the x-ray manager reach the game's cells.</summary>
        private static Session Open(params string[] hubButtons)
        {
            Session s = new Session();
            s.Run("click | OPEN");
            s.Run("click QoL Hub | Power Tools");
            // Each extra hub button is clicked in the given order, so windows such as M-Equip or
            // Outfit Sets are open before the test's first command.
            foreach (string b in hubButtons) s.Run("click QoL Hub | " + b);
            // 100 frames are run before returning so the x-ray manager can reach the cells, as the
            // summary says; the hover tests start from this point.
            s.Run("frames 100");
            return s;
        }

        /// <summary>The material the x-ray manager tints with (and hands to the weapon listeners).</summary>
        private static Material XRay()
        {
            // Reads the non-public instance field xrayMaterial by reflection; if the field is
            // renamed, GetField returns null and every caller fails with a NullReferenceException.
            return (Material)typeof(HoverXRayGlobalManager).GetField("xrayMaterial", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(HoverXRayGlobalManager.Instance);
        }

        private static Material[] Mats(Component c)
        {
            // Passing true includes inactive children, and the renderers' shared materials are
            // flattened in renderer order; tests compare these arrays element by element, so both
            // order and count matter.
            return c.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToArray();
        }

        /// <summary>Every material of the prop's renderers as spawned on the unit.</summary>
        private static Material[] Mats(Session s, string prop)
        {
            // Takes the first equipped wrapper whose prop has this name, so when two props share a
            // name only the earlier one is read; First throws if no prop matches.
            return Mats(s.Editor.EquipedClothes.First(w => w.prop.name == prop).spawnedProp);
        }

        private static bool Tinted(Session s, string prop)
        {
            // All returns true on an empty array, which is why the hover test first checks that
            // the helmet has materials at all.
            return Mats(s, prop).All(m => m == XRay());
        }

        private static string[] TintedProps(Session s)
        {
            // Keeps the equip order, so the expected arrays list props in the order they are
            // equipped.
            return s.Editor.EquipedClothes.Select(w => w.prop.name).Where(p => Tinted(s, p)).ToArray();
        }

        private static Color CellColor(int n)
        {
            // Finds the cell by its GameObject name "Cell n" and reads its Image tint; First
            // throws when no such cell exists.
            return Object.FindObjectsOfType<UnitEditorEquipedClothingCell>().First(c => c.gameObject.name == "Cell " + n).GetComponent<Image>().color;
        }

        private static GameObject WeaponGhost()
        {
            // Returns null when no ghost exists; the tests read null as the ghost having been
            // removed.
            return Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == "SQOL_WeaponXRayGhost");
        }

        /// <summary>
        /// Mark colours a cell is expected to show: Red under mass delete, Green under mass copy,
        /// Gold under group link; unmarked cells read back as Color.white.
        /// </summary>
        private static readonly Color Red = new Color(1f, 0.4f, 0.4f), Green = new Color(0.4f, 1f, 0.4f), Gold = new Color(1f, 0.85f, 0.3f);

        // ---- hover x-ray on the game's equipped cells ----

        [Fact]
        public void HoveringACellTintsItsPropAndLeavingRestoresItsOwnMaterials()
        {
            using (Session s = Open())
            {
                // Each prop's own materials are captured before any hover so the restored arrays
                // can be compared with them later.
                Material[] helmet = Mats(s, "Knight Helmet"), plate = Mats(s, "Chest Plate");
                // An empty reply from Run is taken as success; other tests show that a missing
                // control gives a reply starting "not on the screen".
                Assert.Equal("", s.Run("cell 1 hover"));
                Assert.NotEmpty(Mats(s, "Knight Helmet"));
                Assert.Equal(new[] { "Knight Helmet" }, TintedProps(s));

                // Hovering cell 2 while cell 1 is hovered must move the tint: only the plate is
                // tinted, and the helmet is back on the exact materials captured before.
                s.Run("cell 2 hover");
                Assert.Equal(new[] { "Chest Plate" }, TintedProps(s));
                Assert.Equal(helmet, Mats(s, "Knight Helmet"));

                // Leaving puts the plate back on the array captured before the hover, compared
                // element by element.
                s.Run("cell 2 leave");
                Assert.Empty(TintedProps(s));
                Assert.Equal(plate, Mats(s, "Chest Plate"));
            }
        }

        [Fact]
        public void TheFilterDecidesWhichPropsTintAndWithXRayOffNoneDo()
        {
            // Equipped Cards supplies the X-Ray Prop List used to pick the gauntlets, and M-Equip
            // sets that prop's side.
            using (Session s = Open("Equipped Cards", "M-Equip"))
            {
                // Gauntlets to the left side, the helmet stays on both.
                s.Run("click X-Ray Prop List | LIST");
                // The gauntlets become left-only while the helmet stays on both sides; the filter
                // buttons below are checked against these two sides.
                s.Run("click X-Ray Prop List | 3. Gauntlets");
                s.Run("select M-Equip | #1 | Left Only");

                // With LEFT, hovering the helmet (both sides) tints nothing, but the left-only
                // gauntlets tint.
                s.Run("click " + Tools + " | LEFT");
                s.Run("cell 1 hover");
                Assert.Empty(TintedProps(s));
                s.Run("cell 3 hover");
                Assert.Equal(new[] { "Gauntlets" }, TintedProps(s));
                s.Run("cell 3 leave");

                // RIGHT and BOTH both exclude the left-only gauntlets, and BOTH still tints the
                // helmet.
                s.Run("click " + Tools + " | RIGHT");
                s.Run("cell 3 hover");
                Assert.Empty(TintedProps(s));
                s.Run("click " + Tools + " | BOTH");
                s.Run("cell 3 hover");
                Assert.Empty(TintedProps(s));
                s.Run("cell 1 hover");
                Assert.Equal(new[] { "Knight Helmet" }, TintedProps(s));
                // ALL drops the side filter, so the gauntlets tint again.
                s.Run("click " + Tools + " | ALL");
                s.Run("cell 3 hover");
                Assert.Equal(new[] { "Gauntlets" }, TintedProps(s));
                s.Run("cell 3 leave");

                // Clicking the button that reads ON turns hover x-ray off, after which a hover
                // tints nothing.
                s.Run("click " + Tools + " | HOVER X-RAY (PROPS): ON");
                s.Run("cell 1 hover");
                Assert.Empty(TintedProps(s));
            }
        }

        // ---- right-click marks on the game's equipped cells ----

        [Fact]
        public void MassDeleteMarksCellsThatConfirmDeleteRemoves()
        {
            using (Session s = Open())
            {
                // Outside the marking modes a right click marks nothing.
                s.Run("cell 1 rclick");
                // Before MASS DELETE is on, a right click leaves the cell white and adds nothing
                // to the manager's markedForDeletion.
                Assert.Equal(Color.white, CellColor(1));
                Assert.Empty(HoverXRayGlobalManager.Instance.markedForDeletion);

                s.Run("click " + Tools + " | MASS DELETE");
                s.Run("cell 1 rclick");
                s.Run("cell 2 rclick");
                Assert.Equal(Red, CellColor(1));
                // A second right click on a marked cell unmarks it and turns it white again, so
                // only cells 1 and 3 stay marked and the confirm button counts 2.
                s.Run("cell 2 rclick");
                Assert.Equal(Color.white, CellColor(2));
                s.Run("cell 3 rclick");

                s.Run("click " + Tools + " | CONFIRM DELETE (2 ITEMS)");
                // Deleting the helmet and the gauntlets leaves only the chest plate in the
                // blueprint's m_props.
                Assert.Equal(new[] { "Chest Plate" }, s.Editor.GetBlueprint().m_props.Select(p => p.name).ToArray());
            }
        }

        [Fact]
        public void MassCopyMarksCellsThatSaveSetStores()
        {
            using (Session s = Open("Outfit Sets"))
            {
                s.Run("click " + Tools + " | MASS COPY");
                s.Run("cell 1 rclick");
                s.Run("cell 3 rclick");
                s.Run("cell 2 rclick");
                Assert.Equal(Green, CellColor(3));
                // Right-clicking cell 2 again unmarks it, leaving the helmet and the gauntlets for
                // the set.
                s.Run("cell 2 rclick");
                Assert.Equal(Color.white, CellColor(2));

                s.Run("click " + Tools + " | SAVE SET (2 ITEMS)");
                // The editor is cleared before applying, so afterwards the equipped list holds
                // only the set's props, in cell order.
                s.Run("clear");
                s.Run("click Saved Outfit Sets | APPLY");
                Assert.Equal(new[] { "Knight Helmet", "Gauntlets" }, s.Editor.EquipedClothes.Select(w => w.prop.name).ToArray());
            }
        }

        [Fact]
        public void GroupLinkMarksCellsThatTheGroupEditorMoves()
        {
            using (Session s = Open())
            {
                s.Run("click " + Tools + " | GROUP LINK");
                s.Run("cell 1 rclick");
                s.Run("cell 2 rclick");
                s.Run("cell 3 rclick");
                Assert.Equal(Gold, CellColor(1));
                // Unmarking cell 2 leaves two linked props, and the print output reports that
                // count.
                s.Run("cell 2 rclick");
                Assert.Equal(Color.white, CellColor(2));
                Assert.Contains("GROUP LINK ACTIVE (2 ITEMS)", s.Run("print"));

                // The group Y field moves only the linked props, by the typed amount: the helmet
                // goes from 0.2 to 0.7 and the gauntlets from 0 to 0.5, while the unlinked plate
                // keeps 0.05.
                s.Run("type Transform Tools | GrpPosYField | 0.5");
                float[] y = s.Editor.EquipedClothes.Select(w => w.propData.m_positionOffset.y).ToArray();
                // Values are rounded to two decimals (round(v*100)/100) so that float sums such as
                // 0.2 + 0.5 compare equal to 0.7.
                Assert.Equal(new[] { 0.7f, 0.05f, 0.5f }, y.Select(v => Mathf.Round(v * 100f) / 100f).ToArray());
            }
        }

        // ---- weapon hover x-ray in the item catalog ----

        [Fact]
        public void HoveringAWeaponShowsItInXRayAndLeavingRemovesOrRestoresIt()
        {
            using (Session s = Open())
            {
                s.Run("page WEAPONS");
                // The frames let the weapons page build its item cells and their hover listeners
                // before the first hover.
                s.Run("frames 100");

                // The Axe is not held: a tinted copy of its meshes appears at the hand.
                Assert.Equal("", s.Run("item Axe hover"));
                Assert.NotNull(WeaponGhost());
                Assert.NotEmpty(Mats(WeaponGhost().transform));
                // The ghost must carry nothing but the x-ray material, checked by reference.
                Assert.All(Mats(WeaponGhost().transform), m => Assert.Same(XRay(), m));
                s.Run("item Axe leave");
                Assert.Null(WeaponGhost());

                // The Sword is held: it is tinted in place and gets its own materials back.
                Weapon held = Object.FindObjectOfType<WeaponHandler>().rightWeapon;
                Material[] own = Mats(held);
                s.Run("item Sword hover");
                // A held weapon is tinted in place, so no ghost is made for it.
                Assert.All(Mats(held), m => Assert.Same(XRay(), m));
                Assert.Null(WeaponGhost());
                s.Run("item Sword leave");
                Assert.Equal(own, Mats(held));
            }
        }

        [Fact]
        public void WithWeaponXRayOffNoListenerIsAdded()
        {
            using (Session s = Open())
            {
                // The button reading ON turns weapon x-ray off before the weapons page opens, so
                // no SQOLWeaponHoverListener exists and hovering the Axe makes no ghost.
                s.Run("click " + Tools + " | WEAPON HOVER X-RAY: ON");
                s.Run("page WEAPONS");
                s.Run("frames 100");
                Assert.Empty(Object.FindObjectsOfType<SQOLWeaponHoverListener>());
                s.Run("item Axe hover");
                Assert.Null(WeaponGhost());
            }
        }
    }
}
