using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
    // Puts Valheim's chat window where a proxy frame is, without touching the
    // window scripts: the whole window, message box and input row together,
    // moves, scales and rotates with the proxy.
    //
    // Until the proxy has been placed in SeneaL UI's HUD editor, the window
    // keeps the spot the game gave it, rescaled to the current screen from the
    // nearest corner. The proxy is kept clear of a margin at the screen's
    // edges, and its fade is passed on to the window.
    internal sealed class ChatElement
    {
        private readonly Chat _chat;
        private readonly RectTransform _box;
        private readonly RectTransform _area;
        private readonly RectTransform _proxy;
        private readonly RectTransform _input;
        private readonly CanvasGroup _boxGroup;
        private readonly Vector3 _boxScale;
        private bool _placed;
        private Vector2 _nativeMin;
        private Vector2 _nativeMax;
        private Vector2 _nativeScreen;
        private ConfigEntryBase _placedX;

        // the margin the proxy keeps from the screen's edges, at HUD scale 1
        private const float SeneaLMargin = 28f;

        // SeneaL UI's HUD scale, which scales the margin
        private static readonly PropertyInfo HudScale = TypeLookup.Find("SeneaLUI.Hud.HudRoot") is Type root
            ? AccessTools.Property(root, "Scale")
            : null;

        private static readonly Vector3[] Corners = new Vector3[4];

        // an extra offset added to the window's position
        public static Vector3 Nudge { get; set; }

        // how far the window's corner is from the proxy's
        public static Vector3 Displacement
        {
            get { return _current != null && _current._placed && _current._box != null && _current._proxy != null ? _current.UnionMin() - _current._proxy.position : Vector3.zero; }
        }

        // the window most recently created
        private static ChatElement _current;

        private ChatElement(Chat chat, RectTransform area)
        {
            _chat = chat;
            _box = chat.m_chatWindow;
            _area = area;
            _input = chat.m_input == null ? null : chat.m_input.transform as RectTransform;
            _boxScale = _box.localScale;
            _proxy = new GameObject("LanviLin_ChatFrame", typeof(RectTransform)).GetComponent<RectTransform>();
            _proxy.SetParent(_box.parent, false);

            _proxy.pivot = Vector2.zero;
            _proxy.anchorMin = _proxy.anchorMax = new Vector2(0.5f, 0.5f);
            _proxy.sizeDelta = area.rect.size;
            _proxy.gameObject.SetActive(false);
            _boxGroup = _box.GetComponent<CanvasGroup>();
            if (_boxGroup == null)
            {
                _boxGroup = _box.gameObject.AddComponent<CanvasGroup>();
            }
            Canvas.willRenderCanvases += Follow;
            _current = this;
        }

        // the proxy that stands for the window
        public RectTransform Frame { get { return _proxy; } }

        public static ChatElement Create(Chat chat)
        {
            return chat.m_output == null ? null : new ChatElement(chat, chat.m_output.rectTransform);
        }

        // the rect's lower left corner in world space
        private static Vector3 Corner(RectTransform rect)
        {
            return rect.TransformPoint(rect.rect.min);
        }

        // the game's own spot, carried to the current screen size from the nearer corner
        private Vector3 Native(float scale)
        {
            Vector2 size = (_nativeMax - _nativeMin) * scale;
            Vector2 screen = new Vector2(Screen.width, Screen.height);
            Vector2 centre = (_nativeMin + _nativeMax) / 2f;
            float x = centre.x < _nativeScreen.x / 2f ? _nativeMin.x * scale : screen.x - (_nativeScreen.x - _nativeMax.x) * scale - size.x;
            float y = centre.y < _nativeScreen.y / 2f ? _nativeMin.y * scale : screen.y - (_nativeScreen.y - _nativeMax.y) * scale - size.y;
            return new Vector3(x, y, _proxy.position.z);
        }

        private bool PlacedInEditor()
        {
            if (_placedX == null)
            {
                ConfigFile file = SeneaLConfig.File;
                _placedX = file != null ? SeneaLConfig.Entry(file, "Layout", "x.cybedex.valheim.lanvilin.ChatX") : null;
            }
            return _placedX == null || (float)_placedX.BoxedValue >= 0f;
        }

        // keeps the proxy inside the margin at the screen's edges
        private void KeepInMargin()
        {
            // not while SeneaL UI's editor is open
            if (SeneaLHud.EditorOpen)
            {
                return;
            }
            float margin = SeneaLMargin * (HudScale?.GetValue(null) is float scale ? scale : 1f);
            _proxy.GetWorldCorners(Corners);
            Vector2 min = Vector2.Min(Corners[0], Corners[2]);
            Vector2 max = Vector2.Max(Corners[0], Corners[2]);
            float x = min.x < margin ? margin - min.x : (max.x > Screen.width - margin ? Screen.width - margin - max.x : 0f);
            float y = min.y < margin ? margin - min.y : (max.y > Screen.height - margin ? Screen.height - margin - max.y : 0f);
            if (x != 0f || y != 0f)
            {
                _proxy.position += new Vector3(x, y, 0f);
            }
        }

        // the window's visible parts in its own local space: the message
        // box plus the input row
        private Rect UnionLocal()
        {
            Rect rect = Local(_area);
            if (_input != null)
            {
                Rect inputRow = Local(_input);
                rect = Rect.MinMaxRect(Mathf.Min(rect.xMin, inputRow.xMin), Mathf.Min(rect.yMin, inputRow.yMin), Mathf.Max(rect.xMax, inputRow.xMax), Mathf.Max(rect.yMax, inputRow.yMax));
            }
            return rect;
        }

        private Rect Local(RectTransform rect)
        {
            Vector3 min = _box.InverseTransformPoint(rect.TransformPoint(rect.rect.min));
            Vector3 max = _box.InverseTransformPoint(rect.TransformPoint(rect.rect.max));
            return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        }

        private Vector3 UnionMin()
        {
            return _box.TransformPoint(UnionLocal().min);
        }

        // before the canvases render: size and place the proxy, then move,
        // scale and rotate the window to match it and pass on its fade
        private void Follow()
        {
            if (_chat == null || _box == null || _proxy == null || _area == null)
            {
                Canvas.willRenderCanvases -= Follow;
                if (_proxy != null)
                {
                    UnityEngine.Object.Destroy(_proxy.gameObject);
                }
                return;
            }
            bool shown = _box.gameObject.activeInHierarchy;
            if (!_placed)
            {
                if (!shown)
                {
                    return;
                }
                // the first time the window shows, record where the game put it
                _placed = true;
                _proxy.position = UnionMin();
                _nativeMin = UnionMin();
                _nativeMax = _box.TransformPoint(UnionLocal().max);
                _nativeScreen = new Vector2(Screen.width, Screen.height);
            }
            float factor = ResolutionScale.Factor;
            Vector2 size = UnionLocal().size * factor * _boxScale.x;
            if (_proxy.sizeDelta != size) // only on a change, so the rect is not marked dirty each frame
            {
                _proxy.sizeDelta = size;
            }
            if (!PlacedInEditor())
            {
                _proxy.position = Native(factor * _proxy.localScale.x);
            }
            if (!_proxy.gameObject.activeSelf)
            {
                _proxy.gameObject.SetActive(true);
            }
            KeepInMargin();
            Vector3 scale = _boxScale * (_proxy.localScale.x * factor);
            if (_box.localScale != scale) // likewise only on a change
            {
                _box.localScale = scale;
            }
            if (_box.localRotation != _proxy.localRotation)
            {
                _box.localRotation = _proxy.localRotation;
            }
            // the proxy's point first, then the nudge
            Vector3 delta = _proxy.position + Nudge - UnionMin();
            if (delta.sqrMagnitude > 0.01f)
            {
                _box.position += delta;
            }
            CanvasGroup proxyGroup = _proxy.GetComponent<CanvasGroup>();
            float fade = proxyGroup == null ? 1f : proxyGroup.alpha;
            if (!Mathf.Approximately(_boxGroup.alpha, fade))
            {
                _boxGroup.alpha = fade;
            }
        }
    }
}
