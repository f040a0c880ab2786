using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// SeneaL UI is asked, through reflection, whether its HUD editor is open; when it is, individual
    /// elements ask whether they may edit. A null answer means the HUD library is simply not there.
    /// </summary>
    internal static class SeneaLHud
    {
        private static readonly Type Elements = TypeLookup.Find("SeneaL.API.HudElements");
        private static readonly MethodInfo Add = Elements == null ? null : AccessTools.Method(Elements, "Add",
            new[] { typeof(string), typeof(string), typeof(string), typeof(RectTransform) });

        private static readonly Type Editor = TypeLookup.Find("SeneaLUI.Hud.HudEditor");
        private static readonly PropertyInfo Open = Editor == null ? null : AccessTools.Property(Editor, "Open");

        /// <summary>True when SeneaL UI's editor is open, so that element receivers may show the editing frame.</summary>
        public static bool EditorOpen => Open != null && Open.GetValue(null, null) is bool b && b;

        private static readonly Type Loc = TypeLookup.Find("SeneaLUI.Core.Loc");
        private static readonly FieldInfo Langs = Loc == null ? null : AccessTools.Field(Loc, "Langs");
        private static readonly FieldInfo English = Loc == null ? null : AccessTools.Field(Loc, "_en");

        public static bool Fallback => Add == null;

        private static readonly MethodInfo Remove = Elements == null ? null : AccessTools.Method(Elements, "Remove");
        private static readonly List<(string id, string title, RectTransform rect)> Registered = new();
        private static readonly Dictionary<string, object> Live = new();
        private static bool _parked;

        /// <summary>Which screen an element belongs to. Default HUD.</summary>
        private static readonly Dictionary<string, ElementMode> Modes = new();

        /// <summary>The registered root of an element, or null when it is not registered.</summary>
        public static RectTransform RectOf(string id)
        {
            foreach (var (entryId, _, rect) in Registered)
                if (entryId == id) return rect;
            return null;
        }

        private static readonly Type ModsView = TypeLookup.Find("SeneaLUI.Hud.ModsView");

        /// <summary>SeneaL's own settings screen (ModsView) is open - asked by reflection, like everything else about SeneaL UI.</summary>
        private static readonly PropertyInfo ModsOpen = ModsView == null ? null : AccessTools.Property(ModsView, "Open");

        private static readonly Type InventoryGuiPatches = TypeLookup.Find("SeneaLUI.Patches.InventoryGuiPatches");

        /// <summary>
        /// Whether the PLAYER is looking at SeneaL's settings screen - Shown, or standalone - rather than merely
        /// somewhere the inventory happens to be off. IsVisible() answers a different and broader question.
        /// </summary>
        private static readonly FieldInfo SettingsViewField =
            InventoryGuiPatches == null ? null : AccessTools.Field(InventoryGuiPatches, "Settings");

        private static readonly PropertyInfo SettingsShown =
            SettingsViewField == null ? null : AccessTools.Property(SettingsViewField.FieldType, "Shown");

        private static readonly PropertyInfo SettingsStandalone =
            SettingsViewField == null ? null : AccessTools.Property(SettingsViewField.FieldType, "Standalone");

        public static bool SettingsOpen => ModsOpen != null && ModsOpen.GetValue(null, null) is bool b && b;

        public static bool SettingsScreenOpen
        {
            get
            {
                var view = SettingsViewField?.GetValue(null);
                if (view == null) return false;
                return (SettingsShown?.GetValue(view, null) is bool s && s) ||
                       (SettingsStandalone?.GetValue(view, null) is bool t && t);
            }
        }

        public static bool InventoryOpen => InventoryGui.IsVisible() && !SettingsScreenOpen;

        /// <summary>The mode the editor is currently showing; settable.</summary>
        public static ElementMode EditorMode { get; set; } = ElementMode.Hud;

        /// <summary>Whether the editor is open and showing <paramref name="mode"/> — what each element asks.</summary>
        public static bool Editing(ElementMode mode) => EditorOpen && EditorMode == mode;

        /// <summary>The screen this element belongs to; unregistered or unknown ids read as HUD.</summary>
        public static ElementMode ModeOf(string id)
            => Modes.TryGetValue(id, out var m) ? m : ElementMode.Hud;

        /// <summary>
        /// The root an element's look is read from, where that is not the root it was registered with.
        /// Unset or destroyed entries fall back to the registered root.
        /// </summary>
        private static readonly Dictionary<string, RectTransform> LookRoots =
            new Dictionary<string, RectTransform>();

        public static void LookRoot(string id, RectTransform rect) => LookRoots[id] = rect;

        public static RectTransform LookRootOf(string id, RectTransform placed)
            => LookRoots.TryGetValue(id, out var rect) && rect != null ? rect : placed;

        /// <summary>Everything registered, as id and root.</summary>
        public static IEnumerable<(string id, RectTransform rect)> Registrations
        {
            get
            {
                foreach (var (id, _, rect) in Registered)
                    yield return (id, rect);
            }
        }

        /// <summary>
        /// Canvases rebuild their own layout-group rects later in the frame, outside every group-only
        /// rebuild list, and can stretch an element past the screen after our Update. A composite is cheap
        /// to move back, so check right before each render instead - WillRenderCanvases reaches every render.
        /// Nothing is moved while the editor is open; fixing elements mid-drag would undo the drag.
        /// </summary>
        private static bool _keeping;
        private static readonly Vector3[] Corners = new Vector3[4];

        private static void KeepOnScreen()
        {
            if (EditorOpen) return;
            FallbackColumn.Place();
            foreach (var (_, _, rect) in Registered)
            {
                if (rect == null || !rect.gameObject.activeInHierarchy) continue;
                var canvas = rect.GetComponentInParent<Canvas>();
                if (canvas == null || canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) continue;
                rect.GetWorldCorners(Corners);
                var min = Vector2.Min(Corners[0], Corners[2]);
                var max = Vector2.Max(Corners[0], Corners[2]);
                var dx = min.x < 0 ? -min.x : max.x > Screen.width ? Screen.width - max.x : 0f;
                var dy = min.y < 0 ? -min.y : max.y > Screen.height ? Screen.height - max.y : 0f;
                if (dx != 0f || dy != 0f) rect.position += new Vector3(dx, dy, 0f);
            }
        }

        private static readonly Dictionary<string, int> Shown = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> BusyUntil = new Dictionary<string, float>();
        /// <summary>How long one piece of text may wait for the next before it is said to be finished.</summary>
        private const float BusyFor = 0.25f;

        private static PropertyInfo _busy;
        private static readonly List<TMP_Text> Texts = new List<TMP_Text>();

        /// <summary>
        /// Register one element. Also names it in SeneaL UI's language tables where they do not name it yet.
        /// </summary>
        public static object Register(string id, string title, RectTransform rect, ElementMode mode = ElementMode.Hud)
        {
            if (!_keeping)
            {
                _keeping = true;
                Canvas.willRenderCanvases += KeepOnScreen;
            }
            Modes[id] = mode;
            Registered.RemoveAll(entry => entry.id == id);
            Registered.Add((id, title, rect));
            if (Add == null) return null;
            Name(id, title);
            return _parked ? Registered : Put(id, title, rect);
        }

        public static void Tick()
        {
            Wake();
            var alive = Hud.instance != null;
            if (!alive && !_parked)
            {
                _parked = true;
                foreach (var obj in Live.Values)
                    try { Remove?.Invoke(null, new[] { obj }); } catch (Exception) { }
                Live.Clear();
            }
            else if (alive && _parked)
            {
                _parked = false;
                Registered.RemoveAll(entry => entry.rect == null);
                foreach (var (id, title, rect) in Registered)
                    Put(id, title, rect);
            }
            if (_saveOwed)
            {
                _saveOwed = false;
                SeneaLConfig.File?.Save();
            }
        }

        private static int Signature(RectTransform rect)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return 0;
            var h = 17;
            rect.GetComponentsInChildren(false, Texts);
            foreach (var text in Texts)
            {
                if (!text.enabled) continue;
                unchecked { h = h * 31 + (text.text?.GetHashCode() ?? 0); }
            }
            Texts.Clear();
            return h == 0 ? 1 : h;
        }

        /// <summary>
        /// Mark each live element busy while its text keeps changing, and for a short grace after;
        /// the chat element stays busy as long as the chat has focus.
        /// </summary>
        private static void Wake()
        {
            if (Live.Count == 0) return;
            var now = Time.unscaledTime;
            foreach (var (id, _, rect) in Registered)
            {
                if (!Live.TryGetValue(id, out var obj) || obj == null) continue;
                var sig = Signature(LookRootOf(id, rect));
                if (!Shown.TryGetValue(id, out var last) || last != sig
                    || id == "Chat" && Chat.instance != null && Chat.instance.HasFocus())
                    BusyUntil[id] = now + BusyFor;
                Shown[id] = sig;
                _busy ??= AccessTools.Property(obj.GetType(), "Busy");
                var want = BusyUntil.TryGetValue(id, out var until) && now < until;
                if (_busy != null && _busy.GetValue(obj, null) is bool current && current != want)
                    _busy.SetValue(obj, want, null);
            }
        }
        private static bool _saveOwed;

        private static object Put(string id, string title, RectTransform rect)
        {
            if (Add == null) return null;
            var cfg = SeneaLConfig.File;
            var muffle = cfg != null && cfg.SaveOnConfigSet;
            if (muffle) cfg.SaveOnConfigSet = false; // one batch per host startup, not one write per element
            try
            {
                var obj = Add.Invoke(null, new object[] { "cybedex.valheim.lanvilin", id, title, rect });
                Live[id] = obj;
                return obj;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (muffle)
                {
                    cfg.SaveOnConfigSet = true; // any value SeneaL UI set meanwhile reaches the file too
                    _saveOwed = true;
                }
            }
        }

        private static void Name(string id, string title)
        {
            var key = "Elem.x.cybedex.valheim.lanvilin." + id;
            if (Langs?.GetValue(null) is System.Collections.IEnumerable all)
                foreach (var lang in all)
                    PutName(lang, key, title);
            PutName(English?.GetValue(null), key, title);
        }

        private static void PutName(object lang, string key, string title)
        {
            if (lang == null) return;
            // Only fill in a name the table does not have yet.
            if (AccessTools.Field(lang.GetType(), "Map")?.GetValue(lang) is Dictionary<string, string> map
                && !map.ContainsKey(key)) map[key] = title;
        }
    }

    // The HUD editor's modes an element belongs to.
    internal enum ElementMode
    {
        Hud,
        Tab,
        Other,
    }
}
