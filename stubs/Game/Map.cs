// Stand-in for the game's map (Minimap with PinData and PinType): a real pin list, nothing drawn.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
        Hildir1,
        Hildir2,
        Hildir3
    }

    public enum MapMode
    {
        None,
        Small,
        Large
    }

    /// <summary>The label of a pin on the map.</summary>
    public class PinNameData
    {
        public PinData m_pin;
        public TMP_Text PinNameText;
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public bool m_doubleSize;
        public bool m_animate;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;

    public readonly List<PinData> m_pins = new List<PinData>();

    /// <summary>Which pin types show, indexed by type.</summary>
    public bool[] m_visibleIconTypes = Enumerable.Repeat(true, System.Enum.GetValues(typeof(PinType)).Length).ToArray();

    /// <summary>The icon of each pin type, indexed by type (unset ones are null).</summary>
    public Sprite[] m_icons = new Sprite[System.Enum.GetValues(typeof(PinType)).Length];

    public MapMode m_mode = MapMode.Small;

    /// <summary>The explored map: a grid of m_textureSize squared cells, each m_pixelSize meters wide, centred on the world's middle.</summary>
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public bool[] m_explored;

    /// <summary>Stand-in: whether the pin name field has the keyboard.</summary>
    public bool m_nameInputFocused;

    /// <summary>Stand-in: the map data last written by GetMapData, and the shared data last written by GetSharedMapData.</summary>
    public byte[] m_lastMapData;

    private void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public static bool InTextInput() => instance != null && instance.m_mode == MapMode.Large && instance.m_nameInputFocused;

    public Sprite GetSprite(PinType type) => (int)type >= 0 && (int)type < m_icons.Length ? m_icons[(int)type] : null;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData
        {
            m_type = type,
            m_name = name ?? "",
            m_pos = pos,
            m_icon = GetSprite(type),
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        var label = new GameObject("PinName", typeof(RectTransform));
        label.transform.SetParent(transform, false);
        pin.m_NamePinData = new PinNameData { m_pin = pin, PinNameText = label.AddComponent<TextMeshProUGUI>() };
        pin.m_NamePinData.PinNameText.text = Localization.instance.Localize(pin.m_name);
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (!m_pins.Remove(pin)) return;
        if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameText != null) Destroy(pin.m_NamePinData.PinNameText.gameObject);
    }

    /// <summary>Marks the map explored within the radius of the point; true when anything was new.</summary>
    public bool Explore(Vector3 p, float radius)
    {
        bool changed = false;
        int cells = Mathf.CeilToInt(radius / m_pixelSize);
        WorldToPixel(p, out int cx, out int cy);
        for (int y = cy - cells; y <= cy + cells; y++)
        {
            for (int x = cx - cells; x <= cx + cells; x++)
            {
                if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
                if (new Vector2(x - cx, y - cy).magnitude * m_pixelSize > radius || m_explored[y * m_textureSize + x]) continue;
                m_explored[y * m_textureSize + x] = true;
                changed = true;
            }
        }
        return changed;
    }

    public bool IsExplored(Vector3 p)
    {
        WorldToPixel(p, out int x, out int y);
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && m_explored[y * m_textureSize + x];
    }

    private void WorldToPixel(Vector3 p, out int x, out int y)
    {
        x = Mathf.RoundToInt(p.x / m_pixelSize + m_textureSize / 2f);
        y = Mathf.RoundToInt(p.z / m_pixelSize + m_textureSize / 2f);
    }

    /// <summary>Removes the pin nearest to the point within the radius; false when there is none.</summary>
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData closest = GetClosestPin(pos, radius);
        if (closest == null) return false;
        RemovePin(closest);
        return true;
    }

    public PinData GetClosestPin(Vector3 pos, float radius) =>
        m_pins.Where(pin => pin.m_save && Utils.DistanceXZ(pin.m_pos, pos) < radius)
            .OrderBy(pin => Utils.DistanceXZ(pin.m_pos, pos)).FirstOrDefault();

    public bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save) =>
        m_pins.Any(pin => pin.m_name == name && pin.m_type == type && pin.m_save == save && Utils.DistanceXZ(pin.m_pos, pos) < 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    /// <summary>The map and its saved pins, as the profile stores them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetMapData()
    {
        var package = new ZPackage();
        WritePins(package, m_pins.Where(pin => pin.m_save).ToList());
        m_lastMapData = package.GetArray();
        return m_lastMapData;
    }

    /// <summary>What a cartography table gets: the saved pins that are not someone else's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        var package = new ZPackage();
        WritePins(package, m_pins.Where(pin => pin.m_save && pin.m_type != PinType.Death).ToList());
        return package.GetArray();
    }

    /// <summary>Reads what a cartography table holds; its pins that are new here are added, marked as the sharer's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddSharedMapData(byte[] dataArray)
    {
        var package = new ZPackage(dataArray);
        bool added = false;
        int count = package.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = package.ReadString();
            Vector3 pos = package.ReadVector3();
            var type = (PinType)package.ReadInt();
            bool isChecked = package.ReadBool();
            long owner = package.ReadLong();
            if (owner == LocalPlayerID()) owner = 0L;
            if (HaveSimilarPin(pos, type, name, true)) continue;
            AddPin(pos, type, name, true, isChecked, owner);
            added = true;
        }
        return added;
    }

    private static void WritePins(ZPackage package, List<PinData> pins)
    {
        package.Write(pins.Count);
        foreach (PinData pin in pins)
        {
            package.Write(pin.m_name);
            package.Write(pin.m_pos);
            package.Write((int)pin.m_type);
            package.Write(pin.m_checked);
            package.Write(pin.m_ownerID != 0L ? pin.m_ownerID : LocalPlayerID());
        }
    }

    private static long LocalPlayerID() => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
}
