// Stand-in for TABS' LandfallContentDatabase: the content that ships with the game (units, unit base
// prefabs, clothing props, weapons, abilities), kept as prefabs under an inactive root.
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    public class LandfallContentDatabase
    {
        internal readonly List<UnitBlueprint> Units = new List<UnitBlueprint>();
        internal readonly List<GameObject> UnitBases = new List<GameObject>();
        internal readonly List<CharacterItem> Props = new List<CharacterItem>();
        internal readonly List<CharacterItem> Weapons = new List<CharacterItem>();
        internal readonly List<string> Abilities = new List<string> { "Dash", "Block", "Heal", "Leap" };
    }
}
