// Stand-in for BepInEx.Paths: the plugin and config folders under the game folder (set by the host before plugins load).
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = AppContext.BaseDirectory;
        public static string BepInExRootPath { get { return Path.Combine(GameRootPath, "BepInEx"); } }
        public static string PluginPath { get { return Path.Combine(BepInExRootPath, "plugins"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }

        /// <summary>Host-facing: the game folder the loader runs in.</summary>
        public static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
        }
    }
}
