// Stand-in for the game's creatures (BaseAI, MonsterAI, AnimalAI, Tameable, Growup, Procreation, CharacterDrop, Trader, Fish): plain state.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> m_instances = new List<BaseAI>();

    public Character m_character;
    public bool m_alerted;
    public Character m_targetCreature;

    /// <summary>Stand-in: when the creature came into the world, in game seconds.</summary>
    public float m_spawnTime;

    public static List<BaseAI> BaseAIInstances => m_instances;

    protected virtual void Awake()
    {
        m_instances.Add(this);
        m_character = GetComponent<Character>();
        m_spawnTime = Time.time;
    }

    protected virtual void OnDestroy() => m_instances.Remove(this);

    public bool IsAlerted() => m_alerted;

    public bool HaveTarget() => m_targetCreature != null;

    public TimeSpan GetTimeSinceSpawned() => TimeSpan.FromSeconds(Math.Max(0f, Time.time - m_spawnTime));

    /// <summary>Players and tames stand together; a training dummy is nobody's enemy; otherwise different factions fight.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == Character.Faction.TrainingDummy || fb == Character.Faction.TrainingDummy) return fa != fb && (fa == Character.Faction.Players || fb == Character.Faction.Players);
        if (fa == Character.Faction.Players && fb == Character.Faction.Players)
        {
            return a is Player pa && b is Player pb && pa.IsPVPEnabled() && pb.IsPVPEnabled();
        }
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return fa == Character.Faction.Players || fb == Character.Faction.Players;
        return fa != fb;
    }
}

public class MonsterAI : BaseAI
{
}

public class AnimalAI : BaseAI
{
}

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_commandable;
    public Character m_character;
    public ZNetView m_nview;

    /// <summary>Stand-in: the player followed, or null when the tame stays.</summary>
    public Humanoid m_following;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    /// <summary>Follow the user, or stay when already following; the followed player's name is kept in the ZDO.</summary>
    public void Command(Humanoid user, bool message = true)
    {
        // The message flag is ignored here, so the user gets no follow or stay text; the game's
        // tame shows one when the flag is true.
        m_following = m_following == user ? null : user;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_follow, m_following is Player player ? player.GetPlayerName() : "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_character == null ? "" : m_character.GetHoverName();
}

/// <summary>
/// This stub holds only settings, so nothing grows. The game's component replaces the young
/// creature with its grown prefab once the grow time has passed.
/// </summary>
public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
}

/// <summary>
/// This stub holds only settings, so no love points are counted and no offspring appear, unlike the
/// game's component.
/// </summary>
public class Procreation : MonoBehaviour
{
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    private static readonly System.Random Dice = new System.Random();

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    /// <summary>Drops every entry that the chance allows, at the creature.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (Drop drop in m_drops)
        {
            ItemDrop item = drop.m_prefab == null ? null : drop.m_prefab.GetComponent<ItemDrop>();
            if (item == null || Dice.NextDouble() > drop.m_chance) continue;
            int amount = Dice.Next(drop.m_amountMin, drop.m_amountMax + 1);
            if (amount > 0) ItemDrop.DropItem(item.m_itemData, amount, transform.position + Vector3.up, Quaternion.identity);
        }
    }
}

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
}

public class Fish : MonoBehaviour
{
    public string m_name = "";
}
