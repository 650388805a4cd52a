// Stand-in for TABS' game mode side: GameModeService (the current game mode), the sandbox game mode with
// its team layouts (per team, the units placed and where) and the unit placement brush that places and
// removes units and places a saved layout.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS.UnitPlacement;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Landfall.TABS.GameMode
{
    public class GameModeService
    {
        public SandboxGameMode CurrentGameMode { get; set; } = new SandboxGameMode();
    }

    public class SandboxGameMode
    {
        public SandboxGameMode()
        {
            TeamLayouts = new TeamLayouts();
            Brush = new UnitPlacementBrush(TeamLayouts);
        }

        public TeamLayouts TeamLayouts { get; private set; }

        public UnitPlacementBrush Brush { get; private set; }
    }

    public class TeamLayouts
    {
        private readonly List<UnitLayoutEntry> red = new List<UnitLayoutEntry>();
        private readonly List<UnitLayoutEntry> blue = new List<UnitLayoutEntry>();

        public List<UnitLayoutEntry> GetTeamLayout(Team team)
        {
            return team == Team.Red ? red : blue;
        }
    }
}

namespace Landfall.TABS.UnitPlacement
{
    /// <summary>One placed unit of a team layout: which unit, where.</summary>
    [Serializable]
    public class UnitLayoutEntry
    {
        [SerializeField] private UnitBlueprint m_unitBlueprint;
        public Vector3 position;
        public Quaternion rotation;

        public UnitLayoutEntry(UnitBlueprint unitBlueprint, Vector3 position, Quaternion rotation)
        {
            m_unitBlueprint = unitBlueprint;
            this.position = position;
            this.rotation = rotation;
        }

        internal UnitBlueprint UnitBlueprint
        {
            get { return m_unitBlueprint; }
        }
    }

    public class UnitPlacementBrush
    {
        private class PlacedUnit
        {
            public Unit unit;
            public Team team;
            public UnitLayoutEntry entry;
        }

        private readonly Landfall.TABS.GameMode.TeamLayouts layouts;
        private readonly List<PlacedUnit> placed = new List<PlacedUnit>();

        public UnitPlacementBrush(Landfall.TABS.GameMode.TeamLayouts layouts)
        {
            this.layouts = layouts;
        }

        /// <summary>
        /// Spawns a unit on the board for a team (riders too unless skipRiders), parents it under parent
        /// when given, freezes it until the battle unless skipFreeze or the battle runs, and with
        /// addToLayout records it in the team's layout.
        /// </summary>
        public Unit PlaceUnitInternal(UnitBlueprint unitBlueprint, Team team, Vector3 position, Quaternion rotation, bool addToLayout, Transform parent, bool skipFreeze, bool isCampaignUnit, bool skipRiders, int unitPoolIndex)
        {
            if (unitBlueprint == null)
            {
                return null;
            }
            Unit unit = null;
            GameObject[] spawned = unitBlueprint.Spawn(position, rotation, team, ref unit, 1f, isCampaignUnit, !skipRiders, unitPoolIndex);
            if (unit == null)
            {
                return null;
            }
            bool battle = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>().GameState == Landfall.TABS.GameState.GameState.BattleState;
            foreach (GameObject go in spawned)
            {
                if (go == null)
                {
                    continue;
                }
                if (parent != null && go.transform.parent == null)
                {
                    go.transform.SetParent(parent, true);
                }
                Unit spawnedUnit = go.GetComponent<Unit>();
                if (spawnedUnit != null && !skipFreeze && !battle)
                {
                    spawnedUnit.FreezeBody();
                }
            }
            UnitLayoutEntry entry = new UnitLayoutEntry(unitBlueprint, position, rotation);
            if (addToLayout)
            {
                layouts.GetTeamLayout(team).Add(entry);
            }
            placed.Add(new PlacedUnit { unit = unit, team = team, entry = entry });
            return unit;
        }

        /// <summary>Takes a placed unit (with its riders) off the board and out of the team's layout.</summary>
        public void RemoveUnitInternal(Unit unit, Team team)
        {
            PlacedUnit p = placed.Find(x => x.unit == unit);
            if (p != null)
            {
                placed.Remove(p);
                layouts.GetTeamLayout(team).Remove(p.entry);
            }
            if (unit == null)
            {
                return;
            }
            if (unit.spawnedObjects != null)
            {
                foreach (GameObject go in unit.spawnedObjects)
                {
                    if (go != null)
                    {
                        Object.Destroy(go);
                    }
                }
            }
            Object.Destroy(unit.gameObject);
        }

        /// <summary>Places a saved layout for a team: the team's units go and the layout's units are placed in their stead.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceLayout(UnitLayoutEntry[] pickedUnits, Team team)
        {
            foreach (PlacedUnit p in placed.FindAll(x => x.team == team))
            {
                RemoveUnitInternal(p.unit, team);
            }
            List<UnitLayoutEntry> layout = layouts.GetTeamLayout(team);
            layout.Clear();
            if (pickedUnits == null)
            {
                return;
            }
            foreach (UnitLayoutEntry entry in pickedUnits)
            {
                if (entry != null)
                {
                    PlaceUnitInternal(entry.UnitBlueprint, team, entry.position, entry.rotation, true, null, false, false, false, 0);
                }
            }
        }

        /// <summary>Puts the board back as the team layouts say (after a battle).</summary>
        internal void ResetBoard()
        {
            foreach (Team team in new[] { Team.Red, Team.Blue })
            {
                PlaceLayout(layouts.GetTeamLayout(team).ToArray(), team);
            }
        }
    }
}
