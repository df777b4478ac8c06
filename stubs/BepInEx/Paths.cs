// Stand-in for the mod loader: the folders it works in.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The game's folder; the loader sets it, the default is the current directory.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();

        /// <summary>GameRootPath/BepInEx/config, where each plug-in's .cfg file lives.</summary>
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }
}
