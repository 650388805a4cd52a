/*
 * Plain data holders for a unit-editing mod: UnitModeDatabase keeps one UnitModeRecord per unit,
 * and UnitModePreset stores the same kinds of settings (riders, part locks, prop bones, weapon
 * slots, offsets) together with a Base64 blueprint and icon so a setup can be saved and reapplied.
 * OutfitCartridge groups SavedPropBlueprint entries, and each entry may carry a PropAnimConfig.
 * Classes marked [Serializable] hold the data that gets saved, while GroupUndoState,
 * PropSpawnBoneTracker and CachedUnitPickerEntry hold working state during editing. Only
 * WeaponSlotConfig and UnitModePreset have behaviour: resetting to defaults, detecting changes
 * from those defaults, and decoding the icon lazily.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalviLor
{
    [Serializable]
    public class PropAnimConfig
    {
        public int triggerMode = 0;
        public int repeatMode = 0;
        public int curveMode = 0;
        public float startDelay = 0f;
        public float cycleDuration = 2f;
        public bool stopOnDeath = true;
        public bool hasKeyframeB = false;
        /// <summary>
        /// These defaults are an identity change, with zero position and rotation deltas and a
        /// scale multiplier of one, so a new config moves nothing until it is edited.
        /// </summary>
        public Vector3 posDelta = Vector3.zero;
        public Vector3 rotDelta = Vector3.zero;
        public Vector3 scaleMult = Vector3.one;
    }

    /// <summary>
    /// Keys are plain objects, so lookups use each key's own Equals and GetHashCode, which is
    /// reference identity unless the key's type overrides them.
    /// </summary>
    public class GroupUndoState
    {
        public Dictionary<object, PropTransformSnapshot> snapshots = new Dictionary<object, PropTransformSnapshot>();
        public List<object> members = new List<object>();
    }

    [Serializable]
    public class PropBoneSlot
    {
        public int index;          // original prop spawn index this slot refers to
        public string itemName = ""; // original base item name (fallback)
        public string boneKey = ""; // target bone key (e.g. "Left_Hand"); blank = unchanged
    }

    // Tracks bone assignments for props.
    public class PropSpawnBoneTracker
    {
        public List<PropBoneSlot> bones = new List<PropBoneSlot>();
        public int nextPropIndex = 0;
    }
    public class SavedPropBlueprint
    {
        public Landfall.TABS.CharacterItem itemBase;
        public string itemNameForSave;
        public Vector3 scale;
        public Vector3 pos;
        public Vector3 rot;
        public int[] colors;
        public bool[] isTeamColors;
        public string customAlias = "";
        public string attachBone = "";
        public int equipMode = 0;

        // ── Animation Inspector ─────────────────────
        public bool hasAnim = false;
        /// <summary>
        /// Null by default while hasAnim is false, and nothing in this class keeps the two in step,
        /// so code that reads animConfig should check it for null as well as checking hasAnim.
        /// </summary>
        public PropAnimConfig animConfig = null;
    }
    public class OutfitCartridge
    {
        public string cartridgeName;
        /// <summary>
        /// Starts false here, unlike UnitModePreset, where isSavedToFile starts true.
        /// </summary>
        public bool isSavedToFile = false;
        public string lastSavedFileName = "";
        public bool showDeleteConfirm = false;
        public List<SavedPropBlueprint> props = new List<SavedPropBlueprint>();
    }

    // ── Rider System: units mounted on other units ────────
    [Serializable]
    public class RiderSlotConfig
    {
        public string riderGuid = "";        // rider identifier
        public string riderName = "";        // display name snapshot
        public string attachBone = "Torso";  // which bone on main unit to attach to
        public float posX = 0f, posY = 0f, posZ = 0f;   // offset from bone
        public float rotX = 0f, rotY = 0f, rotZ = 0f;   // rotation offset in degrees

        // Mount type — how the rider sits/rides the mount
        public int mountType = 0;

        public bool lockedLegs = true;
        public bool killWithMain = true;
        public bool freeWalkMode = false;
        public bool weldAttachMode = false;
        public float turnSpeedMult = 1f;            // rider's own turn speed multiplier
        public bool preserveNativeMountSettings = false;

        public bool dropOnBattleStart = false;
        public float dropDelay = 0f;                // seconds after battle starts before the drop happens
        public float parachuteSpeed = 0f;
        public string bundledBlueprintB64 = "";     // base64 data of the rider's own blueprint
    }

    // ── Per-part lock config ────
    [Serializable]
    public class PartLockConfig
    {
        public string partKey = "";   // bone key — which part on the unit (e.g. "Left_Hand", "Head", "Torso")
        public int lockMode = 0;
    }

    // ── Mounted Weapon System: an extra weapon slot on a unit ──────────
    [Serializable]
    public class WeaponSlotConfig
    {
        // ── Seat System ─────────────────────────────────────────────────────────
        public bool mountedMode = false;
        public string attachBone = "Torso";       // bone key to attach to (e.g. "Torso", "Head", "Left_Hand")
        public float posX = 0f, posY = 0f, posZ = 0f;  // position offset from bone
        public float rotX = 0f, rotY = 0f, rotZ = 0f;  // rotation offset in degrees
        public float scaleX = 1f, scaleY = 1f, scaleZ = 1f; // scale multiplier

        // ── Arm / Targeting ─────────────────────────────────────────────────────
        public bool useCustomRange = false;
        /// <summary>
        /// HasAnyCustomSettings ignores this value and only looks at useCustomRange, so changing
        /// the range alone does not count as a custom setting.
        /// </summary>
        public float customRange = 15f;
        public bool mountedAimTarget = false;
        public float mountedAimTurnSpeed = 180f;

        /// <summary>
        /// Sets the same values as the field initializers above, so if a default changes it must be
        /// changed in both places, or a reset slot and a new slot will differ.
        /// </summary>
        public void ResetToDefaults()
        {
            mountedMode = false;
            attachBone = "Torso";
            posX = 0f; posY = 0f; posZ = 0f;
            rotX = 0f; rotY = 0f; rotZ = 0f;
            scaleX = 1f; scaleY = 1f; scaleZ = 1f;

            useCustomRange = false;
            customRange = 15f;
            mountedAimTarget = false;
            mountedAimTurnSpeed = 180f;
        }

        /// <summary>
        /// Uses tolerances to absorb float drift: 0.005 for position and for scale away from 1, and
        /// 0.05 for rotation. For example, posX = 0.004 and rotY = 0.04 give false, while posX =
        /// 0.01 gives true. attachBone, customRange and mountedAimTurnSpeed are not checked, so a
        /// slot that differs only in those fields reports no custom settings.
        /// </summary>
        public bool HasAnyCustomSettings()
        {
            return mountedMode ||
                   useCustomRange || mountedAimTarget ||
                   Mathf.Abs(posX) > 0.005f || Mathf.Abs(posY) > 0.005f || Mathf.Abs(posZ) > 0.005f ||
                   Mathf.Abs(rotX) > 0.05f || Mathf.Abs(rotY) > 0.05f || Mathf.Abs(rotZ) > 0.05f ||
                   Mathf.Abs(scaleX - 1f) > 0.005f || Mathf.Abs(scaleY - 1f) > 0.005f || Mathf.Abs(scaleZ - 1f) > 0.005f;
        }
    }

    // ── Per-unit record ──
    [Serializable]
    public class UnitModeRecord
    {
        public string unitGuid = "";        // primary key
        public string unitName = "";        // display name snapshot

        public bool useSqolRiders = false;

        // Position/rotation offset applied to the unit.
        public float unitPosX = 0f, unitPosY = 0f, unitPosZ = 0f;
        public float unitRotX = 0f, unitRotY = 0f, unitRotZ = 0f;

        // Main unit movement tuning
        public float turnSpeedMult = 1f;
        public bool hoverInPlace = false;

        public int stanceLockMode = 0;

        public bool keepPoseOnDeath = false;

        /// <summary>
        /// These lists start empty rather than null, so a newly created record can be added to at
        /// once.
        /// </summary>
        public List<RiderSlotConfig> riders = new List<RiderSlotConfig>();   // all rider slots for this unit
        public List<PartLockConfig> partLocks = new List<PartLockConfig>();  // per-part lock modes for this unit

        public List<PropBoneSlot> propBones = new List<PropBoneSlot>();      // per-prop bone assignment

        // One weapon slot per side (right/left).
        public WeaponSlotConfig rightWeapon = new WeaponSlotConfig();
        public WeaponSlotConfig leftWeapon = new WeaponSlotConfig();
    }

    [Serializable]
    public class UnitModePreset
    {
        public string presetName = "Unit Setup 1";
        /// <summary>
        /// Holds a name rather than a guid, which is how a preset is matched to a main unit instead
        /// of to a unitGuid record.
        /// </summary>
        public string unitBaseName = ""; // links preset to a specific Main Unit
        public bool useSqolRiders = false;
        public float unitPosX = 0f, unitPosY = 0f, unitPosZ = 0f;
        public float unitRotX = 0f, unitRotY = 0f, unitRotZ = 0f;
        public float turnSpeedMult = 1f;
        public bool hoverInPlace = false;
        public bool keepPoseOnDeath = false;
        public string mainUnitBlueprintB64 = "";
        public string unitIconB64 = ""; // Base64 encoded image for the portrait frame
        [NonSerialized] public Texture2D iconTexture = null; // Cached decoded texture

        // ═══════════════════════════════════════════════════════════════
        // Bone & Prop Attachment
        // ═══════════════════════════════════════════════════════════════
        public List<PropAliasSlot> propAliases = new List<PropAliasSlot>();
        public List<PropBoneSlot> propBones = new List<PropBoneSlot>();
        public int mainPropCount = 0;

        public List<PropAnimGroup> animGroups = new List<PropAnimGroup>();

        public List<RiderSlotConfig> riders = new List<RiderSlotConfig>();

        public List<PartLockConfig> partLocks = new List<PartLockConfig>();

        // Mounted weapon slots.
        public WeaponSlotConfig rightWeapon = new WeaponSlotConfig();
        public WeaponSlotConfig leftWeapon = new WeaponSlotConfig();

        // Library manager state (not serialized)
        [NonSerialized] public bool isSavedToFile = true;
        [NonSerialized] public string lastSavedFileName = "";
        [NonSerialized] public bool showDeleteConfirm = false;

        /// <summary>Lazily decodes and caches the icon texture from Base64.</summary>
        public Texture2D GetOrDecodeIconTexture()
        {
            // Returns the cached texture once it exists; if unitIconB64 changes later, the old
            // texture stays until iconTexture is cleared.
            if (iconTexture != null) return iconTexture;
            // An empty string leaves the cache null and returns null. If decoding returns null,
            // the next call tries to decode again.
            if (!string.IsNullOrEmpty(unitIconB64))
            {
                iconTexture = SQOLUnitModeManager.DecodeBase64ToTexture(unitIconB64);
            }
            return iconTexture;
        }
    }

    [Serializable]
    public class UnitModeDatabase
    {
        /// <summary>
        /// unitGuid serves as the key, but a List does not stop duplicates, so code that adds
        /// records must look up an existing entry before adding a new one.
        /// </summary>
        public List<UnitModeRecord> units = new List<UnitModeRecord>();
    }

    // ── Custom Unit Picker entry ──
    public class CachedUnitPickerEntry
    {
        public string guid;
        public string name;
        /// <summary>
        /// Holds a reference to a live blueprint object; the class is not marked [Serializable], so
        /// entries are meant to be kept in memory, not saved.
        /// </summary>
        public Landfall.TABS.UnitBlueprint blueprint;
    }
}
