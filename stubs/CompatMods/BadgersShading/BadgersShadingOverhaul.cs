// Stand-in for the mod Badgers Shading Overhaul (BepInEx GUID Badgers.ShadingOverhaul): its plugin, whose key opens and closes its shading menu.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BadgersShading
{
    [BepInPlugin("Badgers.ShadingOverhaul", "Badgers Shading Overhaul", "1.0.0")]
    public class ShadingOverhaul : BaseUnityPlugin
    {
        public ConfigEntry<KeyboardShortcut> MenuKey;

        /// <summary>Whether the shading menu is open.</summary>
        public bool MenuOpen;

        private void Awake()
        {
            MenuKey = Config.Bind("General", "Menu Key", new KeyboardShortcut(KeyCode.PageDown), "Opens and closes the shading menu.");
        }

        private void Update()
        {
            if (Input.GetKeyDown(MenuKey.Value.MainKey)) MenuOpen = !MenuOpen;
        }
    }
}
