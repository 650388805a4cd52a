// Stand-in for TABS' PropItemData: how one equipped clothing prop is worn (slot, offset, scale,
// palette colour per material and whether a material takes the team colour).
using System;
using UnityEngine;

namespace Landfall.TABS
{
    [Serializable]
    public class PropItemData
    {
        public UnitRig.EquipType m_equip = UnitRig.EquipType.Primary;
        public Vector3 m_positionOffset = Vector3.zero;
        public Vector3 m_scale = Vector3.one;
        public int[] m_colors = new int[0];
        public bool[] m_isTeamColor = new bool[0];

        internal PropItemData Copy()
        {
            PropItemData copy = (PropItemData)MemberwiseClone();
            copy.m_colors = (int[])m_colors?.Clone();
            copy.m_isTeamColor = (bool[])m_isTeamColor?.Clone();
            return copy;
        }
    }
}
