using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

/// <summary>
/// Ships and carts have no name of their own, and the hover names every one
/// alike. A name kept in the ship or cart's own ZDO, which may be written
/// wherever the ward allows access. The ZDO is what is synced, so whoever
/// else carries this mod sees it on the hover, on the vehicle's storage
/// window and on its map pin, too.
/// </summary>
internal static class VehicleNames
{
    private const string Key = "cybedex_vehicle_name";
    private const float FeedSeconds = 1f;

    private static ConfigEntry<bool> _on = null!;
    private static ConfigEntry<KeyboardShortcut> _key = null!;
    private static float _nextFeed;

    public static void Bind(ConfigFile cfg)
    {
        _on = cfg.Bind("Inventory", "Vehicle Names", true,
            "Name Vehicle Key names the ship or cart you look at; the name shows on hover, in its storage window's title and on its map pin, for players with this mod.");
        _key = cfg.Bind("Inventory", "Name Vehicle Key", new KeyboardShortcut(KeyCode.L),
            "Asks for a name for the ship or cart you look at, while Vehicle Names is on. An empty name removes it.");
    }

    private static bool On => _on != null && _on.Value && ServerRules.Allows("VehicleNames");

    // ---------------------------------------------------------------- the ZDO

    /// <summary>
    /// The ship or the cart behind any part of one: hovered logs and sails,
    /// a cart's pieces, a rudder, a build post. Null for anything else.
    /// </summary>
    private static ZNetView? ViewOf(Component? part)
    {
        if (part == null) return null;
        var ship = part.GetComponentInParent<Ship>();
        if (ship != null) return ship.m_nview;
        var cart = part.GetComponentInParent<Vagon>();
        return cart == null ? null : cart.m_nview;
    }

    /// <summary>
    /// Whether a storage window belongs to a ship or cart that can be named,
    /// while the feature is on.
    /// </summary>
    internal static bool Handles(Container chest)
        => On && ViewOf(chest) != null;

    /// <summary>
    /// The name kept with a vehicle, empty for none.
    /// </summary>
    internal static string NameOf(Component? part)
    {
        var view = ViewOf(part);
        return view == null || !view.IsValid() ? "" : view.GetZDO().GetString(Key, "");
    }

    /// <summary>
    /// What to show for a vehicle, the name when it has one.
    /// </summary>
    internal static string Label(Component? vehicle, string fallback)
    {
        var name = On ? NameOf(vehicle) : "";
        return name.Length > 0 ? name : fallback;
    }

    /// <summary>
    /// Reads the key, whenever nothing asks for text. The feed runs here, on
    /// its own beat, so a named vehicle's pin is there from the login
    /// onwards.
    /// </summary>
    public static void Tick()
    {
        Feed();

        var player = Player.m_localPlayer;
        if (!On || player == null || TextInput.IsVisible() || InventoryFeatures.Typing() || !KeyInput.Down(_key.Value)) return;

        var hover = player.GetHoverObject();
        var view = hover == null ? null : ViewOf(hover.transform);
        if (view == null || !view.IsValid() || !PrivateArea.CheckAccess(view.transform.position, 0f, true, false)) return;
        if (!view.IsOwner() && InUse(view))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }

        TextInput.instance.RequestText(new Receiver(view), Lang.T("VehicleNames.Prompt", "Vehicle name"), 32);
    }

    private static bool InUse(ZNetView view)
    {
        var ship = view.GetComponent<Ship>();
        if (ship != null) return ship.m_shipControlls != null && ship.HaveControllingPlayer();
        var cart = view.GetComponent<Vagon>();
        return cart != null && cart.InUse();
    }

    // ---------------------------------------------------------------- the pin

    private static readonly Type? LiveMarks = TypeLookup.Find("SeneaLUI.Map.LiveMarks");
    private static readonly FieldInfo? TracksField = LiveMarks == null ? null : AccessTools.Field(LiveMarks, "Tracks");
    private static readonly FieldInfo? PinShipField = LiveMarks == null ? null : AccessTools.Field(LiveMarks, "PinShip");
    private static readonly FieldInfo? PinCartField = LiveMarks == null ? null : AccessTools.Field(LiveMarks, "PinCart");
    private static readonly Type? TrackType = LiveMarks == null ? null : AccessTools.Inner(LiveMarks, "Track");
    private static readonly FieldInfo? TrackZdo = TrackType == null ? null : AccessTools.Field(TrackType, "Zdo");
    private static readonly FieldInfo? TrackPin = TrackType == null ? null : AccessTools.Field(TrackType, "Pin");

    // The pin's real name per pin, while this mod shows the vehicle's name on
    // it. Pins come and go, so entries for the ones that left the world go
    // too; the object's own entry goes with it, leaving nothing to restore.
    private static readonly Dictionary<Minimap.PinData, string> Renamed = new Dictionary<Minimap.PinData, string>();

    /// <summary>
    /// Keeps each of SeneaL UI's live pins of a named vehicle labelled with
    /// its name, or back to the object's name once the name or the feature
    /// is gone. The pin's label is Localize of m_name each time it is
    /// redrawn, so a name carrying a "$" would localize away.
    /// </summary>
    private static void Feed()
    {
        var now = Time.unscaledTime;
        if (now < _nextFeed || TracksField == null || TrackZdo == null || TrackPin == null || PinShipField == null || PinCartField == null) return;
        _nextFeed = now + FeedSeconds;

        if (TracksField.GetValue(null) is not IDictionary tracks) return;
        var shipType = (Minimap.PinType)PinShipField.GetValue(null);
        var cartType = (Minimap.PinType)PinCartField.GetValue(null);
        var enabled = On;

        var seen = new HashSet<Minimap.PinData>();
        foreach (var track in tracks.Values)
        {
            if (TrackPin.GetValue(track) is not Minimap.PinData pin || TrackZdo.GetValue(track) is not ZDO zdo) continue;
            if (pin.m_type != shipType && pin.m_type != cartType) continue;
            seen.Add(pin);

            var name = enabled && zdo.IsValid() ? zdo.GetString(Key, "") : "";
            if (name.Length > 0)
            {
                if (!Renamed.ContainsKey(pin)) Renamed[pin] = pin.m_name;
                SetPinName(pin, name);
            }
            else if (Renamed.TryGetValue(pin, out var original))
            {
                SetPinName(pin, original);
                Renamed.Remove(pin);
            }
        }

        foreach (var pin in new List<Minimap.PinData>(Renamed.Keys))
        {
            if (!seen.Contains(pin)) Renamed.Remove(pin);
        }
    }

    private static void SetPinName(Minimap.PinData pin, string name)
    {
        if (pin.m_name == name) return;
        pin.m_name = name;
        // the pin's label is down already: Localize only runs when the text
        // is rebuilt, so a changed m_name has to be pushed into the label
        // object itself
        if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameText != null)
            pin.m_NamePinData.PinNameText.text = Localization.instance.Localize(name);
        if (DebugLog.On) DebugLog.Write("vehicles", $"live mark at {pin.m_pos} labeled \"{name}\"");
    }

    private sealed class Receiver : TextReceiver
    {
        private ZNetView? _view;
        public Receiver(ZNetView view) => _view = view;

        public string GetText() => _view == null || !_view.IsValid() ? "" : _view.GetZDO().GetString(Key, "");

        public void SetText(string text)
        {
            if (_view == null || !_view.IsValid()) return;
            _view.ClaimOwnership();
            _view.GetZDO().Set(Key, (text ?? "").Trim());
            _nextFeed = 0f;
            if (DebugLog.On) DebugLog.Write("vehicles", $"named {_view.name} at {_view.transform.position} \"{text}\"");
        }
    }

    // ------------------------------------------------------------- the hover

    // The name goes on a bold line of its own above the hover text, the way
    // signs and pieces show theirs.
    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
    internal static class RudderHoverPatch
    {
        private static void Postfix(ShipControlls __instance, ref string __result)
        {
            var name = On ? NameOf(__instance) : "";
            if (name.Length > 0) __result = $"<b>{name}</b>\n{__result}";
        }
    }

    [HarmonyPatch(typeof(Vagon), nameof(Vagon.GetHoverText))]
    internal static class CartHoverPatch
    {
        private static void Postfix(Vagon __instance, ref string __result)
        {
            var name = On ? NameOf(__instance) : "";
            if (name.Length > 0) __result = $"<b>{name}</b>\n{__result}";
        }
    }

    /// <summary>
    /// A vehicle's storage shows the vehicle's name on hover, and its window
    /// takes that name as its title when opened.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class StorageHoverPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            var name = Handles(__instance) ? NameOf(__instance) : "";
            if (name.Length > 0) __result = $"<b>{name}</b>\n{__result}";
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class OpenPatch
    {
        private static void Prefix(Container __instance)
        {
            if (!Handles(__instance) || __instance.GetInventory() == null) return;
            var name = NameOf(__instance);
            __instance.GetInventory().m_name = name.Length > 0 ? name : __instance.m_name;
        }
    }
}
