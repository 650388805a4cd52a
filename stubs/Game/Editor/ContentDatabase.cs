// Stand-in for TABS' DM.ContentDatabase: the game's content (Landfall's units, unit bases and items)
// plus the custom units the player has saved. Instance() is the one the current scene built.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

namespace DM
{
    public class ContentDatabase
    {
        private static ContentDatabase instance;

        private readonly List<UnitBlueprint> userUnits = new List<UnitBlueprint>();

        public AssetLoader AssetLoader { get; }
        public LandfallContentDatabase LandfallContentDatabase { get; }

        internal ContentDatabase(AssetLoader assetLoader, LandfallContentDatabase landfallContentDatabase)
        {
            AssetLoader = assetLoader;
            LandfallContentDatabase = landfallContentDatabase;
            instance = this;
        }

        public static ContentDatabase Instance()
        {
            return instance;
        }

        /// <summary>Registers a saved custom unit, replacing an earlier version with the same id.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddUserUnitBlueprint(UnitBlueprint unit)
        {
            if (unit == null)
            {
                return;
            }
            int index = userUnits.FindIndex(u => u != null && u.Entity != null && unit.Entity != null && u.Entity.GUID == unit.Entity.GUID && u.Entity.GUID != new DatabaseID());
            if (index >= 0)
            {
                userUnits[index] = unit;
            }
            else if (!userUnits.Contains(unit))
            {
                userUnits.Add(unit);
            }
        }

        public IEnumerable<GameObject> GetAllUnitBases()
        {
            return LandfallContentDatabase.UnitBases;
        }

        public IEnumerable<UnitBlueprint> GetAllUnitBlueprints()
        {
            List<UnitBlueprint> all = new List<UnitBlueprint>(LandfallContentDatabase.Units);
            all.AddRange(userUnits);
            return all;
        }

        public UnitBlueprint GetUnitBlueprint(DatabaseID id)
        {
            foreach (UnitBlueprint unit in GetAllUnitBlueprints())
            {
                if (unit != null && unit.Entity != null && unit.Entity.GUID == id)
                {
                    return unit;
                }
            }
            return null;
        }
    }
}
