/*
 * Stores user-given aliases for a unit's prop slots in a JSON file under the plugin save folder.
 * Records are keyed by unit GUID, with the unit name as a fallback. SQOLUnitAliasManager holds the
 * one shared database: Load fills it, SaveUnitRecord edits it and FindUnitRecord queries it. Each
 * change is written out at once through Save, which stays disabled after a failed load whose file
 * could not be backed up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace CalviLor
{
    [Serializable]
    public class PropAliasSlot
    {
        public int index;
        public string itemName;
        public string alias;
    }

    [Serializable]
    public class UnitPropAliasRecord
    {
        public string unitGuid;
        public string unitName;
        public List<PropAliasSlot> slots = new List<PropAliasSlot>();
    }

    [Serializable]
    public class UnitPropAliasDatabase
    {
        public List<UnitPropAliasRecord> units = new List<UnitPropAliasRecord>();
    }

    public static class SQOLUnitAliasManager
    {
        public static UnitPropAliasDatabase db = new UnitPropAliasDatabase();

        // Set when the save file could not be read nor kept aside, so it is not overwritten.
        private static bool loadFailed;

        private static string GetFilePath()
        {
            string dir = Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "unit_prop_names.json");
        }

        public static void Save()
        {
            if (loadFailed) return;
            try
            {
                string json = JsonUtility.ToJson(db, true);
                File.WriteAllText(GetFilePath(), json);
            }
            catch (Exception)
            {
            }
        }

        public static void Load()
        {
            try
            {
                string path = GetFilePath();
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    JsonUtility.FromJsonOverwrite(json, db);
                }
                loadFailed = false;
            }
            catch (Exception e)
            {
                // On a read or parse error the file is first copied to a .bak beside it. If that
                // copy succeeds, loadFailed keeps its previous value and later saves may replace
                // the original file. If the copy also fails, saves are blocked until a later Load
                // succeeds.
                Debug.LogError("Could not load unit prop aliases: " + e);
                try
                {
                    string path = GetFilePath();
                    if (File.Exists(path)) File.Copy(path, path + ".bak", true);
                }
                catch (Exception)
                {
                    loadFailed = true;
                }
            }
        }

        public static void SaveUnitRecord(string guid, string unitName, List<PropAliasSlot> slots)
        {
            // A record needs a GUID or a name; with neither, the call does nothing.
            if (string.IsNullOrEmpty(guid) && string.IsNullOrEmpty(unitName)) return;

            UnitPropAliasRecord existing = null;
            if (!string.IsNullOrEmpty(guid))
            {
                existing = db.units.Find(u => u.unitGuid == guid);
            }
            // The name fallback matches only records saved without a GUID, so a record stored
            // under some other GUID is never taken over here. A matched GUID-less record then has
            // the GUID written in below.
            if (existing == null && !string.IsNullOrEmpty(unitName))
            {
                existing = db.units.Find(u => string.IsNullOrEmpty(u.unitGuid) && u.unitName == unitName);
            }

            // A null or empty slot list deletes the matching record instead of storing an empty
            // one.
            if (slots == null || slots.Count == 0)
            {
                if (existing != null)
                {
                    db.units.Remove(existing);
                    Save();
                }
            }
            else
            {
                if (existing == null)
                {
                    existing = new UnitPropAliasRecord();
                    db.units.Add(existing);
                }
                existing.unitGuid = guid ?? "";
                existing.unitName = unitName ?? "";
                // The caller's list is stored by reference, so later changes to it alter the
                // database before the next Save.
                existing.slots = slots;
                Save();
            }
        }

        /// <summary>
        /// Looks up by GUID first, then by name among all records, including ones stored under
        /// another GUID, which differs from the matching in SaveUnitRecord. Returns null when
        /// neither matches.
        /// </summary>
        public static UnitPropAliasRecord FindUnitRecord(string guid, string unitName)
        {
            if (!string.IsNullOrEmpty(guid))
            {
                var byGuid = db.units.Find(u => u.unitGuid == guid);
                if (byGuid != null) return byGuid;
            }
            if (!string.IsNullOrEmpty(unitName))
            {
                var byName = db.units.Find(u => u.unitName == unitName);
                if (byName != null) return byName;
            }
            return null;
        }
    }
}
