// Stand-in for the game's world layout (ZoneSystem, ZoneSystem.ZoneLocation, Location, Heightmap, WorldGenerator): plain state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    /// <summary>A kind of location the world generator places.</summary>
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public bool m_enable = true;
    }

    public static ZoneSystem instance;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    /// <summary>The world's global keys (bosses beaten, events), in lower case.</summary>
    public readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(string name) => !string.IsNullOrEmpty(name) && m_globalKeys.Contains(name);

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);

    /// <summary>The ground height at the point: the heightmap under it; false where no ground is loaded.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        height = heightmap == null ? 0f : heightmap.m_height;
        return heightmap != null;
    }
}

/// <summary>A placed location (a dungeon, an altar, a village …).</summary>
public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;
    public string m_discoverLabel = "";

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }
}

/// <summary>A square of terrain: its biome and (the stand-in's flat) ground height.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public Biome m_biome = Biome.Meadows;
    public int m_width = 64;
    public float m_height;

    private void Awake()
    {
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public static Heightmap FindHeightmap(Vector3 point) =>
        s_heightmaps.FirstOrDefault(map => map != null
            && Mathf.Abs(point.x - map.transform.position.x) <= map.m_width / 2f
            && Mathf.Abs(point.z - map.transform.position.z) <= map.m_width / 2f);

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        return heightmap == null ? Biome.None : heightmap.m_biome;
    }
}

public static class WorldGenerator
{
    public static bool IsAshlands(float x, float z) => Heightmap.FindBiome(new Vector3(x, 0f, z)) == Heightmap.Biome.AshLands;

    public static bool IsDeepnorth(float x, float z) => Heightmap.FindBiome(new Vector3(x, 0f, z)) == Heightmap.Biome.DeepNorth;
}
