// Stand-in for the game's skills, hits and status effects (Skills, HitData, SEMan, StatusEffect, SE_Rested, Cover): plain state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes,
        WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride, All
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        /// <summary>The experience the next level needs.</summary>
        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;

        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());

        /// <summary>Adds experience; true when a level was gained.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            bool up = false;
            // This stub keeps looping, so one call can gain several levels and carry the surplus
            // over. The game raises at most one level per call and then sets the accumulator back
            // to zero.
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level += 1f;
                up = true;
            }
            if (m_level >= 100f) m_accumulator = 0f;
            return up;
        }
    }

    public float m_DeathLowerFactor = 0.25f;
    public Player m_player;
    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(def => def.m_skill == type);

    public Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill skill)) return skill;
        skill = new Skill(GetSkillDef(type) ?? new SkillDef { m_skill = type });
        m_skillData[type] = skill;
        return skill;
    }

    public float GetSkillLevel(SkillType type) => m_skillData.TryGetValue(type, out Skill skill) ? skill.m_level : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        if (GetSkill(skillType).Raise(factor) && m_player != null)
        {
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant());
        }
    }

    /// <summary>Every skill loses its share of level on death; the accumulated progress is lost.</summary>
    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor * Game.m_skillReductionRate;
            skill.m_accumulator = 0f;
        }
    }
}

public class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree,
        Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean
    }

    public enum DamageType
    {
        Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit
    }

    public enum DamageModifier
    {
        Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    public DamageTypes m_damage;
    public HitType m_hitType = HitType.Undefined;
    public Vector3 m_point;
    public Vector3 m_dir;

    /// <summary>Stand-in: the attacker itself (the game keeps its network id).</summary>
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public float GetRemaningTime() => m_ttl - m_time;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
}

public class SE_Stats : StatusEffect
{
}

public class SE_Rested : SE_Stats
{
    public const float ComfortRadius = 10f;

    /// <summary>Higher comfort first, then by name.</summary>
    public static int PieceComfortSort(Piece a, Piece b)
    {
        if (a.m_comfortGroup != b.m_comfortGroup) return a.m_comfortGroup.CompareTo(b.m_comfortGroup);
        int byComfort = b.GetComfort().CompareTo(a.GetComfort());
        return byComfort != 0 ? byComfort : string.CompareOrdinal(a.m_name, b.m_name);
    }

    public static int CalculateComfortLevel(Player player) =>
        player == null ? 0 : CalculateComfortLevel(player.InShelter(), player.transform.position);

    /// <summary>1, plus 1 in shelter, plus the best piece of each comfort group (and every ungrouped piece) within reach.</summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1;
        if (!inShelter) return comfort;
        comfort++;
        var near = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(position, ComfortRadius, near);
        foreach (IGrouping<Piece.ComfortGroup, Piece> group in near.GroupBy(piece => piece.m_comfortGroup))
        {
            comfort += group.Key == Piece.ComfortGroup.None ? group.Sum(piece => piece.GetComfort()) : group.Max(piece => piece.GetComfort());
        }
        return comfort;
    }
}

public class SEMan
{
    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect AddStatusEffect(StatusEffect effect)
    {
        // This stub adds the very instance it is given, and adds it again even if it is already in
        // the list; the game adds a clone of the effect.
        effect.m_character = m_character;
        effect.m_time = 0f;
        m_statusEffects.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(StatusEffect effect) => m_statusEffects.Remove(effect);

    public bool HaveStatusEffect(string name) => m_statusEffects.Any(effect => effect.m_name == name);
}

public static class Cover
{
    /// <summary>The directions of the shelter rays, set up once.</summary>
    public static Vector3[] m_coverRays;
    public static int m_coverRayMask;

    public static void Setup()
    {
        if (m_coverRays != null) return;
        var rays = new List<Vector3>();
        for (int ring = 1; ring <= 3; ring++)
        {
            float up = Mathf.Sin(ring * 22.5f * Mathf.Deg2Rad);
            float out_ = Mathf.Cos(ring * 22.5f * Mathf.Deg2Rad);
            for (int i = 0; i < 8; i++)
            {
                float a = i * 45f * Mathf.Deg2Rad;
                rays.Add(new Vector3(Mathf.Cos(a) * out_, up, Mathf.Sin(a) * out_));
            }
        }
        rays.Add(Vector3.up);
        m_coverRays = rays.ToArray();
        m_coverRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }
}
