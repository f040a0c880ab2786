using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LanviLin;

/// <summary>
/// Server Rules: while this game hosts the world, the host decides, by feature,
/// which parts of this mod work for the players who joined it. Every feature is
/// allowed by default except the cheats, and a player follows its own settings
/// until the host's rules arrive.
/// </summary>
internal static class ServerRules
{
    private const string Section = "Server Rules";

    // The mod's own conversation between the host and its players.
    private const string Rpc = "cybedex.lanvilin.rules";

    /// <summary>
    /// Every feature by its key, its English wording for the host's setting, and
    /// whether it is a cheat, which the host denies by default.
    /// </summary>
    public static readonly (string Key, string Name, bool Cheat)[] Features =
    {
        ("Unlock", "Unlocking SeneaL UI", false),
        ("InventorySize", "Larger Inventory", false),
        ("CraftFromChests", "Crafting From Chests", false),
        ("BuildFromChests", "Building From Chests", false),
        ("QuickStack", "Quick Stack And Restock", false),
        ("ShowAllRecipes", "Show All Recipes", false),
        ("AreaPickup", "Area Pickup", false),
        ("QuickSlots", "Food Quick Slots", false),
        ("ActionSlots", "Action Slots", false),
        ("KeySlots", "Key Slots", false),
        ("Wallet", "Wallet", false),
        ("CoinWeight", "Coin Weight", false),
        ("Radar", "Radar", false),
        ("RadarMonsters", "Radar Monsters", false),
        ("OreDetection", "Ore Detection", false),
        ("SmelterAutoFill", "Smelter Auto Fill", false),
        ("LiveMarks", "Live Marks", false),
        ("Coordinates", "Coordinates", false),
        ("HealthNumbers", "Health Numbers", false),
        ("ChestPreview", "Chest Preview", false),
        ("HoverTimers", "Hover Timers", false),
        ("Compass", "Compass", false),
        ("Clock", "Clock", false),
        ("Recycle", "Recycle", false),
        ("RecycleAnyStation", "Recycle At Any Station", false),
        ("RecycleUnknown", "Recycle Unknown Recipes", false),
        ("Sorting", "Sort By Value", false),
        ("AutoSortChests", "Auto Sort Chests", false),
        ("Restock", "Restock To Targets", false),
        ("MultiSelect", "Multi-Select And Slot Locks", false),
        ("SplitWheel", "Split Wheel", false),
        ("ItemComparison", "Item Comparison", false),
        ("Loadouts", "Equipment Loadouts", false),
        ("AutoShield", "Auto Shield", false),
        ("Cosmetics", "Cosmetic Equipment", false),
        ("TrashRecycle", "Trash Recycle Mode", false),
        ("AutoPickupIgnore", "Never Auto Pickup", false),
        ("StashButton", "Stash Button", false),
        ("RenameLinkedPortals", "Rename Linked Portals", false),
        ("Reminders", "Reminders", false),
        ("AutoEat", "Auto Eat", false),
        ("Tracker", "Tracker", false),
        ("FoodPlanner", "Food Planner", false),
        ("DeathReport", "Death Report And Preview", false),
        ("Progress", "Progress On Esc Menu", false),
        ("MapSearch", "Map Search And Pin Extras", false),
        ("AutoPins", "Auto Pins", false),
        ("LivePins", "Live Pins", false),
        ("DepletedOrePins", "Depleted Ore Pin Removal", false),
        ("DeathPins", "Death Pin Removal", false),
        ("RangeRings", "Range Rings On Map", false),
        ("Tames", "Tames On Map", false),
        ("Cartography", "Cartography Table Pins", false),
        ("Party", "Party, Party HUD And Party Chat", false),
        ("Chat", "Chat Filters, Mentions And Friends", false),
        ("EditorAdditions", "HUD Editor Additions", false),
        ("CombatHud", "Combat Only Elements", false),
        ("CraftingPlacement", "Two Crafting Placements", false),
        ("Previews", "Area Previews", false),
        ("FuelHelper", "Fuel Helper", false),
        ("ToolSwap", "Tool Swap", false),
        ("AutoRepair", "Auto Repair At Stations", false),
        ("RadarExtras", "Radar Alerts And Ignore List", false),
        ("PlacePresets", "Interface Presets Per Place", false),
        ("SeneaLKeys", "SeneaL UI Keys", false),
        ("SmartCraftChests", "SmartCraftStorage Chests", false),
        ("MultiCraftAmount", "SeneaL UI Craft Amount With MultiCraft", false),
        ("AccuratePlacement", "Accurate Build Restrictions", false),
        ("UndoRemove", "Undo Remove", false),
        ("AutoDoors", "Auto Doors", false),
        ("TameInfo", "Tame Details", false),
        ("ProductionAlerts", "Production Alerts", false),
        ("FindInChests", "Find In Chests", false),
        ("PinLookedAt", "Pin Looked-At", false),
        ("SignPins", "Sign Pins", false),
        ("DroppedItemMarkers", "Dropped Item Markers", false),
        ("RecipeLookup", "Recipe Command", false),
        ("OldBedPins", "Keep Old Bed Pins", false),
        ("HotbarSwap", "Hotbar Swap", false),
        ("BaseStatus", "Base Status", false),
        ("SkillProgress", "Skill Progress", false),
        ("ShelterComfort", "Shelter And Comfort", false),
        ("ChestNames", "Chest Names", false),
        ("VehicleNames", "Vehicle Names", false),
        ("CycleChests", "Cycle Chests", false),
        ("BuildCamera", "Build Camera", false),
        ("TameCommand", "Tame Command Key", false),
        ("RepairNearby", "Repair Nearby", false),
        // The cheats, denied unless the host allows them.
        ("UnrestrictedBuilding", "Unrestricted Building (Cheat)", true),
        ("TeleportFromMap", "Teleport From Map (Cheat)", true),
        ("ExplorationRadius", "Exploration Radius (Cheat)", true),
        ("BeyondMaximums", "Beyond SeneaL UI Maximums (Cheat)", true),
        ("OresThroughPortals", "Ores And Metals Through Portals (Cheat)", true),
        ("CartsThroughPortals", "Carts Through Portals (Cheat)", true),
        ("TamesThroughPortals", "Tames Through Portals (Cheat)", true),
        ("InfiniteCarry", "Infinite Carry Weight (Cheat)", true),
        ("NoEncumbrance", "No Encumbrance (Cheat)", true),
        ("NoSkillLoss", "No Skill Loss On Death (Cheat)", true),
        ("NoDurabilityLoss", "No Durability Loss (Cheat)", true),
        ("UnlimitedStamina", "Unlimited Stamina (Cheat)", true),
        ("NoFallDamage", "No Fall Damage (Cheat)", true),
        ("WeatherForecast", "Weather Forecast (Cheat)", true),
        ("CycleChestsBeyondReach", "Cycle Chests Beyond Reach (Cheat)", true),
    };

    private static readonly Dictionary<string, ConfigEntry<bool>> Hosted =
        new(StringComparer.Ordinal);
    private static Dictionary<string, bool> _received;
    private static ManualLogSource _log;

    /// <summary>
    /// Fires when the rules change: on the host when one of its settings changes,
    /// on a player when the host's rules arrive.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// Binds the host's switches and, once, denies the cheats a settings file
    /// had allowed.
    /// </summary>
    public static void Bind(ConfigFile cfg, ManualLogSource log)
    {
        _log = log;
        ConfigEntry<bool> applied = cfg.Bind(Section, "Cheats Denied By Default Applied", false,
            new ConfigDescription(
                "Whether this mod has denied the cheats a host's settings file allowed by default,"
                + " kept by the mod.",
                null, new ConfigurationManagerAttributes { Browsable = false }));
        int denied = 0;
        foreach ((string key, string name, bool cheat) in Features)
        {
            Hosted[key] = cfg.Bind(Section, "Allow " + name, !cheat,
                "While this game hosts the world, whether players with this mod may use " + name + "."
                + " Off turns it off for every player of this mod here. "
                + (cheat ? "Off unless you allow it." : "On unless you deny it."));
            // Cheats allowed in an older settings file are denied once.
            if (cheat && !applied.Value && Hosted[key].Value)
            {
                Hosted[key].Value = false;
                denied++;
            }
            Hosted[key].SettingChanged += (_, _) => SendToAll();
        }
        applied.Value = true;
        if (denied > 0)
            _log?.LogInfo(string.Format(
                "Server Rules now deny cheats until you allow them: {0} saved as allowed were turned off."
                + " Allow any you want again in [Server Rules].", denied));
    }

    /// <summary>
    /// Whether the host's rule allows this feature here: while this machine hosts
    /// everything is allowed, and otherwise the rule the host sent, if any.
    /// </summary>
    public static bool Allows(string key)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer()) return true;
        return _received == null || !_received.TryGetValue(key, out bool rule) || rule;
    }

    /// <summary>
    /// The feature's setting as this machine reaches it. The host itself reaches
    /// what its game setting reaches.
    /// </summary>
    public static bool On(ConfigEntry<bool> setting, string key) => setting.Value && Allows(key);

    /// <summary>
    /// The features the host's rules turn off here, by their names; empty until
    /// the host's rules arrive.
    /// </summary>
    public static List<string> Denied()
    {
        return _received == null ? new List<string>() : Features
            .Where(feature => _received.TryGetValue(feature.Key, out bool rule) && !rule)
            .Select(feature => feature.Name).ToList();
    }

    /// <summary>
    /// The denied features that are not cheats.
    /// </summary>
    public static List<string> DeniedFeatures()
    {
        return _received == null ? new List<string>() : Features
            .Where(feature => !feature.Cheat
                && _received.TryGetValue(feature.Key, out bool rule) && !rule)
            .Select(feature => feature.Name).ToList();
    }

    private static ZPackage Package()
    {
        ZPackage package = new();
        // The format's own number, first, so a later one can read this one.
        package.Write(1);
        package.Write(Hosted.Count);
        foreach (KeyValuePair<string, ConfigEntry<bool>> rule in Hosted)
        {
            package.Write(rule.Key);
            package.Write(rule.Value.Value);
        }
        return package;
    }

    private static void SendToAll()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            peer.m_rpc.Invoke(Rpc, Package());
        Changed?.Invoke();
    }

    private static void Read(ZRpc rpc, ZPackage package)
    {
        if (ZNet.instance == null) return;
        // On the host, a package from a player asks for the rules, and the host
        // answers with its own settings.
        if (ZNet.instance.IsServer())
        {
            rpc.Invoke(Rpc, Package());
            return;
        }

        // A package of an unknown format is ignored, and a failed read leaves
        // every feature following this machine's own settings.
        try
        {
            if (package.ReadInt() < 1) return;
            Dictionary<string, bool> rules = new(StringComparer.Ordinal);
            for (int count = package.ReadInt(); count > 0; count--)
                rules[package.ReadString()] = package.ReadBool();
            _received = rules;
        }
        catch (Exception error)
        {
            _log?.LogWarning("Could not read the server's rules for this mod (" + error.GetBaseException().Message
                + "); every feature follows your own settings.");
            return;
        }
        List<string> denied = Denied();
        _log?.LogInfo(denied.Count == 0
            ? "The server runs this mod and allows every feature."
            : "The server runs this mod and turns off: " + string.Join(", ", denied) + ".");
        List<string> notice = DeniedFeatures();
        if (notice.Count > 0 && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                Lang.F("ServerRules.TurnsOff", "This server turns off: {0}", string.Join(", ", notice)));
        Changed?.Invoke();
    }

    // Registers the rules conversation on every new connection; a joining
    // player asks the host for its rules.
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ConnectPatch
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(Rpc, Read);
            // A joiner's first package is empty and answered by the host.
            if (!__instance.IsServer())
            {
                // A session's own rules, not the last one's.
                _received = null;
                peer.m_rpc.Invoke(Rpc, new ZPackage());
            }
        }
    }
}
