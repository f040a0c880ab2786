// Stand-in for BepInEx's folder paths (BepInEx.Paths), written for this project's tests; SetRoot is stand-in only.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static Paths() => SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));

        /// <summary>The BepInEx folder (the debug log and such go here).</summary>
        public static string BepInExRootPath { get; private set; }

        /// <summary>Where the .cfg files live: BepInExRootPath/config.</summary>
        public static string ConfigPath { get; private set; }

        /// <summary>Where the plugins live: BepInExRootPath/plugins.</summary>
        public static string PluginPath { get; private set; }

        /// <summary>Stand-in only: points the paths at a folder of the host's choosing and creates the folders.</summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.GetFullPath(root);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}
