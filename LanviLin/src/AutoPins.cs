using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

// Pins places the player comes near on their own map: boss altars, traders, dungeons, camps,
// runestones, nests and, if wanted, patches of resources. Each place is pinned once; the places
// already pinned are kept in the player's custom data, so a pin cleared from the map is not added
// again. A dungeon's pin can be crossed out by key or, if chosen, on its own once it is cleared.
internal sealed class AutoPins
{
    private sealed class Category
    {
        public ConfigEntry<bool> On = null!;
        public ConfigEntry<string> Names = null!;
        public Minimap.PinType Icon;
        public string Kind = null!;
    }

    // SenealL marks dungeons itself when its Ore Detect is on, allowed, and wants dungeons; then
    // the Dungeons category is left to it.
    private static readonly System.Type? OreScout = TypeLookup.Find("SeneaLUI.Map.OreScout");
    private static readonly System.Reflection.MethodInfo? OreWanted =
        OreScout == null ? null : AccessTools.Method(OreScout, "Wanted", new[] { typeof(string) });
    private static readonly System.Reflection.PropertyInfo? OreDetect =
        AccessTools.Property(TypeLookup.Find("SeneaLUI.Plugin"), "OreDetect");
    private static readonly System.Reflection.PropertyInfo? CanOreDetect =
        AccessTools.Property(TypeLookup.Find("SeneaLUI.Net.Policy"), "CanOreDetect");
    private static readonly System.Reflection.FieldInfo? SeneaLDungeonType =
        AccessTools.Field(TypeLookup.Find("SeneaLUI.Map.MapPins"), "Dungeon");

    private const string Section = "Auto Pins";
    private const string DataKey = "cybedex.lanvilin.autopins";
    // Spots of dungeons crossed out on pins that are not saved with the map.
    private const string DoneKey = "cybedex.lanvilin.dungeonsdone";
    private const float CheckSeconds = 3f;
    // An existing pin this close to a location counts as that location's pin.
    private const float SamePlace = 20f;

    private readonly ConfigEntry<bool> _enabled;
    private readonly ConfigEntry<float> _radius;
    private readonly Category[] _categories;
    private readonly ConfigEntry<bool> _resources;
    private readonly ConfigEntry<string> _resourceItems;
    private readonly ConfigEntry<float> _resourceCluster;
    private readonly ConfigEntry<DungeonDone> _dungeonDone;
    private readonly ConfigEntry<KeyboardShortcut> _doneKey;
    private ZoneSystem? _audited;
    private readonly ManualLogSource _log;
    private Player? _for;
    private float _next;
    private float _insideSince = -1f;
    private HashSet<string> _pinned = new();
    private HashSet<string> _dungeonsDone = new();
    private int _retypedAt = -1;

    public AutoPins(ConfigFile cfg, ManualLogSource log)
    {
        _log = log;
        _enabled = cfg.Bind(Section, Section, true, "Pin useful places and resources on the map as you come near them.");
        _radius = cfg.Bind(Section, "Discover Radius", 60f,
            new ConfigDescription("Distance, meters, within which a place is pinned.", new AcceptableValueRange<float>(10, 200)));
        _categories = new[]
        {
            Make(cfg, "Boss Altars", "Eikthyrnir; GDKing; Bonemass; Dragonqueen; GoblinKing; Mistlands_DvergrBossEntrance; FaderLocation", Minimap.PinType.Boss),
            Make(cfg, "Traders", "Vendor_BlackForest; Hildir_camp; BogWitch_Camp", PinKinds.Of("Traders")),
            Make(cfg, "Dungeons", "Crypt; SunkenCrypt; TrollCave; MountainCave; Mistlands_DvergrTownEntrance; Hildir_crypt; Hildir_cave; Hildir_plainsfortress; MorgenHole; PlaceofMystery", PinKinds.Of("Dungeons")),
            Make(cfg, "Villages And Camps", "WoodVillage; WoodFarm; GoblinCamp; Greydwarf_camp; StoneTowerRuins; Mistlands_Harbour; Mistlands_Excavation; Mistlands_Giant; CharredFortress; CharredRuins; FortressRuins", PinKinds.Of("Villages And Camps")),
            Make(cfg, "Runestones", "Runestone_; DrakeLorestone", PinKinds.Of("Runestones")),
            Make(cfg, "Nests And Pits", "DrakeNest; TarPit; VoltureNest; InfestedTree", PinKinds.Of("Nests And Pits")),
        };
        _resources = cfg.Bind(Section, "Pin Resources", false,
            "Pin pickable resources listed in Resource Items, one pin per patch. Off by default, since it adds a great many pins.");
        _resourceItems = cfg.Bind(Section, "Resource Items",
            "Raspberry; Blueberries; Cloudberry; MushroomYellow; MushroomBlue; MushroomJotunPuffs; MushroomMagecap; Thistle; Flax; Barley; CarrotSeeds; TurnipSeeds; OnionSeeds; DragonEgg; SurtlingCore; Fiddleheadfern; Vineberry",
            "Pickable items that get a pin, by the item's internal name, separated by semicolons.");
        _dungeonDone = cfg.Bind(Section, "Dungeon Done When", DungeonDone.Key_Pressed,
            "When a pinned dungeon's pin is crossed out: only when you press Mark Dungeon Done Key, or also on its own once every chest inside is empty, once no living enemy is left inside, or once both are true.");
        _doneKey = cfg.Bind(Section, "Mark Dungeon Done Key", new KeyboardShortcut(KeyCode.K),
            "Crosses out the pin of the dungeon you are in or standing at, or brings it back if it is crossed out. Works whatever Dungeon Done When says. Empty = no key.");
        _resourceCluster = cfg.Bind(Section, "Resource Patch Radius", 40f,
            new ConfigDescription("Resources of one kind within this distance, meters, share one pin.", new AcceptableValueRange<float>(5, 200)));
    }

    private static Category Make(ConfigFile cfg, string kind, string names, Minimap.PinType icon)
    {
        return new Category
        {
            Kind = kind,
            Icon = icon,
            On = cfg.Bind(Section, "Pin " + kind, true, "Pin " + kind.ToLowerInvariant() + " as you come near them."),
            Names = cfg.Bind(Section, kind + " Locations", names,
                "Locations pinned as " + kind.ToLowerInvariant() + ", by the start of the location's internal name, separated by semicolons."),
        };
    }

    public void Tick(float now)
    {
        Player? player = Player.m_localPlayer;
        if (_enabled.Value && ServerRules.Allows("AutoPins") && player != null && Minimap.instance != null
            && KeyInput.Pressed(_doneKey.Value) && !InventoryFeatures.Typing())
            ToggleDone(Minimap.instance, player);
        if (!_enabled.Value || !ServerRules.Allows("AutoPins") || player == null || Minimap.instance == null || now < _next) return;
        _next = now + CheckSeconds;
        Audit();

        if (player != _for)
        {
            _for = player;
            _retypedAt = -1;
            _pinned = player.m_customData.TryGetValue(DataKey, out string raw)
                ? raw.Split('|').Where(s => s.Length > 0).ToHashSet()
                : new HashSet<string>();
            _dungeonsDone = player.m_customData.TryGetValue(DoneKey, out string doneRaw)
                ? doneRaw.Split('|').Where(s => s.Length > 0).ToHashSet()
                : new HashSet<string>();
        }

        Retype(Minimap.instance);
        CrossOutSeneaLDungeons(Minimap.instance);

        Vector3 at = player.transform.position;
        Dungeons(Minimap.instance, player, now);
        int added = Locations(Minimap.instance, at) + Resources(Minimap.instance, at);
        if (added > 0) player.m_customData[DataKey] = string.Join("|", _pinned);
    }

    private int Locations(Minimap map, Vector3 at)
    {
        int added = 0;
        foreach (Location location in Location.s_allLocations)
        {
            if (location == null || Vector3.Distance(location.transform.position, at) > _radius.Value) continue;
            string prefab = Prefab(location.gameObject);
            Category? category = _categories.FirstOrDefault(c => c.On.Value && Starts(prefab, c.Names.Value));
            // A dungeon belongs to SenealL's Dungeon icon while SenealL marks dungeons itself.
            if (category == null || category.Kind == "Dungeons" && SeneaLMarksDungeons()) continue;
            if (Pin(map, location.transform.position, category.Icon, Label(location, prefab), category.Kind)) added++;
        }
        return added;
    }

    private int Resources(Minimap map, Vector3 at)
    {
        if (!_resources.Value) return 0;
        HashSet<string> wanted = Split(_resourceItems.Value).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        int added = 0;
        foreach (Pickable pickable in SceneObjects.Live(SceneObjects.Pickables))
        {
            if (pickable == null || pickable.m_itemPrefab == null || !wanted.Contains(pickable.m_itemPrefab.name)) continue;
            if (Vector3.Distance(pickable.transform.position, at) > _radius.Value) continue;
            ItemDrop? item = pickable.m_itemPrefab.GetComponent<ItemDrop>();
            string name = item == null ? pickable.m_itemPrefab.name : Localization.instance.Localize(item.m_itemData.m_shared.m_name);
            if (Pin(map, pickable.transform.position, PinKinds.Of("Resources"), name, "res:" + pickable.m_itemPrefab.name, _resourceCluster.Value)) added++;
        }
        return added;
    }

    // Ownerless pins of type Icon3 standing at a place already pinned are given that place's
    // icon back. Checked whenever the number of pins on the map changes, and for each new character.
    private void Retype(Minimap map)
    {
        if (map.m_pins.Count == _retypedAt) return;
        _retypedAt = map.m_pins.Count;
        foreach (Minimap.PinData pin in map.m_pins.Where(p => p.m_type == Minimap.PinType.Icon3 && p.m_ownerID == 0))
            foreach (string key in _pinned)
            {
                int at = key.LastIndexOf('@');
                string kind = at < 0 ? "" : key.Substring(0, at);
                Minimap.PinType type = kind.StartsWith("res:", System.StringComparison.Ordinal) ? PinKinds.Of("Resources")
                    : PinKinds.Has(kind) ? PinKinds.Of(kind)
                    : Minimap.PinType.Icon3;
                if (type == Minimap.PinType.Icon3) continue;
                if (!Near(key, kind, pin.m_pos, kind.StartsWith("res:", System.StringComparison.Ordinal) ? _resourceCluster.Value : SamePlace)) continue;
                pin.m_type = type;
                break;
            }
    }

    // One pin of a kind per spot: a place already recorded is never pinned again, so a pin the
    // player clears from the map stays gone. A pin of the same name already near the spot is used
    // instead of adding another.
    private bool Pin(Minimap map, Vector3 pos, Minimap.PinType icon, string name, string kind, float spread = SamePlace)
    {
        if (_pinned.Any(key => Near(key, kind, pos, spread))) return false;
        _pinned.Add(kind + "@" + Mathf.RoundToInt(pos.x) + "," + Mathf.RoundToInt(pos.z));

        Minimap.PinData existing = map.m_pins.FirstOrDefault(pin => SameName(pin.m_name, name) && Vector3.Distance(pin.m_pos, pos) < spread);
        if (existing == null)
        {
            // AddPin(pos, type, name, save, checked, ownerID, author)
            map.AddPin(pos, icon, name, true, false, 0, default);
        }
        else if (existing.m_type == Minimap.PinType.Icon3)
        {
            // A pin of the right place that still has the plain icon gets the place's icon; any
            // other pin there is left alone.
            existing.m_type = icon;
        }
        return true;
    }

    // One entry's own place and kind: kind@x,z.
    private static bool Near(string key, string kind, Vector3 pos, float spread)
    {
        int at = key.LastIndexOf('@');
        if (at < 0 || key.Substring(0, at) != kind) return false;
        string[] coords = key.Substring(at + 1).Split(',');
        return coords.Length == 2 && int.TryParse(coords[0], out int x) && int.TryParse(coords[1], out int z)
            && new Vector2(x - pos.x, z - pos.z).magnitude < spread;
    }

    // ---- Dungeons and crossing out --------------------------------------

    // The dungeon the player is in or stands at: the nearest dungeon location whose radius holds them.
    private Location? CurrentDungeon(Vector3 at)
    {
        Category dungeons = _categories.First(c => c.Kind == "Dungeons");
        return Location.s_allLocations
            .Where(l => l != null && Starts(Prefab(l.gameObject), dungeons.Names.Value))
            .Select(l => (location: l, flat: Flat(l.transform.position, at)))
            .Where(pair => pair.flat <= Mathf.Max(pair.location.m_exteriorRadius, pair.location.m_interiorRadius, 30f))
            .OrderBy(pair => pair.flat)
            .Select(pair => pair.location)
            .FirstOrDefault();
    }

    // The dungeon's pin: one named after the dungeon near its spot, else a SenealL Dungeon pin there.
    private Minimap.PinData? DungeonPin(Minimap map, Location dungeon)
        => map.m_pins.FirstOrDefault(pin => SameName(pin.m_name, Label(dungeon, Prefab(dungeon.gameObject))) &&
               Flat(pin.m_pos, dungeon.transform.position) < SamePlace)
            ?? map.m_pins.FirstOrDefault(pin => SeneaLDungeonPinType() is { } type && pin.m_type == type &&
               Flat(pin.m_pos, dungeon.transform.position) < SamePlace);

    private static Minimap.PinType? SeneaLDungeonPinType() => SeneaLDungeonType?.GetValue(null) is Minimap.PinType type ? type : null;

    // SenealL marks dungeons itself when it has a Dungeon pin type, its Ore Detect is on and
    // allowed, and it wants dungeons.
    private static bool SeneaLMarksDungeons()
    {
        try { return SeneaLDungeonType != null && OreWanted != null && OreDetect?.GetValue(null, null) is ConfigEntry<bool> detect && detect.Value && CanOreDetect?.GetValue(null, null) is true && OreWanted.Invoke(null, new object[] { "dungeon" }) is true; }
        catch (System.Exception) { return false; }
    }

    // A pin's spot for the crossed-out list.
    private static string DoneSpot(Vector3 pos) => Mathf.RoundToInt(pos.x) + "," + Mathf.RoundToInt(pos.z);

    // Crossed out; for a pin not saved with the map, the spot is remembered in the player's data too.
    private void SetDone(Player player, Minimap.PinData pin, bool done)
    {
        pin.m_checked = done;
        if (pin.m_save) return;
        _dungeonsDone.RemoveWhere(spot => SameSpot(spot, pin.m_pos));
        if (done) _dungeonsDone.Add(DoneSpot(pin.m_pos));
        player.m_customData[DoneKey] = string.Join("|", _dungeonsDone);
    }

    private static bool SameSpot(string spot, Vector3 pos)
    {
        string[] coords = spot.Split(',');
        return coords.Length == 2 && int.TryParse(coords[0], out int x) && int.TryParse(coords[1], out int z)
            && new Vector2(x - pos.x, z - pos.z).magnitude < SamePlace;
    }

    private void CrossOutSeneaLDungeons(Minimap map)
    {
        if (SeneaLDungeonPinType() is not Minimap.PinType type || _dungeonsDone.Count == 0) return;
        foreach (Minimap.PinData pin in map.m_pins.Where(pin => pin.m_type == type && !pin.m_checked
            && _dungeonsDone.Any(spot => SameSpot(spot, pin.m_pos))))
            pin.m_checked = true;
    }

    private void ToggleDone(Minimap map, Player player)
    {
        Location? dungeon = CurrentDungeon(player.transform.position);
        Minimap.PinData? pin = dungeon == null ? null : DungeonPin(map, dungeon);
        if (pin == null)
        {
            player.Message(MessageHud.MessageType.TopLeft, Lang.T("AutoPins.StandInOrAtA", "Stand in or at a pinned dungeon to mark it done"));
            return;
        }
        SetDone(player, pin, !pin.m_checked);
        player.Message(MessageHud.MessageType.TopLeft, pin.m_checked ? Lang.F("AutoPins.MarkedDone", "{0} marked done", pin.m_name) : Lang.F("AutoPins.MarkedNotDone", "{0} marked not done", pin.m_name));
    }

    // Crosses a dungeon's pin out on its own as Dungeon Done When says: every container inside is
    // empty, no living enemy is inside, or both. Only ever crosses out toward done; bringing a
    // dungeon back is Mark Dungeon Done Key's job alone. A dungeon without a pin is never crossed out.
    private void Dungeons(Minimap map, Player player, float now)
    {
        Vector3 at = player.transform.position;
        // Dungeon interiors sit at least this high.
        const float InteriorHeight = 3000f;
        // The player has to have been inside this long first.
        const float InsideSettleSeconds = 10f;
        if (_dungeonDone.Value == DungeonDone.Key_Pressed || at.y < InteriorHeight) { _insideSince = -1; return; }
        if (_insideSince < 0) _insideSince = now;
        Location? dungeon = CurrentDungeon(at);
        Minimap.PinData? pin = dungeon == null ? null : DungeonPin(map, dungeon);
        if (pin == null || pin.m_checked || now - _insideSince < InsideSettleSeconds) return;
        float radius = Mathf.Max(dungeon.m_interiorRadius, 64f);
        bool Inside(Vector3 p) => p.y > InteriorHeight && Flat(p, dungeon.transform.position) <= radius;

        bool allLooted = SceneObjects.Live(SceneObjects.Containers).Where(c => c != null && Inside(c.transform.position) && c.GetInventory() != null)
            .All(c => c.GetInventory().NrOfItems() == 0);
        bool enemiesCleared = !Character.GetAllCharacters()
            .Any(c => c != null && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && Inside(c.transform.position) && BaseAI.IsEnemy(player, c));
        // Either is the whole criterion when it was picked on its own; Both waits for both.
        bool done = _dungeonDone.Value switch
        {
            DungeonDone.All_Chests_Opened => allLooted,
            DungeonDone.Enemies_Cleared => enemiesCleared,
            _ => allLooted && enemiesCleared,
        };
        if (done)
        {
            SetDone(player, pin, true);
            player.Message(MessageHud.MessageType.TopLeft, Lang.F("AutoPins.MarkedDone", "{0} marked done", pin.m_name));
        }
    }

    private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    // ---- Readable names -------------------------------------------------

    // The location prefabs and the names the map gives them. The prefab is matched by its start.
    private static (string prefab, string name, string english)[] KnownNames => new[]
    {
        ("Mistlands_DvergrBossEntrance", Lang.T("AutoPins.PlaceTheQueen", "The Queen"), "The Queen"),
        ("Mistlands_DvergrTownEntrance", Lang.T("AutoPins.PlaceInfestedMine", "Infested Mine"), "Infested Mine"),
        ("Hildir_plainsfortress", Lang.T("AutoPins.PlaceSealedTower", "Sealed Tower"), "Sealed Tower"),
        ("Vendor_BlackForest", Lang.T("AutoPins.PlaceHaldor", "Haldor"), "Haldor"),
        ("FaderLocation", Lang.T("AutoPins.PlaceFader", "Fader"), "Fader"),
        ("Hildir_crypt", Lang.T("AutoPins.PlaceSmoulderingTomb", "Smouldering Tomb"), "Smouldering Tomb"),
        ("BogWitch_Camp", Lang.T("AutoPins.PlaceBogWitch", "Bog Witch"), "Bog Witch"),
        ("Hildir_cave", Lang.T("AutoPins.PlaceHowlingCavern", "Howling Cavern"), "Howling Cavern"),
        ("Hildir_camp", Lang.T("AutoPins.PlaceHildir", "Hildir"), "Hildir"),
        ("SunkenCrypt", Lang.T("AutoPins.PlaceSunkenCrypt", "Sunken Crypt"), "Sunken Crypt"),
        ("MountainCave", Lang.T("AutoPins.PlaceFrostCave", "Frost Cave"), "Frost Cave"),
        ("Dragonqueen", Lang.T("AutoPins.PlaceModer", "Moder"), "Moder"),
        ("Eikthyrnir", Lang.T("AutoPins.PlaceEikthyr", "Eikthyr"), "Eikthyr"),
        ("GoblinKing", Lang.T("AutoPins.PlaceYagluth", "Yagluth"), "Yagluth"),
        ("GoblinCamp", Lang.T("AutoPins.PlaceFulingVillage", "Fuling Village"), "Fuling Village"),
        ("MorgenHole", Lang.T("AutoPins.PlacePutridHole", "Putrid Hole"), "Putrid Hole"),
        ("Runestone_", Lang.T("AutoPins.PlaceRunestone", "Runestone"), "Runestone"),
        ("GDKing", Lang.T("AutoPins.PlaceTheElder", "The Elder"), "The Elder"),
        ("Crypt", Lang.T("AutoPins.PlaceBurialChambers", "Burial Chambers"), "Burial Chambers"),
    };

    // The map's own name when there is one; otherwise the prefab in words.
    private static string Label(Location location, string prefab)
    {
        string discover = string.IsNullOrEmpty(location.m_discoverLabel) ? "" : Localization.instance.Localize(location.m_discoverLabel);
        return discover.Length > 0 && !discover.StartsWith("[") ? discover : Readable(prefab);
    }

    // A pin already on the map is the same place when its name is the name itself, or the English
    // name of a known location whose translated name it is.
    internal static bool SameName(string pinName, string name)
    {
        return pinName == name || KnownNames.Any(pair => pair.name == name && pair.english == pinName);
    }

    // "Mistlands_DvergrBossEntrance1" to "The Queen", "FaderLocation" to "Fader", and anything else
    // to its prefab with the numbering and the underscores off and the words separated.
    internal static string Readable(string prefab)
    {
        (string _, string name, string _) = KnownNames.FirstOrDefault(
            pair => prefab.StartsWith(pair.prefab, System.StringComparison.OrdinalIgnoreCase));
        if (name != null) return name;
        string words = Regex.Replace(prefab.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').Replace('_', ' '), "(?<=[a-z])(?=[A-Z])", " ");
        return string.Join(" ", words.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(word => char.ToUpperInvariant(word[0]) + word.Substring(1)));
    }

    // ---- Checks ---------------------------------------------------------

    // Once per world: logs configured location names that reach no location of this world, the
    // locations no category pins, and resource items that name no item.
    private void Audit()
    {
        ZoneSystem? zones = ZoneSystem.instance;
        if (zones == null || zones == _audited || zones.m_locations == null || zones.m_locations.Count == 0) return;
        _audited = zones;
        List<string> known = zones.m_locations.Where(l => l != null && !string.IsNullOrEmpty(l.m_prefabName))
            .Select(l => l.m_prefabName).Distinct().ToList();
        foreach (Category category in _categories)
        {
            List<string> missing = Split(category.Names.Value)
                .Where(name => !known.Any(k => k.StartsWith(name, System.StringComparison.OrdinalIgnoreCase))).ToList();
            if (missing.Count > 0) _log.LogInfo("Auto pins: " + category.Kind + " Locations names no location of this world: " + string.Join(", ", missing) + ".");
        }
        List<string> unnamed = known.Where(k => !_categories.Any(c => Starts(k, c.Names.Value))).OrderBy(k => k, System.StringComparer.OrdinalIgnoreCase).ToList();
        _log.LogInfo("Auto pins: locations no category pins (" + unnamed.Count + "): " + string.Join(", ", unnamed) + ".");
        List<string> unknown = Split(_resourceItems.Value).Where(name => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(name) == null).ToList();
        if (unknown.Count > 0) _log.LogInfo("Auto pins: Resource Items names no item: " + string.Join(", ", unknown) + ".");
    }

    private static string Prefab(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    private static bool Starts(string prefab, string names) =>
        Split(names).Any(n => prefab.StartsWith(n, System.StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<string> Split(string text) =>
        text.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0);
}

// When a pinned dungeon's pin is crossed out.
internal enum DungeonDone
{
    Key_Pressed,
    All_Chests_Opened,
    Enemies_Cleared,
    Both,
}
