/*
 * Lets a player name a container: the name is stored as a string on the container's networked ZDO,
 * so other players with this mod see it. Tick polls the key, checks the hovered container and the
 * player's access, and opens the text prompt with a Receiver that writes the trimmed name. Two
 * Harmony patches read the name back, one for the hover text and one for the inventory title shown
 * on open. Containers that VehicleNames handles are passed to that class.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// <summary>Naming chests: Name Chest Key names a chest, and the name shows on hover and in the title of its window. Vehicles are not named here; their names come from Vehicle Names.</summary>
internal static class ChestNames
{
    private const string Key = "cybedex_chest_name";

    private static ConfigEntry<bool> _on;
    private static ConfigEntry<KeyboardShortcut> _key;

    public static void Bind(ConfigFile cfg)
    {
        _on = cfg.Bind("Inventory", "Chest Names", true,
            "Name Chest Key names the chest you look at; the name shows on hover and in its window's title, for players with this mod.");
        _key = cfg.Bind("Inventory", "Name Chest Key", new KeyboardShortcut(KeyCode.L),
            "Asks for a name for the chest you look at, while Chest Names is on. An empty name removes it.");
    }

    internal static string NameOf(Container chest)
    {
        // An invalid or missing container gives an empty string, and callers treat an empty string
        // as no name.
        if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid()) return "";
        return VehicleNames.Handles(chest)
            ? VehicleNames.NameOf(chest)
            : chest.m_nview.GetZDO().GetString(Key);
    }

    /// <summary>
    /// False until Bind has run, and also whenever the server rules forbid chest names.
    /// </summary>
    private static bool On => _on != null && _on.Value && ServerRules.Allows("ChestNames");

    public static void Tick()
    {
        Player player = Player.m_localPlayer;
        // The key is ignored while a text prompt is open or inventory text is being typed, so
        // typing that letter does not reopen the prompt.
        if (!On || player == null || TextInput.IsVisible() || InventoryFeatures.Typing() || !KeyInput.Down(_key.Value)) return;

        GameObject hover = player.GetHoverObject();
        // GetComponentInParent also finds the container when the hovered object is one of its
        // child parts.
        Container chest = hover == null ? null : hover.GetComponentInParent<Container>();
        // Tombstones, vehicle containers, containers the player cannot open, and containers inside
        // a ward the player has no access to are all skipped.
        if (chest == null || chest.GetComponent<TombStone>() != null || chest.m_nview == null || !chest.m_nview.IsValid()
            || VehicleNames.Handles(chest) || !chest.CheckAccess(player.GetPlayerID())
            || (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, true, false))) return;

        // The prompt allows up to 32 characters and is prefilled from GetText.
        TextInput.instance.RequestText(new Receiver(chest), Lang.T("ChestNames.Prompt", "Chest name"), 32);
    }

    private sealed class Receiver : TextReceiver
    {
        private Container _chest;

        public Receiver(Container chest) => _chest = chest;

        public string GetText() => NameOf(_chest);

        public void SetText(string text)
        {
            if (_chest == null || _chest.m_nview == null || !_chest.m_nview.IsValid()) return;
            // Ownership is claimed before the write so that this client is the owner changing the
            // ZDO.
            _chest.m_nview.ClaimOwnership();
            // An empty or blank entry is stored as an empty string, which NameOf returns and both
            // patches treat as no name.
            _chest.m_nview.GetZDO().Set(Key, (text ?? "").Trim());
            if (DebugLog.On) DebugLog.Write("chests", $"named {_chest.name} at {_chest.transform.position} \"{text}\"");
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class HoverPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            string label = On && !VehicleNames.Handles(__instance) ? NameOf(__instance) : "";
            // The name goes in bold on its own line above the game's normal hover text.
            if (label.Length > 0) __result = $"<b>{label}</b>\n{__result}";
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class OpenPatch
    {
        private static void Prefix(Container __instance)
        {
            // This runs before the container opens, so the window title is already set when the
            // inventory appears.
            if (VehicleNames.Handles(__instance) || __instance.GetInventory() == null) return;
            string label = On ? NameOf(__instance) : "";
            // Falling back to the container's own m_name restores the normal title after a name is
            // removed or the feature is turned off.
            __instance.GetInventory().m_name = label.Length > 0 ? label : __instance.m_name;
        }
    }
}
