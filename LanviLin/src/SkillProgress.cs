/*
 * Shows a fading card of recent skill gains for the local player. A Harmony patch on
 * Skills.RaiseSkill records the level and fill before each raise. When the raise changed anything,
 * Gained moves that skill to the front of Entries and marks the rows dirty. Tick builds the card
 * once a Hud exists, redraws dirty rows, and fades the whole group by how long ago the last gain
 * was. While the HUD editor shows the HUD mode, the card shows sample rows at full opacity
 * instead.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    /// <summary>
    /// A card that appears while skills are gaining experience, listing the most recent
    /// skills with their level, progress toward the next level and the last gain, and
    /// fading out once the gains stop.
    /// </summary>
    internal static class SkillProgress
    {
        private const string Section = "Status Cards";
        private const string ElementId = "SkillProgress";
        /// <summary>
        /// Caps both the Entries and Rows arrays; the "Skill Progress Rows" setting can show fewer
        /// rows but never more.
        /// </summary>
        private const int MaxRows = 5;
        private const float Width = 270f;
        private const float RowHeight = 42f;
        private const float Gap = 4f;
        private const float FadeSeconds = 0.8f;
        private const int SortingOrder = 27;
        /// <summary>
        /// Looked up among the loaded plugins by this id only, to tell whether Skills Reworked is
        /// present.
        /// </summary>
        private const string SkillsReworkedGuid = "M2Valheim.SkillsReworked";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _seconds;
        private static ConfigEntry<int> _rows;
        private static ConfigEntry<bool> _showLevel;
        private static ConfigEntry<bool> _showPercent;
        private static ConfigEntry<bool> _showGain;

        /// <summary>
        /// Entries hold the most recent skill first and only the first _count are live; Rows are
        /// the matching UI rows, built once in Build.
        /// </summary>
        private static readonly Entry[] Entries = new Entry[MaxRows];
        private static readonly Row[] Rows = new Row[MaxRows];
        private static int _count;
        private static bool _dirty;
        /// <summary>
        /// Starts far in the past, so the fade formula gives zero before any gain has been noted.
        /// </summary>
        private static float _last = float.MinValue;
        /// <summary>
        /// True while the rows hold the editor's sample values rather than real entries.
        /// </summary>
        private static bool _sample;
        /// <summary>
        /// The row count the card was last sized for; starting at 0 makes the first Tick size it,
        /// since the setting's range starts at 1.
        /// </summary>
        private static int _sized;

        private static RectTransform _root;
        private static CanvasGroup _group;

        // Skills Reworked ships its own XP bar and SeneaL UI can show it; when it does,
        // that bar is the progress display, so ours stands aside. Found only across
        // plugins, never linked to.
        private static bool _resolved;
        private static bool _skillsReworked;
        private static ConfigEntry<bool> _srXpBar;

        public static void Bind(ConfigFile cfg)
        {
            _enabled = cfg.Bind(Section, "Skill Progress", true,
                "A card that appears when you gain skill experience, with the skill, its level and how far it is to the next level, and fades out when the gains stop." +
                " Stands aside while SeneaL UI shows Skills Reworked's XP bar.");
            _seconds = cfg.Bind(Section, "Skill Progress Seconds", 6, new ConfigDescription(
                "Seconds the Skill Progress card stays after the last gain before it fades out.",
                new AcceptableValueRange<int>(1, 30)));
            _rows = cfg.Bind(Section, "Skill Progress Rows", 2, new ConfigDescription(
                "Most skills the Skill Progress card shows at once, the most recent first.",
                new AcceptableValueRange<int>(1, MaxRows)));
            _showLevel = cfg.Bind(Section, "Skill Progress Shows Level", true,
                "The Skill Progress card names each skill's level beside its name.");
            _showPercent = cfg.Bind(Section, "Skill Progress Shows Percent", true,
                "The Skill Progress card says how far each skill is toward its next level, in percent.");
            _showGain = cfg.Bind(Section, "Skill Progress Shows Gain", true,
                "The Skill Progress card says how much of a level the last gain added, in percent.");

            // Changing what a row shows drops the sample and forces the rows to be rewritten on
            // the next Tick.
            EventHandler changed = (_, __) => { _sample = false; _dirty = true; };
            _showLevel.SettingChanged += changed;
            _showPercent.SettingChanged += changed;
            _showGain.SettingChanged += changed;
        }

        public static void Tick(float now)
        {
            // Built lazily and only once a Hud exists; every later call finds _root already set.
            if (_root == null)
            {
                if (Hud.instance == null)
                {
                    return;
                }
                Build();
            }
            if (_sized != _rows.Value)
            {
                _sized = _rows.Value;
                _dirty = true;
                _sample = false;
                // Height covers the chosen rows without a trailing gap; for 2 rows it is 2 × (42 +
                // 4) − 4 = 88.
                _root.sizeDelta = new Vector2(Width, Mathf.Clamp(_sized, 1, MaxRows) * (RowHeight + Gap) - Gap);
            }

            Player player = Player.m_localPlayer;
            bool editing = SeneaLHud.Editing(ElementMode.Hud);
            bool on = _enabled.Value && ServerRules.Allows(ElementId)
                   && player != null && !player.IsDead() && Hud.instance != null
                   && !Hud.IsUserHidden() && !SeneaLShowsXpBar();

            // In the editor the sample is shown whatever `on` says, so the card can be placed even
            // when hidden or off.
            if (editing)
            {
                if (!_sample)
                {
                    _sample = true;
                    ShowSample();
                }
                Show(1f);
                return;
            }
            // On leaving the editor the sample text must be replaced, so the real entries are
            // redrawn.
            if (_sample)
            {
                _sample = false;
                _dirty = true;
            }

            // Fully visible for _seconds after the last gain, then linear over FadeSeconds. With 6
            // seconds set and 6.4 seconds since the gain, this gives 1 − 0.4/0.8 = 0.5.
            float alpha = on && _count > 0
                ? Mathf.Clamp01(1f - (now - _last - _seconds.Value) / FadeSeconds)
                : 0f;
            if (alpha <= 0f)
            {
                // Once faded, or while the card is not allowed, the list is forgotten so the next
                // gain starts a fresh card.
                _count = 0;
                Show(0f);
                return;
            }

            if (_dirty)
            {
                _dirty = false;
                // Only rows that are both live and allowed by the setting are filled; the rest are
                // hidden.
                int visible = Mathf.Min(_count, _rows.Value);
                for (int i = 0; i < MaxRows; i++)
                {
                    if (i < visible) Rows[i].Set(Entries[i]);
                    else Rows[i].Hide();
                }
            }
            Show(alpha);
        }

        private static void Show(float alpha)
        {
            // The root stays active even at alpha 0; only the CanvasGroup hides it, and alpha is
            // written only when it changes.
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            if (_group.alpha != alpha) _group.alpha = alpha;
        }

        private static void ShowSample()
        {
            // The first shown row uses Woodcutting sample values and every further shown row uses
            // the Run sample.
            for (int i = 0; i < MaxRows; i++)
            {
                bool show = i < _rows.Value;
                if (show)
                {
                    bool first = i == 0;
                    Rows[i].Set(new Entry
                    {
                        Name = Localization.instance.Localize(first ? "$skill_woodcutting" : "$skill_run"),
                        Level = first ? 23 : 41,
                        Share = first ? 0.47f : 0.82f,
                        Gain = first ? 1.2f : 0.30f,
                    });
                }
                else Rows[i].Hide();
            }
        }

        private static bool SeneaLShowsXpBar()
        {
            // The plugin check and the SeneaL UI entry are found once and cached, but the entry's
            // Value is read on every call, so toggling that setting takes effect at once.
            if (!_resolved)
            {
                _resolved = true;
                _skillsReworked = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(SkillsReworkedGuid);
                var plugin = TypeLookup.Find("SeneaLUI.Plugin");
                var property = plugin == null ? null : AccessTools.Property(plugin, "SrXpBar");
                _srXpBar = property == null ? null : property.GetValue(null, null) as ConfigEntry<bool>;
            }
            return _skillsReworked && _srXpBar != null && _srXpBar.Value;
        }

        /// <summary>Notes a gain, reading the level and fill before and after the raise.</summary>
        private static void Gained(Skills.SkillType type, Skills.Skill skill, float levelBefore, float shareBefore)
        {
            // Read after the raise; levelBefore and shareBefore come from the prefix.
            int level = (int)skill.m_level;
            float share = skill.GetLevelPercentage();

            // When the level turned over, the gain is what was left of the old level
            // plus the fill of the new one.
            float gain = level > (int)levelBefore ? (1f - shareBefore) + share : share - shareBefore;

            // Linear search; when the skill is not listed, existing ends equal to _count.
            int existing = 0;
            while (existing < _count && Entries[existing].Type != type) existing++;
            // A listed skill reuses its stored name instead of translating it again.
            string name = existing < _count ? Entries[existing].Name : SkillName(skill);

            // Move-to-front. With [A, B, C] and a gain on B, the shift gives [A, A, C], then slot
            // 0 becomes B: [B, A, C]. A new skill grows the list up to MaxRows, and when the list
            // is full the shift starts at the last slot, dropping the oldest entry.
            if (existing == _count && _count < MaxRows) _count++;
            for (int i = Mathf.Min(existing, MaxRows - 1); i > 0; i--) Entries[i] = Entries[i - 1];
            // Gain is stored in percent of a level. From level 23 at 0.9 to level 24 at 0.1, it is
            // (1 − 0.9) + 0.1 = 0.2, stored as 20.
            Entries[0] = new Entry { Type = type, Name = name, Level = level, Share = share, Gain = gain * 100f };

            // Taken from Time.time, so the fade in Tick measures against the same clock only when
            // Tick is given that time.
            _last = Time.time;
            _dirty = true;
        }

        private static string SkillName(Skills.Skill skill)
        {
            // A translation that is empty or starts with "[" is treated as missing, and the enum
            // name is spaced out by SettingsPage.Pretty instead.
            string translated = Localization.instance == null
                ? null : Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLower());
            return !string.IsNullOrEmpty(translated) && !translated.StartsWith("[") ? translated : SettingsPage.Pretty(skill.m_info.m_skill.ToString());
        }

        private static void Build()
        {
            // The card has its own overlay canvas, kept across scene loads, with a fixed sorting
            // order and a scaler tied to the skin and resolution helpers.
            var host = new GameObject("LanviLin_SkillProgress",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            host.GetComponent<CanvasScaler>().referencePixelsPerUnit = SkinScale.Ppu;
            ResolutionScale.Track(host.GetComponent<CanvasScaler>());
            UnityEngine.Object.DontDestroyOnLoad(host);
            var canvas = host.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;

            _root = new GameObject("rows", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<RectTransform>();
            _root.SetParent(host.transform, false);
            // Anchored at the screen's left middle and offset 24 right and 40 up; the group
            // neither takes input nor blocks raycasts.
            _root.anchorMin = _root.anchorMax = new Vector2(0f, 0.5f);
            _root.pivot = new Vector2(0f, 0.5f);
            _root.anchoredPosition = new Vector2(24f, 40f);
            _group = _root.GetComponent<CanvasGroup>();
            _group.alpha = 0f;
            _group.interactable = false;
            _group.blocksRaycasts = false;

            // All MaxRows rows are built up front, so a change to the row setting only shows or
            // hides rows.
            for (int i = 0; i < MaxRows; i++) Rows[i] = new Row(_root, i);

            // Starts inactive at alpha 0; Show activates it on the first Tick that reaches it.
            _root.gameObject.SetActive(false);
            SeneaLHud.Register(ElementId, Lang.T("SkillProgress.ElementName", "Skill Progress"),
                _root, ElementMode.Hud);
        }

        private struct Entry { public Skills.SkillType Type; public string Name; public int Level; public float Share; public float Gain; }

        private sealed class Row
        {
            private readonly GameObject _object;
            private readonly TextMeshProUGUI _name;
            private readonly TextMeshProUGUI _right;
            private readonly RectTransform _fill;
            private readonly float _barWidth;

            public Row(RectTransform parent, int index)
            {
                _object = new GameObject("row" + index, typeof(RectTransform));
                // Rows stack downward from the root's top-left, row i at y = −i × 46.
                var root = Place((RectTransform)_object.transform, parent, new Vector2(0f, -index * (RowHeight + Gap)), new Vector2(Width, RowHeight));
                SeneaLTheme.Back(root, "Glass78", 42);

                _name = Text(root, "name", new Vector2(10f, -4f), new Vector2(120f, 22f), 14f, TextAlignmentOptions.Left, "SemiBold");
                _right = Text(root, "right", new Vector2(120f, -5f), new Vector2(140f, 22f), 13f, TextAlignmentOptions.Right, "Regular");

                // Leaves a 10-unit margin on each side of the 270-wide row.
                _barWidth = 250f;
                var bar = Place(new GameObject("bar", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>(),
                    root, new Vector2(10f, -30f), new Vector2(_barWidth, 6f));
                Sprite track = SeneaLTheme.Panel("Track", 6).Sprite;
                var trackImage = bar.GetComponent<Image>();
                trackImage.sprite = track;
                // Without a theme track sprite, the track falls back to plain half-transparent
                // black.
                trackImage.type = track == null ? Image.Type.Simple : Image.Type.Sliced;
                trackImage.color = track == null ? new Color(0f, 0f, 0f, 0.5f) : Color.white;
                trackImage.raycastTarget = false;
                _fill = Place(new GameObject("fill", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>(),
                    bar, Vector2.zero, new Vector2(_barWidth, 6f));
                Graphic fillImage = _fill.GetComponent<Image>();
                fillImage.color = SeneaLTheme.Color("Gold", new Color(0.95f, 0.78f, 0.30f));
                fillImage.raycastTarget = false;
            }

            public void Set(Entry entry)
            {
                _name.text = _showLevel.Value ? Lang.F("SkillProgress.NameLevel", "{0}  level {1}", entry.Name, entry.Level) : entry.Name;

                var parts = new System.Collections.Generic.List<string>(2);
                if (_showPercent.Value) parts.Add(Lang.F("SkillProgress.PercentToLevel", "{0:0}% to {1}", entry.Share * 100f, entry.Level + 1));
                // Gains below 0.1 % get two decimals, so 0.03 shows as "+0.03%" rather than
                // "+0.0%".
                if (_showGain.Value) parts.Add(entry.Gain < 0.1f ? $"+{entry.Gain:0.00}%" : $"+{entry.Gain:0.0}%");
                _right.text = string.Join("  ", parts);
                // The fill is a fraction of the track width: a share of 0.47 gives 117.5 of 250.
                _fill.sizeDelta = new Vector2(_barWidth * Mathf.Clamp01(entry.Share), _fill.sizeDelta.y);

                if (!_object.activeSelf) _object.SetActive(true);
            }

            public void Hide()
            {
                if (_object.activeSelf) _object.SetActive(false);
            }

            private static RectTransform Place(RectTransform rect, RectTransform parent, Vector2 at, Vector2 size)
            {
                rect.SetParent(parent, false);
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                rect.anchoredPosition = at;
                rect.sizeDelta = size;
                return rect;
            }

            private static TextMeshProUGUI Text(RectTransform parent, string name, Vector2 at, Vector2 size, float fontSize, TextAlignmentOptions align, string font)
            {
                GameObject host = Place(new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(), parent, at, size).gameObject;
                // The text component is added, and its theme font set, while the host is inactive;
                // the host is then activated.
                host.SetActive(false);
                var text = host.AddComponent<TextMeshProUGUI>();
                TMP_FontAsset asset = SeneaLTheme.Font(font);
                if (asset != null) text.font = asset;
                host.SetActive(true);
                text.fontSize = fontSize;
                text.alignment = align;
                text.color = SeneaLTheme.Color("Parchment", new Color(0.93f, 0.88f, 0.76f));
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Ellipsis;
                RectTransform rect = text.rectTransform;
                // Ensures room for the font size. At 14 the minimum is ceil(20.3) = 21, below the
                // 22 given, so both texts keep their height.
                rect.sizeDelta = new Vector2(rect.sizeDelta.x, Mathf.Max(rect.sizeDelta.y, Mathf.Ceil(fontSize * 1.45f)));
                text.raycastTarget = false;
                return text;
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        internal static class RaisePatch
        {
            /// <summary>
            /// A Level of −1 tells the postfix to skip. That happens for the None skill, before
            /// Bind has run, when the card is off, or when the skills belong to anyone but the
            /// local player.
            /// </summary>
            private static void Prefix(Skills __instance, Skills.SkillType skillType, out (float Level, float Share, float Accumulator) __state)
            {
                __state = (-1f, 0f, 0f);
                if (skillType == Skills.SkillType.None || _enabled == null || !_enabled.Value
                    || Player.m_localPlayer == null || __instance.m_player != Player.m_localPlayer)
                {
                    return;
                }
                Skills.Skill skill = __instance.GetSkill(skillType);
                // Level, fill and accumulator are recorded before the raise so the postfix can
                // tell whether anything moved.
                __state = (skill.m_level, skill.GetLevelPercentage(), skill.m_accumulator);
            }

            private static void Postfix(Skills __instance, Skills.SkillType skillType, (float Level, float Share, float Accumulator) __state)
            {
                if (__state.Level < 0f) return;
                Skills.Skill skill = __instance.GetSkill(skillType);
                // A raise that changed neither the level nor the accumulator is not shown as a
                // gain.
                if (skill.m_level != __state.Level || skill.m_accumulator != __state.Accumulator)
                {
                    Gained(skillType, skill, __state.Level, __state.Share);
                }
            }
        }
    }
}
