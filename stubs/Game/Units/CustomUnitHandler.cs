// Stand-in for TABS' Landfall.TABS.Workshop.CustomUnitHandler: saves units made in the unit creator (the
// player's custom units). A save gives a new unit its id, marks it custom and keeps its saved form (JSON of
// its SerializedUnitBlueprint) in memory, by id; saving again replaces it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DM;
using UnityEngine;

namespace Landfall.TABS.Workshop
{
    public static class CustomUnitHandler
    {
        private static readonly Dictionary<DatabaseID, string> savedUnits = new Dictionary<DatabaseID, string>();
        private static int nextId = 500000;

        /// <summary>Stand-in only: the saved units, id to JSON.</summary>
        public static IReadOnlyDictionary<DatabaseID, string> SavedUnits
        {
            get { return savedUnits; }
        }

        /// <summary>
        /// Saves the unit under id; with the default id it keeps the unit's own id, or gets a new one when
        /// it has none or the id is one of the game's own units.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveUnit(UnitBlueprint unit, DatabaseID id)
        {
            if (unit == null)
            {
                return;
            }
            if (unit.Entity == null)
            {
                unit.Entity = new DatabaseEntity { Name = unit.name };
            }
            if (id != new DatabaseID())
            {
                unit.Entity.GUID = id;
            }
            else if (unit.Entity.GUID == new DatabaseID() || IsTakenByGameContent(unit))
            {
                unit.Entity.GUID = NewID();
            }
            unit.MarkCustomUnit();
            savedUnits[unit.Entity.GUID] = JsonUtility.ToJson(unit.SerializedUnit(unit.Entity.GUID));
        }

        /// <summary>A copy of one of the game's own units (same id) is saved as a new custom unit.</summary>
        private static bool IsTakenByGameContent(UnitBlueprint unit)
        {
            ContentDatabase db = ContentDatabase.Instance();
            UnitBlueprint owner = db != null ? db.GetUnitBlueprint(unit.Entity.GUID) : null;
            return owner != null && owner != unit && !owner.IsCustomUnit;
        }

        private static DatabaseID NewID()
        {
            ContentDatabase db = ContentDatabase.Instance();
            DatabaseID id;
            do
            {
                id = new DatabaseID(++nextId);
            }
            while (savedUnits.ContainsKey(id) || (db != null && (db.GetUnitBlueprint(id) != null || db.AssetLoader.LoadAsset<Object>(id) != null)));
            return id;
        }
    }
}
