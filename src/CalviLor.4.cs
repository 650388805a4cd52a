/*
 * Keeps the plugin's theme settings on disk and defines the data shapes for saved outfit props.
 * SQOLThemeManager holds one shared static ThemeConfig: LoadTheme reads theme_config.json into it,
 * and SaveTheme writes it back as indented JSON. Both methods find the folder through
 * GetThemeFolder. OutfitCartridge pairs a name and a list of SavedPropBlueprint entries with flags
 * that track whether it has been saved to a file.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Landfall.TABS;
using UnityEngine.SceneManagement;
using System.Reflection.Emit;
using System.Collections.Generic;
using System;
using System.IO;
using UnityEngine.Rendering; 
using UnityEngine.EventSystems;

namespace CalviLor
{
    [System.Serializable]
    public class ThemeConfig
    {
        public float backgroundAlpha = 0.85f;
        public float fontRed = 1f, fontGreen = 1f, fontBlue = 1f;
        public string customBgImageName = "";
    }

    public class SQOLThemeManager
    {
        public static ThemeConfig currentTheme = new ThemeConfig();

        /// <summary>
        /// Creates ZalnelorQoLSaves/Themes under the plugin path if it is missing, so load and save
        /// never hit a missing directory.
        /// </summary>
        public static string GetThemeFolder()
        {
            string pluginFolder = BepInEx.Paths.PluginPath;
            string themeDir = Path.Combine(pluginFolder, "ZalnelorQoLSaves", "Themes");
            if (!Directory.Exists(themeDir)) Directory.CreateDirectory(themeDir);
            return themeDir;
        }

        public static void SaveTheme()
        {
            // Any I/O or serialization error is swallowed, so callers get no sign that saving
            // failed.
            try
            {
                string path = Path.Combine(GetThemeFolder(), "theme_config.json");
                string json = JsonUtility.ToJson(currentTheme, true);
                File.WriteAllText(path, json);
            }
            catch (Exception) { /* Silent */ }
        }

        public static void LoadTheme()
        {
            try
            {
                string path = Path.Combine(GetThemeFolder(), "theme_config.json");
                // With no file, currentTheme keeps its defaults or earlier values.
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    // FromJsonOverwrite fills the existing instance in place, so fields absent
                    // from the JSON keep their current values and any reference to currentTheme
                    // stays valid.
                    JsonUtility.FromJsonOverwrite(json, currentTheme);
                }
            }
            catch (Exception) { /* Silent */ }
        }
    }

    public class SavedPropBlueprint
    {
        public CharacterItem itemBase;
        public string itemNameForSave;
        public Vector3 scale, pos, rot;
        public int[] colors;
        public bool[] isTeamColors;
        public int equipMode = 0; 
    }

    public class OutfitCartridge
    {
        public string cartridgeName;
        public List<SavedPropBlueprint> props = new List<SavedPropBlueprint>();
        public bool isSavedToFile = false;
        public string lastSavedFileName = "";
        public bool showDeleteConfirm = false;
    }
}
