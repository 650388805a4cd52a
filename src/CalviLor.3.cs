/*
 * Plain data types for saving and loading: undo snapshots for a group of objects, prop blueprints
 * collected into named outfit cartridges, per-unit records with rider slots and part locks, unit
 * presets that carry encoded blueprints and an icon, a database wrapping the unit records, and
 * entries for a unit picker. The classes marked Serializable keep their state in public fields,
 * and fields marked NonSerialized hold only UI state. The one method, on the preset, decodes the
 * icon lazily and caches it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using Landfall.TABS.Gamepad;
using Landfall.TABS.Configuration;
using Landfall.TABS.UnitEditor;

// ====================================================================
// Save / Load data types
// ====================================================================
namespace CalviLor
{
public class GroupUndoState
{
    /// <summary>
    /// The dictionary uses each key's own Equals and GetHashCode, so two keys that compare equal
    /// share one snapshot.
    /// </summary>
    public Dictionary<object, PropTransformSnapshot> snapshots = new Dictionary<object, PropTransformSnapshot>();
    public List<object> members = new List<object>();
}

public class SavedPropBlueprint
{
    public CharacterItem itemBase;
    public string itemNameForSave;
    public Vector3 scale;
    public Vector3 pos;
    public Vector3 rot;
    public int[] colors;
    public bool[] isTeamColors;
    public string customAlias = "";
    public int equipMode = 0;
}

/// <summary>
/// Unlike presets, a new cartridge starts as not saved to file.
/// </summary>
public class OutfitCartridge
{
    public string cartridgeName;
    public bool isSavedToFile = false;
    public string lastSavedFileName = "";
    public bool showDeleteConfirm = false;
    public List<SavedPropBlueprint> props = new List<SavedPropBlueprint>();
}

[System.Serializable]
public class RiderSlotConfig
{
    public string riderGuid = "";
    public string riderName = "";
    public string attachBone = "Torso";
    public float posX = 0f, posY = 0f, posZ = 0f;
    public float rotX = 0f, rotY = 0f, rotZ = 0f;
    public int mountType = 0;
    public bool lockedLegs = true;
    public bool killWithMain = true;
    public bool freeWalkMode = false;
    public bool preserveNativeMountSettings = false;
    public bool dropOnBattleStart = false;
    public float dropDelay = 0f;
    public float parachuteSpeed = 0f;
    public string bundledBlueprintB64 = "";
}

[System.Serializable]
public class PartLockConfig
{
    public string partKey = "";
    public int lockMode = 0;
}

[System.Serializable]
public class UnitModeRecord
{
    public string unitGuid = "";
    public string unitName = "";
    public float unitPosX = 0f, unitPosY = 0f, unitPosZ = 0f;
    public float unitRotX = 0f, unitRotY = 0f, unitRotZ = 0f;
    public bool hoverInPlace = false;
    public int stanceLockMode = 0;
    public bool keepPoseOnDeath = false;
    public List<RiderSlotConfig> riders = new List<RiderSlotConfig>();
    public List<PartLockConfig> partLocks = new List<PartLockConfig>();
}

// ==========================================
// UNIT PRESETS
// ==========================================
[System.Serializable]
public class UnitModePreset
{
    // UI state
    public string presetName = "Unit Setup 1";
    /// <summary>
    /// These NonSerialized fields are skipped by serializers that honor the attribute, so they hold
    /// only UI state and are not stored with the preset.
    /// </summary>
    [NonSerialized] public bool isSavedToFile = true;
    [NonSerialized] public string lastSavedFileName = "";
    [NonSerialized] public bool showDeleteConfirm = false;
    
    // Cached icon, decoded once from unitIconB64.
    [NonSerialized] public Texture2D iconTexture = null; 
    
    /// <summary>
    /// Returns the cached texture when one is set; otherwise it decodes unitIconB64 through
    /// SQOLUnitModeManager once and stores the result. An empty or null string returns null. If
    /// decoding yields null, the cache stays empty and later calls decode again.
    /// </summary>
    public Texture2D GetOrDecodeIconTexture()
    {
        if (iconTexture != null) return iconTexture;
        if (!string.IsNullOrEmpty(unitIconB64))
        {
            iconTexture = CalviLor.SQOLUnitModeManager.DecodeBase64ToTexture(unitIconB64);
        }
        return iconTexture;
    }
    
    // Unit Data
    public string unitBaseName = "";
    /// <summary>
    /// Position and rotation are stored as separate float fields, one per axis, rather than as
    /// Vector3 values.
    /// </summary>
    public float unitPosX = 0f, unitPosY = 0f, unitPosZ = 0f;
    public float unitRotX = 0f, unitRotY = 0f, unitRotZ = 0f;
    public bool hoverInPlace = false;
    public bool keepPoseOnDeath = false;
    public string mainUnitBlueprintB64 = "";
    public string unitIconB64 = "";
    
    public int mainPropCount = 0;
    public List<PropAliasSlot> propAliases = new List<PropAliasSlot>();
    public List<RiderSlotConfig> riders = new List<RiderSlotConfig>();
    public List<PartLockConfig> partLocks = new List<PartLockConfig>();
}

[System.Serializable]
public class UnitModeDatabase
{
    /// <summary>
    /// Wraps the unit record list in one Serializable object.
    /// </summary>
    public List<UnitModeRecord> units = new List<UnitModeRecord>();
}

public class CachedUnitPickerEntry
{
    public string guid;
    public string name;
    public UnitBlueprint blueprint;
}
}
