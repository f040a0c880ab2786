// Stand-in for SeneaL UI's HUD (HudRoot, ElemRig, ElemCaption, BackdropSync and its views): plain objects, nothing drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using SeneaLUI.Components;
using SeneaLUI.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Elem = SeneaLUI.Core.Prefs.Elem;

namespace SeneaLUI.Hud
{
    /// <summary>Small helpers for the stand-in's own UI objects.</summary>
    internal static class HudNodes
    {
        public static RectTransform Node(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            if (parent != null) rect.SetParent(parent, false);
            return rect;
        }

        public static RectTransform Place(RectTransform rect, float x, float y, float w, float h)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        public static TextMeshProUGUI Label(RectTransform parent, string name, string text)
        {
            var label = Node(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.raycastTarget = false;
            return label;
        }

        public static Rect ScreenRect(RectTransform rect)
        {
            if (rect == null) return Rect.zero;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        /// <summary>A look setting of an element by field name, as a number; fallback when it is missing.</summary>
        public static float Look(Elem e, string field, float fallback)
        {
            var entry = e == null ? null : AccessTools.Field(typeof(Elem), field)?.GetValue(e) as ConfigEntryBase;
            if (entry?.BoxedValue == null) return fallback;
            try
            {
                return Convert.ToSingle(entry.BoxedValue);
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }

    /// <summary>SeneaL UI's HUD: one layer per element, the hover rig, the key hints and the build panel.</summary>
    public static class HudRoot
    {
        /// <summary>One of SeneaL UI's own elements: its settings and the layers it is drawn on.</summary>
        public sealed class El
        {
            public Elem P;
            public RectTransform Layer;
            public RectTransform Layer2;
        }

        public static bool Built;
        public static RectTransform Root;
        public static El[] _els = Array.Empty<El>();
        public static El _elMinimap;
        public static ElemRig RigHover;
        public static KeyHintsView _hints;
        public static BuildInfoView _build;
        public static BuildBadge _badge;

        /// <summary>How much the HUD is scaled.</summary>
        public static float Scale { get; set; } = 1f;

        /// <summary>Seconds between two reads of the hover text.</summary>
        public const float HoverEvery = 0.25f;

        public static void Build()
        {
            if (Built) return;
            var canvas = new GameObject("SeneaLUI_Hud", typeof(RectTransform), typeof(Canvas));
            UnityEngine.Object.DontDestroyOnLoad(canvas);
            canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            Root = (RectTransform)canvas.transform;
            var els = new List<El>();
            foreach (FieldInfo field in typeof(Prefs).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(Elem)))
            {
                if (!(field.GetValue(null) is Elem e) || e.Key == null) continue;
                var el = new El { P = e, Layer = HudNodes.Node(Root, e.Key), Layer2 = HudNodes.Node(Root, e.Key + ".2") };
                els.Add(el);
                if (string.Equals(e.Key, "Minimap", StringComparison.OrdinalIgnoreCase)) _elMinimap = el;
            }
            _els = els.ToArray();
            El hover = els.FirstOrDefault(el => string.Equals(el.P.Key, "Hover", StringComparison.OrdinalIgnoreCase));
            RigHover = new ElemRig(hover?.P, hover != null ? hover.Layer : HudNodes.Node(Root, "Hover"));
            _hints = new KeyHintsView(Root);
            _build = new BuildInfoView(Root);
            ChatSkin.Panel = HudNodes.Node(Root, "Chat");
            _badge = HudNodes.Node(Root, "BuildBadge").gameObject.AddComponent<BuildBadge>();
            HudEditor.Ensure();
            Built = true;
        }

        /// <summary>Called after the game's HUD update: builds once, then places the layers and reads the hover.</summary>
        public static void Tick(global::Hud hud)
        {
            if (hud == null) return;
            Build();
            Root.localScale = Vector3.one * Scale;
            foreach (El el in _els)
            {
                Elem e = el.P;
                bool shown = (e.On == null || e.On.Value) && !e.Hidden;
                if (el.Layer.gameObject.activeSelf != shown) el.Layer.gameObject.SetActive(shown);
                if (e.PosX != null && e.PosY != null && e.PosX.Value >= 0f && e.PosY.Value >= 0f)
                {
                    el.Layer.position = new Vector3(e.PosX.Value * Screen.width, e.PosY.Value * Screen.height, 0f);
                }
            }
            float now = Time.unscaledTime;
            if (now >= RigHover._autoAt)
            {
                RigHover._autoAt = now + HoverEvery;
                RigHover._text = hud.m_hoverName == null ? null : hud.m_hoverName.text;
                bool on = !string.IsNullOrEmpty(RigHover._text);
                if (RigHover.Root != null && RigHover.Root.gameObject.activeSelf != on) RigHover.Root.gameObject.SetActive(on);
            }
        }

        /// <summary>Whether an element has anything on screen.</summary>
        public static bool Showing(Elem e)
        {
            El el = _els.FirstOrDefault(x => x.P == e);
            if (el != null) return el.Layer != null && el.Layer.gameObject.activeInHierarchy && el.Layer.childCount > 0;
            ExtRig rig = ExtElements.Rigs.FirstOrDefault(r => r.E == e);
            return rig != null && rig.Shown;
        }

        /// <summary>The screen boxes of every element shown, except the one skipped.</summary>
        public static void Bounds(El skip, List<Rect> into)
        {
            foreach (El el in _els)
            {
                if (el == skip || el.Layer == null || !el.Layer.gameObject.activeInHierarchy) continue;
                into.Add(HudNodes.ScreenRect(el.Layer));
            }
        }

        [HarmonyPatch(typeof(global::Hud), "Update")]
        internal static class UpdatePatch
        {
            private static void Postfix(global::Hud __instance) => Tick(__instance);
        }
    }

    /// <summary>The rig of one element: its settings, its root and its auto timer.</summary>
    public class ElemRig
    {
        public readonly Elem E;
        public RectTransform Root;

        /// <summary>When the rig next reads what it shows; 0 reads on the next update.</summary>
        public float _autoAt;

        /// <summary>What the rig read last.</summary>
        public string _text;

        public ElemRig(Elem e, RectTransform root)
        {
            E = e;
            Root = root;
        }

        public bool Alive => Root != null;

        public bool Shown => Alive && Root.gameObject.activeInHierarchy;

        public Rect Frame() => E?.LiveFrame != null ? E.LiveFrame() : HudNodes.ScreenRect(Root);

        public Vector2 Center() => Frame().center;
    }

    /// <summary>An element's caption: a label beside its frame, shown while the element's caption side is set.</summary>
    public sealed class ElemCaption
    {
        public readonly Elem E;
        public readonly TextMeshProUGUI _label;

        public ElemCaption(Elem e, RectTransform space)
        {
            E = e;
            _label = HudNodes.Label(space, "caption", "");
            _label.gameObject.SetActive(false);
        }

        /// <summary>Places the caption over the frame; text null means the element's own title.</summary>
        public void Tick(Rect frame, string text)
        {
            bool on = frame.width > 0f && HudNodes.Look(E, "CapSide", 0f) != 0f;
            if (on)
            {
                _label.text = text ?? ExtElements.Rigs.FirstOrDefault(r => r.E == E)?.Name ?? E?.Key ?? "";
                _label.rectTransform.position = new Vector3(frame.xMin, frame.yMax, 0f);
            }
            if (_label.gameObject.activeSelf != on) _label.gameObject.SetActive(on);
        }
    }

    /// <summary>Keeps an element's backdrop image in step with its background setting.</summary>
    public sealed class BackdropSync
    {
        public Image _backdrop;
        public RectTransform _rect;

        public void Tick(Elem e, RectTransform rect)
        {
            if (e == null || rect == null) return;
            if (_backdrop == null || _rect != rect)
            {
                _rect = rect;
                Transform old = rect.Find("backdrop");
                _backdrop = old != null ? old.GetComponent<Image>() : null;
                if (_backdrop == null)
                {
                    var node = HudNodes.Node(rect, "backdrop");
                    node.SetSiblingIndex(0);
                    _backdrop = node.gameObject.AddComponent<Image>();
                    _backdrop.raycastTarget = false;
                }
            }
            float back = Mathf.Clamp01(HudNodes.Look(e, "BackK", 0f));
            Color color = _backdrop.color;
            if (!Mathf.Approximately(color.a, back)) _backdrop.color = new Color(color.r, color.g, color.b, back);
            if (_backdrop.enabled != back > 0f) _backdrop.enabled = back > 0f;
        }
    }

    /// <summary>The key hints bar on the HUD.</summary>
    public sealed class KeyHintsView
    {
        public readonly RectTransform _root;

        public KeyHintsView(RectTransform parent)
        {
            _root = HudNodes.Node(parent, "KeyHints");
        }
    }

    /// <summary>The build panel: the selected piece and one chip per requirement.</summary>
    public sealed class BuildInfoView
    {
        public readonly RectTransform _root;
        public readonly TextMeshProUGUI _title;
        public readonly Image _snap;
        public readonly List<ReqChip> _reqs = new List<ReqChip>();
        public bool _shown;
        public Piece _piece;
        public string _have = "";
        public float _textW;
        public float _titleH = 26f;
        public float _descH;

        public BuildInfoView(RectTransform parent)
        {
            _root = HudNodes.Node(parent, "BuildInfo");
            _title = HudNodes.Label(_root, "title", "");
            _snap = HudNodes.Node(_root, "snap").gameObject.AddComponent<Image>();
            _snap.enabled = false;
            _root.gameObject.SetActive(false);
        }

        public void Show(Piece piece)
        {
            _piece = piece;
            _shown = piece != null;
            _title.text = piece == null ? "" : piece.name;
            _textW = _title.text.Length * 9f;
            // One chip per requirement: one use's amount and the player's stock.
            Player player = Player.m_localPlayer;
            int i = 0;
            foreach (Piece.Requirement req in piece == null ? Array.Empty<Piece.Requirement>() : piece.m_resources)
            {
                if (req?.m_resItem == null) continue;
                if (i == _reqs.Count) _reqs.Add(new ReqChip(_root, "req" + i));
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                int need = req.GetAmount(0), have = Stock.Count(player, name, -1);
                _reqs[i].Root.gameObject.SetActive(true);
                _reqs[i++].Fill(req.m_resItem.m_itemData.GetIcon(), name, need, have, have >= need, false, _have, Stock.FromChests(player, name));
            }
            for (; i < _reqs.Count; i++) _reqs[i].Root.gameObject.SetActive(false);
            _root.gameObject.SetActive(_shown);
        }

        public void Hide() => Show(null);
    }

    /// <summary>The build menu: its category chips, one of them picked.</summary>
    public sealed class BuildMenuView
    {
        public static BuildMenuView _instance;

        /// <summary>True while the menu's search box has the keyboard.</summary>
        public static bool Typing;

        public bool _shown;
        public readonly List<string> _chips = new List<string>();
        public int _chip;

        public BuildMenuView()
        {
            _instance = this;
        }

        /// <summary>Steps the picked category chip left (-1) or right (+1), wrapping around.</summary>
        public void PadChip(int step)
        {
            if (_chips.Count == 0) return;
            _chip = ((_chip + step) % _chips.Count + _chips.Count) % _chips.Count;
        }
    }

    /// <summary>SeneaL UI's skin of the chat window.</summary>
    public static class ChatSkin
    {
        public static RectTransform Panel { get; set; }
    }

    /// <summary>The tag a preview build shows in the bottom right corner.</summary>
    public sealed class BuildBadge : MonoBehaviour
    {
        public string Text = "SeneaL UI";
    }
}
