/*
 * Builds and shows a HUD card that tells the local player whether they are sheltered, why not,
 * what comfort level they have, which nearby pieces count toward it, and which known pieces would
 * raise it. Tick runs every frame but refreshes at most once a second, and hides the card when it
 * is switched off, disallowed, or has no player or HUD. Refresh runs the builders in a fixed order
 * into one shared StringBuilder: shelter, then comfort, then tips. AppendComfort fills the
 * per-group comfort arrays and CountedNames that AppendTips then reads. Bind must run before Tick,
 * because Tick reads the config entries it creates.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin
{
    /// <summary>A status card that explains shelter and comfort where the player stands.</summary>
    internal static class ShelterComfort
    {
        private static readonly ThemedCard Card = new ThemedCard(
            new Vector2(1f, 0.5f), new Vector2(1f, 1f), new Vector2(-24f, -70f), 27, 14f)
            .Element("ShelterComfort", "Sheltered and Comfort", Sample, ElementMode.Hud);

        /// <summary>
        /// Section is the config section all four entries are bound under. RuleKey is the name
        /// checked with ServerRules.Allows before the card may show.
        /// </summary>
        private const string Section = "Status Cards";
        private const string RuleKey = "ShelterComfort";

        // SE_Rested.UpdateStatusEffect gathers comfort objects within 10 m.
        private const float ComfortRadius = 10f;

        // SE_Rested.CalculateShelterCoverage: a ray from 0.5 m above the
        // player's center, 30 m long, against the cover ray mask.
        private const float RayStart = 0.5f;
        private const float RayLength = 30f;

        // Character.InShelter: a sphere cast from the center straight up
        // 100 m, over the same mask, says whether anything overhangs them.
        private const float RoofLength = 100f;

        // Character.InShelter shelters at 80 % covered.
        private const float ShelterShare = 0.8f;

        /// <summary>
        /// When the player's near-fire timer is at or above this many seconds, the comfort part
        /// adds a line saying no fire is within reach.
        /// </summary>
        private const float NearFireSeconds = 0.25f;

        /// <summary>
        /// These are set by Bind. Tick reads _show.Value, so calling Tick before Bind would fail.
        /// </summary>
        private static ConfigEntry<ShelterCardShow> _show;
        private static ConfigEntry<int> _tips;
        private static ConfigEntry<bool> _cover;
        private static ConfigEntry<bool> _pieces;

        /// <summary>
        /// A suggested piece and the comfort it would add. Add keeps Tips ordered by Gain, largest
        /// first.
        /// </summary>
        private struct Tip
        {
            public Piece Piece;
            public int Gain;
        }

        /// <summary>
        /// This buffer is reused on every refresh. Refresh sets its Length to 0 before building,
        /// and it is turned into a string only when the text changed.
        /// </summary>
        private static readonly StringBuilder Text = new StringBuilder(512);
        /// <summary>
        /// The result buffer for the roof sphere cast. Only the hit count it returns is used.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[128];
        /// <summary>
        /// Filled with the comfort pieces within ComfortRadius, then sorted in place by
        /// AppendComfort, so later passes see the sorted order.
        /// </summary>
        private static readonly List<Piece> Nearby = new List<Piece>();
        /// <summary>
        /// Names of ungrouped pieces seen nearby in this refresh. AppendTips skips candidates whose
        /// names are already here.
        /// </summary>
        private static readonly HashSet<string> CountedNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keeps AppendTips from suggesting the same ungrouped name twice.
        /// </summary>
        private static readonly HashSet<string> TipNames = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<Tip> Tips = new List<Tip>();
        /// <summary>
        /// Candidates and CandidatePrefabs are parallel lists: index i of each refers to the same
        /// hammer piece.
        /// </summary>
        private static readonly List<Piece> Candidates = new List<Piece>();
        private static readonly List<GameObject> CandidatePrefabs = new List<GameObject>();
        /// <summary>
        /// Caches localized piece names keyed by the raw name. An entry is filled on the first
        /// lookup and is not cleared afterwards.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Wraps the game's own comparison, so the order in which runs are detected matches the
        /// order the game uses when counting comfort.
        /// </summary>
        private static readonly IComparer<Piece> ComfortOrder = Comparer<Piece>.Create(SE_Rested.PieceComfortSort);

        // The comfort pieces nearby by comfort group, since a group only
        // comforts once.
        private static string[] _groupNames;
        /// <summary>
        /// All three arrays are indexed by the integer value of Piece.ComfortGroup and sized by its
        /// number of names. Any value at or beyond that length is skipped.
        /// </summary>
        private static int[] _groupComfort;
        private static Piece[] _groupPiece;
        private static Piece[] _bestPiece;

        // Per ray, the compass point it looks toward, or -1 for straight up.
        private static int[] _rayCompass;
        /// <summary>
        /// Holds one flag per compass point, starting at north (index 0) and going clockwise in 45°
        /// steps. It is true when at least one cover ray toward that point hit nothing.
        /// </summary>
        private static readonly bool[] Open = new bool[8];
        /// <summary>
        /// The ObjectDB that Candidates was read from. A different instance triggers a reload.
        /// </summary>
        private static ObjectDB _candidatesFrom;

        /// <summary>
        /// The time of the next allowed refresh. Setting it to 0 makes the next Tick refresh at
        /// once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// The text currently handed to the card. Shown compares against it by reference.
        /// </summary>
        private static string _last;
        private static bool _sample;
        /// <summary>
        /// The last logged state. Comfort starts at -1, so the first check with logging on always
        /// writes a line.
        /// </summary>
        private static bool _loggedShelter;
        private static int _loggedComfort = -1;

        /// <summary>
        /// Fixed preview text built with made-up counts. It uses the same translation keys as the
        /// live text, so a translation shows up in the preview too.
        /// </summary>
        private static string Sample()
        {
            return Lang.T("ShelterComfort.NotSheltered", "<b>Not sheltered</b>") +
                Lang.F("ShelterComfort.Covered", ": covered {0} of {1} directions", 12, 17) +
                Lang.F("ShelterComfort.Needs", " (needs {0})", 14) +
                Lang.T("ShelterComfort.NoRoof", ", no roof") +
                Lang.T("ShelterComfort.AddRoof", "\nAdd a roof overhead") +
                Lang.F("ShelterComfort.CloseWalls", "\nClose the walls to the {0}",
                    Lang.T("ShelterComfort.North", "north") + Lang.T("ShelterComfort.And", " and ") + Lang.T("ShelterComfort.East", "east")) +
                Lang.F("ShelterComfort.Comfort", "\n<b>Comfort {0}</b>", 1) +
                Lang.T("ShelterComfort.BeyondOne", ": beyond 1 needs shelter") +
                Lang.F("ShelterComfort.GroupPiece", "\n{0}: {1} +{2}", GroupName("Fire"), "Campfire", 1) +
                Lang.F("ShelterComfort.BuildA", "\nBuild a {0}: +{1}", "Raven throne", 3);
        }

        public static void Bind(ConfigFile cfg)
        {
            _show = cfg.Bind(Section, "Shelter And Comfort Card", ShelterCardShow.AtBase,
                "A card that explains the game's Shelter status and comfort level where you stand: the " +
                "cover the game counts, the open directions to close, the comfort pieces counted and the " +
                "known pieces that would add the most comfort. At Base shows it inside a crafting " +
                "station's building range or a ward, or within 10 m of a comfort piece.");
            // The value is limited to 0–6. A value of 0 turns tips off, because AppendTips returns
            // when the count is not above zero.
            _tips = cfg.Bind(Section, "Comfort Tips", 3,
                new ConfigDescription(
                    "Most suggestions of known pieces that would raise the comfort where you stand, the " +
                    "largest gain first.",
                    new AcceptableValueRange<int>(0, 6)));
            _cover = cfg.Bind(Section, "Shelter Shows Cover", true,
                "The Shelter And Comfort card says how many of the game's 17 directions are covered, how " +
                "many shelter needs, and whether a roof is overhead.");
            _pieces = cfg.Bind(Section, "Shelter Shows Comfort Pieces", true,
                "The Shelter And Comfort card lists the comfort pieces the game counts where you stand, " +
                "each with what it adds.");
        }

        /// <summary>
        /// On the first frame with the editor open, this clears _last and calls Card.Show(null)
        /// once. Later editor frames return before anything is refreshed.
        /// </summary>
        public static void Tick(float now)
        {
            Card.Prepare();

            if (SeneaLHud.EditorOpen)
            {
                if (!_sample)
                {
                    _sample = true;
                    _last = null;
                    Card.Show(null);
                }
                return;
            }

            // On leaving the editor, setting _next to 0 forces a refresh on this same Tick, so
            // live text replaces the editor state immediately.
            if (_sample)
            {
                _sample = false;
                _next = 0f;
                Card.Show(null);
            }

            Player player = Player.m_localPlayer;
            // While any hiding condition holds, the card is cleared and _next is reset, so the
            // card refreshes as soon as it may show again.
            if (_show.Value == ShelterCardShow.Off || !ServerRules.Allows(RuleKey) || player == null ||
                player.IsDead() || Hud.instance == null || Hud.IsUserHidden())
            {
                Shown(null);
                _next = 0f;
                return;
            }

            // This throttles refreshes to once a second. For example, a refresh at now = 10.3 sets
            // _next to 11.3, and ticks before then return here.
            if (now < _next)
            {
                return;
            }
            _next = now + 1f;

            Refresh(player);
        }

        /// <summary>
        /// The comparison is by reference, so repeated nulls do nothing. Refresh passes a new
        /// string only after Same finds the built text differs from _last.
        /// </summary>
        private static void Shown(string text)
        {
            if (!ReferenceEquals(text, _last))
            {
                _last = text;
                Card.Show(text);
            }
        }

        /// <summary>
        /// A new array is built on each access, so the names follow the current translation. The
        /// order matches the compass indices from Setup: 0 north, 2 east, 4 south, 6 west.
        /// </summary>
        private static string[] Compass => new[] {
            Lang.T("ShelterComfort.North", "north"), Lang.T("ShelterComfort.Northeast", "northeast"), Lang.T("ShelterComfort.East", "east"), Lang.T("ShelterComfort.Southeast", "southeast"),
            Lang.T("ShelterComfort.South", "south"), Lang.T("ShelterComfort.Southwest", "southwest"), Lang.T("ShelterComfort.West", "west"), Lang.T("ShelterComfort.Northwest", "northwest") };

        // The translated name of a comfort group.
        private static string GroupName(string name)
        {
            // Names not matched here are returned unchanged. For live groups that means the
            // SettingsPage.Pretty form of the enum name.
            switch (name)
            {
                case "Fire": return Lang.T("ShelterComfort.GroupFire", "Fire");
                case "Bed": return Lang.T("ShelterComfort.GroupBed", "Bed");
                case "Banner": return Lang.T("ShelterComfort.GroupBanner", "Banner");
                case "Chair": return Lang.T("ShelterComfort.GroupChair", "Chair");
                case "Table": return Lang.T("ShelterComfort.GroupTable", "Table");
                case "Carpet": return Lang.T("ShelterComfort.GroupCarpet", "Carpet");
                default: return name;
            }
        }

        /// <summary>
        /// This runs its work only once, guarded by _rayCompass being non-null. It maps each cover
        /// ray's horizontal part to a compass index from Atan2(x, z) in 45° steps. For example,
        /// (1,0,0) gives 90° → 2 (east), and (-1,0,0) gives -90° → -2, then (-2 % 8 + 8) % 8 = 6
        /// (west). A ray with no horizontal part gets -1.
        /// </summary>
        private static void Setup()
        {
            if (_rayCompass != null)
            {
                return;
            }

            Cover.Setup();
            Vector3[] rays = Cover.m_coverRays;
            _rayCompass = new int[rays.Length];
            for (int i = 0; i < rays.Length; i++)
            {
                Vector3 r = rays[i];
                _rayCompass[i] = (r.x == 0f && r.z == 0f)
                    ? -1
                    : (Mathf.RoundToInt(Mathf.Atan2(r.x, r.z) * Mathf.Rad2Deg / 45f) % 8 + 8) % 8;
            }

            // The group arrays are allocated once here and reused every refresh.
            string[] names = Enum.GetNames(typeof(Piece.ComfortGroup));
            _groupNames = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                _groupNames[i] = SettingsPage.Pretty(names[i]);
            }
            _groupComfort = new int[names.Length];
            _groupPiece = new Piece[names.Length];
            _bestPiece = new Piece[names.Length];
        }

        private static void Refresh(Player player)
        {
            Setup();
            Vector3 at = player.transform.position;

            // Pieces within 10 m, sorted the way the game sorts them.
            Nearby.Clear();
            // The order returned here does not matter. AppendComfort sorts Nearby before reading
            // runs from it.
            Piece.GetAllComfortPiecesInRadius(at, ComfortRadius, Nearby);

            // At Base, away from anything: to a crafting station's building
            // range, a ward, or a comfort piece. The game's status card would
            // name "Not sheltered", and a card per player that does nothing
            // where they are is the clutter this whole mod works against.
            if (_show.Value == ShelterCardShow.AtBase && Nearby.Count == 0 &&
                !InBuildRange(at) && !InWard(at))
            {
                Shown(null);
                return;
            }

            Text.Length = 0;
            // Shelter and comfort come from the game itself. The Append methods only explain them
            // and never change these values.
            bool sheltered = player.InShelter();
            AppendShelter(player, sheltered);

            int comfort = SE_Rested.CalculateComfortLevel(player);
            AppendComfort(player, sheltered, comfort);
            // This must come after AppendComfort, because it reads _groupComfort and CountedNames
            // as filled there.
            AppendTips(player);

            LogChange(sheltered, comfort);

            // Comparing the builder character by character avoids allocating a string every second
            // when nothing changed.
            if (_last == null || !Same(Text, _last))
            {
                Shown(Text.ToString());
            }
        }

        /// <summary>The player is inside a crafting station's building range.</summary>
        private static bool InBuildRange(Vector3 at)
        {
            // Distance is measured on the horizontal plane only. Null stations and stations with a
            // build range of 0 are ignored.
            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                if (station != null && station.GetStationBuildRange() > 0f &&
                    Utils.DistanceXZ(station.transform.position, at) < station.GetStationBuildRange())
                {
                    return true;
                }
            }
            return false;
        }

        private static bool InWard(Vector3 at)
        {
            // A radius of 0 tests the position itself. Null entries are skipped.
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                if (area != null && area.IsInside(at, 0f))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The cover rays SE_Rested.CalculateShelterCoverage casts, run here
        /// to find the open directions, and the roof cast of
        /// Character.InShelter.
        /// </summary>
        private static void AppendShelter(Player player, bool sheltered)
        {
            Vector3[] rays = Cover.m_coverRays;
            Vector3 center = player.GetCenterPoint();
            bool spaceAbove = false;

            // Cleared on each call, so directions from an earlier refresh never carry over.
            for (int i = 0; i < Open.Length; i++)
            {
                Open[i] = false;
            }

            for (int i = 0; i < rays.Length; i++)
            {
                Vector3 r = rays[i];
                // Each ray starts RayStart along its own direction from the center, and is
                // shortened so that it ends RayLength from the center. Any hit counts as covered.
                // Several rays can share a compass point, and any clear one marks that point open.
                bool clear = !Physics.Raycast(
                    center + r * RayStart, r, out _, RayLength - RayStart, Cover.m_coverRayMask);
                if (clear)
                {
                    if (_rayCompass[i] < 0)
                    {
                        spaceAbove = true;
                    }
                    else
                    {
                        Open[_rayCompass[i]] = true;
                    }
                }
            }

            // For example, with 17 rays and a cover percentage of 0.7, 11.9 rounds to 12 covered.
            int covered = Mathf.RoundToInt(player.m_coverPercentage * rays.Length);
            // For example, with 17 rays, 0.8 × 17 = 13.6 rounds up to 14, which is the count shown
            // as "needs".
            int sheltering = Mathf.CeilToInt(ShelterShare * rays.Length);
            // The roof state has three values: 1 means the game says the player is under a roof; 2
            // means the upward sphere cast hits something within 100 m but the game does not count
            // it as a roof; 0 means nothing was hit.
            int roof = player.m_underRoof
                ? 1
                : Physics.SphereCastNonAlloc(center, 0.1f, Vector3.up, Hits, RoofLength, Cover.m_coverRayMask) > 0
                    ? 2
                    : 0;

            Text.Append(sheltered
                ? Lang.T("ShelterComfort.Sheltered", "<b>Sheltered</b>")
                : Lang.T("ShelterComfort.NotSheltered", "<b>Not sheltered</b>"));
            if (_cover.Value)
            {
                Text.Append(Lang.F("ShelterComfort.Covered", ": covered {0} of {1} directions", covered, rays.Length));
                if (!sheltered)
                {
                    Text.Append(Lang.F("ShelterComfort.Needs", " (needs {0})", sheltering));
                }
                Text.Append(roof == 1 ? Lang.T("ShelterComfort.RoofOverhead", ", roof overhead")
                    : roof == 2 ? Lang.T("ShelterComfort.RoofLeaks", ", roof leaks")
                    : Lang.T("ShelterComfort.NoRoof", ", no roof"));
            }

            // A sheltered player gets no building advice.
            if (sheltered)
            {
                return;
            }
            // A roof state of 2 asks for a solid roof. Otherwise a missing roof, or a clear
            // straight-up ray even under a counted roof, asks for a roof.
            if (roof == 2)
            {
                Text.Append(Lang.T("ShelterComfort.SolidRoof", "\nPut a solid roof overhead"));
            }
            else if (roof == 0 || spaceAbove)
            {
                Text.Append(Lang.T("ShelterComfort.AddRoof", "\nAdd a roof overhead"));
            }
            AppendWalls();
        }

        /// <summary>
        /// Names the open directions to wall off: every open cardinal, and a
        /// diagonal only when both directions beside it are closed.
        /// </summary>
        private static void AppendWalls()
        {
            // When all eight points are open, this prints one line instead of a list of
            // directions.
            bool all = true;
            for (int i = 0; i < Open.Length; i++)
            {
                all &= Open[i];
            }
            if (all)
            {
                Text.Append(Lang.T("ShelterComfort.WallsAround", "\nBuild walls all around"));
                return;
            }

            // The names are counted first, so the last separator can be " and ". For example, with
            // only north, east and south open, the line reads "north, east and south".
            int named = 0;
            for (int i = 0; i < Open.Length; i++)
            {
                if (Named(i))
                {
                    named++;
                }
            }
            if (named == 0)
            {
                return;
            }

            var sb = new StringBuilder();
            string[] compass = Compass;
            int done = 0;
            for (int d = 0; d < Open.Length; d++)
            {
                if (Named(d))
                {
                    if (done > 0)
                    {
                        sb.Append(done == named - 1 ? Lang.T("ShelterComfort.And", " and ") : ", ");
                    }
                    sb.Append(compass[d]);
                    done++;
                }
            }
            Text.Append(Lang.F("ShelterComfort.CloseWalls", "\nClose the walls to the {0}", sb.ToString()));
        }

        /// <summary>
        /// Cardinals are always named when open. A diagonal is named only when its two neighbours,
        /// (d+7)%8 and (d+1)%8, are both closed. For example, northeast open with north and east
        /// closed is named; with north also open, only north is named.
        /// </summary>
        private static bool Named(int direction)
        {
            return Open[direction] && (direction % 2 == 0 ||
                (!Open[(direction + 7) % 8] && !Open[(direction + 1) % 8]));
        }

        /// <summary>
        /// The pieces SE_Rested.CalculateComfortLevel counts, from the same
        /// sorted list: a group counts through the first piece of its run,
        /// pieces outside a group once per name.
        /// </summary>
        private static void AppendComfort(Player player, bool sheltered, int comfort)
        {
            // This resets the state filled on the previous refresh, before the counting pass.
            for (int i = 0; i < _groupComfort.Length; i++)
            {
                _groupComfort[i] = 0;
                _groupPiece[i] = null;
            }
            CountedNames.Clear();

            Nearby.Sort(ComfortOrder);
            Piece previous = null;
            int others = 0;
            foreach (Piece p in Nearby)
            {
                // A piece of the same group or name as the one before it
                // adds nothing.
                bool continuing = previous != null &&
                    ((p.m_comfortGroup != Piece.ComfortGroup.None && p.m_comfortGroup == previous.m_comfortGroup) ||
                     p.m_name == previous.m_name);
                previous = p;
                if (continuing)
                {
                    continue;
                }

                // An ungrouped piece's name goes into CountedNames even when its comfort is 0, but
                // only names with comfort above 0 add to others.
                int group = (int)p.m_comfortGroup;
                if (group == (int)Piece.ComfortGroup.None)
                {
                    if (CountedNames.Add(p.m_name) && p.GetComfort() > 0)
                    {
                        others++;
                    }
                    continue;
                }
                if (group >= _groupPiece.Length)
                {
                    continue;
                }
                // The group's comfort comes from GetComfort on the first piece of its run, not
                // from the pieces that follow it.
                _groupPiece[group] = p;
                _groupComfort[group] = p.GetComfort();
            }

            // The level shown is the game's, from CalculateComfortLevel. The pieces listed below
            // are this method's own reading of the same list.
            Text.Append(Lang.F("ShelterComfort.Comfort", "\n<b>Comfort {0}</b>", comfort));
            if (!sheltered)
            {
                Text.Append(Lang.T("ShelterComfort.BeyondOne", ": beyond 1 needs shelter"));
            }
            if (player.m_nearFireTimer >= NearFireSeconds)
            {
                Text.Append(Lang.T("ShelterComfort.NoFire", "\nNo fire within reach to rest by"));
            }
            if (!_pieces.Value)
            {
                return;
            }

            for (int g = 1; g < _groupPiece.Length; g++)
            {
                if (_groupPiece[g] != null && _groupComfort[g] > 0)
                {
                    Text.Append(Lang.F("ShelterComfort.GroupPiece", "\n{0}: {1} +{2}", GroupName(_groupNames[g]), Name(_groupPiece[g]), _groupComfort[g]));
                }
            }
            // The second pass lists ungrouped pieces with comfort above 0. It skips a piece only
            // when the piece right before it in the sorted list has the same name.
            if (others > 0)
            {
                Text.Append(Lang.T("ShelterComfort.Other", "\nOther: "));
                int done = 0;
                previous = null;
                foreach (Piece p in Nearby)
                {
                    bool continuing = previous != null && p.m_name == previous.m_name;
                    previous = p;
                    if (continuing || p.m_comfortGroup != Piece.ComfortGroup.None || p.GetComfort() <= 0)
                    {
                        continue;
                    }
                    if (done > 0)
                    {
                        Text.Append(", ");
                    }
                    Text.Append(Name(p)).Append(" +").Append(p.GetComfort());
                    done++;
                }
            }
        }

        /// <summary>
        /// Suggests known comfort pieces: per group the best one that beats
        /// what counts there, and ungrouped ones not yet counted, the largest
        /// gain first.
        /// </summary>
        private static void AppendTips(Player player)
        {
            int count = _tips.Value;
            // LoadCandidates also returns false when no ObjectDB exists or the hammer yields no
            // comfort pieces. Either way, no tips are shown.
            if (count <= 0 || !LoadCandidates())
            {
                return;
            }

            for (int i = 0; i < _bestPiece.Length; i++)
            {
                _bestPiece[i] = null;
            }
            Tips.Clear();
            TipNames.Clear();

            for (int i = 0; i < Candidates.Count; i++)
            {
                Piece c = Candidates[i];
                if (c == null || !Known(player, c, CandidatePrefabs[i]))
                {
                    continue;
                }
                int group = (int)c.m_comfortGroup;
                if (group == (int)Piece.ComfortGroup.None)
                {
                    // An ungrouped piece is suggested only when no piece of its name is counted
                    // nearby. Its gain is its full m_comfort.
                    if (!CountedNames.Contains(c.m_name) && TipNames.Add(c.m_name))
                    {
                        Add(new Tip { Piece = c, Gain = c.m_comfort });
                    }
                }
                else if (group < _bestPiece.Length && c.m_comfort > _groupComfort[group] &&
                         (_bestPiece[group] == null || c.m_comfort > _bestPiece[group].m_comfort))
                {
                    _bestPiece[group] = c;
                }
            }

            // The gain is the difference from what is already counted. For example, a counted Fire
            // piece giving +1 and a known Fire piece with comfort 3 gives a tip of +2.
            for (int group = 1; group < _bestPiece.Length; group++)
            {
                if (_bestPiece[group] != null)
                {
                    Add(new Tip { Piece = _bestPiece[group], Gain = _bestPiece[group].m_comfort - _groupComfort[group] });
                }
            }

            // Only the first count tips are printed, and these are the largest gains because Add
            // keeps Tips ordered.
            for (int i = 0; i < Tips.Count && i < count; i++)
            {
                string name = Name(Tips[i].Piece);
                // The article is chosen by the first letter of the localized name: "Raven throne"
                // gets "a", and a name starting with a vowel gets "an".
                Text.Append(StartsWithVowel(name)
                    ? Lang.F("ShelterComfort.BuildAn", "\nBuild an {0}: +{1}", name, Tips[i].Gain)
                    : Lang.F("ShelterComfort.BuildA", "\nBuild a {0}: +{1}", name, Tips[i].Gain));
            }
        }

        /// <summary>
        /// This is an insertion sort, largest gain first; a new tip goes after existing tips with
        /// an equal gain. For example, inserting gain 2 into [3, 1] steps back past 1, stops at 3
        /// and gives [3, 2, 1].
        /// </summary>
        private static void Add(Tip tip)
        {
            int at = Tips.Count;
            while (at > 0 && Tips[at - 1].Gain < tip.Gain)
            {
                at--;
            }
            Tips.Insert(at, tip);
        }

        /// <summary>
        /// The recipe is known, the piece is enabled or in the current
        /// season, and its requirements are known.
        /// </summary>
        private static bool Known(Player player, Piece piece, GameObject prefab)
        {
            if (!player.IsRecipeKnown(piece.m_name))
            {
                return false;
            }
            // A disabled piece still qualifies when the player's current season lists its prefab.
            if (!piece.m_enabled &&
                (player.CurrentSeason == null || !player.CurrentSeason.Pieces.Contains(prefab)))
            {
                return false;
            }
            return player.HaveRequirements(piece, Player.RequirementMode.IsKnown);
        }

        /// <summary>
        /// The comfort pieces in the hammer's build pieces. Kept until the
        /// ObjectDB is replaced.
        /// </summary>
        private static bool LoadCandidates()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return false;
            }
            // The result is cached per ObjectDB instance. When the hammer is missing,
            // _candidatesFrom is still set, so the same instance keeps returning false without
            // searching again.
            if (ReferenceEquals(_candidatesFrom, db))
            {
                return Candidates.Count > 0;
            }
            _candidatesFrom = db;
            Candidates.Clear();
            CandidatePrefabs.Clear();

            GameObject hammer = db.GetItemPrefab("Hammer");
            ItemDrop hammerDrop = hammer == null ? null : hammer.GetComponent<ItemDrop>();
            PieceTable table = hammerDrop == null ? null : hammerDrop.m_itemData.m_shared.m_buildPieces;
            if (table == null)
            {
                return false;
            }
            // Only the build pieces of the item named "Hammer" are scanned. Null prefabs, prefabs
            // without a Piece, and pieces with m_comfort of 0 or less are skipped.
            foreach (GameObject prefab in table.m_pieces)
            {
                Piece p = prefab == null ? null : prefab.GetComponent<Piece>();
                if (p != null && p.m_comfort > 0)
                {
                    Candidates.Add(p);
                    CandidatePrefabs.Add(prefab);
                }
            }
            DebugLog.Write("shelter", $"{Candidates.Count} comfort pieces in the hammer's build pieces");
            return Candidates.Count > 0;
        }

        private static string Name(Piece piece)
        {
            if (!Names.TryGetValue(piece.m_name, out string name))
            {
                // Without a Localization instance the raw name is used, and it is cached the same
                // way as a translated one.
                name = Localization.instance == null ? piece.m_name : Localization.instance.Localize(piece.m_name);
                Names[piece.m_name] = name;
            }
            return name;
        }

        private static bool StartsWithVowel(string name)
        {
            // Only the first character is checked, against Latin vowels in both cases. An empty
            // name counts as not starting with a vowel.
            return name.Length > 0 && "AEIOUaeiou".IndexOf(name[0]) >= 0;
        }

        /// <summary>
        /// Compares length first, then each character, so the builder is never turned into a
        /// string.
        /// </summary>
        private static bool Same(StringBuilder built, string text)
        {
            if (built.Length != text.Length)
            {
                return false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                if (built[i] != text[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static void LogChange(bool sheltered, int comfort)
        {
            // Writes only while logging is on and the shelter state or comfort level changed since
            // the last write.
            if (!DebugLog.On || (sheltered == _loggedShelter && comfort == _loggedComfort))
            {
                return;
            }
            _loggedShelter = sheltered;
            _loggedComfort = comfort;
            DebugLog.Write("shelter", $"{(sheltered ? "sheltered" : "not sheltered")}, comfort {comfort}, {Nearby.Count} comfort pieces within {ComfortRadius} m");
        }
    }

    // Where the shelter and comfort card shows.
    internal enum ShelterCardShow
    {
        /// <summary>
        /// Off hides the card, AtBase shows it only near a station, ward or comfort piece, and
        /// Always skips that check.
        /// </summary>
        Off,
        AtBase,
        Always,
    }
}
