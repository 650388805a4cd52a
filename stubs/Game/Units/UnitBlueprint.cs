// Stand-in for TABS' UnitBlueprint: a unit's recipe (database entity, base prefab, clothing props with their
// PropItemData, hand weapons, riders or one custom rider, description, icon). Spawn builds the unit from it
// (with its riders seated on the base's MountPos seats); SerializedUnit / DeserializedUnit convert it to and
// from SerializedUnitBlueprint. Member and private field names are the ones the plug-in reaches by
// reflection and Harmony.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DM;
using UnityEngine;

namespace Landfall.TABS
{
    public class UnitBlueprint : ScriptableObject
    {
        public DatabaseEntity Entity;
        public string UnitDescription = "";
        public GameObject UnitBase;
        public CharacterItem[] m_props = new CharacterItem[0];
        public PropItemData[] m_propData = new PropItemData[0];
        public GameObject RightWeapon;
        public GameObject LeftWeapon;
        public bool holdinigWithTwoHands;
        public UnitBlueprint[] Riders;

        private bool m_hasCustomRider;
        private DatabaseID m_customRider;
        private bool m_isCustomUnit;

        /// <summary>True for units made in the unit creator (saved through CustomUnitHandler).</summary>
        public bool IsCustomUnit
        {
            get { return m_isCustomUnit; }
        }

        /// <summary>The riders that spawn with the unit: the custom rider when one is set, else Riders.</summary>
        public UnitBlueprint[] UnitRiders
        {
            get
            {
                if (!m_hasCustomRider)
                {
                    return Riders;
                }
                ContentDatabase db = ContentDatabase.Instance();
                UnitBlueprint rider = db != null ? db.GetUnitBlueprint(m_customRider) : null;
                return rider != null ? new[] { rider } : new UnitBlueprint[0];
            }
        }

        internal void MarkCustomUnit()
        {
            m_isCustomUnit = true;
        }

        public void SetCustomRider(DatabaseID rider)
        {
            m_hasCustomRider = true;
            m_customRider = rider;
        }

        public void SetNoCustomRider()
        {
            m_hasCustomRider = false;
            m_customRider = new DatabaseID();
        }

        /// <summary>Uses the texture as the unit's icon (the entity's sprite).</summary>
        public void SetIconTexture(Texture2D icon)
        {
            if (Entity == null)
            {
                Entity = new DatabaseEntity { Name = name };
            }
            Entity.SpriteIcon = icon != null ? Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f)) : null;
        }

        /// <summary>
        /// Spawns the unit: a copy of the base at the position, its props and weapons, then
        /// InitializeUnit, then (with spawnRiders) each rider on the next seat of the base. Returns the
        /// unit's root followed by every rider's spawn; unitToSpawn is set to the unit. Unit pools are not
        /// modelled, so the pool arguments change nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject[] Spawn(Vector3 posistion, Quaternion rotation, Team team, ref Unit unitToSpawn, float sizeMultiplier, bool isCampaignUnit, bool spawnRiders, int unitPoolIndex = 0, TFBGames.UnitPoolInfo? unitPoolInfo = null)
        {
            unitToSpawn = null;
            if (UnitBase == null)
            {
                return new GameObject[0];
            }
            GameObject root = Instantiate(UnitBase, posistion, rotation);
            root.name = Entity != null && !string.IsNullOrEmpty(Entity.Name) ? Entity.Name : name;
            root.transform.localScale = UnitBase.transform.localScale * sizeMultiplier;
            Unit unit = root.GetComponent<Unit>();
            unit.unitBlueprint = this;
            unit.CampaignUnit = isCampaignUnit;
            root.SetActive(true);

            for (int i = 0; m_props != null && i < m_props.Length; i++)
            {
                if (m_props[i] != null)
                {
                    m_props[i].SpawnOn(root, m_propData != null && i < m_propData.Length ? m_propData[i] : null, team);
                }
            }
            WeaponHandler weapons = root.GetComponentInChildren<WeaponHandler>(true);
            Weapon right = SpawnWeapon(RightWeapon, root, team, false);
            Weapon left = SpawnWeapon(LeftWeapon, root, team, true);
            if (weapons != null)
            {
                weapons.rightWeapon = right;
                weapons.leftWeapon = left;
            }
            if (unit.holdingHandler != null)
            {
                bool twoHanded = holdinigWithTwoHands && right != null && left == null;
                unit.holdingHandler.rightHandActivity = right != null ? HoldingHandler.HandActivity.HandHold : HoldingHandler.HandActivity.NotHolding;
                unit.holdingHandler.leftHandActivity = left != null || twoHanded ? HoldingHandler.HandActivity.HandHold : HoldingHandler.HandActivity.NotHolding;
            }

            unit.InitializeUnit(team);

            List<GameObject> spawned = new List<GameObject> { root };
            UnitBlueprint[] riders = spawnRiders ? UnitRiders : null;
            if (riders != null && riders.Length > 0)
            {
                MountPos[] seats = root.GetComponentsInChildren<MountPos>(true);
                RiderHolder holder = root.GetComponent<RiderHolder>();
                if (holder == null)
                {
                    holder = root.AddComponent<RiderHolder>();
                }
                if (holder.riders == null)
                {
                    holder.riders = new List<GameObject>();
                }
                int seatIndex = 0;
                foreach (UnitBlueprint riderBlueprint in riders)
                {
                    if (riderBlueprint == null)
                    {
                        continue;
                    }
                    // Riders take the seats in order; one without a seat stands on the unit's torso, unmounted.
                    MountPos seat = seatIndex < seats.Length ? seats[seatIndex] : null;
                    seatIndex++;
                    Transform top = unit.data != null && unit.data.torso != null ? unit.data.torso : root.transform;
                    Vector3 riderPosition = seat != null ? seat.transform.position : top.position + Vector3.up * 0.5f;
                    Quaternion riderRotation = seat != null ? seat.transform.rotation : rotation;
                    Unit rider = null;
                    GameObject[] riderSpawn = riderBlueprint.Spawn(riderPosition, riderRotation, team, ref rider, sizeMultiplier, isCampaignUnit, false);
                    if (rider == null)
                    {
                        continue;
                    }
                    if (seat != null)
                    {
                        Mount mount = rider.GetComponent<Mount>();
                        if (mount == null)
                        {
                            mount = rider.gameObject.AddComponent<Mount>();
                        }
                        mount.MountOn(seat);
                    }
                    spawned.AddRange(riderSpawn);
                    holder.riders.Add(riderSpawn[0]);
                }
            }
            unit.spawnedObjects = spawned.ToArray();
            unitToSpawn = unit;
            return unit.spawnedObjects;
        }

        private static Weapon SpawnWeapon(GameObject weapon, GameObject root, Team team, bool leftHand)
        {
            CharacterItem item = weapon != null ? weapon.GetComponent<CharacterItem>() : null;
            if (item == null)
            {
                return null;
            }
            CharacterItem spawned = item.SpawnOn(root, null, team, leftHand);
            return spawned != null ? spawned.GetComponent<Weapon>() : null;
        }

        /// <summary>
        /// The unit in its saved form. A non-default id is written as the unit's id (the save assigns
        /// it); otherwise the entity's own id is kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SerializedUnitBlueprint SerializedUnit(DatabaseID newId)
        {
            SerializedUnitBlueprint data = new SerializedUnitBlueprint();
            data.m_GUID = newId != default(DatabaseID) ? newId : (Entity != null ? Entity.GUID : new DatabaseID());
            data.m_name = Entity != null && !string.IsNullOrEmpty(Entity.Name) ? Entity.Name : name;
            data.m_description = UnitDescription ?? "";
            ContentDatabase db = ContentDatabase.Instance();
            data.m_unitBase = UnitBase != null && db != null ? db.AssetLoader.GetID(UnitBase) : new DatabaseID();
            int count = m_props != null ? m_props.Length : 0;
            data.m_props = new DatabaseID[count];
            data.m_propData = new PropItemData[count];
            for (int i = 0; i < count; i++)
            {
                data.m_props[i] = ItemID(m_props[i]);
                PropItemData propData = m_propData != null && i < m_propData.Length ? m_propData[i] : null;
                data.m_propData[i] = propData != null ? propData.Copy() : new PropItemData();
            }
            data.m_rightWeapon = ItemID(RightWeapon != null ? RightWeapon.GetComponent<CharacterItem>() : null);
            data.m_leftWeapon = ItemID(LeftWeapon != null ? LeftWeapon.GetComponent<CharacterItem>() : null);
            data.m_holdingWithTwoHands = holdinigWithTwoHands;
            List<DatabaseID> riders = new List<DatabaseID>();
            for (int i = 0; Riders != null && i < Riders.Length; i++)
            {
                if (Riders[i] != null && Riders[i].Entity != null)
                {
                    riders.Add(Riders[i].Entity.GUID);
                }
            }
            data.m_riders = riders.ToArray();
            data.m_hasCustomRider = m_hasCustomRider;
            data.m_customRider = m_customRider;
            return data;
        }

        /// <summary>
        /// Rebuilds a unit from its saved form, loading its base and items by id through the asset loader
        /// and its riders from the content database. A missing item stays as an empty slot (so the props
        /// keep their places), a missing rider is left out. The result is a custom unit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UnitBlueprint DeserializedUnit(SerializedUnitBlueprint data, AssetLoader assetLoader, LandfallContentDatabase landfallContentDatabase)
        {
            if (data == null)
            {
                return null;
            }
            UnitBlueprint bp = CreateInstance<UnitBlueprint>();
            bp.name = string.IsNullOrEmpty(data.m_name) ? "Custom Unit" : data.m_name;
            bp.Entity = new DatabaseEntity { GUID = data.m_GUID, Name = bp.name };
            bp.UnitDescription = data.m_description ?? "";
            bp.UnitBase = assetLoader != null ? assetLoader.LoadAsset<GameObject>(data.m_unitBase) : null;
            int count = data.m_props != null ? data.m_props.Length : 0;
            bp.m_props = new CharacterItem[count];
            bp.m_propData = new PropItemData[count];
            for (int i = 0; i < count; i++)
            {
                bp.m_props[i] = assetLoader != null ? assetLoader.LoadAsset<CharacterItem>(data.m_props[i]) : null;
                PropItemData itemData = data.m_propData != null && i < data.m_propData.Length ? data.m_propData[i] : null;
                bp.m_propData[i] = itemData != null ? itemData.Copy() : new PropItemData();
            }
            CharacterItem right = assetLoader != null ? assetLoader.LoadAsset<CharacterItem>(data.m_rightWeapon) : null;
            CharacterItem left = assetLoader != null ? assetLoader.LoadAsset<CharacterItem>(data.m_leftWeapon) : null;
            bp.RightWeapon = right != null ? right.gameObject : null;
            bp.LeftWeapon = left != null ? left.gameObject : null;
            bp.holdinigWithTwoHands = data.m_holdingWithTwoHands;
            List<UnitBlueprint> riders = new List<UnitBlueprint>();
            ContentDatabase db = ContentDatabase.Instance();
            for (int i = 0; db != null && data.m_riders != null && i < data.m_riders.Length; i++)
            {
                UnitBlueprint rider = db.GetUnitBlueprint(data.m_riders[i]);
                if (rider != null)
                {
                    riders.Add(rider);
                }
            }
            bp.Riders = riders.Count > 0 ? riders.ToArray() : null;
            if (data.m_hasCustomRider)
            {
                bp.SetCustomRider(data.m_customRider);
            }
            bp.m_isCustomUnit = true;
            return bp;
        }

        private static DatabaseID ItemID(CharacterItem item)
        {
            return item != null && item.Entity != null ? item.Entity.GUID : new DatabaseID();
        }
    }
}
