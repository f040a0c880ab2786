// Stand-in for the game's building (Piece, PieceTable, WearNTear, CraftingStation, StationExtension, PrivateArea, EffectArea, Plant, EffectList, Utils): plain state and lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum ComfortGroup
    {
        None, Fire, Bed, Banner, Chair, Table, Carpet
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public int m_comfort;
    public ComfortGroup m_comfortGroup = ComfortGroup.None;
    public bool m_repairPiece;
    public bool m_canBeRemoved = true;
    public float m_spaceRequirement;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public int GetComfort() => m_comfort;

    /// <summary>The global key that lets pieces be built for free.</summary>
    public string FreeBuildKey() => "nobuildcost";

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        pieces.AddRange(s_allPieces.Where(piece => piece != null && Vector3.Distance(piece.transform.position, p) < radius));
    }

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        pieces.AddRange(s_allPieces.Where(piece => piece != null && piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, p) < radius));
    }

    /// <summary>Puts the recoverable resources on the ground where the piece stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            ItemDrop.DropItem(req.m_resItem.m_itemData, req.m_amount, transform.position + Vector3.up, Quaternion.identity);
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Puts a copy of each enabled effect prefab at the position.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default)
    {
        // This stub ignores scale, variant and source and places every enabled prefab, unlike the
        // game's EffectList.Create, which scales the effects and skips those whose variant does
        // not match.
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab);
            go.transform.position = basePos;
            go.transform.rotation = baseRot;
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class WearNTear : MonoBehaviour
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = 100f;
    public ZNetView m_nview;
    public Piece m_piece;

    private float _healthNow = 100f;

    /// <summary>Stand-in: the health now, kept in the object's network data as the game keeps it.</summary>
    public float m_healthNow
    {
        get => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, _healthNow) : _healthNow;
        set
        {
            _healthNow = value;
            if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, value);
        }
    }

    private void Awake()
    {
        s_allInstances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_healthNow = m_health;
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    /// <summary>Back to full health; false when nothing was worn.</summary>
    public bool Repair()
    {
        if (m_healthNow >= m_health) return false;
        m_healthNow = m_health;
        return true;
    }

    /// <summary>Gives back the piece's resources and takes it out of the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool repairMode = false)
    {
        if (m_piece != null) m_piece.DropResources();
        Destroy(gameObject);
    }
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
    public float m_discoverRange = 4f;
    public int m_level = 1;

    private void Awake() => m_allStations.Add(this);

    private void OnDestroy() => m_allStations.Remove(this);

    public float GetStationBuildRange() => m_rangeBuild;

    public int GetLevel() => m_level;
}

public class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake() => m_allExtensions.Add(this);

    private void OnDestroy() => m_allExtensions.Remove(this);

    /// <summary>Whether an extension of the same kind stands within the given distance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OtherExtensionInRange(float radius)
    {
        return m_allExtensions.Any(other => other != null && other != this && other.m_craftingStation != null && m_craftingStation != null
            && other.m_craftingStation.m_name == m_craftingStation.m_name && Vector3.Distance(other.transform.position, transform.position) < radius);
    }
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "";
    public float m_radius = 10f;
    public bool m_enabled = true;
    public long m_creatorID;
    public List<long> m_permitted = new List<long>();

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabled;

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public bool HaveLocalAccess()
    {
        Player player = Player.m_localPlayer;
        return player != null && (player.GetPlayerID() == m_creatorID || m_permitted.Contains(player.GetPlayerID()));
    }

    /// <summary>False when an enabled ward that does not admit the local player covers the point.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // The flash and wardCheck arguments are ignored in this stub; in the game, a true flash
        // makes a ward that denies access flash its shield.
        return !m_allAreas.Any(area => area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess());
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128
    }

    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public Collider m_collider;

    private void Awake()
    {
        s_allAreas.Add(this);
        if (m_collider == null) m_collider = GetComponent<Collider>();
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>The reach of the area's collider, in world units.</summary>
    public float GetRadius()
    {
        if (m_collider is SphereCollider sphere)
        {
            Vector3 scale = sphere.transform.lossyScale;
            return sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        }
        return m_collider == null ? 0f : Mathf.Max(m_collider.bounds.extents.x, m_collider.bounds.extents.z);
    }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) => s_allAreas.FirstOrDefault(area =>
        area != null && (area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) < area.GetRadius() + radius);
}

public class Plant : MonoBehaviour
{
    public string m_name = "";
    public float m_growRadius = 0.5f;
    public float m_growTime = 10f;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;

    /// <summary>The screen point in GUI pixels (the stand-in's GUI scale is 1).</summary>
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 p) => camera.WorldToScreenPoint(p);

    /// <summary>The object's name without Unity's "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}
