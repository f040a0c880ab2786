/*
 * Adds creature status to hover text, plus a hotkey that commands tames in range. Bind must run
 * before Tick, which reads the key and range settings without a null check; the hover patches
 * guard against unbound settings instead. Lines reads feeding, taming, growth and breeding values
 * from the creature's network object against server time. It formats durations through Time, which
 * StatusCards also uses for its forecast. HoverPatch splices those lines into a Tameable's hover
 * text, and YoungHoverPatch builds hover text for tamed creatures that have growth data but no
 * Tameable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// A tame's status where hovering shows it: how long it stays fed, how far along its taming
    /// is, how long a young one has until it grows up, and its love points and pregnancy. A key
    /// calls every tame nearby to follow, or tells them all to stay.
    /// </summary>
    internal static class TameInfo
    {
        /// <summary>
        /// Buffer reused for the range query and cleared before each use.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        private static ConfigEntry<bool> _on;
        private static ConfigEntry<KeyboardShortcut> _commandKey;
        private static ConfigEntry<float> _commandRange;

        public static void Bind(ConfigFile cfg)
        {
            _on = cfg.Bind("Tames", "Tame Details", true, "Hovering a tame or a creature being tamed shows how long it stays fed, the taming time left, the time until a young one grows up, and its love points and pregnancy.");
            _commandKey = cfg.Bind("Tames", "Tame Command Key", new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt), "Calls every tame within Tame Command Range to follow you, or tells them all to stay when they all follow you already.");
            _commandRange = cfg.Bind("Tames", "Tame Command Range", 15f, new ConfigDescription("How far from you, in meters, Tame Command Key reaches.", new AcceptableValueRange<float>(3f, 40f)));
        }

        /// <summary>On the command key: tames not yet following start to follow; when all follow already, all stay.</summary>
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Cheap checks run first. The key is ignored while typing, and nothing happens unless
            // the server rule allows the command.
            if (player == null || player.IsDead() || InventoryFeatures.Typing() || !KeyInput.Pressed(_commandKey.Value) || !ServerRules.Allows("TameCommand"))
            {
                return;
            }
            Near.Clear();
            Character.GetCharactersInRange(player.transform.position, _commandRange.Value, Near);
            // Only commandable, tamed creatures with a valid network object are counted.
            List<Tameable> tames = Near
                .Select(c => c.GetComponent<Tameable>())
                .Where(t => t != null && t.m_commandable && t.m_character != null && t.m_character.IsTamed() && t.m_nview != null && t.m_nview.IsValid())
                .ToList();
            if (tames.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Lang.T("TameInfo.NoTameNearbyTakesCommands", "No tame nearby takes commands"), 0, null, false);
                return;
            }
            // A tame counts as following when the follow value in its network data equals this
            // player's name.
            bool Follows(Tameable t) => t.m_nview.GetZDO().GetString(ZDOVars.s_follow, "") == player.GetPlayerName();
            // Target state: follow if any tame is not following yet, otherwise stay. With three
            // tames of which two follow, only the third is commanded, and the message reports
            // three.
            bool follow = tames.Any(t => !Follows(t));
            // Only tames whose state differs from the target are commanded: on follow, those not
            // yet following; on stay, all of them.
            foreach (Tameable tame in tames.Where(t => Follows(t) != follow))
            {
                tame.Command(player, false);
            }
            player.Message(MessageHud.MessageType.Center, follow
                ? Lang.N("TameInfo.Follow", tames.Count, "{0} tame follows you", "{0} tames follow you")
                : Lang.N("TameInfo.Stay", tames.Count, "{0} tame stays", "{0} tames stay"), 0, null, false);
            if (DebugLog.On)
            {
                DebugLog.Write("tames", $"{(follow ? "follow" : "stay")} for {tames.Count} tames");
            }
        }

        /// <summary>Seconds as 3h 20m, 2m 45s or 45s; every seconds counter here uses it.</summary>
        internal static string Time(double seconds)
        {
            // Negative inputs, such as an overdue growth or pregnancy, show as 0s.
            seconds = Math.Max(0d, seconds);

            TimeSpan span = TimeSpan.FromSeconds(seconds);
            // Hours are a total and do not wrap at a day: 100000 s gives 27h 46m, 165 s gives 2m
            // 45s, and 45 s gives 45s.
            return span.TotalHours >= 1 ? Lang.F("TameInfo.HoursMinutes", "{0}h {1}m", (int)span.TotalHours, span.Minutes)
                : span.TotalMinutes >= 1 ? Lang.F("TameInfo.MinutesSeconds", "{0}m {1}s", span.Minutes, span.Seconds)
                : Lang.F("TameInfo.Seconds", "{0}s", span.Seconds);
        }

        /// <summary>A creature's status lines, empty while its network data is not there.</summary>
        internal static List<string> Lines(Tameable tame)
        {
            List<string> lines = new List<string>();
            // Without a valid network object there is nothing to read. The empty list then makes
            // HoverPatch leave the text unchanged.
            ZDO zdo = tame.m_nview == null || !tame.m_nview.IsValid() ? null : tame.m_nview.GetZDO();
            if (zdo == null || ZNet.instance == null)
            {
                return lines;
            }
            DateTime now = ZNet.instance.GetTime();

            long fed = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            // The feeding time is stored as DateTime ticks, and 0 means never fed, which shows as
            // Hungry. Otherwise the result is the fed duration minus the time since feeding: a 600
            // s duration fed 200 s ago leaves 400 s.
            double fedLeft = fed == 0 ? 0 : tame.m_fedDuration - (now - new DateTime(fed)).TotalSeconds;
            lines.Add(fedLeft > 0 ? Lang.F("TameInfo.FedFor", "Fed for {0}", Time(fedLeft)) : Lang.T("TameInfo.Hungry", "Hungry"));

            if (!tame.IsTamed())
            {
                // A missing value defaults to the full taming time, so a creature not yet worked
                // on shows its whole taming time.
                float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime);
                // The fed state picks the wording. The early return keeps growth and breeding
                // lines for tamed creatures only.
                lines.Add(fedLeft > 0
                    ? Lang.F("TameInfo.TamedIn", "Tamed in {0} while fed and calm", Time(left))
                    : Lang.F("TameInfo.TamingPaused", "Taming paused, {0} left once fed", Time(left)));
                return lines;
            }
            Growup growup = tame.GetComponent<Growup>();
            if (growup != null)
            {
                BaseAI baby = tame.GetComponent<BaseAI>();
                if (baby != null)
                {
                    // Age since spawn, counted against the full grow time. Once grown past it,
                    // Time clamps the result to 0s.
                    lines.Add(Lang.F("TameInfo.GrowsUp", "Grows up in {0}", Time(growup.m_growTime - baby.GetTimeSinceSpawned().TotalSeconds)));
                }
            }
            Procreation breeding = tame.GetComponent<Procreation>();
            if (breeding != null)
            {
                long pregnant = zdo.GetLong(ZDOVars.s_pregnant, 0L);
                // A nonzero pregnancy tick stamp shows the time to birth; otherwise the line shows
                // current love points against the number required.
                lines.Add(pregnant != 0
                    ? Lang.F("TameInfo.OffspringIn", "Offspring in {0}", Time(breeding.m_pregnancyDuration - (now - new DateTime(pregnant)).TotalSeconds))
                    : Lang.F("TameInfo.Love", "Love {0}/{1}", zdo.GetInt(ZDOVars.s_lovePoints, 0), breeding.m_requiredLovePoints));
            }

            return lines;
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        internal static class HoverPatch
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                // Empty hover text is left alone, so nothing is added where the game shows no
                // hover.
                if (_on == null || !_on.Value || string.IsNullOrEmpty(__result) || !ServerRules.Allows("TameInfo"))
                {
                    return;
                }
                // Inserted after the first line of the hover text, before the button lines.
                List<string> lines = Lines(__instance);
                if (lines.Count == 0)
                {
                    return;
                }
                // The block goes between the first line and the lines after it, each of which
                // keeps its leading line break. Text with no line break gets the block at its end.
                int firstButton = __result.IndexOf('\n');
                string block = "\n<size=85%>" + string.Join("\n", lines) + "</size>";
                __result = firstButton < 0 ? __result + block : __result.Substring(0, firstButton) + block + __result.Substring(firstButton);
            }
        }


        /// <summary>
        /// A tamed creature without a Tameable of its own and with no hover text gets its name and
        /// the time until it grows up.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetHoverText")]
        internal static class YoungHoverPatch
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                // Runs only where the hover text is empty and the creature is tamed but has no
                // Tameable, so it never overlaps HoverPatch.
                if (_on == null || !_on.Value || !string.IsNullOrEmpty(__result) || !__instance.IsTamed() || __instance.GetComponent<Tameable>() != null || !ServerRules.Allows("TameInfo"))
                {
                    return;
                }
                Growup growup = __instance.GetComponent<Growup>();
                // BaseAI is looked up only when Growup exists, so a null baby covers both missing
                // components.
                BaseAI baby = growup == null ? null : __instance.GetComponent<BaseAI>();
                if (baby == null)
                {
                    return;
                }
                __result = Localization.instance.Localize(__instance.GetHoverName()) + "\n<size=85%>" + Lang.F("TameInfo.GrowsUp", "Grows up in {0}", Time(growup.m_growTime - baby.GetTimeSinceSpawned().TotalSeconds)) + "</size>";
            }
        }
    }
}
