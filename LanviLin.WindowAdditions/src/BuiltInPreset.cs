/*
 * Loads a bundled interface preset, made of a profile text parsed into layout values and a
 * key=value list of element looks, and offers it through repeated Tick calls. Tick first runs the
 * one-time first-world check. That check waits until the HUD has stayed built for a short settle
 * time, records in a hidden config entry that it has run, and applies the preset only to an
 * untouched layout. Tick then clones a row into the HUD editor's open profile menu so the preset
 * can also be applied by clicking. Both paths share Apply, and a null menu marks the first-world
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SeneaLUI.Core;
using SeneaLUI.Hud;
using SeneaLUI.Theme;
namespace LanviLin {
    // SeneaL UI Unlocker's own interface preset. It is offered in the HUD editor's Interfaces menu and given once
    // to a layout that is still untouched. It holds the preset's layout values and element looks, plus grow
    // corners, which are set through their own config entry.
    internal sealed class BuiltInPreset : IBuiltInPreset {
        public const string Name = "SeneaL UI Unlocker";
        const string GrowCornersKey = "GrowCorners";
        /// <summary>
        /// Seconds of unscaled time that every FirstLayout condition must hold without a break
        /// before the check runs.
        /// </summary>
        const float SettleSeconds = 3f;

        readonly ConfigEntry<bool> _applyFirst;
        readonly ConfigFile _cfg;
        readonly string _growCorners;
        readonly ConfigEntry<bool> _checked;
        readonly ManualLogSource _log;
        readonly Dictionary<string, string> _values;
        readonly Dictionary<string, string> _looks;
        /// <summary>
        /// The cloned menu row. While it is alive, Tick inserts nothing more. Unity's null check
        /// reports a destroyed row as null, so a rebuilt menu gets a fresh row.
        /// </summary>
        GameObject _row;
        /// <summary>
        /// Negative means the settle timer has not started. Any failed condition resets it, so the
        /// wait starts over.
        /// </summary>
        float _hudSince = -1f;

        BuiltInPreset(ConfigFile cfg, ManualLogSource log, Dictionary<string, string> values, Dictionary<string, string> looks) {
            _cfg = cfg;
            _log = log;
            _values = values;
            // Grow corners are taken out of the looks here, so SetLooks never receives that key;
            // Apply writes it to its config entry instead.
            _growCorners = looks.TryGetValue(GrowCornersKey, out var grow) ? grow : null;
            looks.Remove(GrowCornersKey);
            _looks = looks;
            _applyFirst = cfg.Bind("Interface", "Use SeneaL UI Unlocker Layout At First", true,
                "On the first world after installing, give the SeneaL UI Unlocker interface preset to a layout that is still "
                + "SeneaL UI's default or one of its built-in presets. A layout you changed or saved is never touched. The preset is "
                + "also in the HUD editor's Interfaces menu.");
            _checked = cfg.Bind("Interface", "First Layout Checked", false, new ConfigDescription(
                "Whether the first-world layout check has run, kept by the mod.", null, new ConfigurationManagerAttributes { Browsable = false }));
        }

        public static IBuiltInPreset Create(ConfigFile cfg, ManualLogSource log) {
            // A missing or unparsable preset resource makes Create throw, while a missing looks
            // resource only leaves the looks empty.
            using var stream = typeof(BuiltInPreset).Assembly.GetManifestResourceStream("LanviLin.Preset.slui");
            var text = stream == null ? null : new StreamReader(stream).ReadToEnd();
            if (text == null || !Profiles.Parse(text, out _, out var values))
                throw new InvalidDataException("The bundled interface preset could not be read.");
            using var looksStream = typeof(BuiltInPreset).Assembly.GetManifestResourceStream("LanviLin.PresetLooks.txt");
            var looks = new Dictionary<string, string>();
            foreach (var line in (looksStream == null ? "" : new StreamReader(looksStream).ReadToEnd()).Split('\n')) {
                var cut = line.IndexOf('=');
                // A cut above zero skips lines without '=' and lines with an empty key. A later
                // duplicate key overwrites an earlier one. Trim also removes a Windows '\r', so
                // "Bar = Dark\r" gives key "Bar" and value "Dark".
                if (cut > 0) looks[line.Substring(0, cut).Trim()] = line.Substring(cut + 1).Trim();
            }
            return new BuiltInPreset(cfg, log, values, looks);
        }

        public void Tick() {
            FirstLayout();
            var editor = HudEditor._i;
            var profiles = editor == null || !editor._built ? null : editor._profiles;
            // The property pattern fails for both a null menu and a closed one.
            if (profiles is not { Open: true } || _row != null) return;
            Insert(profiles);
        }

        // Values first, then looks, then the one look that is a config entry, then the adoptions.
        void Apply(ProfileMenu menu) {
            menu?.Remember();
            Profiles.Apply(_values, true);
            ElementLook.SetLooks(_looks);
            if (_growCorners != null && _cfg.TryGetEntry<string>("HUD Editor", "Grow Corners", out var grow)) grow.Value = _growCorners;
            CraftingPlacement.Current?.Forget();
            LayoutArea.Adopt();
            // From the menu, Done finishes the choice; on the first-world path, the active profile
            // name is set directly.
            if (menu != null) menu.Done(Name, Loc.HudProfApplied);
            else Prefs.ActiveProfile.Value = Name;
        }

        // Runs once, after the HUD has been built for a few seconds. The layout counts as untouched when its
        // differences from the defaults are none or exactly those of one of the built-in presets; any other
        // layout is the player's own and is kept.
        void FirstLayout() {
            if (_checked.Value || Prefs.Cfg == null || Hud.instance == null || !HudRoot.Built) { _hudSince = -1f; return; }
            if (_hudSince < 0f) _hudSince = Time.unscaledTime;
            if (Time.unscaledTime - _hudSince < SettleSeconds) return;
            // The flag is set before the option is read. Turning the option off still uses up the
            // one check, and turning it on later will not rerun it.
            _checked.Value = true;
            if (!_applyFirst.Value) return;
            var now = Profiles.Changed(Profiles.Capture());
            // For example, if the current layout differs from the defaults in three keys, it
            // counts as untouched only if some built-in preset differs in exactly those three keys
            // with equal values.
            if (now.Count != 0 && !System.Linq.Enumerable.Any(Profiles.PresetIds, id => Same(now, Profiles.Changed(Profiles.Preset(id)))))
            { _log.LogInfo("Kept the player's own interface layout; the SeneaL UI Unlocker preset is in the Interfaces menu."); return; }
            Apply(null);
            _log.LogInfo("Gave the untouched interface layout the SeneaL UI Unlocker preset.");
        }

        static bool Same(Dictionary<string, string> a, Dictionary<string, string> b)
            => a.Count == b.Count && System.Linq.Enumerable.All(a, pair => b.TryGetValue(pair.Key, out var other) && other == pair.Value);

        // One preset row, copied from the first preset row and placed after the built-in presets; its hover
        // plate is drawn through Skin.Sliced, so it follows the current skin.
        void Insert(ProfileMenu menu) {
            var rows = menu._rows;
            int built = Profiles.PresetIds.Length;
            // rows[1] serves as the template and rows[built] as the last built-in preset row, so
            // at least built + 1 rows are needed.
            if (rows == null || rows.Count < built + 1 || rows[1] == null) return;
            var under = (RectTransform)rows[1].transform;
            var following = (RectTransform)rows[built].transform;
            float h = under.sizeDelta.y;
            _row = UnityEngine.Object.Instantiate(rows[1], under.parent, false);
            var row = (RectTransform)_row.transform;
            // Example: if the last preset row sits at y = -200 and h is 40, the new row goes to
            // -240. The rows after it move down by 40, and the content grows by 40 so the scroll
            // range still reaches the end.
            row.anchoredPosition = following.anchoredPosition - new Vector2(0f, h);
            row.SetSiblingIndex(following.GetSiblingIndex() + 1);
            for (int j = built + 1; j < rows.Count; j++) if (rows[j] != null) ((RectTransform)rows[j].transform).anchoredPosition -= new Vector2(0f, h);
            rows.Add(_row);
            var content = menu._scroll.Content;
            content.sizeDelta = new Vector2(content.sizeDelta.x, content.sizeDelta.y + h);
            // The active state is read only once, at insertion. The hover handlers and the label
            // colour keep that value even if another profile is chosen later.
            bool active = Prefs.ActiveProfile != null && Prefs.ActiveProfile.Value == Name;
            foreach (var label in _row.GetComponentsInChildren<TextMeshProUGUI>(true)) switch (label.gameObject.name) {
                case "t": label.text = Name; label.color = active ? Palette.Gold : Palette.Linen; break;
                case "d": label.text = Lang.T("BuiltInPreset.Description", "SeneaL UI's layout with this mod's cards and windows placed"); break;
                case "by": label.text = string.Format(Loc.HudProfBy, "Cybedex"); break;
            }
            var hi = row.Find("bg");
            Image highlight = hi != null ? hi.GetComponent<Image>() : null;
            // An active row keeps its plate shown; otherwise the plate appears only on hover.
            if (highlight != null) { highlight.sprite = Skin.Sliced(34, active ? Styles.RowOn : Styles.RowHover); highlight.enabled = active; }
            var ih = _row.GetComponent<UIInputHandler>();
            ih.m_onPointerEnter = _ => { if (highlight != null && !active) highlight.enabled = true; };
            ih.m_onPointerExit = _ => { if (highlight != null && !active) highlight.enabled = false; };
            // Clicks do nothing unless the plugin reports itself active.
            ih.m_onLeftClick = _ => { if (SeneaLUI.Plugin.Active) { Click.Play(); Apply(menu); } };
        }
    }
}
