// Stand-in for TABS' DatabaseEntity: the database identity of a unit blueprint or an item (id, shown
// name, icon).
using System;
using UnityEngine;

namespace Landfall.TABS
{
    [Serializable]
    public class DatabaseEntity
    {
        [SerializeField]
        private DatabaseID m_GUID;
        public DatabaseID GUID { get { return m_GUID; } set { m_GUID = value; } }
        public string Name;

        public Sprite SpriteIcon { get; set; }
    }
}
