/*
 * Keeps one range preview at a time for the eye buttons on the settings page. IsArea picks the
 * range settings, and Toggle starts or stops a preview through the shared _entry and _until. Tick,
 * run repeatedly, hides the ring or lays it on the ground around the player at the setting's
 * current value. Bind must run before Toggle, which reads the duration setting.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin;

// Draws a ring on the ground around the player at the distance a range setting names, for "Range Preview
// Seconds" after that setting's eye button on the settings page is pressed. One ring at a time.
internal static class AreaPreview
{
    /// <summary>
    /// Number of points on the ring, and so also the LineRenderer's position count; each point sits
    /// 360/96 = 3.75 degrees from the next.
    /// </summary>
    private const int Segments = 96;

    private static ConfigEntry<float> _seconds;
    private static LineRenderer _ring;
    private static ConfigEntryBase _entry;
    /// <summary>
    /// Time.time when the preview ends; setting it to 0 stops a preview at once.
    /// </summary>
    private static float _until;

    // The settings that get an eye button, by section and key.
    private static readonly HashSet<(string Section, string Key)> Areas = new HashSet<(string, string)>
    {
        ("Auto Pins", "Discover Radius"), ("Auto Pins", "Resource Patch Radius"),
        ("Combat HUD", "Combat Enemy Range"),
        ("Party", "Party Key Reach"), ("Party HUD", "Face Picture Distance"),
        ("Fuel Helper", "Fuel Radius"),
        ("Cheats: Inventory", "Cycle Chests Range"),
        ("Cheats: Map", "Ship Exploration Radius (Cheat)"), ("Cheats: Map", "Walking Exploration Radius (Cheat)"),
        ("Previews", "Area Preview Distance"),
        ("Unlocked Limits", "Max Craft Range"), ("Unlocked Limits", "Max Build Range"),
        ("Unlocked Limits", "Max Quick Stack Range"), ("Unlocked Limits", "Max Area Pickup Radius"),
        ("Unlocked Limits", "Max Ore Radius"), ("Unlocked Limits", "Max Radar Range"),
        ("Cheats: Beyond Maximums", "Max Chest Range Beyond"), ("Cheats: Beyond Maximums", "Max Area Pickup Beyond"),
        ("Cheats: Beyond Maximums", "Max Ore Radius Beyond"), ("Cheats: Beyond Maximums", "Max Radar Range Beyond"),
        ("Cheats: Portals", "Tames Through Portals Range"),
        ("Tames", "Tame Command Range"),
        ("Building", "Build Camera Range"), ("Building", "Repair Nearby Range"),
        ("Doors", "Door Open Distance"),
        ("Alerts", "Production Alert Range"),
        ("Find In Chests", "Find Range"),
    };

    public static void Bind(ConfigFile cfg)
    {
        _seconds = cfg.Bind("Previews", "Range Preview Seconds", 20f,
            new ConfigDescription("How long a range drawn by an eye button on the settings page stays around you.",
                new AcceptableValueRange<float>(3f, 120f)));
    }

    public static bool IsArea(ConfigEntryBase entry) =>
        Areas.Contains((entry.Definition.Section, entry.Definition.Key));

    public static bool Showing(ConfigEntryBase entry) => _entry == entry && Time.time < _until;

    public static void Toggle(ConfigEntryBase entry)
    {
        // Pressing the shown entry's button again ends its preview; any other entry replaces the
        // current one and restarts the timer, so at Time.time 100 with 20 seconds it shows until
        // 120.
        if (Showing(entry)) _until = 0f;
        else { _entry = entry; _until = Time.time + _seconds.Value; }
    }

    public static void Tick()
    {
        Player me = Player.m_localPlayer;
        if (_entry == null || Time.time >= _until || me == null || !ServerRules.Allows("Previews"))
        {
            // The ring is only deactivated, not destroyed, so later previews reuse it.
            if (_ring != null && _ring.gameObject.activeSelf) _ring.gameObject.SetActive(false);
            return;
        }
        if (_ring == null) Build();
        _ring.gameObject.SetActive(true);

        // The setting is read on every tick, so changing its value while previewing resizes the
        // ring live.
        float radius = System.Convert.ToSingle(_entry.BoxedValue);
        Vector3 center = me.transform.position;
        for (int i = 0; i < Segments; i++)
        {
            float angle = i * Mathf.PI * 2f / Segments;
            Vector3 point = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            // Each point is lifted 0.3 m above the ground under it so the line stays visible over
            // uneven terrain; with no ground height it falls back to the player's height.
            point.y = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float ground)
                ? ground + 0.3f : center.y + 0.3f;
            _ring.SetPosition(i, point);
        }
    }

    private static void Build()
    {
        GameObject go = new GameObject("LanviLin_AreaPreview");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _ring = go.AddComponent<LineRenderer>();
        // Looping joins the last point back to the first, closing the circle.
        _ring.loop = true;
        _ring.positionCount = Segments;
        _ring.useWorldSpace = true;
        _ring.widthMultiplier = 0.25f;
        _ring.material = new Material(Shader.Find("Sprites/Default"));
        Color gold = new Color(0.85f, 0.72f, 0.43f, 0.9f);
        _ring.startColor = gold;
        _ring.endColor = gold;
        _ring.numCapVertices = 2;
    }
}
