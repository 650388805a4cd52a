// Stand-in for TABS' Landfall.TABS.UnitEditor.UnitEditorManager: the unit creator. It holds the unit
// being edited (base, equipped props, hand weapons, rider), spawns it as a preview at the spawn
// point, and loads, saves, clears and test-spawns it. Member and private field names are the ones
// the plug-in reaches by reflection and Harmony.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DM;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorManager : MonoBehaviour
    {
        public class EquipedWrapper
        {
            public CharacterItem prop;
            public CharacterItem spawnedProp;
        }

        public class EquipedClothingWrapper : EquipedWrapper
        {
            public PropItemData propData;
        }

        public class EquipedWeaponWrapper : EquipedWrapper
        {
        }

        public static bool isTestingUnit;

        public UnitEditorUnitBase[] UnitBases;
        public UnitEditorUIManager UIManager;
        public UnitEditorPhotoUI photoUI;
        public Transform UnitSpawnPoint;
        public Team currentTeam = Team.Red;
        public EquipedWeaponWrapper RightHandedWeapon;
        public EquipedWeaponWrapper LeftHandedWeapon;

        private readonly List<EquipedClothingWrapper> equipedClothes = new List<EquipedClothingWrapper>();
        private int currentUnitBase;
        private UnitBlueprint loadedUnit;
        private GameObject[] spawnedBase;
        // The base prefab the unit was last spawned on: GetBlueprint exports it.
        private GameObject spawnedBasePrefab;
        private bool m_hasRider;
        private DatabaseID m_currentRider;
        private Texture2D currentIcon;
        private GameObject[] testSpawn;

        // The unit the editor was opened with (set by the scene); Start loads it.
        internal UnitBlueprint unitToEdit;

        internal List<EquipedClothingWrapper> EquipedClothes => equipedClothes;
        internal readonly List<string> EquipedAbilities = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (unitToEdit != null)
            {
                LoadUnit(unitToEdit);
            }
            else
            {
                ClearUnit();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetMaxClothingCount()
        {
            return 16;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetMaxAbilityCount()
        {
            return 3;
        }

        /// <summary>A player's pick in the item grid: a weapon goes to a hand, a prop is added and selected.</summary>
        public void Equip(CharacterItem item, bool leftHand = false)
        {
            if (item == null)
            {
                return;
            }
            if (item.GetComponent<Weapon>() != null)
            {
                EquipedWeaponWrapper old = leftHand ? LeftHandedWeapon : RightHandedWeapon;
                if (old != null && old.spawnedProp != null)
                {
                    old.spawnedProp.Despawn();
                }
                EquipedWeaponWrapper wrapper = new EquipedWeaponWrapper { prop = item };
                if (leftHand)
                {
                    LeftHandedWeapon = wrapper;
                }
                else
                {
                    RightHandedWeapon = wrapper;
                }
                RespawnWeapons();
                return;
            }
            int before = equipedClothes.Count;
            EquipNewProp(item, item.DefaultPropData());
            if (equipedClothes.Count == before)
            {
                return;
            }
            SetupUnit(false);
            UIManager.SetupEquipedClothing(equipedClothes[equipedClothes.Count - 1]);
        }

        /// <summary>A player's pick of an ability: added up to the ability limit.</summary>
        internal void EquipAbility(string ability)
        {
            if (EquipedAbilities.Count < GetMaxAbilityCount())
            {
                EquipedAbilities.Add(ability);
            }
        }

        /// <summary>Adds a prop to the equipped list (up to the clothing limit); SetupUnit spawns it.</summary>
        public void EquipNewProp(CharacterItem prop, PropItemData data)
        {
            if (prop == null || equipedClothes.Count >= GetMaxClothingCount())
            {
                return;
            }
            equipedClothes.Add(new EquipedClothingWrapper { prop = prop, propData = data ?? prop.DefaultPropData() });
        }

        public void RemoveProp(EquipedClothingWrapper wrapper)
        {
            if (wrapper == null || !equipedClothes.Remove(wrapper))
            {
                return;
            }
            if (wrapper.spawnedProp != null)
            {
                wrapper.spawnedProp.Despawn();
                wrapper.spawnedProp = null;
            }
            UIManager.OnPropRemoved(wrapper);
            UIManager.RefreshEquipedClothing();
            UIManager.UpdateItemCounts();
        }

        /// <summary>Respawns the whole unit (base too) or just its props, then refreshes the panels.</summary>
        public void SetupUnit(bool respawnBase)
        {
            if (respawnBase)
            {
                RespawnUnit();
            }
            else
            {
                RespawnProps();
            }
            UIManager.RefreshEquipedClothing();
            UIManager.UpdateItemCounts();
        }

        public void SwitchUnitBase(int index)
        {
            if (UnitBases == null || UnitBases.Length == 0)
            {
                return;
            }
            currentUnitBase = Mathf.Clamp(index, 0, UnitBases.Length - 1);
            RespawnUnit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetRider(UnitBlueprint rider)
        {
            m_hasRider = rider != null;
            m_currentRider = rider != null && rider.Entity != null ? rider.Entity.GUID : new DatabaseID();
            RespawnUnit();
        }

        /// <summary>Spawns the current base (with the chosen rider) at the spawn point, then its props and weapons.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RespawnUnit()
        {
            DestroySpawned(spawnedBase);
            spawnedBase = null;
            if (UnitBases == null || UnitBases.Length == 0 || UnitSpawnPoint == null)
            {
                return;
            }
            UnitBlueprint baseBlueprint = UnitBases[Mathf.Clamp(currentUnitBase, 0, UnitBases.Length - 1)].UnitBaseBlueprint;
            if (baseBlueprint == null)
            {
                return;
            }
            if (m_hasRider)
            {
                baseBlueprint.SetCustomRider(m_currentRider);
            }
            Unit unit = null;
            spawnedBasePrefab = baseBlueprint.UnitBase;
            spawnedBase = baseBlueprint.Spawn(UnitSpawnPoint.position, UnitSpawnPoint.rotation, currentTeam, ref unit, 1f, false, true);
            baseBlueprint.SetNoCustomRider();
            foreach (EquipedClothingWrapper wrapper in equipedClothes)
            {
                wrapper.spawnedProp = null;
            }
            RespawnProps();
            RespawnWeapons();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RespawnProps()
        {
            GameObject unit = MainUnit();
            foreach (EquipedClothingWrapper wrapper in equipedClothes)
            {
                if (wrapper.spawnedProp != null)
                {
                    wrapper.spawnedProp.Despawn();
                }
                wrapper.spawnedProp = unit != null && wrapper.prop != null ? wrapper.prop.SpawnOn(unit, wrapper.propData, currentTeam) : null;
            }
        }

        private void RespawnWeapons()
        {
            GameObject unit = MainUnit();
            EquipedWeaponWrapper[] hands = { RightHandedWeapon, LeftHandedWeapon };
            for (int i = 0; i < hands.Length; i++)
            {
                if (hands[i] == null)
                {
                    continue;
                }
                if (hands[i].spawnedProp != null)
                {
                    hands[i].spawnedProp.Despawn();
                }
                hands[i].spawnedProp = unit != null && hands[i].prop != null ? hands[i].prop.SpawnOn(unit, null, currentTeam, i == 1) : null;
            }
            WeaponHandler handler = unit != null ? unit.GetComponentInChildren<WeaponHandler>(true) : null;
            if (handler != null)
            {
                handler.rightWeapon = HeldWeapon(RightHandedWeapon);
                handler.leftWeapon = HeldWeapon(LeftHandedWeapon);
            }
        }

        private static Weapon HeldWeapon(EquipedWeaponWrapper hand)
        {
            return hand != null && hand.spawnedProp != null ? hand.spawnedProp.GetComponent<Weapon>() : null;
        }

        /// <summary>The unit as edited: base, copies of the props' data, weapons, rider, name and description.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnitBlueprint GetBlueprint()
        {
            UnitBlueprint bp = ScriptableObject.CreateInstance<UnitBlueprint>();
            string unitName = UIManager.GetUnitName();
            if (string.IsNullOrWhiteSpace(unitName))
            {
                unitName = "Custom Unit";
            }
            bool sameUnit = loadedUnit != null && loadedUnit.Entity != null && loadedUnit.IsCustomUnit;
            bp.name = unitName;
            bp.Entity = new DatabaseEntity { GUID = sameUnit ? loadedUnit.Entity.GUID : new DatabaseID(), Name = unitName };
            bp.UnitDescription = UIManager.GetUnitDescrption();
            bp.UnitBase = spawnedBasePrefab != null ? spawnedBasePrefab : UnitBases[Mathf.Clamp(currentUnitBase, 0, UnitBases.Length - 1)].UnitBaseBlueprint.UnitBase;
            bp.m_props = new CharacterItem[equipedClothes.Count];
            bp.m_propData = new PropItemData[equipedClothes.Count];
            for (int i = 0; i < equipedClothes.Count; i++)
            {
                bp.m_props[i] = equipedClothes[i].prop;
                bp.m_propData[i] = equipedClothes[i].propData.Copy();
            }
            bp.RightWeapon = RightHandedWeapon != null && RightHandedWeapon.prop != null ? RightHandedWeapon.prop.gameObject : null;
            bp.LeftWeapon = LeftHandedWeapon != null && LeftHandedWeapon.prop != null ? LeftHandedWeapon.prop.gameObject : null;
            if (m_hasRider)
            {
                bp.SetCustomRider(m_currentRider);
            }
            else
            {
                bp.SetNoCustomRider();
            }
            return bp;
        }

        /// <summary>Opens a unit for editing: its base, props, weapons, rider, name and description.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadUnit(UnitBlueprint unit)
        {
            if (unit == null)
            {
                return;
            }
            EquipedAbilities.Clear();
            DespawnEquipment();
            loadedUnit = unit;
            currentIcon = null;
            currentUnitBase = 0;
            for (int i = 0; UnitBases != null && i < UnitBases.Length; i++)
            {
                if (UnitBases[i].UnitBaseBlueprint != null && UnitBases[i].UnitBaseBlueprint.UnitBase == unit.UnitBase)
                {
                    currentUnitBase = i;
                    break;
                }
            }
            equipedClothes.Clear();
            for (int i = 0; unit.m_props != null && i < unit.m_props.Length; i++)
            {
                if (unit.m_props[i] == null)
                {
                    continue;
                }
                PropItemData data = unit.m_propData != null && i < unit.m_propData.Length && unit.m_propData[i] != null ? unit.m_propData[i].Copy() : unit.m_props[i].DefaultPropData();
                equipedClothes.Add(new EquipedClothingWrapper { prop = unit.m_props[i], propData = data });
            }
            RightHandedWeapon = WeaponWrapper(unit.RightWeapon);
            LeftHandedWeapon = WeaponWrapper(unit.LeftWeapon);
            UnitBlueprint[] riders = unit.UnitRiders;
            m_hasRider = riders != null && riders.Length > 0 && riders[0] != null && riders[0].Entity != null;
            m_currentRider = m_hasRider ? riders[0].Entity.GUID : new DatabaseID();
            UIManager.SetName(unit.Entity != null && !string.IsNullOrEmpty(unit.Entity.Name) ? unit.Entity.Name : unit.name);
            UIManager.SetDescription(unit.UnitDescription);
            UIManager.SetupEquipedClothing(null);
            RespawnUnit();
            UIManager.RefreshEquipedClothing();
            UIManager.UpdateItemCounts();
        }

        /// <summary>Starts a new, empty unit on the first base.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearUnit()
        {
            EquipedAbilities.Clear();
            DespawnEquipment();
            loadedUnit = null;
            currentIcon = null;
            currentUnitBase = 0;
            equipedClothes.Clear();
            RightHandedWeapon = null;
            LeftHandedWeapon = null;
            m_hasRider = false;
            m_currentRider = new DatabaseID();
            UIManager.SetName("");
            UIManager.SetDescription("");
            UIManager.SetupEquipedClothing(null);
            RespawnUnit();
            UIManager.RefreshEquipedClothing();
            UIManager.UpdateItemCounts();
        }

        /// <summary>
        /// Saves the unit as a custom unit (over the loaded one when that is a custom unit) with a
        /// photo as its icon, and registers it in the content database.
        /// </summary>
        public void SaveUnit()
        {
            if (photoUI != null)
            {
                currentIcon = photoUI.TakePhoto();
            }
            UnitBlueprint bp = GetBlueprint();
            if (currentIcon != null)
            {
                bp.SetIconTexture(currentIcon);
            }
            CustomUnitHandler.SaveUnit(bp, bp.Entity.GUID);
            ContentDatabase.Instance().AddUserUnitBlueprint(bp);
            loadedUnit = bp;
        }

        /// <summary>The editor's Test button: the preview is hidden and the unit as edited spawns at the spawn point.</summary>
        public void TestUnit()
        {
            if (isTestingUnit)
            {
                return;
            }
            isTestingUnit = true;
            UnitBlueprint bp = GetBlueprint();
            DestroySpawned(spawnedBase);
            spawnedBase = null;
            UIManager.gameObject.SetActive(false);
            Unit unit = null;
            testSpawn = bp.Spawn(UnitSpawnPoint.position, UnitSpawnPoint.rotation, currentTeam, ref unit, 1f, false, true);
        }

        /// <summary>Ends a test: the test unit goes, the editor and its preview come back.</summary>
        public void StopTestingUnit()
        {
            if (!isTestingUnit)
            {
                return;
            }
            isTestingUnit = false;
            DestroySpawned(testSpawn);
            testSpawn = null;
            UIManager.gameObject.SetActive(true);
            RespawnUnit();
        }

        private GameObject MainUnit()
        {
            return spawnedBase != null && spawnedBase.Length > 0 ? spawnedBase[0] : null;
        }

        private static EquipedWeaponWrapper WeaponWrapper(GameObject weapon)
        {
            CharacterItem item = weapon != null ? weapon.GetComponent<CharacterItem>() : null;
            return item != null ? new EquipedWeaponWrapper { prop = item } : null;
        }

        private void DespawnEquipment()
        {
            foreach (EquipedClothingWrapper wrapper in equipedClothes)
            {
                if (wrapper.spawnedProp != null)
                {
                    wrapper.spawnedProp.Despawn();
                    wrapper.spawnedProp = null;
                }
            }
            foreach (EquipedWeaponWrapper hand in new[] { RightHandedWeapon, LeftHandedWeapon })
            {
                if (hand != null && hand.spawnedProp != null)
                {
                    hand.spawnedProp.Despawn();
                    hand.spawnedProp = null;
                }
            }
        }

        private static void DestroySpawned(GameObject[] objects)
        {
            if (objects == null)
            {
                return;
            }
            foreach (GameObject go in objects)
            {
                if (go != null)
                {
                    Destroy(go);
                }
            }
        }
    }

    /// <summary>One of the editor's unit bases: its shown name and the blueprint that spawns it.</summary>
    [Serializable]
    public class UnitEditorUnitBase
    {
        public string BaseDisplayName;
        public UnitBlueprint UnitBaseBlueprint;
    }
}
