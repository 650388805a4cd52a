// Stand-in for TABS' Landfall.TABS.DatabaseID: the id under which the content database keeps an
// asset (unit, unit base, item); the default id (0) means "none".
using System;
using System.Globalization;
using UnityEngine;

namespace Landfall.TABS
{
    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        [SerializeField] private int m_ID;

        public DatabaseID(int id)
        {
            m_ID = id;
        }

        public bool Equals(DatabaseID other)
        {
            return m_ID == other.m_ID;
        }

        public override bool Equals(object obj)
        {
            return obj is DatabaseID && Equals((DatabaseID)obj);
        }

        public override int GetHashCode()
        {
            return m_ID;
        }

        public override string ToString()
        {
            return m_ID.ToString(CultureInfo.InvariantCulture);
        }

        public static bool operator ==(DatabaseID a, DatabaseID b)
        {
            return a.m_ID == b.m_ID;
        }

        public static bool operator !=(DatabaseID a, DatabaseID b)
        {
            return a.m_ID != b.m_ID;
        }
    }
}
