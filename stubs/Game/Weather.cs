// Stand-in for the game's weather (EnvMan, EnvSetup, EnvEntry, BiomeEnvSetup): a weighted pick per period, as plain state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A weather.</summary>
[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
}

/// <summary>A weather a biome can have, with its weight in the pick.</summary>
[Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
    public EnvSetup m_env;
}

/// <summary>The weathers of a biome.</summary>
[Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>Weather: each period of m_environmentDuration seconds picks one of the biome's weathers by weight.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_environmentDuration = 600L;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    /// <summary>A weather forced by an event or a command; empty for none.</summary>
    public string m_forceEnv = "";

    private EnvSetup m_currentEnv;
    private long m_environmentPeriod = -1L;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (!string.IsNullOrEmpty(m_forceEnv))
        {
            m_currentEnv = GetEnv(m_forceEnv) ?? m_currentEnv;
            return;
        }
        if (ZNet.instance == null || m_environmentDuration <= 0L) return;
        long period = (long)ZNet.instance.GetTimeSeconds() / m_environmentDuration;
        if (period == m_environmentPeriod) return;
        m_environmentPeriod = period;
        List<EnvEntry> entries = GetAvailableEnvironments(GetBiome());
        if (entries == null || entries.Count == 0) return;
        UnityEngine.Random.State saved = UnityEngine.Random.state;
        UnityEngine.Random.InitState((int)period);
        m_currentEnv = SelectWeightedEnvironment(entries);
        UnityEngine.Random.state = saved;
    }

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(env => env.m_name == name);

    public string GetEnvironmentOverride() => m_forceEnv ?? "";

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    /// <summary>The biome where the camera (or the local player) is.</summary>
    public Heightmap.Biome GetBiome()
    {
        Vector3 at = GameCamera.instance != null ? GameCamera.instance.transform.position
            : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        return Heightmap.FindBiome(at);
    }

    public List<EnvEntry> GetAvailableEnvironments(Heightmap.Biome biome) =>
        m_biomes.FirstOrDefault(setup => setup.m_biome == biome)?.m_environments;

    /// <summary>Picks one by weight with Unity's random numbers.</summary>
    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = environments.Sum(entry => entry.m_weight);
        float pick = UnityEngine.Random.Range(0f, total);
        foreach (EnvEntry entry in environments)
        {
            pick -= entry.m_weight;
            if (pick <= 0f) return entry.m_env;
        }
        return environments.Count == 0 ? null : environments[environments.Count - 1].m_env;
    }
}
