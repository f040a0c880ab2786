using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin {
  // Every portal, ship and cart you come near gets a named minimap pin of its own, follows what
  // it stands on, and leaves the map (and your saved pins) with it. The mod turns SeneaL UI's own
  // live marks off while one of these pins is on and puts them back when you turn it off.
  internal sealed class LivePins {
    // The last name and spot of each pin is remembered in the player file, so the right pin is
    // found again from the first check.
    private const string Section = "Live Pins";
    private const string DataKey = "cybedex.lanvilin.livepins";
    private const float CheckSeconds = 2f;      // how often we look
    private const float GoneCheckRange = 40f;     // a pin of ours gone this close to us has left the world
    private const float SameSpot = 5f;            // what counts as the same spot for a pin
    private const float SettleSeconds = 15f;      // a pin the mod did not make must still be missing after this to count as one it hid before

    private static readonly Type SeneaLPlugin = TypeLookup.Find("SeneaLUI.Plugin");
    private static readonly Type LiveMarks = TypeLookup.Find("SeneaLUI.Map.LiveMarks");
    private static readonly System.Reflection.FieldInfo HiddenField = LiveMarks == null ? null : AccessTools.Field(LiveMarks, "Hidden");
    private static readonly System.Reflection.MethodInfo SaveHidden = LiveMarks == null ? null : AccessTools.Method(LiveMarks, "SaveHidden", new[] { typeof(Player) });
    private static readonly System.Reflection.MethodInfo LoadHidden = LiveMarks == null ? null : AccessTools.Method(LiveMarks, "LoadHidden", new[] { typeof(Player) });
    private static readonly System.Reflection.FieldInfo HiddenLoaded = LiveMarks == null ? null : AccessTools.Field(LiveMarks, "_loaded");
    private static readonly System.Reflection.FieldInfo HiddenOf = LiveMarks == null ? null : AccessTools.Field(LiveMarks, "_hiddenOf");
    private static readonly System.Reflection.FieldInfo TracksField = LiveMarks == null ? null : AccessTools.Field(LiveMarks, "Tracks");

    // Dropping SeneaL UI's tracks whenever a ZDOID is reset makes its next update rebuild them
    // instead of keeping marks for objects that are gone.
    [HarmonyPatch(typeof(ZDOID), nameof(ZDOID.Reset))]
    internal static class ResetPatch {
      [HarmonyPrefix]
      private static void Prefix() {
        if (TracksField?.GetValue(null) is System.Collections.IDictionary tracks) tracks.Clear();
      }
    }

    private sealed class Record {
      public string Kind;
      public string Name;
      public Vector3 Pos;
      public bool Hidden;
    }

    private readonly ConfigEntry<bool> _portals;
    private readonly ConfigEntry<bool> _ships;
    private readonly ConfigEntry<bool> _carts;
    private readonly ConfigEntry<string> _seneaLBefore;
    private Player _for;
    private float _next;
    private float _loadedAt;                      // when this world was loaded, for telling a pin that was hidden apart from one SeneaL UI never made
    private readonly Dictionary<ZDOID, Record> _records = new Dictionary<ZDOID, Record>();
    private readonly Dictionary<string, ConfigEntry<bool>> _seneaLEntries = new Dictionary<string, ConfigEntry<bool>>();

    public LivePins(ConfigFile cfg) {
      _portals = cfg.Bind(Section, "Live Portal Pins", true,
        "Pin every portal you come near with its tag as the name, renamed with the portal and removed with it. Turns off SeneaL UI's own live portal marks (and with them its portal link lines) while on.");
      _ships = cfg.Bind(Section, "Live Ship Pins", true,
        "Pin every ship you come near, moving with it and removed with it. Turns off SeneaL UI's own live ship marks while on.");
      _carts = cfg.Bind(Section, "Live Cart Pins", true,
        "Pin every cart you come near, moving with it and removed with it. Turns off SeneaL UI's own live cart marks while on.");
      _seneaLBefore = cfg.Bind(Section, "SeneaL UI Live Marks Before", "", new ConfigDescription(
        "SeneaL UI's live mark settings as they were before these pins replaced them, kept by the mod to give them back.",
        null, new ConfigurationManagerAttributes { Browsable = false }));
    }

    public void Tick(float now) {
      bool allowed = ServerRules.Allows("LivePins");
      Replace("MapPortals", _portals.Value && allowed);
      Replace("MapShips", _ships.Value && allowed);
      Replace("MapCarts", _carts.Value && allowed);

      Player player = Player.m_localPlayer;
      Minimap map = Minimap.instance;
      if (player == null || map == null || now < _next) return;
      _next = now + CheckSeconds;
      if (player != _for) { // a new character or world -- the saved pins go back
        _for = player;
        _loadedAt = now;
        Load(player);
      }

      HashSet<ZDOID> seen = new HashSet<ZDOID>();
      if (_portals.Value && allowed)
        foreach (TeleportWorld world in SceneObjects.Live<TeleportWorld>(SceneObjects.Portals)) {
          ZDO zdo = Zdo(world);
          if (zdo == null) continue;
          string tag = zdo.GetString(ZDOVars.s_tag, "");
          Track(map, zdo.m_uid, "portal", tag.Length > 0 ? tag : "Portal", world.transform.position, seen, now);
        }
      if (_ships.Value && allowed)
        foreach (Ship ship in SceneObjects.Live<Ship>(SceneObjects.Ships)) {
          ZDO zdo = Zdo(ship);
          if (zdo == null) continue;
          Track(map, zdo.m_uid, "ship", VehicleNames.Label(ship, PieceName(ship, Lang.T("LivePins.Ship", "Ship"))), ship.transform.position, seen, now);
        }
      if (_carts.Value && allowed)
        foreach (Vagon cart in SceneObjects.Carts) {
          ZDO zdo = Zdo(cart);
          if (zdo == null) continue;
          Track(map, zdo.m_uid, "cart", VehicleNames.Label(cart, PieceName(cart, Lang.T("LivePins.Cart", "Cart"))), cart.transform.position, seen, now);
        }

      DropGone(map, player.transform.position, seen);
      Save(player);
    }

    // Which tracked marks are hidden on the map, as SeneaL UI keeps them: keyed by kind and the
    // two parts of the ZDOID.
    private static HashSet<string> HiddenSet {
      get {
        Player player = Player.m_localPlayer;
        if (HiddenField == null || LoadHidden == null || HiddenLoaded == null || HiddenOf == null || player == null) return null;
        if (!(bool)HiddenLoaded.GetValue(null) || HiddenOf.GetValue(null) != (object)player) LoadHidden.Invoke(null, new object[] { player });
        return HiddenField.GetValue(null) as HashSet<string>;
      }
    }

    private static string HiddenKey(string kind, ZDOID id) {
      return (kind == "portal" ? "p" : kind == "ship" ? "s" : "c") + id.UserID + ":" + id.ID;
    }

    // Is this mark one the player hid on the map? A pin that has gone missing is only counted as
    // hidden once the world has had time to settle after loading, and then it is recorded in
    // SeneaL UI's hidden set. Without SeneaL UI's save support the pin is put back instead.
    private bool Hidden(Minimap map, ZDOID id, Record record, float now) {
      HashSet<string> hidden = HiddenSet;
      string key = HiddenKey(record.Kind, id);
      if (hidden != null && hidden.Contains(key)) { record.Hidden = true; return true; }
      if (record.Hidden) { // showing it again puts the mark straight back
        record.Hidden = false;
        if (Find(map, record) == null) map.AddPin(record.Pos, Icon(record.Kind), record.Name, true, false, 0, new Splatform.PlatformUserID());
        return false;
      }
      if (Find(map, record) != null || now - _loadedAt < SettleSeconds) return false;
      if (hidden == null || SaveHidden == null) { map.AddPin(record.Pos, Icon(record.Kind), record.Name, true, false, 0, new Splatform.PlatformUserID()); return false; }
      hidden.Add(key);
      SaveHidden.Invoke(null, new object[] { Player.m_localPlayer });
      record.Hidden = true;
      return true;
    }

    private void Track(Minimap map, ZDOID id, string kind, string name, Vector3 pos, HashSet<ZDOID> seen, float now) {
      seen.Add(id);
      if (!_records.TryGetValue(id, out Record record)) {
        record = new Record { Kind = kind, Name = name, Pos = pos };
        _records[id] = record;
        if (Find(map, record) == null) map.AddPin(pos, Icon(kind), name, true, false, 0, new Splatform.PlatformUserID());
        return;
      }
      if (Hidden(map, id, record, now)) { record.Name = name; record.Pos = pos; return; } // hidden: keep the record up to date, add no pins
      if (record.Name == name && Flat(record.Pos, pos) < 1f) return; // nothing moved or was renamed: leave every pin be

      // Other pins still carrying the old name at the old spot go; the pin found for this record
      // is moved and renamed, or a fresh one is added when there is none.
      Minimap.PinData pin = Find(map, record);
      string oldName = record.Name;
      Vector3 oldPos = record.Pos;
      record.Name = name;
      record.Pos = pos;
      foreach (Minimap.PinData old in map.m_pins.Where(p => p != pin && p.m_name == oldName && Flat(p.m_pos, oldPos) < SameSpot).ToList())
        map.RemovePin(old);
      if (pin == null) { map.AddPin(pos, Icon(kind), name, true, false, 0, new Splatform.PlatformUserID()); return; }
      pin.m_name = name;
      pin.m_pos = pos;
      if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameText != null)
        pin.m_NamePinData.PinNameText.text = Localization.instance.Localize(name); // the shown name follows too
    }

    // What left the world within reach was sailed away, destroyed or broken while we watched, so
    // its pin goes.
    private void DropGone(Minimap map, Vector3 at, HashSet<ZDOID> seen) {
      foreach (KeyValuePair<ZDOID, Record> entry in _records.ToList()) {
        if (seen.Contains(entry.Key) || !Wanted(entry.Value.Kind)) continue;
        if (Flat(entry.Value.Pos, at) > GoneCheckRange) continue;
        if (ZDOMan.instance.GetZDO(entry.Key) != null) continue;
        Minimap.PinData pin = Find(map, entry.Value);
        if (pin != null) map.RemovePin(pin);
        _records.Remove(entry.Key);
      }
    }

    private bool Wanted(string kind) {
      switch (kind) {
        case "portal": return _portals.Value;
        case "ship": return _ships.Value;
        default: return _carts.Value;
      }
    }

    // The pin of a record: the same name at the same spot.
    private static Minimap.PinData Find(Minimap map, Record record) {
      return map.m_pins.FirstOrDefault(pin => pin.m_name == record.Name && Flat(pin.m_pos, record.Pos) < SameSpot);
    }

    private static float Flat(Vector3 a, Vector3 b) {
      return new Vector2(a.x - b.x, a.z - b.z).magnitude;
    }

    private static Minimap.PinType Icon(string kind) {
      return kind == "portal" ? Minimap.PinType.Icon4 : Minimap.PinType.Icon3;
    }

    private static ZDO Zdo(Component component) {
      ZNetView view = component.GetComponent<ZNetView>();
      return view == null || !view.IsValid() ? null : view.GetZDO();
    }

    // The localized name of the object's Piece, or the fallback when it has none.
    private static string PieceName(Component component, string fallback) {
      Piece piece = component.GetComponent<Piece>();
      return piece == null ? fallback : Localization.instance.Localize(piece.m_name);
    }

    // Remembered pins of this character.
    private void Load(Player player) {
      _records.Clear();
      if (!player.m_customData.TryGetValue(DataKey, out string data)) return;
      foreach (string record in data.Split('\n')) {
        string[] f = record.Split('|');
        if (f.Length == 6 && long.TryParse(f[0], out long user) && uint.TryParse(f[1], out uint serial)
            && float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            && float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
          _records[new ZDOID(user, serial)] = new Record { Kind = f[2], Pos = new Vector3(x, 0, z), Name = f[5] };
      }

      // A remembered pin takes the exact spot of the matching pin already on the map.
      Minimap map = Minimap.instance;
      foreach (Record record in _records.Values) {
        Minimap.PinData dupe = map.m_pins.FirstOrDefault(pin => pin.m_name == record.Name && Flat(pin.m_pos, record.Pos) < 2);
        if (dupe != null) record.Pos = dupe.m_pos; // the exact spot, so tracking moves this pin
      }
    }

    private void Save(Player player) {
      CultureInfo inv = CultureInfo.InvariantCulture;
      player.m_customData[DataKey] = string.Join("\n", _records.Select(pair =>
        pair.Key.UserID + "|" + pair.Key.ID + "|" + pair.Value.Kind + "|" +
        pair.Value.Pos.x.ToString(inv) + "|" + pair.Value.Pos.z.ToString(inv) + "|" +
        pair.Value.Name.Replace("|", "/").Replace("\n", " ")));
    }

    private void Replace(string property, bool ours) {
      if (!_seneaLEntries.TryGetValue(property, out ConfigEntry<bool> entry)) {
        entry = SeneaLPlugin == null ? null
          : AccessTools.Property(SeneaLPlugin, property)?.GetValue(null, null) as ConfigEntry<bool>;
        if (entry == null) return;
        _seneaLEntries[property] = entry;
      }
      if (ours == !entry.Value && !_seneaLBefore.Value.Contains(property + "=")) return;

      Dictionary<string, string> before = _seneaLBefore.Value.Split(';')
        .Where(s => s.Contains("=")).ToDictionary(s => s.Split('=')[0], s => s.Split('=')[1]);
      if (ours && entry.Value) {
        before[property] = "true";
        entry.Value = false;
      } else if (!ours && before.TryGetValue(property, out string was)) {
        before.Remove(property);
        entry.Value = was == "true";
      } else {
        return;
      }
      _seneaLBefore.Value = string.Join(";", before.Select(pair => pair.Key + "=" + pair.Value));
    }
  }
}
