// Stand-in for the mod KeyBindManager (BepInEx GUID Searica.Valheim.KeyBindManager): its plugin and the list of settings it leaves alone.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace KeyBindManager
{
    [BepInPlugin("Searica.Valheim.KeyBindManager", "KeyBindManager", "1.0.0")]
    public class KeyBindManager : BaseUnityPlugin
    {
        /// <summary>The settings of other mods that KeyBindManager does not take charge of.</summary>
        public static readonly HashSet<ConfigDefinition> IgnoreConfigList = new HashSet<ConfigDefinition>();
    }
}
