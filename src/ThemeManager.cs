/*
 * Keeps one shared ThemeConfig in memory and writes it to or reads it from theme_config.json in a
 * Themes folder under the BepInEx plugin path, using Unity's JsonUtility. LoadTheme overwrites the
 * fields of the existing instance in place rather than replacing it, so code holding currentTheme
 * sees the loaded values, and fields missing from the file keep their current values.
 */
using System;
using System.IO;
using UnityEngine;
using BepInEx;

namespace CalviLor
{
    // =========================================================
    // 【QoL 主题配置结构体】
    // =========================================================
    [System.Serializable]
    public class ThemeConfig
    {
        public float backgroundAlpha = 0.85f; // 背景透明度 (0.0 ~ 1.0)
        public float fontRed = 1.0f;          // 字体 Red
        public float fontGreen = 1.0f;        // 字体 Green
        public float fontBlue = 1.0f;         // 字体 Blue
        public string customBgImageName = ""; // 自定义背景图文件名
    }

    // =========================================================
    // 【QoL 主题实例与静态序列化引擎】
    // =========================================================
    public class SQOLThemeManager
    {
        /// <summary>
        /// Starts with the field defaults; LoadTheme fills it in place and never reassigns it.
        /// </summary>
        public static ThemeConfig currentTheme = new ThemeConfig();

        // 获取主题配置存放的文件夹路径 (BepInEx/plugins/ZalnelorQoLSaves/Themes)
        public static string GetThemeFolder()
        {
            string path = Path.Combine(Paths.PluginPath, "ZalnelorQoLSaves", "Themes");
            // The folder is created whenever it is absent, so both saving and loading can rely on
            // it existing.
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            return path;
        }

        // 序列化保存当前的 QoL 主题设置
        public static void SaveTheme()
        {
            // Any exception, such as a failed write, is caught and ignored, so the caller gets no
            // sign of whether the file was written.
            try
            {
                string path = Path.Combine(GetThemeFolder(), "theme_config.json");
                string json = JsonUtility.ToJson(currentTheme, true);
                File.WriteAllText(path, json);
            }
            catch (Exception) { }
        }

        // 反序列化加载 QoL 主题设置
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
            catch (Exception) { }
        }
    }
}
