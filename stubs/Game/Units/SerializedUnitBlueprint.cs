// Stand-in for TABS' SerializedUnitBlueprint (the saved form of a unit: what UnitBlueprint.SerializedUnit
// writes and DeserializedUnit reads, kept as JSON by JsonUtility; the base, items and riders are
// referenced by database id) and TFBGames.UnitPoolInfo (where a pooled unit comes from; units are not
// pooled here).
using System;
using UnityEngine;

namespace Landfall.TABS
{
    [Serializable]
    public class SerializedUnitBlueprint
    {
        public DatabaseID m_GUID;
        public string m_name;
        public string m_description;
        public DatabaseID m_unitBase;
        public DatabaseID[] m_props;
        public PropItemData[] m_propData;
        public DatabaseID m_rightWeapon;
        public DatabaseID m_leftWeapon;
        public bool m_holdingWithTwoHands;
        public DatabaseID[] m_riders;
        public bool m_hasCustomRider;
        public DatabaseID m_customRider;
    }
}

namespace TFBGames
{
    public struct UnitPoolInfo
    {
    }
}
