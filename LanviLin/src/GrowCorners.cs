using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SeneaLUI.Core;
using SeneaLUI.Hud;
using UnityEngine;
using Elem = SeneaLUI.Core.Prefs.Elem;

namespace LanviLin
{
    /// Adds four corner choices to the HUD editor's grow option. A chosen corner is kept in the config with the width the
    /// element had, and the grow point of that element is moved to the matching side of its frame. The patches are in
    /// place only while the unlock holds and the server rules allow editor additions; they are taken off again when the
    /// server turns out to run SeneaL UI or the connection changes.
    internal sealed class GrowCorners : IGrowCorners
    {
        private const string PatchId = "cybedex.valheim.lanvilin.grow";
        private const string GuardId = "cybedex.valheim.lanvilin.grow.guard";
        private static readonly int PolicyRpc = "SeneaLUI_Policy".GetStableHashCode();

        private const int UpLeft = 6;
        private const int UpRight = 7;
        private const int DownLeft = 8;
        private const int DownRight = 9;

        private static GrowCorners _current;

        private readonly ManualLogSource _log;
        private readonly PolicyUnlock _unlock;
        private readonly ConfigEntry<string> _store;
        private readonly Harmony _patches = new Harmony(PatchId);
        private readonly Harmony _guard = new Harmony(GuardId);
        private Dictionary<string, int> _corners = new Dictionary<string, int>(StringComparer.Ordinal);
        private Dictionary<string, float> _widths = new Dictionary<string, float>(StringComparer.Ordinal);
        private bool _eligible;
        private bool _applied;
        private bool _guardApplied;
        private bool _broken;

        private GrowCorners(ConfigFile cfg, ManualLogSource log, PolicyUnlock unlock)
        {
            _log = log;
            _unlock = unlock;
            _store = cfg.Bind("HUD Editor", "Grow Corners", "",
                new ConfigDescription("Elements set in the HUD editor to grow toward a corner, kept by the mod.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
            Load();
            _store.SettingChanged += (_, _) => Load();
            unlock.Granted += _ => { _eligible = true; Tick(); };
        }

        public static IGrowCorners Create(ConfigFile cfg, ManualLogSource log, PolicyUnlock unlock)
        {
            if (typeof(Elem).GetMethod(nameof(Elem.GrowPoint)) == null) throw new MissingMethodException("Prefs.Elem.GrowPoint");
            return _current = new GrowCorners(cfg, log, unlock);
        }

        /// "key=corner" pairs split by ";". Each pair may carry "@width", the element's width over the screen height
        /// at the time the corner was chosen.
        private void Load()
        {
            _corners = new Dictionary<string, int>(StringComparer.Ordinal);
            _widths = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (string chunk in (_store.Value ?? "").Split(';'))
            {
                int eq = chunk.LastIndexOf('=');
                if (eq <= 0) continue;
                string[] parts = chunk.Substring(eq + 1).Split('@');
                if (!int.TryParse(parts[0], out int corner) || corner < UpLeft || corner > DownRight) continue;
                string key = chunk.Substring(0, eq);
                _corners[key] = corner;
                if (parts.Length > 1
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float width) && width > 0)
                    _widths[key] = width;
            }
        }

        private void Save() => _store.Value = string.Join(";", _corners.Select(pair =>
            _widths.TryGetValue(pair.Key, out float width)
                ? $"{pair.Key}={pair.Value}@{width.ToString("0.#######", CultureInfo.InvariantCulture)}"
                : $"{pair.Key}={pair.Value}"));

        /// Puts the patches on or takes them off to match the unlock and the server rules.
        public void Tick()
        {
            if (_guardApplied && !_applied) { _guard.UnpatchAll(_guard.Id); _guardApplied = false; }
            if (_unlock != null && _unlock.OwnWorld) _eligible = true;
            else if (_unlock == null || !_unlock.IsUnlocked) _eligible = false;

            bool want = _eligible && !_broken && ServerRules.Allows("EditorAdditions");
            if (want && !_applied) Apply();
            else if (!want && _applied) Remove("the unlock ended");
        }

        public void Shutdown()
        {
            _patches.UnpatchAll(_patches.Id);
            _guard.UnpatchAll(_guard.Id);
            _applied = false;
            _guardApplied = false;
        }

        private void Apply()
        {
            try
            {
                if (!_guardApplied)
                {
                    _guard.Patch(AccessTools.Method(typeof(ZRpc), "HandlePackage"), prefix: Guard(nameof(BeforePackage)));
                    _guard.Patch(AccessTools.Method(typeof(ZNet), "StopAll"), prefix: Guard(nameof(BeforeConnectionChange)));
                    _guard.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"), prefix: Guard(nameof(BeforeConnectionChange)));
                    _guardApplied = true;
                }
                _patches.Patch(AccessTools.Method(typeof(Elem), nameof(Elem.GrowPoint)),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GrowCorners), nameof(AfterGrowPoint))));
                _patches.Patch(AccessTools.Method(typeof(EditTarget), nameof(EditTarget.Options)),
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(GrowCorners), nameof(AfterOptions))));
                _applied = true;
                _log.LogInfo("Elements can grow toward a corner and the crosshair holds still on this server.");
            }
            catch (Exception e)
            {
                _broken = true;
                _patches.UnpatchAll(_patches.Id);
                _applied = false;
                _log.LogWarning("Could not add the corner grow choices (" + e.GetBaseException().Message
                    + "); SeneaL UI's own grow choices stay until the game restarts.");
            }
        }
        /// The guard prefixes run ahead of other patches on the same methods.
        private static HarmonyMethod Guard(string name) => new HarmonyMethod(AccessTools.Method(typeof(GrowCorners), name)) { priority = Priority.First };

        private void Remove(string why)
        {
            _patches.UnpatchAll(_patches.Id);
            _applied = false;
            _log.LogInfo("SeneaL UI's own grow choices are back (" + why + ").");
        }

        private static void BeforePackage(ZPackage package)
        {
            GrowCorners self = _current;
            if (self == null || !self._applied) return;
            int start = package.GetPos();
            if (package.Size() - start < 4) return;
            int id = package.ReadInt();
            package.SetPos(start);
            if (id != PolicyRpc) return;
            self._eligible = false;
            self.Remove("the server runs SeneaL UI");
        }

        private static void BeforeConnectionChange()
        {
            GrowCorners self = _current;
            if (self == null) return;
            self._eligible = false;
            if (self._applied) self.Remove("the connection changed");
        }

        private int Corner(Elem elem)
        {
            if (elem == null || elem.Grow == null || !_corners.TryGetValue(elem.Key, out int corner)) return -1;
            // The kept corner counts only while the element still has the grow value choosing that corner set.
            if (elem.Grow.Value != (corner <= UpRight ? 4 : 5)) return -1;
            return corner;
        }

        /// Keeps the crosshair at its live position, and for an element set to a corner moves the grow point to that
        /// corner's side of the frame, inset by half the kept width.
        private static void AfterGrowPoint(Elem __instance, Rect f, ref Vector2 __result)
        {
            GrowCorners self = _current;
            if (self == null) return;
            if (__instance == Prefs.Crosshair && __instance.LiveRef != null) { __result = __instance.LiveRef(); return; }
            float halfWidth = self._widths.TryGetValue(__instance.Key, out float width) ? width * Screen.height / 2f : 0f;
            switch (self.Corner(__instance))
            {
                case UpLeft: __result = new Vector2(f.xMax - halfWidth, f.yMin); break;
                case UpRight: __result = new Vector2(f.xMin + halfWidth, f.yMin); break;
                case DownLeft: __result = new Vector2(f.xMax - halfWidth, f.yMax); break;
                case DownRight: __result = new Vector2(f.xMin + halfWidth, f.yMax); break;
            }
        }

        /// Keeps the chosen corner and the element's width over the screen height, and for a free element moves its
        /// position to the frame's center column and the top or bottom edge of the corner's side.
        private void Choose(Elem elem, Rect frame, int corner)
        {
            _corners[elem.Key] = corner;
            elem.Grow.Value = corner <= UpRight ? 4 : 5;
            if (frame.width <= 0 || Screen.height <= 0) { _widths.Remove(elem.Key); return; }
            _widths[elem.Key] = frame.width / Screen.height;
            if (elem.Glued || elem.PosX == null || elem.PosY == null || elem.PosX.Value < 0 || elem.PosY.Value < 0) return;
            elem.PosX.Value = Mathf.Clamp01(frame.center.x / Screen.width);
            elem.PosY.Value = Mathf.Clamp01((corner <= UpRight ? frame.yMin : frame.yMax) / Screen.height);
        }

        /// Replaces the editor's six-choice grow option with one that also offers the four corners. Picking a corner
        /// keeps it through Choose; picking any other choice forgets the corner and sets the grow value as before.
        private static void AfterOptions(EditTarget __instance, List<EditOption> __result)
        {
            GrowCorners self = _current;
            Elem elem = __instance.E;
            Func<Rect> frame = __instance.Frame;
            if (self == null || elem == null || elem.Grow == null || __result == null) return;
            string anchor = Loc.HudGrowAnchor;
            int at = __result.FindIndex(option => option.Kind == EditKind.Choice
                && option.Names != null && option.Names() is string[] names && names.Length == 6 && names[0] == anchor);
            if (at < 0) return;
            EditOption original = __result[at];
            __result[at] = new EditOption
            {
                Tab = original.Tab,
                Kind = EditKind.Combo,
                Label = original.Label,
                Enabled = original.Enabled,
                Names = () => new[]
                {
                    Loc.HudGrowAnchor,
                    Loc.HudGrowCenter,
                    Loc.HudGrowRight,
                    Loc.HudGrowLeft,
                    Loc.HudGrowUp,
                    Loc.HudGrowDown,
                    Lang.T("GrowCorners.UpLeft", "Grows up and left"),
                    Lang.T("GrowCorners.UpRight", "Grows up and right"),
                    Lang.T("GrowCorners.DownLeft", "Grows down and left"),
                    Lang.T("GrowCorners.DownRight", "Grows down and right"),
                },
                GetI = () =>
                {
                    int corner = self.Corner(elem);
                    return corner >= 0 ? corner : elem.Grow.Value;
                },
                SetI = i =>
                {
                    if (i >= UpLeft && i <= DownRight) self.Choose(elem, frame(), i);
                    else { self._corners.Remove(elem.Key); self._widths.Remove(elem.Key); elem.Grow.Value = i; }
                    self.Save();
                },
            };
        }
    }

    internal interface IGrowCorners
    {
        void Tick();
        void Shutdown();
    }
}
