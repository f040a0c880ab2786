using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace LanviLin;

/// <summary>
/// Another installed mod that already does something this plugin also does turns this
/// plugin's own copy off. Matched on the plugin's metadata name.
/// </summary>
internal static class InstalledMods
{
    public static bool Has(string name)
    {
        // Metadata names may carry spaces.
        return Chainloader.PluginInfos.Values.Any(info =>
            info.Metadata.Name.Replace(" ", "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Whether another mod already does this, logged once the first time it is asked. The
    /// answer is cached because this is asked every frame and BepInEx fixes its plugin
    /// list before any of it runs.
    /// </summary>
    public static bool StandsDown(ref bool? known, string name, string setting, ManualLogSource log)
    {
        if (!known.HasValue)
        {
            known = Has(name);
            if (known.Value)
            {
                log.LogInfo(name + " is installed and does this itself; " + setting + " stands down.");
            }
        }
        return known.Value;
    }
}
