/*
 * Builds two HUD cards anchored top right and refreshes them at most once a second from the
 * caller's clock. Tick decides each card's visibility from its config switch, a server rule, and
 * whether a living local player and a HUD exist. It then hands Show either fresh text or null. The
 * forecast text comes from re-running the environment manager's weighted weather pick, with
 * Unity's global random seeded per weather period and its state saved and restored around the
 * replay. The status text reads base areas, crafting stations, wards, shelter and comfort at the
 * player's position.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Cards that stand alone, outside the HUD theme's status stack: a weather forecast, marked as
    /// a cheat, and a base status card naming what applies where you stand.
    /// </summary>
    internal sealed class StatusCards
    {
        /// <summary>
        /// Offset 560 units down from the top-right anchor. The element's lambda yields fixed
        /// sample lines, not live weather; live text reaches the card only through Show in Tick.
        /// </summary>
        private readonly ThemedCard _forecastCard = new ThemedCard(
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, -560f), 27, 14f)
            .Element("Forecast", "Weather Forecast", () =>
                Lang.F("StatusCards.WeatherNow", "Weather now: {0}", Lang.T("StatusCards.SampleClear", "Clear")) + "\n" +
                Lang.F("StatusCards.WeatherIn", "{0} in {1}", Lang.T("StatusCards.SampleRain", "Rain"), Lang.F("TameInfo.MinutesSeconds", "{0}m {1}s", 4, 10)) + "\n" +
                Lang.F("StatusCards.WeatherIn", "{0} in {1}", Lang.T("StatusCards.SampleClear", "Clear"), Lang.F("TameInfo.MinutesSeconds", "{0}m {1}s", 9, 30)),
                ElementMode.Hud);
        /// <summary>
        /// Same anchor as the forecast card, 100 units lower. Its lambda also returns fixed sample
        /// lines, separate from the text Status builds.
        /// </summary>
        private readonly ThemedCard _statusCard = new ThemedCard(
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, -660f), 27, 14f)
            .Element("BaseStatus", "Base Status", () =>
                Lang.T("StatusCards.SafeFromSpawns", "Safe from monster spawns") + "\n" +
                Lang.F("StatusCards.InBuildingRange", "In building range ({0})", Lang.T("StatusCards.SampleWorkbench", "Workbench")) + "\n" +
                Lang.F("StatusCards.ComfortLevel", "Comfort level {0}", 7), ElementMode.Hud);
        private readonly ConfigEntry<bool> _forecast, _status;
        private readonly ConfigEntry<int> _changes;
        /// <summary>
        /// Time at or after which the next refresh may run. It starts at 0, so the first Tick
        /// refreshes.
        /// </summary>
        private float _next;

        public StatusCards(ConfigFile cfg)
        {
            _forecast = cfg.Bind("Cheats: Information", "Weather Forecast (Cheat)", false, "A card with the weather where you stand and the next changes, each with the time until it comes. A cheat: the game never shows coming weather.");
            // Limited to 1 to 6. Forecast lists this many changes after the current-weather line.
            _changes = cfg.Bind("Cheats: Information", "Forecast Changes", 3, new ConfigDescription("How many coming weather changes the Weather Forecast lists.", new AcceptableValueRange<int>(1, 6)));
            _status = cfg.Bind("Status Cards", "Base Status", false, "A card naming what applies where you stand: monster-free base area, building range, wards, shelter and comfort. Off by default: it is one more card on the screen.");
        }

        /// <summary>Refreshes both cards once a second; a card given no text is hidden.</summary>
        public void Tick(float now)
        {
            Player player = Player.m_localPlayer;
            // Computed before the throttle but only used when a refresh runs. When it is false,
            // both cards get null and hide.
            bool runs = player != null && !player.IsDead() && Hud.instance != null;
            if (now < _next)
            {
                return;
            }
            // Rescheduling from now rather than from _next means a late tick causes no catch-up
            // refreshes.
            _next = now + 1f;

            // The switch and the server rule are checked on every refresh, so turning either off
            // hides the card within a second.
            _forecastCard.Show(runs && _forecast.Value && ServerRules.Allows("WeatherForecast") ? Forecast(_changes.Value) : null);
            _statusCard.Show(runs && _status.Value && ServerRules.Allows("BaseStatus") ? Status(player) : null);
        }

        /// <summary>
        /// Replays the weather pick for the current and coming environment periods: Unity's global
        /// random is seeded with each period before the weighted pick, and restored afterwards.
        /// </summary>
        private static string Forecast(int changes)
        {
            EnvMan env = EnvMan.instance;
            // A non-positive duration would make the period division below divide by zero or go
            // negative, so no forecast is given.
            if (env == null || ZNet.instance == null || env.m_environmentDuration <= 0L)
            {
                return null;
            }
            // While an override is set, the period-based replay does not describe the weather, so
            // only the current environment is named.
            if (!string.IsNullOrEmpty(env.GetEnvironmentOverride()))
            {
                return Lang.F("StatusCards.WeatherNowEvent", "Weather now: {0} (event)", Pretty(env.GetCurrentEnvironment()?.m_name));
            }
            double time = ZNet.instance.GetTimeSeconds();
            // Index of the current weather period. For example, time 1000 s with a 300 s duration
            // gives period 3.
            long period = (long)time / env.m_environmentDuration;
            Heightmap.Biome biome = env.GetBiome();
            List<EnvEntry> candidates = env.GetAvailableEnvironments(biome)?.ToList();
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            // The Ashlands and deep-north tests use the camera position, falling back to the world
            // origin when there is no camera.
            Vector3 position = Utils.GetMainCamera() == null ? Vector3.zero : Utils.GetMainCamera().transform.position;
            bool ashlands = WorldGenerator.IsAshlands(position.x, position.z);
            bool deepnorth = WorldGenerator.IsDeepnorth(position.x, position.z);

            // Saved so that the seeding below leaves the global random sequence as other code left
            // it, even if an exception is thrown.
            Random.State saved = Random.state;
            List<string> shown = new List<string>();
            try
            {
                string last = null;
                // Stops after 40 periods, or once the current line plus `changes` change lines are
                // collected; with changes 3 that is at most four lines.
                for (long p = 0; p < 40 && shown.Count <= changes; p++)
                {
                    // The seed depends only on the period index, so the same period always yields
                    // the same weighted pick.
                    Random.InitState((int)(period + p));
                    EnvSetup setup = env.SelectWeightedEnvironment(candidates);
                    // A matching override candidate replaces the weighted pick. If several match,
                    // the last one in the list wins.
                    foreach (EnvEntry candidate in candidates)
                    {
                        if ((candidate.m_ashlandsOverride && ashlands) || (candidate.m_deepnorthOverride && deepnorth))
                        {
                            setup = candidate.m_env;
                        }
                    }
                    string name = Pretty(setup?.m_name);
                    // Consecutive periods with the same weather are merged, so each line marks a
                    // change and its time is when that weather begins.
                    if (name == last)
                    {
                        continue;
                    }
                    last = name;
                    // Time until period p starts. With period 3, duration 300 and time 1000, p = 1
                    // gives 4 × 300 − 1000 = 200 s, shown as 3m 20s.
                    shown.Add(p == 0
                        ? Lang.F("StatusCards.WeatherNow", "Weather now: {0}", name)
                        : Lang.F("StatusCards.WeatherIn", "{0} in {1}", name, TameInfo.Time((period + p) * env.m_environmentDuration - time)));
                }
            }
            finally
            {
                Random.state = saved;
            }

            return string.Join("\n", shown);
        }

        /// <summary>A readable environment name, or "?" when there is none.</summary>
        private static string Pretty(string name)
        {
            // Underscores become spaces before SettingsPage.Pretty formats the name.
            return string.IsNullOrEmpty(name) ? "?" : SettingsPage.Pretty(name.Replace('_', ' '));
        }

        private static string Status(Player player)
        {
            Vector3 at = player.transform.position;
            List<string> lines = new List<string>();
            // A null result from the area lookup means no player-base area covers this point.
            lines.Add(EffectArea.IsPointInsideArea(at, EffectArea.Type.PlayerBase, 0f) != null
                ? Lang.T("StatusCards.SafeFromSpawns", "Safe from monster spawns")
                : Lang.T("StatusCards.MonstersMaySpawn", "Monsters may spawn here"));

            // Only the first station found is named: one whose horizontal distance lies inside its
            // own positive build range. Height is ignored.
            CraftingStation station = CraftingStation.m_allStations.FirstOrDefault(s => s != null && s.GetStationBuildRange() > 0f && Utils.DistanceXZ(s.transform.position, at) < s.GetStationBuildRange());
            lines.Add(station != null
                ? Lang.F("StatusCards.InBuildingRange", "In building range ({0})", Localization.instance.Localize(station.m_name))
                : Lang.T("StatusCards.NoStation", "No crafting station in range"));

            // Only an enabled ward that contains the point counts. With none, no ward line is
            // added.
            PrivateArea ward = PrivateArea.m_allAreas.FirstOrDefault(w => w != null && w.IsEnabled() && w.IsInside(at, 0f));
            if (ward != null)
            {
                lines.Add(ward.HaveLocalAccess() ? Lang.T("StatusCards.WardAdmits", "Inside a ward that admits you") : Lang.T("StatusCards.WardOther", "Inside someone else's ward"));
            }
            if (player.InShelter())
            {
                lines.Add(Lang.T("StatusCards.Sheltered", "Sheltered"));
            }
            // The comfort line is always added and always comes last.
            lines.Add(Lang.F("StatusCards.ComfortLevel", "Comfort level {0}", SE_Rested.CalculateComfortLevel(player)));
            return string.Join("\n", lines);
        }
    }
}
