using System.Linq;
using Host;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CalviLor.Tests
{
    public class BaseSwapTests
    {
        private const string W = "Unit Mode";

        /// <summary>Starts the game and opens the Unit Mode window (its BASE tab shows first).</summary>
        private static Session Open()
        {
            Session s = new Session();
            s.Run("click | OPEN");
            s.Run("click QoL Hub | Unit Mode");
            return s;
        }

        /// <summary>The base the only unit on the scene (or the one of that name) is built from, told by its body material ("Giant Body").</summary>
        private static string SpawnedBase(string name = null)
        {
            Unit unit = Object.FindObjectsOfType<Unit>().Single(u => name == null || u.name == name);
            return unit.GetComponentsInChildren<Renderer>(true).First().sharedMaterials[0].name.Replace(" Body", "");
        }

        /// <summary>The editor's own bases as they stand: shown name and the prefab its blueprint spawns.</summary>
        private static string[] EditorBases(Session s)
        {
            return s.Editor.UnitBases.Select(b => b.BaseDisplayName + ":" + b.UnitBaseBlueprint.UnitBase.name).ToArray();
        }

        /// <summary>The base rows of the BASE tab (native and extra), as shown.</summary>
        private static string[] BaseRows()
        {
            return IMGUIRecorder.FindWindow("🧬 Unit Mode").Controls
                .Where(c => c.Kind == "Button" && c.Text.TrimStart('✓', ' ').Length > 0 && char.IsDigit(c.Text.TrimStart('✓', ' ')[0]))
                .Select(c => c.Text).ToArray();
        }

        private static GameObject Ghost()
        {
            return Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == "SQOL_XRayGhostRoot");
        }

        [Fact]
        public void PickingABaseRespawnsTheUnitOnItAndKeepsTheEditorsOwnBases()
        {
            using (Session s = Open())
            {
                string[] own = EditorBases(s);
                Assert.Equal("Humanoid", SpawnedBase());

                s.Run("click " + W + " | 2. Halfling");
                Assert.Equal("Halfling", SpawnedBase());

                // Giant is not one of the editor's bases: it comes from the content database.
                s.Run("click " + W + " | 4. Giant");
                Assert.Equal("Giant", SpawnedBase());
                Assert.Equal(3, s.Editor.EquipedClothes.Count(w => w.spawnedProp != null));
                Assert.Equal(own, EditorBases(s));
                Assert.Equal(new[] { "1. Humanoid", "2. Halfling", "3. Horse", "✓ 4. Giant [ACTIVE]" }, BaseRows());

                // The editor's test, the saved unit placed on the board and the saved unit loaded again stand on the Giant.
                s.Run("test");
                Assert.Equal("Giant", SpawnedBase());
                s.Run("stoptest");
                s.Run("save GiantKnight");
                s.Run("place GiantKnight 5 5");
                Assert.Equal("Giant", SpawnedBase("GiantKnight"));
                s.Run("load Knight");
                s.Run("load GiantKnight");
                Assert.Equal(new[] { "1. Humanoid", "2. Halfling", "3. Horse", "✓ 4. Giant [ACTIVE]" }, BaseRows());

                // The native base in whose blueprint the Giant was swapped spawns itself again, and is what the test spawns.
                s.Run("click " + W + " | 1. Humanoid");
                Assert.Equal("Humanoid", SpawnedBase("Humanoid"));
                Assert.Equal(own, EditorBases(s));
                Assert.Equal(new[] { "✓ 1. Humanoid [ACTIVE]", "2. Halfling", "3. Horse", "4. Giant" }, BaseRows());
                s.Run("test");
                Assert.Equal("Humanoid", SpawnedBase("GiantKnight"));
            }
        }

        [Fact]
        public void HoveringABaseShowsItsGhostUntilTheMouseLeaves()
        {
            using (Session s = Open())
            {
                s.Run("hover " + W + " | 4. Giant");
                GameObject ghost = Ghost();
                Assert.NotNull(ghost);
                Assert.NotEmpty(ghost.GetComponentsInChildren<MeshRenderer>(true));
                Assert.Equal("Humanoid", SpawnedBase());
                s.Run("frames 5");
                Assert.NotNull(Ghost());

                s.Run("mouse off");
                Assert.Null(Ghost());

                // The active base shows no ghost; neither does any base with BASE X-RAY off.
                s.Run("hover " + W + " | 1. Humanoid");
                Assert.Null(Ghost());
                s.Run("click " + W + " | BASE X-RAY: ON");
                s.Run("hover " + W + " | 2. Halfling");
                Assert.Null(Ghost());
            }
        }

        [Fact]
        public void SearchNarrowsTheBaseListsAndAnUnknownNameShowsNone()
        {
            using (Session s = Open())
            {
                s.Run("type " + W + " | UnitBaseSearchField | GI");
                Assert.Equal(new[] { "4. Giant" }, BaseRows());
                s.Run("type " + W + " | UnitBaseSearchField | h");
                Assert.Equal(new[] { "✓ 1. Humanoid [ACTIVE]", "2. Halfling", "3. Horse" }, BaseRows());
                s.Run("type " + W + " | UnitBaseSearchField | dragon");
                Assert.Empty(BaseRows());

                s.Run("click " + W + " | X");
                Assert.Equal(4, BaseRows().Length);
            }
        }
    }
}
