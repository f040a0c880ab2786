// Stand-in for the mod Extra Slots (BepInEx GUID shudnal.ExtraSlots), a version before its misc slots: its plugin and the slot settings that SeneaL UI Unlocker switches off.
using BepInEx;
using BepInEx.Configuration;

namespace OtherMods
{
    [BepInPlugin("shudnal.ExtraSlots", "Extra Slots", "1.0.0")]
    public class ExtraSlots : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Extra slots", "Amount of quick slots", 3, "How many quick slots there are. [Synced with Server]");
            Config.Bind("Extra slots", "Amount of extra utility slots", 2, "How many utility slots there are. [Synced with Server]");
            Config.Bind("Extra slots", "Enable ammo slots", true, "Slots for ammo.");
            Config.Bind("Extra slots", "Enable food slots", true, "Slots for food.");
        }
    }
}
