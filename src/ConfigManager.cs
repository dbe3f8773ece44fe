using System;
using System.IO;

namespace CallaRio
{
    /// <summary>
    /// games.json 与游戏图片的读写 / reads and writes games.json and the game images
    /// games.json 位于 程序目录\Data\games.json（MainWindow.cs 直接读该路径）。
    /// </summary>
    public static class ConfigManager
    {
        // 没有配置文件时的默认结构，与 GamePathSettingsWindow 写入的相同
        // the default shape when there is no file, the same GamePathSettingsWindow writes
        private const string DefaultGamesJson = "{\"servers\":[{\"game_mo\":1,\"game_nodes\":{}}],\"games\":[]}";

        private static string DataFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

        private static string GamesJsonPath => Path.Combine(DataFolder, "games.json");

        public static string ReadGamesJson()
        {
            // 空文件与没有文件一样 / a blank file counts as no file
            string json = File.Exists(GamesJsonPath) ? File.ReadAllText(GamesJsonPath) : "";
            return string.IsNullOrWhiteSpace(json) ? DefaultGamesJson : json;
        }

        public static void WriteGamesJson(string json)
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(GamesJsonPath, json);
        }

        /// <summary>
        /// 游戏库图片的完整路径，调用方检查文件是否存在 / full path of a catalogue image; callers check it exists
        /// </summary>
        public static string GetImagePath(string relativeImagePath)
        {
            return Path.Combine(DataFolder, "images", relativeImagePath ?? "");
        }

        public static void SaveGameImage(string fileName, byte[] data)
        {
            string path = GetImagePath(fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }
    }
}
