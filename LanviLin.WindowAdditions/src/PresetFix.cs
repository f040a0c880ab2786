using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanviLin
{
    /// <summary>SeneaL UI's saved interface presets as files: their names on disk and the settings they hold.</summary>
    internal static class PresetFix
    {
        /// <summary>The preset's name as a file name: characters a file name cannot hold become '_'.</summary>
        public static string Safe(string name)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            return new string((name ?? "").Select(c => Array.IndexOf(bad, c) >= 0 ? '_' : c).ToArray()).Trim();
        }

        /// <summary>The settings a preset file holds, one `Section/Key=value` line each, keyed "Section/Key".</summary>
        public static IEnumerable<KeyValuePair<string, string>> Read(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#") || split <= 0 || line.IndexOf('/') < 0) continue;
                yield return new KeyValuePair<string, string>(line.Substring(0, split).Trim(), line.Substring(split + 1).Trim());
            }
        }
    }
}
