/*
 * Adds a search box to the map overlay and dims each map pin whose name does not contain the typed
 * text. Tick builds the box when the map view changes or the box is gone, hides and clears it when
 * the server rule forbids searching, and mirrors the box's focus into the map's typing flag. The
 * box's change event stores the normalised term, which Fade reads just before canvases render to
 * set each pin's alpha, restoring the pins' own alpha once the term is empty again.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Map;
using SeneaLUI.Patches;
using UnityEngine;

namespace LanviLin
{
    // Filters the pins on the map by what they are called.
    internal sealed class MapSearch : IMapSearch
    {
        private const float Width = 260f;

        private MapView _view;
        private SearchBox _box;
        private string _term = "";

        private bool _filtered;   // Whether the last fade dimmed any pins, so it can put them back.
        private bool _typing;      // Whether typing here still holds the map's own keys off.

        private readonly ConfigEntry<float> _faded;

        /// <summary>
        /// The current trimmed, lower-cased term for other code; set together with _term on every
        /// change and reset.
        /// </summary>
        public static string Term { get; private set; } = "";

        private MapSearch(ConfigFile cfg)
        {
            _faded = cfg.Bind("Map", "Search Faded Pin Opacity", 0.12f,
                new ConfigDescription("How visible the pins that do not match the map search stay, from 0 (hidden) to 1 (unchanged).",
                    new AcceptableValueRange<float>(0f, 1f)));

            Canvas.willRenderCanvases += Fade;
        }

        public static IMapSearch Create(ConfigFile cfg) => new MapSearch(cfg);

        public void Tick()
        {
            MapView view = MapPatches.View;
            if (view == null || view._overlay == null) return;

            // A new view or a destroyed box means starting over, so the term is reset along with
            // it.
            if (view != _view || _box == null || _box.Root == null)
            {
                _view = view;
                Term = _term = "";
                _box = new SearchBox(view._overlay, "unlocker.mapsearch", Width, "search");
                _box.SetPlaceholder(Lang.T("MapSearch.Placeholder", "Search pins"));

                Ui.Place(_box.Root, 0f, 0f, 16f, 64f, Width, 32f);

                // Normalises the input, e.g. "  Copper " becomes "copper", so matching below
                // ignores case.
                _box.Changed += text => Term = _term = (text ?? "").Trim().ToLowerInvariant();
            }

            bool shown = ServerRules.Allows("MapSearch");
            if (_box.Root.gameObject.activeSelf != shown)
            {
                _box.Root.gameObject.SetActive(shown);
                // Clearing on hide empties the term, so the next Fade puts every pin's alpha back.
                if (!shown) { _box.Clear(); Term = _term = ""; }
            }
            if (!shown) return;

            _box.Tick(true);

            // Keeps the map's own hotkeys off while the search box has focus.
            if (_box.Focused != _typing)
            {
                _typing = _box.Focused;
                MapView.Typing = _typing;
            }
        }

        // Runs right before the canvases are drawn, so the dimming is the last word on the pins.
        private void Fade()
        {
            if (_view == null || Minimap.instance == null) return;

            if (_term.Length == 0)
            {
                if (_filtered)
                {
                    foreach (KeyValuePair<Minimap.PinData, SeneaLUI.Map.MapPins.PinUi> pair in SeneaLUI.Map.MapPins.Uis)
                    {
                        if (pair.Value.Group != null) pair.Value.Group.alpha = pair.Value.Alpha;
                    }
                    _filtered = false;
                }
                return;
            }

            // Pins are dimmed again on every render while a term is set, so pins added to Uis
            // later are covered too.
            _filtered = true;
            foreach (KeyValuePair<Minimap.PinData, SeneaLUI.Map.MapPins.PinUi> pair in SeneaLUI.Map.MapPins.Uis)
            {
                SeneaLUI.Map.MapPins.PinUi ui = pair.Value;
                if (ui.Group == null) continue;

                bool match = (pair.Key.m_name ?? "").ToLowerInvariant().Contains(_term);
                // Matches keep their own alpha; the rest drop to the faded setting, 0.12 by
                // default.
                ui.Group.alpha = match ? ui.Alpha : _faded.Value;
            }
        }
    }

    internal interface IMapSearch
    {
        void Tick();
    }
}
