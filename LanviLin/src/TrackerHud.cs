using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Hud;
using SeneaLUI.Inv;
using SeneaLUI.Patches;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Components = SeneaLUI.Components;

namespace LanviLin
{
	// The Tracker's window: every tracked goal with the materials it still
	// needs, in columns and pages that fit the room on screen, with pickers for
	// new goals while the cursor is free. It also adds a track star to the
	// crafting window's detail pane and to each row of the Skill Tree, and lets
	// a click on a material track that material.
	internal sealed class TrackerHud : ITrackerHud
	{
		public const string ElementId = "Tracker";

		private const float Width = 280f;
		private const float Pad = 12f;
		private const float HeadH = 26f;
		private const float LineH = 20f;
		private const int SortingOrder = 31;

		private static readonly Color Enough = Palette.Rgba(140, 204, 110, 1f);
		private static readonly Vector3[] Corners = new Vector3[4];
		private static readonly FieldInfo FavoriteField = AccessTools.Field(typeof(CraftView), "_pin");

		private CraftView _view;
		private Tb _track;
		private GameObject _canvas;
		private RectTransform _root;
		private bool _fallback;
		private RectTransform _viewport;
		private RectTransform _content;
		private TextMeshProUGUI _pageLabel;
		private int _pages = 1;
		private int _page;
		private readonly List<(RectTransform block, int page)> _paged = new List<(RectTransform, int)>();
		private readonly List<Rect> _obstacles = new List<Rect>();
		private float _nextStep;
		private static MethodInfo _bounds;
		private static bool _boundsLooked;
		private Rect _lastSelf;
		private bool? _growsUp;
		private List<(string goal, string name)> _creatures = new List<(string, string)>();
		private List<(string goal, string name)> _pieces = new List<(string, string)>();
		private List<(string goal, string name)> _killable = new List<(string, string)>();
		private List<(string goal, string name, int crafts)> _items = new List<(string, string, int)>();
		private readonly HashSet<RectTransform> _chipClicks = new HashSet<RectTransform>();
		private readonly Dictionary<RectTransform, Tb> _skillButtons = new Dictionary<RectTransform, Tb>();
		private float _nextFill;
		private bool _cursor;
		private IChoice _trophy;
		private IChoice _piece;
		private IChoice _kill;
		private IChoice _item;
		private static MethodInfo _byKey;
		private static bool _byKeyLooked;
		private string _roomLogged = "";

		private TrackerHud() { Canvas.willRenderCanvases += PlaceButton; }

		public static ITrackerHud Create() { return new TrackerHud(); }

		// The cursor is free while the inventory, the menu or the map is open.
		private static bool CursorFree
		{
			get { return InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen(); }
		}

		public void Tick()
		{
			Button();
			SkillButtons();
			ChipClicks();
			if (_canvas == null && Hud.instance != null) Build();
			if (_canvas == null) return;

			bool editing = SeneaLHud.Editing(ElementMode.Hud);
			bool show = Tracker.Enabled && Player.m_localPlayer != null && !Hud.IsUserHidden()
				&& (Tracker.Goals.Count > 0 || editing || CursorFree);
			show = show && (!_fallback || !InventoryGui.IsVisible());
			show = show && !SeneaLHud.SettingsScreenOpen && !SeneaLHud.SettingsOpen;
			if (_canvas.activeSelf != show)
			{
				_canvas.SetActive(show);
				_nextFill = 0f;
			}
			if (!show) return;

			bool cursor = CursorFree;
			Raise(_canvas.GetComponent<Canvas>());
			_trophy?.Tick(_canvas.GetComponent<Canvas>());
			_piece?.Tick(_canvas.GetComponent<Canvas>());
			_kill?.Tick(_canvas.GetComponent<Canvas>());
			_item?.Tick(_canvas.GetComponent<Canvas>());
			if (Time.time >= _nextFill || cursor != _cursor)
			{
				_nextFill = Time.time + 1f;
				_cursor = cursor;
				Fill(cursor);
			}
			Scroll(cursor);
		}

		// The mouse wheel pages a wide Tracker, while outside a window it pages
		// on its own.
		private void Scroll(bool cursor)
		{
			int page = _page;
			if (_pages <= 1) page = 0;
			else if (cursor)
			{
				float wheel = ZInput.GetMouseScrollWheel();
				if (wheel != 0f && RectTransformUtility.RectangleContainsScreenPoint(
					_viewport, ZInput.pointerPosition, null))
					page = Mathf.Clamp(page - (int)Mathf.Sign(wheel), 0, _pages - 1);
				_nextStep = Time.time + Tracker.ScrollSeconds;
			}
			else if (Tracker.AutoScroll && Time.time >= _nextStep)
			{
				_nextStep = Time.time + Tracker.ScrollSeconds;
				page = (page + 1) % _pages;
			}
			if (page != _page) { _page = page; ShowPage(); }
		}

		private void ShowPage()
		{
			foreach (var (block, page) in _paged)
				if (block != null) block.gameObject.SetActive(page == _page);
			_pageLabel.gameObject.SetActive(_pages > 1);
			_pageLabel.text = Lang.F("TrackerHud.PageOf", "{0} of {1}", _page + 1, _pages);
		}

		// The window draws above the menu's canvas while the menu is open.
		private static void Raise(Canvas canvas)
		{
			var overMenu = Menu.IsVisible() && Menu.instance != null
				? Menu.instance.GetComponentInParent<Canvas>() : null;
			int order = overMenu == null ? SortingOrder
				: Mathf.Max(SortingOrder, overMenu.rootCanvas.sortingOrder + 1);
			if (canvas.sortingOrder != order) canvas.sortingOrder = order;
		}

		// A star in the crafting window's detail pane tracks the open recipe at
		// the level shown.
		private void Button()
		{
			var view = SeneaLUI.Patches.InventoryGuiPatches.Craft;
			if (view == null || view == _view) return;
			_view = view;
			_track = new Tb(view._detailContent, "unlocker.track", "marker",
				() => { Tracker.Toggle(_view._dRecipe, _view._dQuality); _nextFill = 0f; },
				() => Tips.Text(new Components.Tip(), Tracker.Tracked(_view._dRecipe, _view._dQuality)
					? Lang.T("TrackerHud.StopTracking", "Stop tracking")
					: Lang.T("TrackerHud.Track", "Track"),
					Lang.T("TrackerHud.TrackRecipeTip", "Show this recipe, at the level shown, and the materials it still needs in the Tracker. Favorites stay as they are.")));
			_track.Flat();
			_track.SetLabel(null);
			_track.Root.gameObject.SetActive(false);
		}

		// A star at the right end of a skill's row in the Skill Tree tracks it,
		// for as long as the Tracker is on. A blank row has no skill.
		private void SkillButtons()
		{
			var view = SeneaLUI.Patches.InventoryGuiPatches.Skills;
			if (view == null || !Tracker.Enabled) return;
			foreach (var row in view._rows)
			{
				if (row.Root == null || !row.Root.gameObject.activeInHierarchy) continue;
				if (!_skillButtons.TryGetValue(row.Root, out var button) || button.Root == null)
				{
					var owner = row;
					button = new Tb(row.Root, "unlocker.track", "marker",
						() =>
						{
							if (owner.Skill != null)
							{
								Tracker.ToggleSkill(owner.Skill.m_info.m_skill);
								_nextFill = 0f;
							}
						},
						() => Tips.Text(new Components.Tip(),
							owner.Skill != null && Tracker.SkillTracked(owner.Skill.m_info.m_skill)
								? Lang.T("TrackerHud.StopTracking", "Stop tracking")
								: Lang.T("TrackerHud.Track", "Track"),
							Lang.T("TrackerHud.TrackSkillTip", "Show this skill in the Tracker with the next whole ten levels as its goal; the Tracker's - and + change the goal.")));
					button.Flat();
					button.SetLabel(null);
					Components.Ui.Place(button.Root, 1, 0.5f, -84f, 0f, button.Width, 36f);
					_skillButtons[row.Root] = button;
				}
				button.SetIcon("marker", row.Skill != null && Tracker.SkillTracked(row.Skill.m_info.m_skill));
			}
		}

		// A click on a material tracks that material, as many as the recipe
		// needs; the station's chip is left alone.
		private void ChipClicks()
		{
			if (_view == null || !Tracker.Enabled) return;
			foreach (var chip in _view._chips)
			{
				if (chip?.Root == null || !_chipClicks.Add(chip.Root)) continue;
				var owner = chip;
				chip.Root.gameObject.AddComponent<UIInputHandler>().m_onLeftClick =
					_ =>
					{
						if (owner._station || string.IsNullOrEmpty(owner._lastName) || owner._lastNeed <= 0) return;
						Click.Play();
						Tracker.TrackItemNamed(owner._lastName, owner._lastNeed);
						_nextFill = 0f;
					};
			}
		}

		private static Tb FavoriteStar(CraftView view) { return FavoriteField?.GetValue(view) as Tb; }

		// The star sits just left of Favorite's, or at the right edge of the
		// detail pane when that one is hidden. It shows while the Tracker is on
		// and a recipe is open, when Favorite's star shows or the open level is
		// one the item can reach.
		private void PlaceButton()
		{
			if (_view == null || _track == null || _track.Root == null) return;
			var pin = FavoriteStar(_view);
			bool pinShown = pin != null && pin.Root.gameObject.activeSelf;
			var item = _view._dItem;
			bool open = !_view._tab && item != null && !_view._rec && !_view._imp && !_view._sock
				&& !(_view._dQuality > item.m_shared.m_maxQuality);
			bool show = Tracker.Enabled && _view._dRecipe != null && (pinShown || open);
			if (_track.Root.gameObject.activeSelf != show) _track.Root.gameObject.SetActive(show);
			if (!show) return;
			_track.SetIcon("marker", Tracker.Tracked(_view._dRecipe, _view._dQuality));
			float x = pinShown ? pin.Root.anchoredPosition.x - _track.Width - 6f : _view._detailW - _track.Width;
			_track.Root.anchoredPosition = new Vector2(x, -12f);

			// Shorten the element's name so a long one does not run under the stars.
			var rect = _view._dName.rectTransform;
			float room = x - 8f - rect.anchoredPosition.x;
			if (rect.sizeDelta.x > room) rect.sizeDelta = new Vector2(room, rect.sizeDelta.y);
		}

		private void Build()
		{
			_canvas = new GameObject("LanviLin_Tracker",
				typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
			UnityEngine.Object.DontDestroyOnLoad(_canvas);
			var canvas = _canvas.GetComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			canvas.sortingOrder = SortingOrder;
			var scaler = _canvas.GetComponent<CanvasScaler>();
			scaler.referencePixelsPerUnit = SkinScale.Ppu;
			ResolutionScale.Track(scaler);

			_root = Components.Ui.Node(_canvas.transform, "panel");
			_root.anchorMax = _root.anchorMin = new Vector2(0.8f, 0.7f);
			_root.pivot = new Vector2(0f, 1f);
			_root.anchoredPosition = Vector2.zero;
			_root.localScale = Vector3.one * SeneaLUI.Hud.HudRoot.Scale;
			_root.sizeDelta = new Vector2(Width, 60f);
			Components.Ui.Panel(_root, Skin.Sliced(48, Styles.Glass78, -1), Styles.Glass78, false);

			var title = Components.Ui.Label(_root, "title", TextStyles.CardTitle, 0f, Pad,
				10f + TextStyles.CardTitle.Baseline(1.3f), 256f, TextAlignmentOptions.TopLeft);
			title.text = Lang.T("TrackerHud.Tracker", ElementId);
			title.raycastTarget = false;
			_pageLabel = Components.Ui.Label(_root, "page", TextStyles.CardLabel, 0f, 188f,
				10f + TextStyles.CardLabel.Baseline(1.3f), 80f, TextAlignmentOptions.TopRight);
			_pageLabel.raycastTarget = false;
			_pageLabel.gameObject.SetActive(false);

			_viewport = Components.Ui.TL(_root, "view", 0f, 36f, Width, 10f);
			_viewport.gameObject.AddComponent<RectMask2D>();
			_content = Components.Ui.TL(_viewport, "content", 0f, 0f, Width, 10f);
			_fallback = SeneaLHud.Register(ElementId, Lang.T("TrackerHud.ElementName", ElementId), _root,
				ElementMode.Hud) == null;
			_canvas.SetActive(false);
		}

		// Rebuilds the list from the Tracker's report: a block per goal with its
		// needs, the totals when several goals want items, then the columns and
		// pages that fit the room, and the pickers at the foot.
		private void Fill(bool cursor)
		{
			for (int i = _content.childCount - 1; i >= 0; i--)
				UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);
			var blocks = new List<(RectTransform block, float height)>();
			var report = Tracker.Report();
			int cap = Mathf.Max(1, Tracker.MaxColumns);
			// The pickers take room below the goals while the cursor is free.
			float chrome = cursor ? Mathf.Ceil(4f / cap) * 42f : 0f;
			float room = Mathf.Max(106f, Room() - 36f - 8f - chrome);

			if (report.Count == 0)
			{
				var empty = Components.Ui.TL(_content, "b", 0f, 0f, Width, LineH);
				var line = Components.Ui.Label(empty, "empty", TextStyles.PanelDesc, 0f, Pad,
					TextStyles.PanelDesc.Baseline(1.3f), 256f, TextAlignmentOptions.TopLeft);
				line.textWrappingMode = TextWrappingModes.Normal;
				line.overflowMode = TextOverflowModes.Overflow;
				line.text = Lang.T("TrackerHud.TrackARecipeOrClick", "Track a recipe or click a material in the crafting window, track a skill from the Skills window, or pick a trophy, building piece, kill count or item below");
				float h = line.GetPreferredValues(line.text, 256f, 0f).y;
				line.rectTransform.sizeDelta = new Vector2(256f, h);
				blocks.Add((empty, Mathf.Max(LineH, h + 4f)));
			}

			foreach (var goal in report)
			{
				var block = Components.Ui.TL(_content, "b", 0f, 0f, Width, 0f);
				// Every block holds its goal's name above its needs.
				float by = 0f;
				var name = Components.Ui.TL(block, "g", 0f, by, Width, HeadH);
				if (goal.Icon != null)
					Components.Ui.Img(Components.Ui.TL(name, "i", Pad, 3f, LineH, LineH), goal.Icon, Color.white).preserveAspect = true;
				var title = Components.Ui.Label(name, "n", TextStyles.CardTitle, 0f, 38f,
					(HeadH - TextStyles.CardTitle.Size * 1.3f) * 0.5f + TextStyles.CardTitle.Baseline(1.3f),
					230f - (cursor ? 70f : 0f), TextAlignmentOptions.TopLeft);
				title.overflowMode = TextOverflowModes.Ellipsis;
				title.text = goal.Amount > 1 ? Lang.F("TrackerHud.NameCount", "{0} ×{1}", goal.Name, goal.Amount) : goal.Name;
				if (cursor)
				{
					var item = goal.Item;
					int crafts = Tracker.Goals.FirstOrDefault(saved => saved.Item == item).Amount;
					Mini(name, "minus", "chev", 202f, () => Tracker.SetAmount(item, crafts - 1),
						Lang.T("TrackerHud.Fewer", "Fewer"), Lang.T("TrackerHud.FewerTip", "Track one fewer of this goal."));
					Mini(name, "plus", "chevr", 224f, () => Tracker.SetAmount(item, crafts + 1),
						Lang.T("TrackerHud.More", "More"), Lang.T("TrackerHud.MoreTip", "Track one more of this goal."));
					Mini(name, "x", "x", 248f, () => Tracker.SetAmount(item, 0),
						Lang.T("TrackerHud.Remove", "Remove"), Lang.T("TrackerHud.RemoveTip", "Stop tracking this goal."));
				}
				by += HeadH;
				Lines(blocks, ref block, ref by, goal.Name, goal.Needs, room);
				if (goal.Needs.Count > 0 && !goal.Needs.Any(Shown))
				{
					var gathered = Components.Ui.Label(block, "met", TextStyles.CardLabel, 0f, 38f,
						by + (LineH - TextStyles.CardLabel.Size * 1.3f) * 0.5f + TextStyles.CardLabel.Baseline(1.3f),
						230f, TextAlignmentOptions.TopLeft);
					gathered.text = Tracker.Gathers(goal.Item)
						? Lang.T("TrackerHud.EverythingGathered", "Everything gathered")
						: Lang.T("TrackerHud.Done", "Done");
					gathered.color = Palette.Ash;
					by += LineH;
				}
				by += 6f;
				blocks.Add((block, by));
			}

			// The needs with an icon summed over all goals, when at least two
			// goals have such needs.
			var wanted = report.Where(goal => goal.Needs.Any(need => need.Icon != null)).ToList();
			if (Tracker.Totals && wanted.Count >= 2)
			{
				var block = Components.Ui.TL(_content, "b", 0f, 0f, Width, 0f);
				float by = 0f;
				var heading = Components.Ui.Label(block, "tot", TextStyles.CardTitle, 0f, Pad,
					(HeadH - TextStyles.CardTitle.Size * 1.3f) * 0.5f + TextStyles.CardTitle.Baseline(1.3f),
					256f, TextAlignmentOptions.TopLeft);
				heading.text = Lang.T("TrackerHud.AllTogether", "All Together");
				by += HeadH;
				var totals = wanted
					.SelectMany(goal => goal.Needs).Where(need => need.Icon != null)
					.GroupBy(need => need.Name)
					.Select(group => new Tracker.Need(group.First().Name, group.First().Icon,
						group.First().Have, group.Sum(need => need.Wanted))).ToList();
				Lines(blocks, ref block, ref by, Lang.T("TrackerHud.AllTogether", "All Together"), totals, room);
				by += 6f;
				blocks.Add((block, by));
			}

			int columns = Arrange(blocks, room, cursor ? cap : 1, out float height);
			float width = columns * Width;
			_content.sizeDelta = new Vector2(width, height);
			_viewport.sizeDelta = new Vector2(width, height);
			_pageLabel.rectTransform.anchoredPosition = new Vector2(width - Pad - 80f, _pageLabel.rectTransform.anchoredPosition.y);
			ShowPage();

			// The pickers stand at the foot of the goals.
			float above = height;
			Pickers(cursor, columns, ref above);
			_root.sizeDelta = new Vector2(width, 36f + above + 8f);
		}

		// Columns are added one at a time, up to the cap, until the goals fit
		// on one page; what still does not fit is dealt onto pages.
		private int Arrange(List<(RectTransform, float)> blocks, float room, int least, out float height)
		{
			int cap = Mathf.Max(1, Tracker.MaxColumns);
			int columns = Mathf.Min(least, cap);
			while (columns < cap && Pack(blocks, room, columns, false, out _) > 1) columns++;
			_pages = Pack(blocks, room, columns, true, out height);
			_page = Mathf.Clamp(_page, 0, _pages - 1);
			return columns;
		}

		// Blocks are placed in order, down a column until the next will not fit
		// and then in the next column, on a new page once the columns are full.
		// A block taller than the limit still starts at the top of a column.
		private int Pack(List<(RectTransform block, float height)> blocks, float limit, int columns,
			bool place, out float height)
		{
			int column = 0;
			int page = 0;
			float y = 0f;
			height = 0f;
			if (place) _paged.Clear();
			foreach (var (block, size) in blocks)
			{
				if (y > 0f && y + size > limit + 0.5f)
				{
					y = 0f;
					if (++column == columns) { column = 0; page++; }
				}
				if (place)
				{
					block.anchoredPosition = new Vector2(column * Width, -y);
					block.sizeDelta = new Vector2(Width, size);
					_paged.Add((block, page));
				}
				y += size;
				height = Mathf.Max(height, y);
			}
			return page + 1;
		}

		// The height the window may grow into, in its own units: up to the
		// nearest element above, or down to the nearest element below, clear of
		// the screen's edge. A window not laid out yet gets the whole screen.
		private float Room()
		{
			if (_root == null || !_root.gameObject.activeInHierarchy || _root.sizeDelta.y <= 0f)
				return Screen.height;
			if (_fallback) FallbackPlace();
			_root.GetWorldCorners(Corners);
			var self = Rect.MinMaxRect(Corners[0].x, Corners[0].y, Corners[2].x, Corners[2].y);
			float scale = self.height / _root.sizeDelta.y;
			if (scale <= 0f) return Screen.height;
			float left = self.xMin;
			float right = self.xMax;
			Obstacles();
			// A margin at the screen's edge, and a gap to other elements.
			float top = Screen.height * 0.025f;
			float gap = 8f * scale;

			// Which way the window grows: the element's setting when it names
			// one, otherwise read off which edge stayed put when its height
			// changed, and the pivot until that is known.
			int grow = GrowSetting();
			if (grow == 4 || grow == 5)
				_growsUp = grow == 4;
			else if (Mathf.Abs(self.height - _lastSelf.height) > 1f)
			{
				if (Mathf.Abs(self.yMin - _lastSelf.yMin) <= 1f) _growsUp = true;
				else if (Mathf.Abs(self.yMax - _lastSelf.yMax) <= 1f) _growsUp = false;
			}
			float before = _lastSelf.height;
			_lastSelf = self;

			if (_growsUp ?? _root.pivot.y < 0.5f)
			{
				float limit = Screen.height - top;
				foreach (var box in _obstacles)
					if (box.xMax > left + 1f && box.xMin < right - 1f
						&& box.yMin > self.yMin + 2f && !Same(box, self))
						limit = Mathf.Min(limit, box.yMin - gap);
				LogRoom($"room up from {self.yMin:0} to {limit:0} over x {left:0}..{right:0}: {_obstacles.Count} elements, bounds {_bounds != null}, height {self.height:0}", $" was {before:0}");
				return (limit - self.yMin) / scale;
			}
			// Growing down, the room ends at the nearest element below or the
			// screen's foot.
			float bottom = top;
			foreach (var box in _obstacles)
				if (box.xMax > left + 1f && box.xMin < right - 1f
					&& box.yMax < self.yMax - 2f && !Same(box, self))
					bottom = Mathf.Max(bottom, box.yMax + gap);
			LogRoom($"room down from {self.yMax:0} to {bottom:0} over x {left:0}..{right:0}: {_obstacles.Count} elements, bounds {_bounds != null}", "");
			return (self.yMax - bottom) / scale;
		}

		// Logs the measured room once each time it changes, when debug logging
		// is on.
		private void LogRoom(string room, string before)
		{
			if (!DebugLog.On || room == _roomLogged) return;
			_roomLogged = room;
			DebugLog.Write(ElementId, room + before);
		}

		// The Grow setting of the Tracker's element, or -1 when it cannot be
		// read: 4 grows up, 5 grows down.
		private static int GrowSetting()
		{
			if (!_byKeyLooked) { _byKeyLooked = true; _byKey = AccessTools.Method("SeneaLUI.Core.Prefs:ByKey"); }
			if (_byKey == null) return -1;
			try
			{
				var keys = _byKey.Invoke(null, new object[] { "x.cybedex.valheim.lanvilin.Tracker" });
				var entry = keys == null ? null : AccessTools.Field(keys.GetType(), "Grow")
					?.GetValue(keys) as ConfigEntryBase;
				return entry?.BoxedValue is int grow ? grow : -1;
			}
			catch (Exception)
			{
				// Read the growth off the window from now on.
				_byKey = null;
				return -1;
			}
		}

		// Whether two boxes are the same element, such as this window reported
		// again.
		private static bool Same(Rect a, Rect b)
		{
			return Mathf.Abs(a.xMin - b.xMin) < 3f && Mathf.Abs(a.yMax - b.yMax) < 3f;
		}

		// Without its own element the window is placed in the fallback column:
		// its right edge at the column's margin and its top at the column's top.
		private void FallbackPlace()
		{
			float top = FallbackColumn.Place();

			_root.GetWorldCorners(Corners);
			_root.position += new Vector3(Screen.width - FallbackColumn.Margin - Corners[2].x, top - Corners[2].y, 0f);
		}

		// The boxes of the other elements on screen: what the HUD's own bounds
		// report, when that can be called, and every registered element shown.
		private void Obstacles()
		{
			_obstacles.Clear();
			if (!_boundsLooked) { _boundsLooked = true; _bounds = AccessTools.Method("SeneaLUI.Hud.HudRoot:Bounds"); }
			if (_bounds != null)
			{
				try { _bounds.Invoke(null, new object[] { null, _obstacles }); }
				catch (Exception) { _bounds = null; }
			}
			foreach (var (id, element) in SeneaLHud.Registrations)
			{
				if (id == ElementId || element == null || !element.gameObject.activeInHierarchy) continue;
				element.GetWorldCorners(Corners);
				_obstacles.Add(Rect.MinMaxRect(Corners[0].x, Corners[0].y, Corners[2].x, Corners[2].y));
			}
		}

		// The shown needs of a goal or of the totals; when the next line would
		// pass the room, the block is closed and a new one goes on under a
		// continuation heading.
		private void Lines(List<(RectTransform, float)> blocks, ref RectTransform block, ref float y,
			string title, IEnumerable<Tracker.Need> needs, float room)
		{
			foreach (var need in needs)
			{
				if (!Shown(need)) continue;
				if (y + LineH > room)
				{
					blocks.Add((block, y));
					block = Components.Ui.TL(_content, "b", 0f, 0f, Width, 0f);
					var cont = Components.Ui.Label(block, "cont", TextStyles.CardTitle, 0f, Pad,
						(HeadH - TextStyles.CardTitle.Size * 1.3f) * 0.5f + TextStyles.CardTitle.Baseline(1.3f),
						256f, TextAlignmentOptions.TopLeft);
					cont.overflowMode = TextOverflowModes.Ellipsis;
					cont.text = Lang.F("TrackerHud.Continued", "{0} (continued)", title);
					y = HeadH;
				}
				Need(block, need, ref y);
			}
		}

		// Whether a need's line is drawn at all, given the player's choice
		// about the ones already carried.
		private static bool Shown(Tracker.Need need)
		{
			return !Tracker.HideGathered || need.Have < need.Wanted;
		}

		// Icon, name and have against want, the have green once there are
		// enough.
		private void Need(RectTransform parent, Tracker.Need need, ref float y)
		{
			if (!Shown(need)) return;
			var line = Components.Ui.TL(parent, "m", 0f, y, Width, LineH);
			if (need.Icon != null)
				Components.Ui.Img(Components.Ui.TL(line, "i", 38f, 2f, 16f, 16f), need.Icon, Color.white).preserveAspect = true;
			var name = Components.Ui.Label(line, "n", TextStyles.CardLabel, 0f, 58f,
				(LineH - TextStyles.CardLabel.Size * 1.3f) * 0.5f + TextStyles.CardLabel.Baseline(1.3f),
				150f, TextAlignmentOptions.TopLeft);
			name.overflowMode = TextOverflowModes.Ellipsis;
			name.text = need.Name;
			var count = Components.Ui.Label(line, "c", TextStyles.CardLabel, 0f, 208f,
				(LineH - TextStyles.CardLabel.Size * 1.3f) * 0.5f + TextStyles.CardLabel.Baseline(1.3f),
				60f, TextAlignmentOptions.TopRight);
			count.text = $"{Mathf.Min(need.Have, 9999)}/{need.Wanted}";
			count.color = need.Have >= need.Wanted ? Enough : Palette.Parchment;
			y += LineH;
		}

		// The pickers stand at the foot of the window, one per column, a row
		// below the other when the columns run out.
		private static void Place(RectTransform picker, int index, int columns, float top)
		{
			picker.anchoredPosition = new Vector2(Pad + (index % columns) * Width,
				-(36f + top + (index / columns) * 42f + 4f));
		}

		// Four dropdowns pick a trophy, a building piece, a kill count or an
		// item to track. They show only while the cursor is free, and are closed
		// and hidden otherwise.
		private void Pickers(bool cursor, int columns, ref float y)
		{
			if (cursor)
			{
				float top = y;
				if (_trophy == null)
				{
					_trophy = Choice.Create(_root, Pad, 0f, 256f, _root);
					Components.Tooltip.Bind(_trophy.Root, () =>
						Tips.Text(new Components.Tip(), Lang.T("TrackerHud.TrackATrophy", "Track a Trophy"),
							Lang.T("TrackerHud.PickACreatureToTrack", "Pick a creature to track its trophy and your kills of it.")));
					_trophy.OnPick = pick =>
					{
						if (pick < 0 || pick >= _creatures.Count) return;
						Tracker.TrackTrophy(_creatures[pick].goal);
						_trophy.SetCurrent(Lang.T("TrackerHud.TrackATrophy", "Track a Trophy"));
						_nextFill = 0f;
					};
				}
				if (!_trophy.Open)
				{
					_creatures = Tracker.TrophyCreatures();
					_trophy.BindNames(_creatures.Select(c => c.name).ToArray(), -1);
					_trophy.SetCurrent(Lang.T("TrackerHud.TrackATrophy", "Track a Trophy"));
				}
				_trophy.Root.gameObject.SetActive(true);
				Place(_trophy.Root, 0, columns, top);
				if (_piece == null)
				{
					_piece = Choice.Create(_root, Pad, 0f, 256f, _root);
					Components.Tooltip.Bind(_piece.Root, () =>
						Tips.Text(new Components.Tip(), Lang.T("TrackerHud.TrackABuildingPiece", "Track a Building Piece"),
							Lang.T("TrackerHud.PickABuildingPieceTo", "Pick a building piece to track the materials it needs.")));
					_piece.OnPick = pick =>
					{
						if (pick < 0 || pick >= _pieces.Count) return;
						Tracker.TrackPiece(_pieces[pick].goal);
						_piece.SetCurrent(Lang.T("TrackerHud.TrackABuildingPiece", "Track a Building Piece"));
						_nextFill = 0f;
					};
				}
				if (!_piece.Open)
				{
					_pieces = Tracker.KnownPieces();
					_piece.BindNames(_pieces.Select(p => p.name).ToArray(), -1);
					_piece.SetCurrent(Lang.T("TrackerHud.TrackABuildingPiece", "Track a Building Piece"));
				}
				_piece.Root.gameObject.SetActive(true);
				Place(_piece.Root, 1, columns, top);
				if (_kill == null)
				{
					_kill = Choice.Create(_root, Pad, 0f, 256f, _root);
					Components.Tooltip.Bind(_kill.Root, () =>
						Tips.Text(new Components.Tip(), Lang.T("TrackerHud.TrackAKillCount", "Track a Kill Count"),
							Lang.T("TrackerHud.PickACreatureToCount", "Pick a creature to count how many of it you kill.")));
					_kill.OnPick = pick =>
					{
						if (pick < 0 || pick >= _killable.Count) return;
						Tracker.TrackKills(_killable[pick].goal);
						_kill.SetCurrent(Lang.T("TrackerHud.TrackAKillCount", "Track a Kill Count"));
						_nextFill = 0f;
					};
				}
				if (!_kill.Open)
				{
					_killable = Tracker.Creatures();
					_kill.BindNames(_killable.Select(c => c.name).ToArray(), -1);
					_kill.SetCurrent(Lang.T("TrackerHud.TrackAKillCount", "Track a Kill Count"));
				}
				_kill.Root.gameObject.SetActive(true);
				Place(_kill.Root, 2, columns, top);
				if (_item == null)
				{
					_item = Choice.Create(_root, Pad, 0f, 256f, _root);
					Components.Tooltip.Bind(_item.Root, () =>
						Tips.Text(new Components.Tip(), Lang.T("TrackerHud.TrackAnItem", "Track an Item"),
							Lang.T("TrackerHud.PickAnItemToTrack", "Pick an item to track how many you carry against an amount.")));
					_item.OnPick = pick =>
					{
						if (pick < 0 || pick >= _items.Count) return;
						Tracker.TrackItem(_items[pick].goal, _items[pick].crafts);
						_item.SetCurrent(Lang.T("TrackerHud.TrackAnItem", "Track an Item"));
						_nextFill = 0f;
					};
				}
				if (!_item.Open)
				{
					_items = Tracker.KnownItems();
					_item.BindNames(_items.Select(i => i.name).ToArray(), -1);
					_item.SetCurrent(Lang.T("TrackerHud.TrackAnItem", "Track an Item"));
				}
				_item.Root.gameObject.SetActive(true);
				Place(_item.Root, 3, columns, top);
				y = top + Mathf.Ceil(4f / columns) * 42f;
			}
			else
			{
				foreach (var dropdown in new[] { _trophy, _piece, _kill, _item })
					if (dropdown != null) { dropdown.Close(); dropdown.Root.gameObject.SetActive(false); }
			}
		}

		// A small button at the right end of a goal line, tinting on hover.
		private void Mini(RectTransform parent, string name, string icon, float x, Action click,
			string tipTitle, string tipBody)
		{
			var mini = Components.Ui.TL(parent, name, x, 2f, 22f, 22f);
			var image = Components.Ui.Icon(mini, "i", Icons.Get(icon), Palette.Brass, 0.5f, 0.5f, 0f, 0f, Pad);
			image.preserveAspect = true;
			Components.Ui.Img(mini, null, Palette.Clear).raycastTarget = true;
			var handler = mini.gameObject.AddComponent<UIInputHandler>();
			handler.m_onPointerEnter = _ => image.color = Palette.Gold;
			handler.m_onPointerExit = _ => image.color = Palette.Brass;
			handler.m_onLeftClick = _ => { Click.Play(); click(); _nextFill = 0f; };
			Components.Tooltip.Bind(handler, mini, () => Tips.Text(new Components.Tip(), tipTitle, tipBody), false);
		}
	}

	internal interface ITrackerHud
	{
		void Tick();
	}
}
