/*
 * Watches the creatures inside a separate radar plugin's range and posts a top-left message, with
 * an optional sound, once per creature until it leaves that range; it also hides that plugin's map
 * dots for ignored or out-of-sight objects. Every radar member is reached by reflection: Resolve
 * checks the plugin is loaded and the needed properties exist before constructing, and RadarDots
 * finds the blip members separately. Tick is called with the current time and works at most every
 * half second, while BeforeRender runs the dot pass. Both paths go through Hidden, Ignored and
 * InSight, and Sight keeps one static cache of sighting times, so alerts and dots agree on what is
 * visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

internal sealed class RadarAlerts
{
    /// <summary>
    /// Decides which line-of-sight switch applies to an object, as chosen by KindOf.
    /// </summary>
    private enum Kind
    {
        Monster,
        Boss,
        Animal,
        Neutral,
        Trader,
        Fish,
        Tamed
    }

    private const string Section = "Radar";
    public const string RadarGuid = "talmeVik.valheim.ui.radar";

    /// <summary>
    /// Null when the type is not found, and then both PropertyInfos below are null too, which
    /// Resolve treats as an unknown shape.
    /// </summary>
    private static readonly Type Policy = TypeLookup.Find("SeneaLUI.Net.Policy");

    /// <summary>
    /// Read as a static property in RadarShown, where any nonzero value means the server allows the
    /// radar.
    /// </summary>
    private static readonly PropertyInfo PolicyRadar =
        Policy == null ? null! : AccessTools.Property(Policy, "Radar");
    /// <summary>
    /// Read in Tick as a bool and passed to Reason, where false suppresses every hostile creature.
    /// </summary>
    private static readonly PropertyInfo PolicyMonsters =
        Policy == null ? null! : AccessTools.Property(Policy, "RadarMonsters");

    // Seconds between two alert checks.
    private const float CheckSeconds = 0.5f;

    private readonly ConfigEntry<bool> _alerts;
    private readonly ConfigEntry<bool> _bosses;
    private readonly ConfigEntry<bool> _starred;
    private readonly ConfigEntry<string> _named;
    private readonly ConfigEntry<bool> _sound;
    private readonly ConfigEntry<string> _ignored;
    /// <summary>
    /// Null when the blip members are not found; the alerts still work, but BeforeRender then does
    /// nothing.
    /// </summary>
    private readonly RadarDots? _dots;
    private readonly PropertyInfo _range;
    private readonly PropertyInfo _radarOn;
    private readonly ConfigEntry<bool> _sight;
    private readonly ConfigEntry<float> _memory;

    /// <summary>
    /// Both sets are replaced whole when their setting changes rather than edited in place.
    /// </summary>
    private HashSet<string> _namedSet = [];
    private HashSet<string> _ignoredSet = [];
    /// <summary>
    /// Filled in the constructor for every Kind value, so the indexer in InSight always finds an
    /// entry.
    /// </summary>
    private readonly Dictionary<Kind, ConfigEntry<bool>> _kindNeedsSight = [];
    /// <summary>
    /// Creatures already announced; a creature is dropped once it is no longer counted in range, so
    /// coming back alerts it again.
    /// </summary>
    private readonly HashSet<Character> _alerted = [];
    /// <summary>
    /// Game time before which Tick does no work.
    /// </summary>
    private float _next;

    /// <summary>
    /// Resolve has already checked that Range and On exist on these types, which is why their
    /// lookups are marked non-null here.
    /// </summary>
    private RadarAlerts(ConfigFile cfg, Type plugin, Type blips)
    {
        _alerts = cfg.Bind(Section, "Radar Alerts", false,
            "Show a message in the top left corner when a creature picked below comes within " +
            "TalmeVik Radar's range, once until it leaves that range. Off by default, since the messages come often.");
        _bosses = cfg.Bind(Section, "Alert On Bosses", true,
            "Radar Alerts include bosses.");
        _starred = cfg.Bind(Section, "Alert On Starred Creatures", true,
            "Radar Alerts include creatures with one or more stars.");
        _named = cfg.Bind(Section, "Radar Alert Creatures", "",
            "Creatures Radar Alerts always include, by the name the game shows, separated by semicolons (for example Troll; Serpent).");
        _sound = cfg.Bind(Section, "Radar Alert Sound", true,
            "Play the game's menu select sound with each radar alert.");
        _ignored = cfg.Bind(Section, "Radar Ignored Creatures", "",
            "Creatures TalmeVik Radar does not draw on the minimap or the world map and Radar Alerts never name, " +
            "by the name the game shows, separated by semicolons (for example Deer; Neck).");
        // SettingChanged only fires on later edits, so each set is also parsed once now from the
        // value loaded from the config file.
        _named.SettingChanged += (_, _) => _namedSet = Names(_named.Value);
        _namedSet = Names(_named.Value);
        _ignored.SettingChanged += (_, _) => _ignoredSet = Names(_ignored.Value);
        _ignoredSet = Names(_ignored.Value);
        _range = AccessTools.Property(blips, "Range")!;
        _radarOn = AccessTools.Property(plugin, "On")!;
        _sight = cfg.Bind(Section, "Radar Needs Line Of Sight", true,
            "TalmeVik Radar shows a creature, trader or fish only while you could see it from where you stand (terrain, rock and buildings block the view), so the radar never shows what is hidden from you, and radar alerts follow it.");
        _memory = cfg.Bind(Section, "Radar Sight Memory Seconds", 2f, new ConfigDescription(
            "Seconds a dot stays after what it shows goes out of sight, so it does not flicker as it passes behind a tree or a rock; 0 hides it at once.",
            new AcceptableValueRange<float>(0f, 10f)));
        // One switch per kind of thing on the radar.
        NeedsSight(cfg, Kind.Monster, "Monsters", true, "creatures hostile to you");
        NeedsSight(cfg, Kind.Boss, "Bosses", true, "bosses");
        NeedsSight(cfg, Kind.Animal, "Animals", true, "animals that do not attack, such as deer and hares");
        NeedsSight(cfg, Kind.Neutral, "Neutral Creatures", true, "creatures that are not hostile to you, such as the Dvergr");
        NeedsSight(cfg, Kind.Trader, "Traders", true, "traders");
        NeedsSight(cfg, Kind.Fish, "Fish", true, "fish");
        // Binds, for example, "Tames Need Line Of Sight", defaulting to off.
        NeedsSight(cfg, Kind.Tamed, "Tames", false, "tamed creatures; off by default, so your tames show wherever they are within range");
        // Hidden is handed over as the per-dot test, so the dots follow the same ignore and sight
        // rules as the alerts.
        _dots = RadarDots.Resolve(blips, Hidden);
    }

    // Whether the dot for this object should be hidden: it is on the ignore list or out of sight.
    private bool Hidden(Transform? who)
    {
        // A dot with no known object stays shown.
        if (who == null) return false;
        Character? character = who.GetComponent<Character>();
        return Ignored(who, character) || !InSight(who, character);
    }

    private bool Ignored(Transform who, Character? character)
    {
        // An empty list, or the server rule not allowing it, means nothing is ignored. The name
        // comes from a Character, else a Trader, else a Fish, and the extra null tests use Unity's
        // check for destroyed components. It is localised and lower-cased to match Names, so
        // "Deer" on screen matches a list entry written as " deer".
        if (_ignoredSet.Count == 0 || !ServerRules.Allows("RadarExtras")) return false;
        string? name = character != null ? character.m_name
            : who.GetComponent<Trader>() is { } trader && trader != null ? trader.m_name
            : who.GetComponent<Fish>() is { } fish && fish != null ? fish.m_name
            : null;
        return name != null && _ignoredSet.Contains(Localization.instance.Localize(name).ToLowerInvariant());
    }

    /// <summary>
    /// The delegate for one kind is stored under its Kind and read through InSight.
    /// </summary>
    private void NeedsSight(ConfigFile cfg, Kind kind, string name, bool on, string what) =>
        _kindNeedsSight[kind] = cfg.Bind(Section, name + " Need Line Of Sight", on,
            "Radar Needs Line of Sight applies to " + what + ".");

    // The line of sight is only tested where the setting and the switch for its kind ask for it.
    private bool InSight(Transform who, Character? character) =>
        !_sight.Value || !_kindNeedsSight[KindOf(who, character)].Value || Sight.Seen(who, _memory.Value);

    // The kind of thing on the radar: bosses before tames before the rest.
    private static Kind KindOf(Transform who, Character? c)
    {
        // Anything without a Character counts as Fish if it has a Fish component and as Trader
        // otherwise.
        if (c == null) return who.GetComponent<Fish>() != null ? Kind.Fish : Kind.Trader;
        if (c.IsBoss()) return Kind.Boss;
        if (c.IsTamed()) return Kind.Tamed;
        Player? player = Player.m_localPlayer;
        // Without a local player this step is skipped, and the creature falls through to the
        // animal or monster test.
        if (player != null && !BaseAI.IsEnemy(player, c)) return Kind.Neutral;
        BaseAI? ai = c.GetBaseAI();
        bool attacking = c is Humanoid && ai is MonsterAI && ai.HaveTarget();
        // AnimalAI always means Animal; the AnimalsVeg faction also means Animal unless the
        // creature is a Humanoid whose MonsterAI has a target. Everything else is Monster.
        return ai is AnimalAI || (c.GetFaction() == Character.Faction.AnimalsVeg && !attacking) ? Kind.Animal : Kind.Monster;
    }

    // Found through Radar's types by name. An unknown shape leaves the radar alerts and the ignore list off.
    public static RadarAlerts? Resolve(ConfigFile cfg, ManualLogSource log)
    {
        // Returns null without logging when the radar plugin is not loaded.
        if (!Chainloader.PluginInfos.ContainsKey(RadarGuid)) return null;
        Type? plugin = Quiet.Type("SeneaLUI.Radar.RadarPlugin");
        Type? blips = Quiet.Type("SeneaLUI.Radar.Blips");
        // These are the members the constructor and the property fields rely on without further
        // checks.
        if (plugin == null || blips == null || PolicyRadar == null || PolicyMonsters == null
            || AccessTools.Property(blips, "Range") == null || AccessTools.Property(plugin, "On") == null)
        {
            log.LogWarning("TalmeVik Radar has an unknown shape; radar alerts and the radar ignore list are off.");
            return null;
        }

        return new RadarAlerts(cfg, plugin, blips);
    }

    // The names on the list, trimmed and lower-cased so capitalisation does not matter.
    internal static HashSet<string> Names(string list) =>
        list.Split(';').Select(part => part.Trim().ToLowerInvariant()).Where(part => part.Length > 0).ToHashSet();

    // Radar's blips, hidden one by one.
    private sealed class RadarDots
    {
        private readonly PropertyInfo _current, _small, _large;
        private readonly MethodInfo _who;
        private readonly Func<Transform, bool> _hidden;
        /// <summary>
        /// Looked up from the runtime type of the first layer seen, then cached and reused for both
        /// layers.
        /// </summary>
        private PropertyInfo? _made;
        private MethodInfo? _dot;

        private RadarDots(PropertyInfo current, PropertyInfo small, PropertyInfo large, MethodInfo who, Func<Transform, bool> hidden)
        {
            _current = current;
            _small = small;
            _large = large;
            _who = who;
            _hidden = hidden;
        }

        /// <summary>
        /// Returns null if any of the four members is missing.
        /// </summary>
        public static RadarDots? Resolve(Type blips, Func<Transform, bool> hidden)
        {
            PropertyInfo? current = AccessTools.Property(blips, "Current");
            PropertyInfo? small = AccessTools.Property(blips, "Small");
            PropertyInfo? large = AccessTools.Property(blips, "Large");
            MethodInfo? who = AccessTools.Method(blips, "Who", [typeof(int)]);
            return current != null && small != null && large != null && who != null ? new RadarDots(current, small, large, who, hidden) : null;
        }

        /// <summary>
        /// When the radar is not shown, no dot's active state is touched.
        /// </summary>
        public void Hide(bool shown)
        {
            object? blips = _current.GetValue(null);
            if (blips == null || !shown) return;
            Layer(blips, _small.GetValue(blips));
            Layer(blips, _large.GetValue(blips));
        }

        private void Layer(object blips, object? layer)
        {
            if (layer == null) return;
            _made ??= AccessTools.Property(layer.GetType(), "Made");
            _dot ??= AccessTools.Method(layer.GetType(), "Dot");
            if (_made == null || _dot == null) return;
            // Made is used as the count of dots to walk.
            int made = (int)_made.GetValue(layer)!;
            // Dot gets the index in slot 0; reflection writes out parameters back into this array,
            // so slot 3 is read as the dot's RectTransform. The array is reused, so slots 1 to 3
            // keep earlier values between calls.
            object?[] args = new object?[4];
            for (int i = 0; i < made; i++)
            {
                args[0] = i;
                if (!(bool)_dot.Invoke(layer, args)) continue;
                if (args[3] is not RectTransform dot || dot == null) continue;
                // Who maps the index to the object's transform, and the delegate is
                // RadarAlerts.Hidden.
                bool show = !_hidden(_who.Invoke(blips, [i]) as Transform);
                // SetActive is only called when the state changes, not every frame.
                if (dot.gameObject.activeSelf != show) dot.gameObject.SetActive(show);
            }
        }
    }

    // Line-of-sight test from the local player's eye.
    private static class Sight
    {
        // A ray is cast per object at most this often; in between the last answer is used.
        private const float CheckSeconds = 0.2f;
        // Terrain, static solids and buildings, the ones that block sight.
        private static int _mask = -1;

        // When each object was last checked and last seen.
        private static readonly Dictionary<Transform, (float Checked, float Seen)> Checks = [];

        // True if the object was seen within the given memory time.
        public static bool Seen(Transform who, float memory)
        {
            Player? player = Player.m_localPlayer;
            // Without a player or object it answers true, leaving the dot as Radar drew it.
            if (player == null || who == null) return true;  // leave the decision to Radar
            float now = Time.time;
            if (!Checks.TryGetValue(who, out var check) || now - check.Checked >= CheckSeconds)
            {
                if (Checks.Count > 512)
                    foreach (Transform key in Checks.Keys.Where(key => key == null).ToList()) Checks.Remove(key);
                // A blocked ray keeps the earlier sighting time, so memory counts from the last
                // clear view; never seen gives negative infinity and so always false.
                float lastSeen = Clear(player.GetEyePoint(), who) ? now
                    : Checks.TryGetValue(who, out var last) ? last.Seen : float.NegativeInfinity;
                check = (now, lastSeen);
                Checks[who] = check;
            }
            // With 2 s of memory, last seen at 10.0: at 12.1 the gap 2.1 is within 2.2 and still
            // counts as seen, at 12.3 it does not. The 0.2 s slack covers the cache interval, so
            // even 0 keeps a dot briefly.
            return now - check.Seen <= memory + CheckSeconds;
        }

        // Clear if a line from the eye reaches either the centre or the top of the object.
        private static bool Clear(Vector3 eye, Transform who)
        {
            // Linecast returns true on hitting one of these layers, so seeing either point is
            // enough; trigger colliders never block.
            if (_mask < 0) _mask = LayerMask.GetMask("terrain", "static_solid", "piece");
            Character? character = who.GetComponent<Character>();
            Vector3 centre = character != null ? character.GetCenterPoint() : who.position + Vector3.up * 0.5f;
            Vector3 head = character != null ? character.GetTopPoint() : who.position + Vector3.up;
            return !Physics.Linecast(eye, centre, _mask, QueryTriggerInteraction.Ignore)
                || !Physics.Linecast(eye, head, _mask, QueryTriggerInteraction.Ignore);
        }
    }

    /// <summary>
    /// The caller supplies the time; _next only moves once the early checks pass.
    /// </summary>
    public void Tick(float now)
    {
        Player? player = Player.m_localPlayer;
        if (!_alerts.Value || !ServerRules.Allows("RadarExtras") || player == null || now < _next) return;
        _next = now + CheckSeconds;
        // Nothing alerts while the radar is not shown.
        if (!RadarShown())
        {
            // Clearing here means creatures still in range alert again when the radar comes back.
            _alerted.Clear();
            return;
        }

        // Range is read each check, and distance is horizontal only, so height differences are
        // ignored.
        float range = (float)_range.GetValue(null)!;
        bool monsters = (bool)PolicyMonsters.GetValue(null)!;
        Vector3 at = player.transform.position;
        HashSet<Character> inRange = [];
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || c.IsDead() || c.GetFaction() == Character.Faction.TrainingDummy) continue;
            if (Utils.DistanceXZ(c.transform.position, at) > range) continue;
            // Sight is tested before the ignore list, with the same rules the dots use.
            if (!InSight(c.transform, c) || Ignored(c.transform, c)) continue;
            string? reason = Reason(player, c, monsters);
            // A creature with no reason is not counted in range, so it is also dropped from the
            // announced set.
            if (reason == null) continue;
            inRange.Add(c);
            // Add is false for a creature already announced, giving one message per stay; distance
            // is rounded, e.g. 34.6 m shows as 35.
            if (_alerted.Add(c))
                Alert(player, Lang.F("RadarAlerts.OnRadar", "{0} on the radar, {1} m", reason, Mathf.RoundToInt(Utils.DistanceXZ(c.transform.position, at))));
        }

        // Left or died, so it alerts afresh next time.
        _alerted.RemoveWhere(c => c == null || !inRange.Contains(c));
    }

    // Hides the dots of ignored and unseen objects while the radar is shown.
    public void BeforeRender() => _dots?.Hide(RadarShown());

    // Whether Radar is switched on and allowed by the server.
    private bool RadarShown() => _radarOn.GetValue(null) is ConfigEntry<bool> { Value: true }
        && Convert.ToInt32(PolicyRadar.GetValue(null)) != 0;

    // What made a creature worth a message, named before boss before starred; null means leave it.
    private string? Reason(Player player, Character c, bool monsters)
    {
        string name = Localization.instance.Localize(c.m_name);
        bool hostile = c.IsBoss() || (!c.IsTamed() && BaseAI.IsEnemy(player, c));
        if (hostile && !monsters) return null;
        if (_namedSet.Contains(name.ToLowerInvariant())) return name;
        if (c.IsBoss()) return _bosses.Value ? Lang.F("RadarAlerts.Boss", "Boss {0}", name) : null;
        // Level 1 has no stars, so level 3 gives 2 stars and the plural form; only hostile starred
        // creatures are announced this way.
        int stars = c.GetLevel() - 1;
        return _starred.Value && stars > 0 && hostile ? Lang.N("RadarAlerts.Starred", stars, "{1} with {0} star", "{1} with {0} stars", name) : null;
    }

    /// <summary>
    /// The sound is played at the hud's own position.
    /// </summary>
    private void Alert(Player player, string text)
    {
        player.Message(MessageHud.MessageType.TopLeft, text);
        // Only with a hud to play the sound at.
        if (_sound.Value && Hud.instance != null)
            Hud.instance.m_selectItemEffect.Create(Hud.instance.transform.position, Quaternion.identity);
    }
}
