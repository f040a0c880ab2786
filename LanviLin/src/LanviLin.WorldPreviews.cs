/*
 * Draws outlines and tinted fills on the ground for several kinds of circular areas around the
 * local player, a map of comfort levels with numbers, and a text card for the piece being looked
 * at or placed. Each Tick refills the circle lists of the six circle kinds, at most every quarter
 * second, from stations, wards and effect areas in reach (Collect) and from the placement ghost
 * (Placing). Draw then rebuilds a kind's shape only when a key string of its circles and settings
 * has changed. ShapeBuilder samples a field on a grid, runs marching squares over it, looks ground
 * heights up through a static cache keyed by world cell, and chains edge crossings into polylines.
 * Shape holds the resulting fill mesh and pooled line renderers, and Comfort runs the same tracer
 * over comfort levels on the spacing grid. The static height cache and piece count are shared by
 * every instance of the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// Outlines drawn on the ground: building ranges, wards, monster-free and warmth areas, the
    /// ranges a station extension being placed may stand in, the room plants need to grow and the
    /// comfort levels near comfort pieces. Circles of one kind that overlap are merged into one
    /// outline around the whole area.
    /// </summary>
    internal sealed class WorldPreviews
    {
        /// <summary>
        /// The config section name, also the key passed to ServerRules.Allows, so the same rule
        /// gates both drawing and placing previews.
        /// </summary>
        private const string Section = "Previews";
        /// <summary>
        /// A comfort grid point is worked out only if some comfort piece lies within this
        /// horizontal distance; the same value widens the search for comfort pieces.
        /// </summary>
        private const float ComfortReach = 10f;
        /// <summary>
        /// The same value is also the largest height spread between a cell's corners before the
        /// cell is drawn flat, the largest jump allowed inside one outline, and the ward inset.
        /// </summary>
        private const float Step = 0.7f;   // a steeper step belongs to a different terrace
        /// <summary>
        /// Added to every sampled height so the fill and lines sit just above the surface they
        /// follow.
        /// </summary>
        private const float Lift = 0.06f;
        /// <summary>
        /// Caps the columns and rows of a grid: 300 m wide bounds give cells of 300 / 220 ≈ 1.36 m,
        /// while 60 m would give 0.27 m, which is raised to the 0.5 m floor.
        /// </summary>
        private const int MaxCells = 220;
        // Ground heights by grid cell and cell size, so each cell is sampled once; cleared when
        // the pieces near the areas change.
        private static readonly Dictionary<(int i, int j, int size), float> Heights = new Dictionary<(int, int, int), float>();
        // The number of pieces near the areas at the last look-up.
        private static int _pieceCount = -1;
        /// <summary>
        /// Only colliders on this layer are hit by the raycast in Surface, so built floors can
        /// serve as the surface in place of the terrain.
        /// </summary>
        private static readonly int SurfaceMask = LayerMask.GetMask("piece");
        /// <summary>
        /// Shared buffer for the plant search in Placing; colliders past the 64th are not seen.
        /// </summary>
        private static readonly Collider[] Near = new Collider[64];
        /// <summary>
        /// Shared raycast buffer for Surface; hits past the 16th are dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        /// <summary>
        /// Returns the height to draw at for a world point, starting from the terrain height and
        /// preferring a flat-enough built surface on the way down.
        /// </summary>
        private static float Surface(float x, float z, float from)
        {
            // Without a zone system or a known ground height, the given height stands in as the
            // ground.
            float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, from, z), out var g) ? g : from;
            // The ray starts 1.5 m above the higher of the given height and the ground, so a
            // surface slightly above either is still hit.
            float start = Mathf.Max(from, ground) + 1.5f;
            // The ray length reaches 0.3 m below the ground.
            int hits = Physics.RaycastNonAlloc(new Vector3(x, start, z), Vector3.down, Hits, start - ground + 0.3f, SurfaceMask);
            // The lowest upward-facing hit wins: for ground 10 and from 12 the ray runs from 13.5
            // down to 9.7, and floors at 11 and 13 give 11.
            float best = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                // A normal with y at most 0.7, steeper than about 45°, is a wall or a steep slope,
                // not something to draw on.
                if (Hits[i].normal.y <= 0.7f) { continue; }
                if (Hits[i].point.y >= best || Hits[i].point.y <= ground - 0.3f) { continue; }
                best = Hits[i].point.y;
            }
            // With no usable hit the terrain height, or the given height, is returned.
            return best == float.MaxValue ? ground : best;
        }
        /// <summary>
        /// Counts valid pieces lying within 1.4 m beyond the edge of any area, each piece once
        /// thanks to the break; Tick treats a change in this count as a sign that surfaces may have
        /// changed.
        /// </summary>
        private static int Placed(List<(Vector3 at, float radius)> areas)
        {
            int count = 0;
            foreach (var piece in Piece.s_allPieces)
            {
                if (piece == null || piece.m_nview == null || !piece.m_nview.IsValid()) { continue; }
                var at = piece.transform.position;
                foreach (var area in areas)
                {
                    var reach = area.radius + 1.4f;
                    var dx = at.x - area.at.x;
                    var dz = at.z - area.at.z;
                    // Squared distances are compared, so no square root is taken per piece and
                    // area.
                    if (dx * dx + dz * dz > reach * reach) { continue; }
                    count++;
                    break;
                }
            }
            return count;
        }
        /// <summary>
        /// Key uses the cell size in centimeters, so grids of different sizes keep separate
        /// heights; cell (10, -3) at 0.5 m samples x 5, z -1.5 under key (10, -3, 50). The height
        /// given by the first call for a cell is the one kept.
        /// </summary>
        private static float CachedSurface(int i, int j, float size, float from)
        {
            var key = (i, j, Mathf.RoundToInt(size * 100f));
            if (!Heights.TryGetValue(key, out var height)) { Heights[key] = height = Surface(i * size, j * size, from); }
            return height;
        }

        /// <summary>
        /// With_Hammer draws only while a hammer is held (see Shown); Off also stops placing
        /// previews.
        /// </summary>
        internal enum Showing { With_Hammer, Always, Off }

        private readonly ConfigEntry<Showing> _show;
        private readonly ConfigEntry<float> _reach;
        private readonly ConfigEntry<bool> _card;
        private readonly ConfigEntry<float> _spacing;
        private readonly ConfigEntry<bool> _comfortNumbers;
        /// <summary>
        /// The seven kinds each own their settings, circle list and drawn shape; only the first six
        /// are circle kinds.
        /// </summary>
        private readonly Kind _build;
        private readonly Kind _wards;
        private readonly Kind _safe;
        private readonly Kind _warmth;
        private readonly Kind _extensions;
        private readonly Kind _plants;
        private readonly Kind _comfort;
        /// <summary>
        /// The circle kinds cleared and refilled on each look-up; comfort is not among them and is
        /// drawn by Comfort.
        /// </summary>
        private readonly Kind[] _circles;
        /// <summary>
        /// After this time Comfort redraws even if the player has not moved.
        /// </summary>
        private float _comfortTime;
        /// <summary>
        /// Positive infinity makes the first distance check fail, so the first call draws.
        /// </summary>
        private Vector3 _comfortAt = Vector3.positiveInfinity;
        /// <summary>
        /// One material shared by every kind's fill and lines; the fill's tint comes from vertex
        /// colors.
        /// </summary>
        private readonly Material _material = new Material(Shader.Find("Sprites/Default"));

        /// <summary>When the areas are next looked up.</summary>
        private float _areasTime;
        private readonly List<TextMeshPro> _labels = new List<TextMeshPro>();
        /// <summary>
        /// The card's sample text uses the same language keys that Card fills, with fixed example
        /// numbers in place of live ones.
        /// </summary>
        private readonly ThemedCard _cardView = new ThemedCard(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f), new Vector2(0, -60),
            29, 15f).Element("AreaCard", "Area Card", () => Lang.F("WorldPreviews.BuildingRange", "Building range {0} m", 20) + "\n"
                + Lang.F("WorldPreviews.NoSpawns", "No monster spawns {0} m", 20) + "\n"
                + Lang.F("WorldPreviews.ComfortOnly", "Comfort here: {0}", 3), ElementMode.Hud);

        /// <summary>
        /// Binds the general settings and creates every kind; each Kind binds its own section and
        /// creates a hidden Shape root, so seven roots exist once this returns.
        /// </summary>
        public WorldPreviews(ConfigFile cfg)
        {
            _show = cfg.Bind(Section, "Show Areas", Showing.With_Hammer,
                "When the areas are drawn on the ground: while a hammer is in hand, always, or never.");
            _reach = cfg.Bind(Section, "Area Preview Distance", 60f,
                new ConfigDescription("How far from you, in meters, the areas of stations, wards and fires are drawn.",
                    new AcceptableValueRange<float>(20f, 150f)));
            _card = cfg.Bind(Section, "Area Text Card", false,
                "Show a card under the crosshair naming the areas of the piece you look at or are placing, "
                + "and the comfort where you stand.");
            // Build areas are the only kind whose fill is on by default.
            _build = new Kind(cfg, "Build Areas", "each crafting station's building range",
                new Color(0.85f, 0.72f, 0.43f, 0.9f), true, true, _material);
            _wards = new Kind(cfg, "Ward Areas", "each ward's protected area",
                new Color(0.45f, 0.65f, 0.95f, 0.9f), false, true, _material);
            _safe = new Kind(cfg, "Safe Areas", "the base areas where monsters do not spawn",
                new Color(0.45f, 0.85f, 0.45f, 0.9f), false, true, _material);
            _warmth = new Kind(cfg, "Warmth Areas", "the area each fire keeps warm",
                new Color(0.95f, 0.5f, 0.2f, 0.9f), false, true, _material);
            _extensions = new Kind(cfg, "Extension Ranges", "how far from each matching station a station extension being placed may stand",
                new Color(0.85f, 0.72f, 0.43f, 0.9f), false, true, _material);
            // Plant circles are not merged: each is traced on its own so overlapping growth room
            // shows as crossing outlines.
            _plants = new Kind(cfg, "Plant Spacing", "the room each nearby plant and the one being planted needs to grow (each plant apart, so overlaps show)",
                new Color(0.55f, 0.9f, 0.35f, 0.9f), false, false, _material);
            // Safe and ward areas are drawn this many meters inside their circles.
            _safe.Inset = 0.35f;
            // Wards are drawn inside their circles by the terrace step.
            _wards.Inset = Step;
            _comfort = new Kind(cfg, "Comfort Levels", "the area near comfort pieces (colored by the comfort level you would rest with there under a roof)",
                new Color(0.98f, 0.8f, 0.25f, 0.9f), false, true, _material);
            // The comfort number settings join the section that the comfort Kind has already
            // bound.
            _comfortNumbers = cfg.Bind($"Previews: {_comfort.Name}", "Comfort Numbers", true,
                $"Write the comfort level on the ground every few meters near comfort pieces.");
            _spacing = cfg.Bind($"Previews: {_comfort.Name}", "Comfort Spacing", 1.5f,
                new ConfigDescription("Meters between the comfort level spots on the ground; smaller is finer and costs more to draw.",
                    new AcceptableValueRange<float>(1f, 5f)));
            // Comfort is left out because it is traced from levels, not circles.
            _circles = new[] { _build, _wards, _safe, _warmth, _extensions, _plants };
        }

        /// <summary>
        /// True when drawing is allowed and either the mode is Always or the right-hand item builds
        /// pieces and its drop prefab name contains "Hammer".
        /// </summary>
        private bool Shown(Player player)
        {
            if (player == null || player.IsDead() || _show.Value == Showing.Off || !ServerRules.Allows(Section)) { return false; }
            if (_show.Value == Showing.Always) { return true; }
            var item = player.GetRightItem();
            return item != null && item.m_shared.m_buildPieces != null && item.m_dropPrefab != null
                && item.m_dropPrefab.name.Contains("Hammer");
        }

        /// <summary>
        /// Runs the look-up at most every quarter second, then draws each kind; drawing is cheap
        /// when nothing changed because Draw compares a key before rebuilding.
        /// </summary>
        public void Tick()
        {
            var player = Player.m_localPlayer;
            var shown = Shown(player);
            // Placing is judged apart from Shown, so ghost areas appear while placing even in
            // With_Hammer mode with a tool whose name lacks "Hammer".
            var placing = player != null && !player.IsDead() && player.m_placementGhost != null
                && _show.Value != Showing.Off && ServerRules.Allows(Section);
            // Between look-ups the Areas lists keep their last contents and are drawn as they are.
            if ((shown || placing) && Time.time >= _areasTime)
            {
                _areasTime = Time.time + 0.25f;
                // Every list is cleared first, so an area no longer found or no longer in reach
                // drops out.
                foreach (var kind in _circles) { kind.Areas.Clear(); }
                if (shown) { Collect(player.transform.position); }
                if (placing) { Placing(player.m_placementGhost); }
                // The piece count near all circles, also part of each Draw key, so a change clears
                // cached heights and forces a rebuild with fresh samples.
                var count = Placed(_circles.SelectMany(kind => kind.Areas).ToList());
                if (count != _pieceCount)
                {
                    _pieceCount = count;
                    Heights.Clear();
                }
            }
            // A kind is hidden when nothing is shown or when both its perimeter and visible fill
            // are off.
            foreach (var kind in _circles) { Draw(kind, (shown || placing) && kind.Wanted, player); }
            // Comfort is drawn only when shown, not while merely placing; null hides it.
            Comfort(shown && _comfort.Wanted ? player : null);
            Card(player);
        }

        /// <summary>
        /// Adds the circles the ghost implies: for a station extension, each matching station
        /// within 40 m horizontally with the extension's maximum distance; for a plant, its own
        /// growth room and that of each other plant close by.
        /// </summary>
        private void Placing(GameObject ghost)
        {
            var at = ghost.transform.position;
            var extension = ghost.GetComponent<StationExtension>();
            if (extension != null && extension.m_craftingStation != null)
            {
                foreach (var station in CraftingStation.m_allStations)
                {
                    // Stations are matched to the extension's station by m_name.
                    if (station == null || station.m_name != extension.m_craftingStation.m_name) { continue; }
                    if (Utils.DistanceXZ(station.transform.position, at) > 40f) { continue; }
                    _extensions.Areas.Add((station.transform.position, extension.m_maxStationDistance));
                }
            }
            var plant = ghost.GetComponent<Plant>();
            if (plant != null)
            {
                _plants.Areas.Add((at, plant.m_growRadius));
                // Plants are looked for in an 8 m sphere around the ghost, up to the size of the
                // shared buffer.
                var count = Physics.OverlapSphereNonAlloc(at, 8f, Near);
                var seen = new HashSet<Plant>();
                for (var n = 0; n < count; n++)
                {
                    // The plant is taken from the collider's parents, and the HashSet keeps a
                    // plant with several colliders from being added more than once.
                    var other = Near[n] == null ? null : Near[n].GetComponentInParent<Plant>();
                    if (other != null && other != plant && seen.Add(other))
                    {
                        _plants.Areas.Add((other.transform.position, other.m_growRadius));
                    }
                }
            }
        }

        /// <summary>
        /// Adds every station, ward and effect area whose circle comes within the preview distance
        /// of the player horizontally: with a reach of 60 m, a 20 m station 75 m away is included
        /// (75 ≤ 80) and one 85 m away is not.
        /// </summary>
        private void Collect(Vector3 at)
        {
            var reach = _reach.Value;
            bool InReach(Vector3 point, float radius) { return Utils.DistanceXZ(point, at) <= reach + radius; }
            foreach (var station in CraftingStation.m_allStations)
            {
                // A null station gets range 0 and is skipped by the check below.
                var range = station == null ? 0f : station.GetStationBuildRange();
                if (range > 0 && InReach(station.transform.position, range))
                {
                    _build.Areas.Add((station.transform.position, range));
                }
            }
            foreach (var ward in PrivateArea.m_allAreas)
            {
                if (ward != null && ward.m_radius > 0 && InReach(ward.transform.position, ward.m_radius))
                {
                    _wards.Areas.Add((ward.transform.position, ward.m_radius));
                }
            }
            foreach (var effect in EffectArea.s_allAreas)
            {
                if (effect == null) { continue; }
                // An effect without a collider gets radius 0 and is skipped.
                var radius = effect.m_collider == null ? 0f : effect.GetRadius();
                if (radius <= 0 || !InReach(effect.transform.position, radius)) { continue; }
                // One effect can carry both flags and is then added to both the safe and the
                // warmth kind.
                if ((effect.m_type & EffectArea.Type.PlayerBase) != 0)
                {
                    _safe.Areas.Add((effect.transform.position, radius));
                }
                if ((effect.m_type & EffectArea.Type.Heat) != 0)
                {
                    _warmth.Areas.Add((effect.transform.position, radius));
                }
            }
        }

        /// <summary>
        /// Builds the traced shape of one kind, or only shows the last one when its key is
        /// unchanged.
        /// </summary>
        private void Draw(Kind kind, bool on, Player player)
        {
            if (!on || kind.Areas.Count == 0)
            {
                kind.Shape.Hide();
                // Clearing the key makes the next shown frame rebuild.
                kind.Drawn = "";
                return;
            }
            // Key of the circles rounded to 0.1 m, the fill and perimeter settings and the piece
            // count; the inset is fixed per kind and not part of it.
            var drawn = string.Join(";", kind.Areas.Select(area => $"{area.at.x:0.0},{area.at.y:0.0},{area.at.z:0.0},{area.radius:0.0}"))
                + $"|{kind.Perimeter.Value}{kind.Fill.Value}{kind.Opacity.Value}|{_pieceCount}";
            if (drawn == kind.Drawn)
            {
                kind.Shape.Show();
                return;
            }
            kind.Drawn = drawn;
            var watch = Stopwatch.StartNew();
            // Cache size before tracing, for the count of new samples in the debug log.
            var sampled = Heights.Count;
            // With fill off the alpha is 0, which makes ShapeBuilder skip the fill triangles.
            var fill = new Color(kind.Color.r, kind.Color.g, kind.Color.b, kind.Fill.Value ? kind.Alpha : 0f);
            var shape = new ShapeBuilder();
            if (kind.Merge)
            {
                var areas = kind.Areas.ToList();
                // One trace over all circles, with the largest depth minus the inset as field; the
                // average center height is the starting height for surface sampling.
                shape.Trace(Bounds(areas), (x, z) => Inside(areas, x, z) - kind.Inset, areas.Average(area => area.at.y),
                    fill, kind.Perimeter.Value, kind.Fill.Value);
            }
            else
            {
                foreach (var area in kind.Areas)
                {
                    // Each circle is traced alone with its own center height; heights of shared
                    // cells still come from the static cache.
                    var one = new List<(Vector3 at, float radius)>(1) { area };
                    shape.Trace(Bounds(one), (x, z) => Inside(one, x, z) - kind.Inset, area.at.y,
                        fill, kind.Perimeter.Value, kind.Fill.Value);
                }
            }
            // Replaces the mesh and lines shown for this kind.
            kind.Shape.Set(shape, kind.Color);
            if (DebugLog.On)
            {
                DebugLog.Write("previews", $"{kind.Name}: {kind.Areas.Count} areas, {shape.Lines.Count} lines "
                    + $"({string.Join(", ", shape.Lines.Select(line => line.Count))} points), {shape.Vertices.Count} fill vertices, "
                    + $"{Heights.Count - sampled} new surface samples, {watch.ElapsedMilliseconds} ms");
            }
        }

        /// <summary>How far inside the nearest circle's edge a point lies; negative outside all of them.</summary>
        private static float Inside(List<(Vector3 at, float radius)> areas, float x, float z)
        {
            // Starts at the lowest float, so an empty list returns that value.
            var best = float.MinValue;
            foreach (var (center, radius) in areas)
            {
                var dx = x - center.x;
                var dz = z - center.z;
                // Positive inside, negative outside: circles of radius 10 at (0, 0) and 5 at (12,
                // 0) give a point at (11, 0) depths -1 and 4, so 4.
                var depth = radius - Mathf.Sqrt(dx * dx + dz * dz);
                if (depth > best) { best = depth; }
            }
            return best;
        }

        private static UnityEngine.Rect Bounds(List<(Vector3 at, float radius)> areas)
        {
            // Covers every circle; for one circle at x 5, z 8 with radius 3 this gives 2 to 8 by 5
            // to 11 before the margin.
            var left = areas.Min(area => area.at.x - area.radius);
            var bottom = areas.Min(area => area.at.z - area.radius);
            var right = areas.Max(area => area.at.x + area.radius);
            var top = areas.Max(area => area.at.z + area.radius);
            // The 1 m margin keeps grid points outside every edge, so each outline closes inside
            // the grid.
            return UnityEngine.Rect.MinMaxRect(left - 1f, bottom - 1f, right + 1f, top + 1f);
        }

        /// <summary>
        /// Traces the ground where a field is positive by marching squares: a fill mesh that
        /// follows the terrain and outline polylines along its edge. For merged areas the field is
        /// the largest of radius minus distance over the circles, so overlapping circles give one
        /// outline around the whole area.
        /// </summary>
        private sealed class ShapeBuilder
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Color> Colors = new List<Color>();
            public readonly List<int> Triangles = new List<int>();
            public readonly List<List<Vector3>> Lines = new List<List<Vector3>>();
            /// <summary>
            /// The field is positive inside; an explicit cell size takes the place of the size
            /// worked out from the bounds, and tint, when given, colors each fill vertex.
            /// </summary>
            public void Trace(Rect bounds, Func<float, float, float> field, float level, Color fill, bool perimeter, bool filled,
                Func<float, float, Color> tint = null, float cell = 0)
            {
                // At most MaxCells cells across, and never finer than half a meter.
                var size = cell > 0 ? cell : Mathf.Max(0.5f, Mathf.Max(bounds.width, bounds.height) / MaxCells);
                // The grid is aligned to whole cells in the world, so its heights can be cached by cell.
                int oi = Mathf.FloorToInt(bounds.xMin / size);
                // Example: xMin 3.3 with 0.5 m cells gives oi 6, so the grid starts at x 3.0.
                int oj = Mathf.FloorToInt(bounds.yMin / size);
                // Only the minimum corner moves; the maximum is reached by rounding the counts up.
                bounds = Rect.MinMaxRect(oi * size, oj * size, bounds.xMax, bounds.yMax);
                // One more point than cells, because the points are the cell corners.
                var width = Mathf.CeilToInt(bounds.width / size) + 1;
                var height = Mathf.CeilToInt(bounds.height / size) + 1;
                // The field is worked out for every grid point before any cell is drawn.
                var inside = new float[width, height];
                for (var i = 0; i < width; i++)
                {
                    for (var j = 0; j < height; j++)
                    {
                        inside[i, j] = field(bounds.xMin + i * size, bounds.yMin + j * size);
                    }
                }
                // Corner heights are only sampled for the cells that are drawn.
                var surfaceHeights = new float[width, height];
                var sampled = new bool[width, height];
                float SurfaceHeight(int column, int row)
                {
                    if (!sampled[column, row])
                    {
                        sampled[column, row] = true;
                        // The trace level is the starting height for a cell sampled for the first
                        // time.
                        surfaceHeights[column, row] = CachedSurface(oi + column, oj + row, size, level) + Lift;
                    }
                    return surfaceHeights[column, row];
                }
                // Segments pair crossing keys; points keeps each crossing at its true surface
                // height for the outline, whatever the fill is flattened to.
                var segments = new List<(long from, long to)>();
                var points = new Dictionary<long, Vector3>();
                var ci = new int[4];
                var cj = new int[4];
                var ck = new bool[4];
                var cornerHeight = new float[4];
                var corners = new float[4];
                var line = new List<Vector3>(8);
                var ids = new List<long>(4);
                // Crossing heights within this trace, keyed like the segments.
                var crossHeight = new Dictionary<long, float>();
                for (var i = 0; i < width - 1; i++)
                {
                    for (var j = 0; j < height - 1; j++)
                    {
                        // The four corners in order around the square, which the loop below relies
                        // on to emit corners and crossings as one polygon.
                        ci[0] = i; cj[0] = j;
                        ci[1] = i + 1; cj[1] = j;
                        ci[2] = i + 1; cj[2] = j + 1;
                        ci[3] = i; cj[3] = j + 1;
                        var inShape = 0;
                        // A field of exactly 0 counts as outside.
                        for (var n = 0; n < 4; n++) { ck[n] = inside[ci[n], cj[n]] > 0; if (ck[n]) { inShape++; } }
                        // Squares with no inside corner are skipped, and fully inside squares too
                        // when not filled, since they hold no edge.
                        if (inShape == 0) { continue; }
                        if (inShape == 4 && !filled) { continue; }
                        float lowest = float.MaxValue, highest = float.MinValue;
                        var count = 0;
                        for (var n = 0; n < 4; n++)
                        {
                            if (!ck[n]) { continue; }
                            cornerHeight[n] = SurfaceHeight(ci[n], cj[n]);
                            lowest = Mathf.Min(lowest, cornerHeight[n]);
                            highest = Mathf.Max(highest, cornerHeight[n]);
                            corners[count++] = cornerHeight[n];
                        }
                        var flat = float.NaN;
                        // Example: corners 10.0, 10.2 and 11.5 spread 1.5 m, more than Step, so
                        // they are sorted and index (3 - 1) / 2 = 1 gives 10.2; with four corners
                        // the lower middle one is taken.
                        if (highest - lowest > Step)
                        {
                            Array.Sort(corners, 0, count);
                            flat = corners[(count - 1) / 2];  // the median height, so a cell across a step is drawn flat
                        }
                        line.Clear();
                        ids.Clear();
                        for (var n = 0; n < 4; n++)
                        {
                            // Inside corners and edge crossings, in order around the square.
                            var m = (n + 1) % 4;
                            if (ck[n])
                            {
                                line.Add(new Vector3(bounds.xMin + ci[n] * size, float.IsNaN(flat) ? cornerHeight[n] : flat,
                                    bounds.yMin + cj[n] * size));
                            }
                            // A crossing lies only on edges whose two corners are on different
                            // sides of the edge.
                            if (ck[n] == ck[m]) { continue; }
                            var edge = inside[ci[n], cj[n]];
                            // Linear interpolation of the zero: values 0.3 and -0.1 give 0.3 / 0.4
                            // = 0.75 of the way from corner n to corner m.
                            var along = edge / (edge - inside[ci[m], cj[m]]);
                            var x = bounds.xMin + Mathf.Lerp(ci[n], ci[m], along) * size;
                            var z = bounds.yMin + Mathf.Lerp(cj[n], cj[m], along) * size;
                            // An edge is shared by the two squares on either side of it, which
                            // would find and measure the same point twice: keyed by index rather
                            // than by position, so the same point from both squares is found once.
                            var key = ci[n] == ci[m] ? ((long)ci[n] << 32 | (uint)Mathf.Min(cj[n], cj[m])) * 2 + 1
                                : ((long)Mathf.Min(ci[n], ci[m]) << 32 | (uint)cj[n]) * 2;
                            // Crossings fall between grid points, so they are sampled directly
                            // rather than through the cell cache.
                            if (!crossHeight.TryGetValue(key, out var h)) { crossHeight[key] = h = Surface(x, z, level) + Lift; }
                            var point = new Vector3(x, h, z);
                            // The fill polygon takes the flattened height, while the stored point
                            // keeps the true one.
                            line.Add(float.IsNaN(flat) ? point : new Vector3(x, flat, z));
                            ids.Add(key);
                            points[key] = point;
                        }
                        // Needs a polygon of at least three points and visible fill.
                        if (filled && fill.a > 0 && line.Count >= 3)
                        {
                            var vertex = Vertices.Count;
                            foreach (var point in line)
                            {
                                Vertices.Add(point);
                                // Each vertex gets the fixed fill color, or the tint at its own
                                // position.
                                Colors.Add(tint == null ? fill : tint(point.x, point.z));
                            }
                            for (var n = 1; n < line.Count - 1; n++)  // a fan from the first vertex is only valid for a convex shape drawn in order
                            {
                                Triangles.Add(vertex); Triangles.Add(vertex + n + 1); Triangles.Add(vertex + n);
                            }
                        }
                        if (!perimeter) { continue; }
                        // Crossing keys are paired in the order found: two give one segment, and a
                        // square with two opposite inside corners gives two.
                        for (var n = 0; n + 1 < ids.Count; n += 2)
                        {
                            segments.Add((ids[n], ids[n + 1]));
                        }
                    }
                }
                // Lines are built only after all squares, once every segment is known.
                if (perimeter) { Chain(segments, points); }
            }
            /// <summary>
            /// A marching-cells trace leaves loose segments. They are reconnected into polylines:
            /// each walks from a point with the fewest connections, which are the ends.
            /// </summary>
            private void Chain(List<(long from, long to)> segments, Dictionary<long, Vector3> points)
            {
                // Points inside a chain have two neighbors and the ends of an open chain one, so
                // starting from the fewest walks an open chain from an end instead of splitting
                // it.
                var neighbors = new Dictionary<long, List<long>>();
                foreach (var (from, to) in segments)
                {
                    Add(neighbors, from, to);
                    Add(neighbors, to, from);
                }
                var seen = new HashSet<long>();
                foreach (var start in neighbors.Keys.OrderBy(edge => neighbors[edge].Count))
                {
                    if (seen.Contains(start)) { continue; }
                    var line = new List<Vector3>();
                    long? at = start;
                    // The walk takes the first unvisited neighbor each step and stops when none is
                    // left; a closed loop stops one crossing short of its start.
                    while (at.HasValue && seen.Add(at.Value))
                    {
                        var current = at.Value;
                        var point = points[current];
                        // The height check uses the previous point added, so the new line starts
                        // at the current point.
                        if (line.Count > 0 && Mathf.Abs(line[line.Count - 1].y - point.y) > Step)
                        {
                            // A jump this tall is a terrace edge: the line is broken there.
                            Finish(line); line = new List<Vector3>();
                        }
                        line.Add(point);
                        at = null;
                        foreach (var next in neighbors[current])
                        {
                            if (seen.Contains(next)) { continue; }
                            at = next;
                            break;
                        }
                    }
                    Finish(line);
                }
            }
            /// <summary>
            /// Adds b to a's neighbor list, creating the list on first use.
            /// </summary>
            private static void Add(Dictionary<long, List<long>> neighbors, long a, long b)
            {
                if (!neighbors.TryGetValue(a, out var list)) { neighbors[a] = list = new List<long>(); }
                list.Add(b);
            }
            private void Finish(List<Vector3> line)
            {
                // A single point cannot be drawn as a line and is dropped.
                if (line.Count < 2) { return; }
                // Lines are raised another 0.1 m above the fill.
                Lines.Add(line.Select(point => point + Vector3.up * 0.1f).ToList());
            }
            /// <summary>
            /// Rounds off the staircased outline of the trace by cutting its corners, once per pass.
            /// </summary>
            public void Smooth(int passes)
            {
                for (var n = 0; n < Lines.Count; n++)
                {
                    var line = Lines[n];
                    // Lines of two points are left as they are.
                    for (var pass = 0; pass < passes && line.Count > 2; pass++)
                    {
                        // A line is closed when its ends are within 1 cm.
                        var closed = Vector3.Distance(line[0], line[line.Count - 1]) < 0.01f;
                        var smoothed = new List<Vector3>(line.Count * 2);
                        if (!closed) { smoothed.Add(line[0]); }
                        for (var i = 0; i + 1 < line.Count; i++)
                        {
                            smoothed.Add(Vector3.Lerp(line[i], line[i + 1], 0.25f));
                            smoothed.Add(Vector3.Lerp(line[i], line[i + 1], 0.75f));
                        }
                        // A closed line repeats its first point at the end or the corner that joins
                        // its last point back to the first would be cut off.
                        if (closed) { smoothed.Add(smoothed[0]); }
                        else { smoothed.Add(line[line.Count - 1]); }
                        line = smoothed;
                    }
                    Lines[n] = line;
                }
            }
        }

        /// <summary>
        /// The drawn form of one kind: a fill mesh and a pool of line renderers under one root,
        /// which is hidden while the kind is not shown.
        /// </summary>
        private sealed class Shape
        {
            private readonly GameObject _root;
            private readonly MeshFilter _fill;
            private readonly Material _material;
            private readonly List<LineRenderer> _lines = new List<LineRenderer>();
            /// <summary>
            /// The root is kept across scene loads and starts inactive; 32-bit indices let the fill
            /// hold more than 65,535 vertices.
            /// </summary>
            public Shape(string name, Material material)
            {
                _material = material;
                _root = new GameObject(name);
                UnityEngine.Object.DontDestroyOnLoad(_root);
                var fill = new GameObject("fill", typeof(MeshFilter), typeof(MeshRenderer));
                fill.transform.SetParent(_root.transform, false);
                fill.GetComponent<MeshRenderer>().sharedMaterial = material;
                _fill = fill.GetComponent<MeshFilter>();
                _fill.sharedMesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                _root.SetActive(false);
            }
            public void Hide() { if (_root.activeSelf) { _root.SetActive(false); } }
            public void Show() { if (!_root.activeSelf) { _root.SetActive(true); } }
            /// <summary>
            /// Refills the mesh from the builder and fits the line pool to its lines: renderers are
            /// only ever added, and the unused ones are deactivated.
            /// </summary>
            public void Set(ShapeBuilder shape, Color line)
            {
                Show();
                var mesh = _fill.sharedMesh;
                mesh.Clear();
                mesh.SetVertices(shape.Vertices);
                mesh.SetColors(shape.Colors);
                mesh.SetTriangles(shape.Triangles, 0);
                mesh.RecalculateBounds();
                while (_lines.Count < shape.Lines.Count)
                {
                    var go = new GameObject("line"); go.transform.SetParent(_root.transform, false);
                    var renderer = go.AddComponent<LineRenderer>();
                    renderer.useWorldSpace = true;
                    // Lines are 0.2 m wide in world units.
                    renderer.widthMultiplier = 0.2f;
                    renderer.material = _material;
                    _lines.Add(renderer);
                }
                for (var n = 0; n < _lines.Count; n++)
                {
                    var used = n < shape.Lines.Count;
                    _lines[n].gameObject.SetActive(used);
                    if (!used) { continue; }
                    var points = shape.Lines[n];
                    // A line whose ends nearly meet is drawn as a closed loop.
                    var loop = points.Count > 2
                        && Vector3.Distance(points[0], points[points.Count - 1]) < 1.2f;
                    _lines[n].loop = loop;
                    _lines[n].positionCount = points.Count;
                    _lines[n].SetPositions(points.ToArray());
                    // Every line of a kind has the kind's color.
                    _lines[n].startColor = _lines[n].endColor = line;
                }
            }
        }

        /// <summary>The comfort level is expensive to draw, so it is only redrawn after walking a
        /// couple of meters, after two seconds or when its settings change.</summary>
        private void Comfort(Player player)
        {
            if (player == null)
            {
                _comfort.Shape.Hide();
                foreach (var label in _labels) { if (label.gameObject.activeSelf) { label.gameObject.SetActive(false); } }
                _comfortAt = Vector3.positiveInfinity;
                return;
            }
            _comfort.Shape.Show();
            var at = player.transform.position;
            // Key of the comfort settings, compared so a change forces a redraw.
            var drawn = $"{_comfort.Perimeter.Value}{_comfort.Fill.Value}{_comfort.Opacity.Value}{_comfortNumbers.Value}{_spacing.Value}";
            // Redraws once the player has walked 2 m, after 2 s, or when settings change.
            if (Vector3.Distance(at, _comfortAt) < 2f && Time.time < _comfortTime && drawn == _comfort.Drawn) { return; }
            _comfortAt = at; _comfortTime = Time.time + 2f; _comfort.Drawn = drawn;
            var near = new List<Piece>();
            // Pieces up to the comfort reach beyond the drawn area count too.
            Piece.GetAllComfortPiecesInRadius(at, _reach.Value * 0.5f + ComfortReach, near);
            near.RemoveAll(piece => piece == null);
            // The drawn square is one preview distance wide, centered on the player and snapped to
            // the spacing grid.
            var half = _reach.Value * 0.5f;
            var step = _spacing.Value;
            var bounds = Rect.MinMaxRect(Mathf.Round((at.x - half) / step) * step, Mathf.Round((at.z - half) / step) * step,
                Mathf.Round((at.x + half) / step) * step, Mathf.Round((at.z + half) / step) * step);
            var levels = new Dictionary<(int i, int j), int>();
            // Levels are cached by spacing cell for this redraw only.
            int Level(float x, float z)
            {
                var cell = (Mathf.RoundToInt(x / step), Mathf.RoundToInt(z / step));
                if (levels.TryGetValue(cell, out var known)) { return known; }
                var point = new Vector3(cell.Item1 * step, 0, cell.Item2 * step);
                // A cell with no comfort piece within the comfort reach gets level 1 without a
                // surface sample.
                if (!near.Any(piece => Utils.DistanceXZ(piece.transform.position, point) <= ComfortReach)) { return levels[cell] = 1; }
                point.y = Surface(point.x, point.z, at.y);
                // The level is worked out at the cell's surface height.
                return levels[cell] = SE_Rested.CalculateComfortLevel(true, point);
            }
            var shape = new ShapeBuilder();
            var alpha = _comfort.Fill.Value ? _comfort.Alpha : 0;
            if (near.Count > 0)
            {
                // Traced on the spacing grid; the edge runs between level 1 and level 2.
                shape.Trace(bounds, (x, z) => Level(x, z) - 1.5f,
                    at.y, new Color(1, 1, 1, alpha), _comfort.Perimeter.Value, _comfort.Fill.Value,
                    (x, z) => LevelColor(Level(x, z), alpha), step);
                shape.Smooth(3);
            }
            // Set runs even without comfort pieces, so the empty shape replaces the last one.
            _comfort.Shape.Set(shape, _comfort.Color);
            // A number every third cell where the level is above 1.
            var spots = new List<(Vector3 at, int level)>();
            if (_comfortNumbers.Value)
            {
                // Only cells the trace visited are in the cache; keeping indices divisible by 3
                // puts numbers 4.5 m apart at the default 1.5 m spacing.
                foreach (var pair in levels.Where(pair => pair.Value > 1 && pair.Key.Item1 % 3 == 0 && pair.Key.Item2 % 3 == 0))
                {
                    var x = pair.Key.Item1 * step;
                    var z = pair.Key.Item2 * step;
                    // Numbers sit 0.15 m above the surface.
                    spots.Add((new Vector3(x, Surface(x, z, at.y) + 0.15f, z), pair.Value));
                }
            }
            Labels(spots);
        }

        /// <summary>Grey at level 1, warming to the comfort yellow as the level rises.</summary>
        private static Color LevelColor(int level, float alpha)
        {
            // Level 1 gives t 0, level 4 gives 1/3, and level 10 or more gives the full yellow.
            var t = Mathf.Clamp01((level - 1) / 9f);
            var color = Color.Lerp(new Color(0.66f, 0.61f, 0.53f), new Color(0.98f, 0.8f, 0.25f), t);
            color.a = alpha;
            return color;
        }

        /// <summary>
        /// The comfort levels written as numbers lying on the ground. Pooled and hidden rather
        /// than destroyed, since they are rebuilt by walking around.
        /// </summary>
        private void Labels(List<(Vector3 at, int level)> spots)
        {
            while (_labels.Count < spots.Count)
            {
                var gameObject = new GameObject("LanviLin_ComfortLabel");
                // Created inactive and kept across scene loads.
                gameObject.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(gameObject);
                var label = gameObject.AddComponent<TextMeshPro>();
                // The theme font is used when one is found; otherwise the default stays.
                var font = SeneaLTheme.Font("Medium");
                if (font != null) { label.font = font; }
                label.fontSize = 3.0f;
                label.alignment = TextAlignmentOptions.Center;
                label.color = SeneaLTheme.Color("Parchment", new Color(0.93f, 0.88f, 0.76f));
                _labels.Add(label);
            }
            for (var n = 0; n < _labels.Count; n++)
            {
                var used = n < spots.Count;
                if (_labels[n].gameObject.activeSelf != used) { _labels[n].gameObject.SetActive(used); }
                if (!used) { continue; }
                _labels[n].text = spots[n].level.ToString();
                _labels[n].transform.position = spots[n].at;
                // Laid flat on the ground.
                _labels[n].transform.rotation = Quaternion.Euler(90, 0, 0);
            }
        }

        /// <summary>
        /// A themed card with the areas of the piece the player is looking at, or placing, and
        /// the comfort where they stand when that piece gives comfort.
        /// </summary>
        private void Card(Player player)
        {
            if (!_card.Value || player == null || player.IsDead())
            {
                // Null hides the card when it is turned off or the player is missing or dead.
                _cardView.Show(null);
                return;
            }
            var lines = new List<string>();
            var shown = player.m_placementGhost != null ? player.m_placementGhost : player.GetHoverObject();
            var hover = shown == null ? null : shown.GetComponentInParent<Piece>();
            var piece = hover != null ? hover.gameObject : shown;
            if (piece != null)
            {
                var station = piece.GetComponentInChildren<CraftingStation>(true);
                // A station is listed only when its build range field is positive, and the figure
                // shown is its station build range.
                if (station != null && station.m_rangeBuild > 0)
                {
                    lines.Add(Lang.F("WorldPreviews.BuildingRange", "Building range {0} m", station.GetStationBuildRange().ToString("0")));
                }
                var ward = piece.GetComponentInChildren<PrivateArea>(true);
                if (ward != null && ward.m_radius > 0)
                {
                    lines.Add(Lang.F("WorldPreviews.WardArea", "Ward area {0} m", ward.m_radius.ToString("0")));
                }
                // Inactive children are included, so areas on disabled parts are listed too.
                foreach (var effect in piece.GetComponentsInChildren<EffectArea>(true))
                {
                    var radius = effect.m_collider == null ? 0f : effect.GetRadius();
                    if (radius > 0 && (effect.m_type & EffectArea.Type.PlayerBase) != 0)
                    {
                        lines.Add(Lang.F("WorldPreviews.NoSpawns", "No monster spawns {0} m", radius.ToString("0")));
                    }
                    if (radius > 0 && (effect.m_type & EffectArea.Type.Heat) != 0)
                    {
                        lines.Add(Lang.F("WorldPreviews.Warmth", "Warmth {0} m", radius.ToString("0")));
                    }
                }
            }
            // The comfort line appears only for a piece that gives comfort, and it shows the
            // player's current level.
            if (hover != null && hover.m_comfort > 0)
            {
                lines.Add(Lang.F("WorldPreviews.ComfortHere", "Comfort here: {0}   This piece: +{1}", SE_Rested.CalculateComfortLevel(player), hover.m_comfort));
            }
            // All lines joined by line breaks, or an empty string when nothing applies.
            _cardView.Show(string.Join("\n", lines));
        }

        /// <summary>
        /// One kind of area drawn on the ground in its own color: its settings, the circles found
        /// for it and the <see cref="Shape"/> they are drawn as.
        /// </summary>
        private sealed class Kind
        {
            public readonly string Name;
            public readonly Color Color;
            public readonly bool Merge;
            public readonly ConfigEntry<bool> Perimeter;
            public readonly ConfigEntry<bool> Fill;
            public readonly ConfigEntry<int> Opacity;
            public readonly Shape Shape;
            public readonly List<(Vector3 at, float radius)> Areas = new List<(Vector3, float)>();
            /// <summary>The drawn circles last time the shape was built, to know when it changed.</summary>
            public string Drawn = "";
            /// <summary>The meters this kind is drawn inside its circles.</summary>
            public float Inset;
            public Kind(ConfigFile cfg, string name, string what, Color color, bool fill, bool merge, Material material)
            {
                Name = name;
                Color = color;
                Merge = merge;
                var section = $"Previews: {name}";
                Perimeter = cfg.Bind(section, "Draw Perimeter", true, $"Draw the edge of {what}.");
                Fill = cfg.Bind(section, "Draw Fill", fill, $"Tint the ground inside {what}.");
                Opacity = cfg.Bind(section, "Fill Opacity (%)", 10,
                    new ConfigDescription($"How strongly the ground inside {what} is tinted, from 0 to 100%.",
                        new AcceptableValueRange<int>(0, 100)));
                // The root's name is the name without spaces, after the prefix.
                Shape = new Shape($"LanviLin_{name.Replace(" ", "")}", material);
            }
            /// <summary>
            /// Opacity percent as an alpha from 0 to 1.
            /// </summary>
            public float Alpha { get { return Opacity.Value / 100f; } }
            /// <summary>
            /// A kind is worth drawing when its perimeter is on, or its fill is on with an opacity
            /// above 0.
            /// </summary>
            public bool Wanted { get { return Perimeter.Value || (Fill.Value && Opacity.Value > 0); } }
        }
    }
}
