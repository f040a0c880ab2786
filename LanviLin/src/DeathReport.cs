/*
 * Builds two texts for one card: a report on the last death and a preview of what dying now would
 * cost. The death patch snapshots skill levels in its prefix. Its postfix compares them with the
 * levels afterwards and formats a report held in _pending. Each frame, Tick waits until the player
 * is alive, then moves that text into the player's custom data and starts a display timer. It
 * shows the report on the Esc menu or while the timer runs, adds the preview on the menu, and
 * hides the card otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin;

// What the last death cost and what killed you, shown on the Esc menu beside the skills page;
// the report surfaces briefly after a death and stays on the Esc menu until the next one.
internal static class DeathReport
{
    private static ConfigEntry<bool> _report, _preview;
    private static ConfigEntry<float> _seconds;
    private static ConfigEntry<int> _listed;
    private static ConfigEntry<bool> _levels;
    private const string Section = "Death";
    /// <summary>
    /// Both texts share this card. Sample feeds it made-up lines built from the same keys the real
    /// ones use.
    /// </summary>
    private static readonly ThemedCard Card = new ThemedCard(new Vector2(0.28f, 0.75f), new Vector2(0, 1), Vector2.zero, 32005, 14)
        .Element("DeathReport", "Death Report", Sample, ElementMode.Other);

    private static string Sample() =>
        Lang.F("DeathReport.LastDeath", "<b>Last death</b>  {0}", "21:14") + "\n" +
        Lang.F("DeathReport.KilledBy", "Killed by {0} ({1})", Lang.T("DeathReport.SampleTroll", "Troll"), Lang.T("DeathReport.SampleBlunt", "Blunt")) + "\n" +
        Lang.F("DeathReport.LastHit", "Last hit: {0} damage", 86) + "\n" +
        Lang.F("DeathReport.Where", "Where: {0}, {1}, {2}", Lang.T("DeathReport.SampleBiome", "Black Forest"), 412, -1180) + "\n" +
        Lang.T("DeathReport.SkillsLost", "Skills lost:") + "\n" +
        Lang.F("DeathReport.LossRange", "{0}: level {1} to {2} ({3} {4} lost)", Lang.T("DeathReport.SampleSkill", "Run"), "32.4", "30.8", "1.6", Lang.T("DeathReport.Levels", "levels")) + "\n\n" +
        Lang.F("DeathReport.IfYouDied", "<b>If you died now</b>, each skill would lose {0}% of its level", 5) + ":\n" +
        Lang.F("DeathReport.LossRange", "{0}: level {1} to {2} ({3} {4} lost)", Lang.T("DeathReport.SampleSkill", "Run"), "30.8", "29.3", "1.5", Lang.T("DeathReport.Levels", "levels"));

    public static void Bind(ConfigFile cfg)
    {
        _report = cfg.Bind(Section, "Death Report", true,
            "After you die, show what killed you, how and where, and the skills you lost; it stays on the Esc menu until your next death.");
        _preview = cfg.Bind(Section, "Death Preview", true,
            "On the Esc menu, show the skills you would lose if you died now, or how long recent death still spares them.");
        _seconds = cfg.Bind(Section, "Death Report Seconds", 20f,
            new ConfigDescription("How long the Death Report stays on screen after you come back; it is on the Esc menu either way.",
                new AcceptableValueRange<float>(0f, 120f)));
        _listed = cfg.Bind(Section, "Death Skills Listed", 6,
            new ConfigDescription("Most skills the Death Report and If You Died Now list, the largest loss first; 0 lists none and gives only the share each skill loses.",
                new AcceptableValueRange<int>(0, 15)));
        _levels = cfg.Bind(Section, "Death Shows Levels", true,
            "List each skill with its level before and after the loss as well as the levels lost; off lists only the levels lost.");
    }

    /// <summary>
    /// The finished report lives in the player's own custom data under this key, so Tick shows
    /// whatever the current local player holds.
    /// </summary>
    private const string DataKey = "cybedex.lanvilin.lastdeath";
    /// <summary>
    /// Levels taken just before death. This is null except between the prefix and postfix of one
    /// local death.
    /// </summary>
    private static Dictionary<Skills.SkillType, float> _before;
    /// <summary>
    /// The report waits here while the player is dead, so the timer counts from respawn rather than
    /// from the death.
    /// </summary>
    private static string _pending;
    private static float _showUntil;

    public static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            Card.Show(null);
            return;
        }
        if (_pending != null && !player.IsDead())
        {
            player.m_customData[DataKey] = _pending;
            _pending = null;
            _showUntil = Time.time + _seconds.Value;
        }

        List<string> pages = new List<string>();
        // The card stays hidden while the mod's settings cover the Esc menu.
        bool open = Menu.IsVisible() && !SeneaLHud.SettingsOpen;
        if (_report.Value && ServerRules.Allows("DeathReport") && (open || Time.time < _showUntil) &&
            player.m_customData.TryGetValue(DataKey, out string report))
        {
            pages.Add(report);
        }
        if (_preview.Value && ServerRules.Allows("DeathReport") && open)
        {
            pages.Add(Preview(player));
        }
        // Pages are joined with a blank line between them; null hides the card.
        Card.Show(pages.Count == 0 ? null : string.Join("\n\n", pages));
    }

    private static string Preview(Player player)
    {
        // During the game's hard-death cooldown, the preview shows the time left instead. Example:
        // cooldown 600 s and 130 s since death leaves 470 s, shown as 7:50.
        if (player.m_timeSinceDeath <= player.m_hardDeathCooldown)
        {
            TimeSpan left = TimeSpan.FromSeconds(Mathf.Max(0f, player.m_hardDeathCooldown - player.m_timeSinceDeath));
            return Lang.F("DeathReport.NoLoss", "<b>If you died now</b>, no skill would lose a level: a recent death spares them for another {0}:{1:00}", (int)left.TotalMinutes, left.Seconds);
        }
        // This is the share each skill loses. Example: a factor of 0.05 takes level 30.8 to 29.26,
        // shown as 29.3.
        float factor = player.GetSkills().m_DeathLowerFactor * Game.m_skillReductionRate;
        // Losses under 0.05 are dropped because they would print as 0 at one decimal. A listed
        // count of 0 makes Take return nothing.
        List<string> top = player.GetSkills().m_skillData.Values
            .Select(skill => (skill, After: DadsSkillsCompat.After(skill.m_level, skill.m_level * (1f - factor))))
            .Where(pair => pair.skill.m_level - pair.After >= 0.05f)
            .OrderByDescending(pair => pair.skill.m_level - pair.After)
            .Take(_listed.Value)
            .Select(pair => Loss(pair.skill.m_info.m_skill, pair.skill.m_level, pair.After))
            .ToList();
        string heading = Lang.F("DeathReport.IfYouDied", "<b>If you died now</b>, each skill would lose {0}% of its level", Mathf.RoundToInt(factor * 100f));
        // With nothing to list, only the heading is shown, with no colon.
        return _listed.Value == 0 ? heading
            : heading + ":\n" + (top.Count > 0 ? string.Join("\n", top) : Lang.T("DeathReport.NoneHigh", "No skill is high enough to lose a level"));
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class DeathPatch
    {
        /// <summary>
        /// The snapshot is taken before OnDeath runs, so the postfix can compare it with the levels
        /// after whatever OnDeath changed. The _report null test keeps the patch idle if Bind has
        /// not run.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || _report == null || !_report.Value || !ServerRules.Allows("DeathReport"))
            {
                return;
            }
            _before = __instance.GetSkills().m_skillData.ToDictionary(pair => pair.Key, pair => pair.Value.m_level);
        }

        private static void Postfix(Player __instance)
        {
            // Without a snapshot (report off, or another player) there is nothing to compare, so
            // no report is built.
            if (__instance != Player.m_localPlayer || _before == null)
            {
                return;
            }
            HitData hit = __instance.m_lastHit;
            Character attacker = hit?.GetAttacker();
            string killedBy = attacker != null ? Localization.instance.Localize(attacker.m_name) : null;
            string cause = hit == null || hit.m_hitType == HitData.HitType.Undefined ? Lang.T("DeathReport.Unknown", "Unknown")
                : SettingsPage.Pretty(hit.m_hitType.ToString());
            Vector3 place = __instance.transform.position;
            Heightmap.Biome biome = Heightmap.FindBiome(place);
            List<string> lost = __instance.GetSkills().m_skillData
                .Select(pair =>
                {
                    float before;
                    // A skill missing from the snapshot uses its current level as the level
                    // before, so it shows no loss.
                    return (type: pair.Key, before: _before.TryGetValue(pair.Key, out before) ? before : pair.Value.m_level,
                        after: pair.Value.m_level);
                })
                .Where(pair => pair.before - pair.after >= 0.05f)
                .OrderByDescending(pair => pair.before - pair.after)
                .Take(_listed.Value)
                .Select(pair => Loss(pair.type, pair.before, pair.after))
                .ToList();
            List<string> lines = new List<string>
            {
                Lang.F("DeathReport.LastDeath", "<b>Last death</b>  {0}", DateTime.Now.ToString("HH:mm"))
            };
            // With no attacker, only the hit type is given as the cause.
            lines.Add(killedBy != null ? Lang.F("DeathReport.KilledBy", "Killed by {0} ({1})", killedBy, cause) : Lang.F("DeathReport.Cause", "Cause: {0}", cause));
            if (hit != null)
            {
                lines.Add(Lang.F("DeathReport.LastHit", "Last hit: {0} damage", hit.GetTotalDamage().ToString("0", CultureInfo.InvariantCulture)));
            }
            lines.Add(Lang.F("DeathReport.Where", "Where: {0}, {1}, {2}", SettingsPage.Pretty(biome.ToString()), Mathf.RoundToInt(place.x), Mathf.RoundToInt(place.z)));
            // At 0 listed, the skills section is left out entirely, not shown as "No skills lost".
            if (_listed.Value > 0)
            {
                lines.Add(lost.Count > 0 ? Lang.T("DeathReport.SkillsLost", "Skills lost:") + "\n" + string.Join("\n", lost) : Lang.T("DeathReport.NoSkillsLost", "No skills lost"));
            }
            _pending = string.Join("\n", lines);
            // Clearing the snapshot stops a later death from being compared against stale levels.
            _before = null;
        }
    }

    private static string Loss(Skills.SkillType type, float before, float after)
    {
        string levels = (before - after).ToString("0.#", CultureInfo.InvariantCulture);
        // The word is chosen from the printed text, not the raw float: both 0.96 and 1.04 print as
        // "1" and take "level".
        string word = levels == "1" ? Lang.T("DeathReport.Level", "level") : Lang.T("DeathReport.Levels", "levels");
        if (!_levels.Value)
        {
            return Lang.F("DeathReport.LossOnly", "{0}: {1} {2} lost", SkillName(type), levels, word);
        }
        return Lang.F("DeathReport.LossRange", "{0}: level {1} to {2} ({3} {4} lost)",
            SkillName(type), before.ToString("0.#", CultureInfo.InvariantCulture), after.ToString("0.#", CultureInfo.InvariantCulture),
            levels, word);
    }

    /// <summary>
    /// The game's localization token is built from the enum name; for example, Run becomes
    /// $skill_run.
    /// </summary>
    private static string SkillName(Skills.SkillType type) => Localization.instance.Localize("$skill_" + type.ToString().ToLowerInvariant());
}
