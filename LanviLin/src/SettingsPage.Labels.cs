/*
 * Turns a setting's key or a code name into a label for the settings page. Split reads a
 * semicolon-separated list, Pretty spaces out a code name, and Label lowers minor words in a key
 * unless LongNames already spells that key out in full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanviLin
{
    // The settings page's words: how a setting's key and a code name read as labels.
    internal sealed partial class SettingsPage
    {
        /// <summary>Labels the minor-word rule would get wrong, written out in full.</summary>
        private static readonly Dictionary<string, string> LongNames =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Back Up Character On New Servers"] = "Back up character on new servers",
            ["Hide HUD Key Hints With Inventory Open"] = "Hide HUD key hints with inventory open",
            ["Input Tweaks Ignores World Behind Panels"] = "Input Tweaks ignores world behind panels",
            ["Leave Split Wheel To Input Tweaks"] = "Leave split wheel to Input Tweaks",
            ["Make Room For Terrain Tools Panel"] = "Make room for Terrain Tools panel",
            ["Multi-Select Key Turns On Select Several Items"] = "Multi-Select Key turns on Select several items",
            ["Own Settings For Unstated Server Rules"] = "Own settings for unstated server rules",
            ["Split Arrow Keys Step By 1"] = "Split arrow keys step by 1",
            ["Terrain Tools Brush Costs In Build Panel"] = "Terrain Tools brush costs in build panel",
            ["Use SeneaL UI Unlocker Layout At First"] = "Use SeneaL UI Unlocker layout at first"
        };

        /// <summary>
        /// Matched against the lower-cased word, so "On", "ON" and "on" all count as minor.
        /// </summary>
        private static readonly HashSet<string> MinorWords = new HashSet<string>
        {
            "a", "an", "the", "of", "to", "for", "with", "and", "or", "in", "on", "at", "by", "from", "as", "per"
        };

        internal static HashSet<string> Split(string text)
        {
            // Parts are trimmed, empty parts are dropped and matching ignores case; null reads as
            // an empty list. For example, "Wood; stone;;WOOD" gives two entries, and the first
            // spelling, "Wood", is the one kept.
            return new HashSet<string>((text ?? "").Split(';').Select(part => part.Trim()).Where(part => part.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>A code name as words: underscores to spaces, a space before each new capitalised word.</summary>
        internal static string Pretty(string name)
        {
            // Null and empty names both give an empty label.
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }
            string text = name.Replace('_', ' ');
            StringBuilder result = new StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A space goes before a capital that follows a lower-case letter, or before the
                // last capital of a run when a lower-case letter follows it. So "MaxHP_Bonus"
                // gives "Max HP Bonus" and "HPRegen" gives "HP Regen".
                if (i > 0 && char.IsUpper(c) && text[i - 1] != ' ' &&
                    (char.IsLower(text[i - 1]) || i + 1 < text.Length && char.IsLower(text[i + 1]) && char.IsUpper(text[i - 1])))
                {
                    result.Append(' ');
                }
                result.Append(c);
            }
            return result.ToString().Trim();
        }

        internal static string Label(string key)
        {
            // An exact, case-sensitive match on the whole key wins over the rule below.
            if (LongNames.TryGetValue(key, out string name))
            {
                return name;
            }
            string[] words = key.Split(' ');
            int last = words.Length - 1;
            // Trailing words that begin with "(" are left out of the lowering range.
            while (last > 0 && words[last].StartsWith("("))
            {
                last--;
            }
            // The first word and the last counted word keep their case. "Auto Sort On Open
            // (Chests)" gives "Auto Sort on Open (Chests)".
            for (int i = 1; i < last; i++)
            {
                if (MinorWords.Contains(words[i].ToLowerInvariant()))
                {
                    words[i] = words[i].ToLowerInvariant();
                }
            }
            return string.Join(" ", words);
        }
    }
}
