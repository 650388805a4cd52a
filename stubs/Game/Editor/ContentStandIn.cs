// Stand-in for the game's shipped content: builds the content database's prefabs and units (four
// unit bases from UnitBaseBuilder - the Horse with a seat -, eight clothing props, three weapons,
// each item with its icon, four units).
using DM;
using UnityEngine;

namespace Landfall.TABS
{
    internal static class ContentStandIn
    {
        private static Mesh cube;
        private static Shader shader;

        internal static ContentDatabase Create(Transform prefabRoot)
        {
            // The shared item mesh is a new Unity Mesh with no vertices, only named Cube, and each
            // item icon below is a fresh 64x64 texture with nothing drawn on it, where the game's
            // items come with their own models and icon art.
            cube = new Mesh { name = "Cube" };
            shader = Shader.Find("Standard");
            AssetLoader loader = new AssetLoader();
            LandfallContentDatabase db = new LandfallContentDatabase();

            GameObject humanoid = Base(db, loader, prefabRoot, 1001, "Humanoid", 1f, false);
            GameObject halfling = Base(db, loader, prefabRoot, 1002, "Halfling", 0.7f, false);
            GameObject horse = Base(db, loader, prefabRoot, 1003, "Horse", 1f, true);
            Base(db, loader, prefabRoot, 1004, "Giant", 1.6f, false);

            CharacterItem vikingHelmet = Item(db.Props, loader, prefabRoot, 2001, "Viking Helmet", "Head", false, new[] { 2, 5 }, new[] { false, false });
            CharacterItem knightHelmet = Item(db.Props, loader, prefabRoot, 2002, "Knight Helmet", "Head", false, new[] { 5 }, new[] { false });
            Item(db.Props, loader, prefabRoot, 2003, "Crown", "Head", false, new[] { 3 }, new[] { false });
            CharacterItem furCape = Item(db.Props, loader, prefabRoot, 2004, "Fur Cape", "Torso", false, new[] { 2, 0 }, new[] { false, true });
            CharacterItem chestPlate = Item(db.Props, loader, prefabRoot, 2005, "Chest Plate", "Torso", false, new[] { 5, 0 }, new[] { false, true });
            CharacterItem belt = Item(db.Props, loader, prefabRoot, 2006, "Leather Belt", "Hip", false, new[] { 2 }, new[] { false });
            CharacterItem gauntlets = Item(db.Props, loader, prefabRoot, 2007, "Gauntlets", "HandRight", true, new[] { 5 }, new[] { false });
            CharacterItem boots = Item(db.Props, loader, prefabRoot, 2008, "Boots", "FootRight", true, new[] { 1 }, new[] { false });

            CharacterItem sword = Item(db.Weapons, loader, prefabRoot, 3001, "Sword", "HandRight", false, new[] { 5, 2 }, new[] { false, false });
            CharacterItem axe = Item(db.Weapons, loader, prefabRoot, 3002, "Axe", "HandRight", false, new[] { 5, 2 }, new[] { false, false });
            CharacterItem spear = Item(db.Weapons, loader, prefabRoot, 3003, "Spear", "HandRight", false, new[] { 2, 5 }, new[] { false, false });
            foreach (CharacterItem weapon in db.Weapons)
            {
                weapon.gameObject.AddComponent<Weapon>();
            }

            Unit(db, 4001, "Viking", humanoid, axe, new[] { vikingHelmet, furCape, belt }, new[] { new Vector3(0f, 0.2f, 0f), new Vector3(0f, 0.1f, -0.12f), Vector3.zero });
            Unit(db, 4002, "Knight", humanoid, sword, new[] { knightHelmet, chestPlate, gauntlets }, new[] { new Vector3(0f, 0.2f, 0f), new Vector3(0f, 0.05f, 0.02f), Vector3.zero });
            Unit(db, 4003, "Peasant", halfling, spear, new[] { belt, boots }, new[] { Vector3.zero, Vector3.zero });
            Unit(db, 4004, "Cavalry", horse, null, new CharacterItem[0], new Vector3[0]).SetCustomRider(new DatabaseID(4002));

            return new ContentDatabase(loader, db);
        }

        private static GameObject Base(LandfallContentDatabase db, AssetLoader loader, Transform prefabRoot, int id, string name, float size, bool mount)
        {
            GameObject root = UnitBaseBuilder.Build(name, mount ? 1 : 0, size);
            root.transform.SetParent(prefabRoot, false);
            db.UnitBases.Add(root);
            loader.Add(new DatabaseID(id), root);
            return root;
        }

        private static CharacterItem Item(System.Collections.Generic.List<CharacterItem> list, AssetLoader loader, Transform prefabRoot, int id, string name, string bone, bool paired, int[] colors, bool[] teamColors)
        {
            GameObject root = new GameObject(name);
            root.transform.SetParent(prefabRoot, false);
            CharacterItem item = root.AddComponent<CharacterItem>();
            Texture2D icon = new Texture2D(64, 64) { name = name + " Icon" };
            DatabaseEntity entity = new DatabaseEntity { GUID = new DatabaseID(id), Name = name, SpriteIcon = Sprite.Create(icon, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)) };
            item.Setup(entity, bone, paired, colors, teamColors);
            GameObject mesh = new GameObject("Mesh");
            mesh.transform.SetParent(root.transform, false);
            mesh.AddComponent<MeshFilter>().sharedMesh = cube;
            Material[] materials = new Material[colors.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = new Material(shader) { name = name + " " + (i + 1) };
            }
            mesh.AddComponent<MeshRenderer>().sharedMaterials = materials;
            list.Add(item);
            loader.Add(new DatabaseID(id), item);
            return item;
        }

        private static UnitBlueprint Unit(LandfallContentDatabase db, int id, string name, GameObject unitBase, CharacterItem weapon, CharacterItem[] props, Vector3[] offsets)
        {
            UnitBlueprint unit = ScriptableObject.CreateInstance<UnitBlueprint>();
            unit.name = name;
            unit.Entity = new DatabaseEntity { GUID = new DatabaseID(id), Name = name };
            unit.UnitDescription = "A " + name.ToLowerInvariant() + " from the game's own roster.";
            unit.UnitBase = unitBase;
            unit.m_props = props;
            unit.m_propData = new PropItemData[props.Length];
            for (int i = 0; i < props.Length; i++)
            {
                unit.m_propData[i] = props[i].DefaultPropData();
                unit.m_propData[i].m_positionOffset = offsets[i];
            }
            unit.RightWeapon = weapon != null ? weapon.gameObject : null;
            db.Units.Add(unit);
            return unit;
        }

        /// <summary>The blueprint through which the unit editor spawns a bare unit base.</summary>
        internal static UnitBlueprint BaseBlueprint(GameObject unitBase)
        {
            UnitBlueprint blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
            blueprint.name = unitBase.name;
            blueprint.Entity = new DatabaseEntity { GUID = new DatabaseID(), Name = unitBase.name };
            blueprint.UnitBase = unitBase;
            blueprint.m_props = new CharacterItem[0];
            blueprint.m_propData = new PropItemData[0];
            return blueprint;
        }
    }
}
