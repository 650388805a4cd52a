/*
 * Holds a list of step values, stored as strings, for each editor axis, and saves them to
 * step_presets.json in a save folder under the BepInEx plugin path. GetList maps an axis key to
 * its list. GetMaxCount and GetUnitModeMaxCount return the length of the longest list in a group,
 * which is the row count needed to show every value side by side. Saving and loading always go
 * through the one static config, and loading overwrites its fields in place.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using Landfall.TABS; 
using Landfall.TABS.UnitEditor;

namespace CalviLor
{
    // =========================================================
    // 【全局轴向快速步进宽恕容差预设配置系统】
    // =========================================================
    [Serializable]
    public class AxisStepPresetsConfig
    {
        // ---- 生成模式轴向容差配置 ----
        public List<string> groupUniform = new List<string>();
        public List<string> scaleX = new List<string>();
        public List<string> scaleY = new List<string>();
        public List<string> scaleZ = new List<string>();
        public List<string> posX = new List<string>();
        public List<string> posY = new List<string>();
        public List<string> posZ = new List<string>();
        public List<string> rotX = new List<string>();
        public List<string> rotY = new List<string>();
        public List<string> rotZ = new List<string>();

        // ---- 单位模式轴向容差配置 (属于该单位的独立容差分页) ----
        public List<string> riderPosX = new List<string>();
        public List<string> riderPosY = new List<string>();
        public List<string> riderPosZ = new List<string>();
        public List<string> riderRotX = new List<string>();
        public List<string> riderRotY = new List<string>();
        public List<string> riderRotZ = new List<string>();

        public List<string> unitPosX = new List<string>();
        public List<string> unitPosY = new List<string>();
        public List<string> unitPosZ = new List<string>();
        public List<string> unitRotX = new List<string>();
        public List<string> unitRotY = new List<string>();
        public List<string> unitRotZ = new List<string>();

        /// <summary>
        /// The bone lists cover rotation only, so tab 3 in GetUnitModeMaxCount compares three lists
        /// instead of six.
        /// </summary>
        public List<string> boneRotX = new List<string>();
        public List<string> boneRotY = new List<string>();
        public List<string> boneRotZ = new List<string>();

        // 辅助：按轴名返回可编辑容差列表
        public List<string> GetList(string key)
        {
            // Keys are matched exactly and with case. Any other key, including null, reaches the
            // default and returns scaleX, so an unknown key reads and edits the ScaleX presets.
            switch (key)
            {
                // The key for groupUniform is "GrpUniform", not the field name.
                case "GrpUniform": return groupUniform;
                case "ScaleX": return scaleX;
                case "ScaleY": return scaleY;
                case "ScaleZ": return scaleZ;
                case "PosX": return posX;
                case "PosY": return posY;
                case "PosZ": return posZ;
                case "RotX": return rotX;
                case "RotY": return rotY;
                case "RotZ": return rotZ;
                case "RiderPosX": return riderPosX;
                case "RiderPosY": return riderPosY;
                case "RiderPosZ": return riderPosZ;
                case "RiderRotX": return riderRotX;
                case "RiderRotY": return riderRotY;
                case "RiderRotZ": return riderRotZ;
                case "UnitPosX": return unitPosX;
                case "UnitPosY": return unitPosY;
                case "UnitPosZ": return unitPosZ;
                case "UnitRotX": return unitRotX;
                case "UnitRotY": return unitRotY;
                case "UnitRotZ": return unitRotZ;
                case "BoneRotX": return boneRotX;
                case "BoneRotY": return boneRotY;
                case "BoneRotZ": return boneRotZ;
                default: return scaleX;
            }
        }

        // 辅助：计算生成模式下最大的容差行数
        public int GetMaxCount()
        {
            // Covers only the ten spawn-mode lists and ignores the rider, unit and bone lists.
            // Example: groupUniform with 2 values, posY with 5 and the rest empty gives 5; all
            // lists empty gives 0.
            int maxCount = 0;
            if (groupUniform.Count > maxCount) maxCount = groupUniform.Count;
            if (scaleX.Count > maxCount) maxCount = scaleX.Count;
            if (scaleY.Count > maxCount) maxCount = scaleY.Count;
            if (scaleZ.Count > maxCount) maxCount = scaleZ.Count;
            if (posX.Count > maxCount) maxCount = posX.Count;
            if (posY.Count > maxCount) maxCount = posY.Count;
            if (posZ.Count > maxCount) maxCount = posZ.Count;
            if (rotX.Count > maxCount) maxCount = rotX.Count;
            if (rotY.Count > maxCount) maxCount = rotY.Count;
            if (rotZ.Count > maxCount) maxCount = rotZ.Count;
            return maxCount;
        }

        // 辅助：计算单位模式下最大的容差行数
        public int GetUnitModeMaxCount(int tab)
        {
            int maxCount = 0;
            // Tab 1 compares the six rider lists, tab 2 the six unit lists and tab 3 the three
            // bone lists; any other tab number returns 0.
            if (tab == 1)
            {
                if (riderPosX.Count > maxCount) maxCount = riderPosX.Count;
                if (riderPosY.Count > maxCount) maxCount = riderPosY.Count;
                if (riderPosZ.Count > maxCount) maxCount = riderPosZ.Count;
                if (riderRotX.Count > maxCount) maxCount = riderRotX.Count;
                if (riderRotY.Count > maxCount) maxCount = riderRotY.Count;
                if (riderRotZ.Count > maxCount) maxCount = riderRotZ.Count;
            }
            else if (tab == 2)
            {
                if (unitPosX.Count > maxCount) maxCount = unitPosX.Count;
                if (unitPosY.Count > maxCount) maxCount = unitPosY.Count;
                if (unitPosZ.Count > maxCount) maxCount = unitPosZ.Count;
                if (unitRotX.Count > maxCount) maxCount = unitRotX.Count;
                if (unitRotY.Count > maxCount) maxCount = unitRotY.Count;
                if (unitRotZ.Count > maxCount) maxCount = unitRotZ.Count;
            }
            else if (tab == 3)
            {
                if (boneRotX.Count > maxCount) maxCount = boneRotX.Count;
                if (boneRotY.Count > maxCount) maxCount = boneRotY.Count;
                if (boneRotZ.Count > maxCount) maxCount = boneRotZ.Count;
            }
            return maxCount;
        }
    }

    public static class SQOLStepPresetManager
    {
        /// <summary>
        /// Single shared config; LoadPresets overwrites its fields in place instead of creating a
        /// new object.
        /// </summary>
        public static AxisStepPresetsConfig config = new AxisStepPresetsConfig();

        private static string GetPresetFilePath()
        {
            string folder = Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves");
            // The folder is created on demand, so a missing save folder does not stop a save or
            // load.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return Path.Combine(folder, "step_presets.json");
        }

        public static void SavePresets()
        {
            // Exceptions are caught and dropped, so the call returns normally whether or not the
            // file was written.
            try
            {
                string path = GetPresetFilePath();
                string json = JsonUtility.ToJson(config, true);
                File.WriteAllText(path, json);
            }
            catch (Exception) { }
        }

        public static void LoadPresets()
        {
            try
            {
                string path = GetPresetFilePath();
                // With no file the config keeps its current contents, which on first run are the
                // empty lists. Fields absent from the JSON also keep their current values.
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    JsonUtility.FromJsonOverwrite(json, config);
                }
            }
            catch (Exception) { }
        }
    }
}
