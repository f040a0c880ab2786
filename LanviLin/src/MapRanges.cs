/*
 * Keeps one ring per configured range on the world map, each centred on the local player and sized
 * to that range in map pixels. The constructor registers the rings, reading each radius later
 * through a getter looked up by reflection, binds the toggles and the thickness setting, and hooks
 * Place to the canvas render callback. Tick must see each new map rect first, since it builds the
 * ring objects under it. Place then, just before canvases draw, shows, hides, moves and resizes
 * every ring, and RingGraphic rebuilds its hollow mesh from the rect's width and the thickness.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaLUI.Core;
using SeneaLUI.Map;
using SeneaLUI.Patches;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    // Draws the hidden range rings on the world map. The radii are read off the same settings TalmeVik UI
    // uses, so the ring is always true to the feature it describes.
    internal sealed class MapRanges : IMapRanges
    {
        /// <summary>
        /// Config section shared by every ring toggle and the thickness setting.
        /// </summary>
        private const string Section = "Map";

        /// <summary>
        /// The map rect the current ring objects hang under; Tick compares against it so rings are
        /// built once per rect.
        /// </summary>
        private RectTransform _map;
        private readonly ConfigEntry<float> _thickness;

        private readonly List<Ring> _rings = new List<Ring>();

        private MapRanges(ConfigFile cfg)
        {
            var policy = typeof(SeneaLUI.Net.Policy);
            var ore    = AccessTools.Property(policy, "OreRadius");
            var stack  = AccessTools.Property(policy, "StackRange");
            var build  = AccessTools.Property(policy, "BuildRange");
            var radar  = Quiet.Property(Quiet.Type("SeneaLUI.Radar.Blips"), "Range");

            // Registration order is draw order: Tick creates the objects in list order and each
            // new child goes last, so later rings draw over earlier ones.
            if (ore != null) Add(cfg, "Ore Radius On Map", "Draw a ring on the world map around you showing how close TalmeVik UI must be to an ore deposit to find it.", () => (float)ore.GetValue(null), Palette.Gold);
            if (radar != null) Add(cfg, "Radar Range On Map", "Draw a ring on the world map around you showing how far TalmeVik Radar sees.", () => (float)radar.GetValue(null), Palette.Teal);

            // Quick stack and build are registered even if their getter was not found; a null
            // getter then throws inside the delegate, and Place turns that into a hidden ring.
            Add(cfg, "Quick Stack Range On Map", "Draw a ring on the world map around you showing how far quick stack, restock and consolidate reach for chests.", () => (float)stack.GetValue(null), Palette.Brass);
            Add(cfg, "Build Chest Range On Map", "Draw a ring on the world map around you showing how far building takes materials from chests.", () => (float)build.GetValue(null), Palette.Ash);

            _thickness = cfg.Bind(Section, "Range Ring Thickness", 2f,
                new ConfigDescription("How thick the range rings on the world map are, in pixels.", new AcceptableValueRange<float>(1f, 8f)));

            // From here on Place runs whenever canvases are about to render, separately from Tick.
            Canvas.willRenderCanvases += Place;
        }

        public static IMapRanges Create(ConfigFile cfg) => new MapRanges(cfg);

        private void Add(ConfigFile cfg, string key, string description, Func<float> radius, Color color)
        {
            // Each toggle defaults to on, and the radius stays a delegate so the current setting
            // is read on every render instead of once.
            _rings.Add(new Ring
            {
                Shown  = cfg.Bind(Section, key, true, description),
                Radius = radius,
                Color  = color,
            });
        }

        public void Tick()
        {
            var view = MapPatches.View;
            RectTransform map = view == null ? null : view.MapRect;
            // Bails out when there is no map or the rings already hang under this rect; a new rect
            // gets a fresh set of objects and each Ring's Graphic is repointed to it.
            if (map == null || map == _map) return;

            _map = map;
            foreach (Ring ring in _rings)
            {
                GameObject go = new GameObject("LanviLin_Range", typeof(RectTransform));
                go.transform.SetParent(map, false);

                ring.Graphic = go.AddComponent<RingGraphic>();
                ring.Graphic.color = ring.Color;
                // Rings must not swallow clicks meant for the map or its pins.
                ring.Graphic.raycastTarget = false;

                RectTransform rect = ring.Graphic.rectTransform;
                // Centre anchors and pivot make localPosition the ring's centre and sizeDelta its
                // full diameter.
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            }
        }

        // Runs after the map has finished laying itself out, right before it is drawn.
        private void Place()
        {
            var view   = MapPatches.View;
            var player = Player.m_localPlayer;
            // Any missing piece or a closed map leaves radius at zero, which hides every ring
            // below.
            bool live = view != null && _map != null && player != null && Minimap.IsOpen();

            foreach (Ring ring in _rings)
            {
                if (ring.Graphic == null) continue;

                // A ring a server hides is switched off, the same as the feature it describes.
                float radius = 0f;
                if (live && ring.Shown.Value && ServerRules.Allows("RangeRings"))
                {
                    // Any failure reading the setting hides the ring for this frame instead of
                    // breaking the render callback.
                    try { radius = ring.Radius(); }
                    catch (Exception) { radius = 0f; }
                }

                bool draw = radius > 0f;
                // SetActive is called only when the state changes, not on every render.
                if (ring.Graphic.gameObject.activeSelf != draw) ring.Graphic.gameObject.SetActive(draw);
                if (!draw) continue;

                Vector3 world = player.transform.position;
                Vector2 at    = view.WorldToLocal(world);

                // World distance in map pixels, so the ring is as wide as the range is.
                float across = Mathf.Abs(view.WorldToLocal(world + new Vector3(radius, 0f, 0f)).x - at.x) * 2f;

                // Example for the diameter above: radius 50 with the map putting 50 world units 10
                // pixels apart gives an offset of 10, so across is 20 and the outer edge sits 10
                // pixels from the player.
                RectTransform rect = ring.Graphic.rectTransform;
                rect.localPosition = new Vector3(at.x, at.y, 0f);
                rect.sizeDelta     = new Vector2(across, across);

                // Thickness changes only the mesh, so the vertices are rebuilt just when the
                // setting actually changed.
                if (ring.Graphic.Thickness != _thickness.Value)
                {
                    ring.Graphic.Thickness = _thickness.Value;
                    ring.Graphic.SetVerticesDirty();
                }
            }
        }

        /// <summary>
        /// Per-range state: toggle, radius source and colour come from the constructor, Graphic
        /// from Tick.
        /// </summary>
        private sealed class Ring
        {
            public ConfigEntry<bool> Shown;
            public Func<float> Radius;
            public Color Color;

            public RingGraphic Graphic;
        }

        // A hollow ring in mesh space, so it stays sharp at any size.
        internal sealed class RingGraphic : MaskableGraphic
        {
            public float Thickness = 2f;

            private const int Segments = 96;

            protected override void OnPopulateMesh(VertexHelper vh)
            {
                vh.Clear();

                float outer = rectTransform.rect.width * 0.5f;
                if (outer < 2f) return; // Not laid out yet.

                // Vertices go in outer/inner pairs, so pair i sits at indices 2i and 2i+1.
                float inner = outer - Thickness;
                // Running up to i == Segments adds a final pair at 2π that coincides with the
                // first, closing the ring: 97 pairs, 194 vertices.
                for (int i = 0; i <= Segments; i++)
                {
                    float a = i * Mathf.PI * 2f / Segments;
                    Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));

                    vh.AddVert(dir * outer, color, Vector2.zero);
                    vh.AddVert(dir * inner, color, Vector2.zero);

                    if (i > 0)
                    {
                        // Each step joins the previous pair (k-2, k-1) to this one (k, k+1) with
                        // two triangles forming one slice; 96 slices give 192 triangles.
                        int k = i * 2;
                        vh.AddTriangle(k - 2, k - 1, k);
                        vh.AddTriangle(k - 1, k + 1, k);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lets callers drive the ring drawer through its per-frame Tick alone.
    /// </summary>
    internal interface IMapRanges
    {
        void Tick();
    }
}
