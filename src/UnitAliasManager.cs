/*
 * Stores user-chosen display names for the props equipped on a unit, grouped by unit, and saves
 * the whole set to unit_prop_names.json in a save folder under the BepInEx plugin path.
 * SaveUnitRecord updates the in-memory database and writes the file at once. FindUnitRecord reads
 * only memory, so Load must run before lookups can return saved data. Records are matched by unit
 * GUID first and by unit name second. The name match is limited to records whose stored GUID is
 * empty, or, during lookup, invalid or default.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;

namespace CalviLor
{
    // =========================================================
    // 【核心机甲绑定名称映射系统 (Unit Prop Alias Storage)】
    // =========================================================
    // 允许用户独立指定属于各个不同机甲组件的独立固定名称 (如 Helmet = Medical Kit)
    
    [Serializable]
    public class PropAliasSlot
    {
        public int index;         // 装备槽索引 (0~7代表右侧+左侧齿轮栏)
        public string itemName;   // 挂载物名称
        public string alias;      // 自定义显示名称
    }

    [Serializable]
    public class UnitPropAliasRecord
    {
        public string unitGuid;  // 原机甲模板的全局唯一 ID
        public string unitName;  // 原机甲名称
        public List<PropAliasSlot> slots = new List<PropAliasSlot>(); // 该机甲下各个装备挂槽的自定义名称映射
    }

    [Serializable]
    public class UnitPropAliasDatabase
    {
        public List<UnitPropAliasRecord> units = new List<UnitPropAliasRecord>();
    }

    // =========================================================
    // 【装备名称映射持久化服务】
    // =========================================================
    public static class SQOLUnitAliasManager
    {
        public static UnitPropAliasDatabase db = new UnitPropAliasDatabase();

        // Set when the save file could not be read nor kept aside, so it is not overwritten.
        private static bool loadFailed;

        private static string GetFilePath()
        {
            string folder = Path.Combine(BepInEx.Paths.PluginPath, "ZalnelorQoLSaves");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return Path.Combine(folder, "unit_prop_names.json");
        }

        public static void Save()
        {
            if (loadFailed) return;
            try
            {
                string path = GetFilePath();
                string json = JsonUtility.ToJson(db, true);
                File.WriteAllText(path, json);
            }
            catch (Exception) { }
        }

        // 开机载入备份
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

        // 保存或更新某机甲的装备命名映射内存数据，并自动 Commit 到本地 JSON
        public static void SaveUnitRecord(string guid, string unitName, List<PropAliasSlot> slots)
        {
            if (string.IsNullOrEmpty(guid) && string.IsNullOrEmpty(unitName)) return;

            UnitPropAliasRecord existing = null;
            if (!string.IsNullOrEmpty(guid))
            {
                existing = db.units.Find(u => u.unitGuid == guid);
            }
            if (existing == null && !string.IsNullOrEmpty(unitName))
            {
                // The name fallback considers only records saved without a GUID, so a unit that
                // has a GUID does not take over another unit's record that merely shares its name.
                existing = db.units.Find(u => string.IsNullOrEmpty(u.unitGuid) && u.unitName == unitName);
            }

            // 若该机甲不再有任何自定义名称，则自动表除其映射数据
            if (slots == null || slots.Count == 0)
            {
                if (existing != null)
                {
                    db.units.Remove(existing);
                    // The file is rewritten only when a record was actually removed.
                    Save(); // Commit 至仓库
                }
            }
            else
            {
                if (existing == null)
                {
                    existing = new UnitPropAliasRecord();
                    db.units.Add(existing);
                }
                // A record that was found by name gains the GUID here when one is now supplied, so
                // later lookups can match it by GUID.
                existing.unitGuid = guid ?? "";
                existing.unitName = unitName ?? "";
                // The caller's list object itself is stored, so later changes to that list also
                // change the record in memory, but they reach the file only on the next Save.
                existing.slots = slots;
                Save(); // Commit 至本地 JSON 文件
            }
        }

        // 开局或切回机甲时，根据机甲 GUID 自动寻回并分发所有自定义名称
        public static UnitPropAliasRecord FindUnitRecord(string guid, string unitName)
        {
            // Example: with a valid GUID that has no record and the name "Knight", the first
            // "Knight" record whose own GUID is invalid or default is returned. With an invalid
            // GUID, the first "Knight" record is returned whatever its GUID.
            bool hasGuid = !Main.IsInvalidOrDefaultGuid(guid);
            if (hasGuid)
            {
                var byGuid = db.units.Find(u => u.unitGuid == guid);
                if (byGuid != null) return byGuid;
            }
            if (!string.IsNullOrEmpty(unitName))
            {
                var byName = db.units.Find(u => u.unitName == unitName && (!hasGuid || Main.IsInvalidOrDefaultGuid(u.unitGuid)));
                if (byName != null) return byName;
            }
            return null;
        }
    }
}
