/*
 * Keeps lists of step preset strings, one list per axis key, and persists them as one indented
 * JSON file in a save folder under the BepInEx plugin path. AxisStepPresetsConfig holds the lists.
 * GetList hands callers the live list for a UI key, and the two max-count methods report the
 * longest list in a group. SQOLStepPresetManager owns a single shared config that SavePresets
 * writes whole and LoadPresets overwrites in place, so code holding the config object sees the
 * loaded values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace CalviLor
{
    /// <summary>
    /// Serializable so JsonUtility writes each public list as a string array under its field name;
    /// the field names are therefore the keys in the saved file.
    /// </summary>
    [Serializable]
    public class AxisStepPresetsConfig
    {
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
        public List<string> boneRotX = new List<string>();
        public List<string> boneRotY = new List<string>();
        public List<string> boneRotZ = new List<string>();

        /// <summary>
        /// Returns the live list, so callers add or remove presets directly on the config. Keys are
        /// case-sensitive and differ from the field names ("GrpUniform" maps to groupUniform). Any
        /// unmatched key, including null, falls to the default case and returns scaleX.
        /// </summary>
        public List<string> GetList(string key)
        {
            switch (key)
            {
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

        /// <summary>
        /// Largest count across the ten group, scale, position and rotation lists, and 0 if all are
        /// empty; the rider, unit and bone lists are not included. Example: posX with 3 entries and
        /// rotZ with 5 gives 5.
        /// </summary>
        public int GetMaxCount()
        {
            int max = 0;
            if (groupUniform.Count > max) max = groupUniform.Count;
            if (scaleX.Count > max) max = scaleX.Count;
            if (scaleY.Count > max) max = scaleY.Count;
            if (scaleZ.Count > max) max = scaleZ.Count;
            if (posX.Count > max) max = posX.Count;
            if (posY.Count > max) max = posY.Count;
            if (posZ.Count > max) max = posZ.Count;
            if (rotX.Count > max) max = rotX.Count;
            if (rotY.Count > max) max = rotY.Count;
            if (rotZ.Count > max) max = rotZ.Count;
            return max;
        }

        /// <summary>
        /// Same maximum for one unit-mode tab: 1 covers the six rider lists, 2 the six unit lists,
        /// and 3 the three bone rotation lists; any other tab value returns 0.
        /// </summary>
        public int GetUnitModeMaxCount(int tab)
        {
            int max = 0;
            if (tab == 1)
            {
                if (riderPosX.Count > max) max = riderPosX.Count;
                if (riderPosY.Count > max) max = riderPosY.Count;
                if (riderPosZ.Count > max) max = riderPosZ.Count;
                if (riderRotX.Count > max) max = riderRotX.Count;
                if (riderRotY.Count > max) max = riderRotY.Count;
                if (riderRotZ.Count > max) max = riderRotZ.Count;
            }
            else if (tab == 2)
            {
                if (unitPosX.Count > max) max = unitPosX.Count;
                if (unitPosY.Count > max) max = unitPosY.Count;
                if (unitPosZ.Count > max) max = unitPosZ.Count;
                if (unitRotX.Count > max) max = unitRotX.Count;
                if (unitRotY.Count > max) max = unitRotY.Count;
                if (unitRotZ.Count > max) max = unitRotZ.Count;
            }
            else if (tab == 3)
            {
                if (boneRotX.Count > max) max = boneRotX.Count;
                if (boneRotY.Count > max) max = boneRotY.Count;
                if (boneRotZ.Count > max) max = boneRotZ.Count;
            }
            return max;
        }
    }

    public static class SQOLStepPresetManager
    {
        public static AxisStepPresetsConfig config = new AxisStepPresetsConfig();

        /// <summary>
        /// Creates the folder on demand so the write in SavePresets does not fail for a missing
        /// directory; the preset file itself is not created here.
        /// </summary>
        private static string GetPresetFilePath()
        {
            string dir = Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "step_presets.json");
        }

        /// <summary>
        /// Replaces any previous file with the pretty-printed config. Exceptions from serializing,
        /// creating the folder or writing are discarded, and the in-memory config is left
        /// unchanged.
        /// </summary>
        public static void SavePresets()
        {
            try
            {
                string json = JsonUtility.ToJson(config, true);
                File.WriteAllText(GetPresetFilePath(), json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// With no file the config keeps its current values. FromJsonOverwrite sets only the fields
        /// present in the JSON, so a list missing from the file keeps its current contents. Read or
        /// parse errors are discarded.
        /// </summary>
        public static void LoadPresets()
        {
            try
            {
                string path = GetPresetFilePath();
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    JsonUtility.FromJsonOverwrite(json, config);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
