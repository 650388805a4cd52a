/*
 * Holds the UI theme settings and persists them as an indented JSON file in a Themes subfolder of
 * the plugin save folder, through one shared ThemeConfig that SaveTheme writes whole and LoadTheme
 * overwrites in place.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace CalviLor
{
    [Serializable]
    public class ThemeConfig
    {
        /// <summary>
        /// Alpha and RGB font components default to 1, except the 0.85 background alpha.
        /// </summary>
        public float backgroundAlpha = 0.85f;
        public float fontRed = 1.0f;
        public float fontGreen = 1.0f;
        public float fontBlue = 1.0f;
        public string customBgImageName = ""; 
    }

    public class SQOLThemeManager
    {
        public static ThemeConfig currentTheme = new ThemeConfig();

        public static string GetThemeFolder()
        {
            string folder = Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves", "Themes");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return folder;
        }

        public static void SaveTheme()
        {
            try
            {
                string path = Path.Combine(GetThemeFolder(), "theme_config.json");
                string json = JsonUtility.ToJson(currentTheme, true);
                File.WriteAllText(path, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A missing file keeps the defaults, and read or parse errors are discarded, leaving
        /// currentTheme as it was.
        /// </summary>
        public static void LoadTheme()
        {
            try
            {
                string path = Path.Combine(GetThemeFolder(), "theme_config.json");
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    JsonUtility.FromJsonOverwrite(json, currentTheme);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
