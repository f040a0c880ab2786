using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
  // Valheim Terrain Tools places a brush panel on the HUD canvas. On each pass while that panel
  // is open, the HUD cards it covers are clipped away by a RectMask2D. The chat box is moved
  // clear of the panel, and clear of the build panel too, through ChatElement.Nudge. Both come
  // back once the panel closes.
  internal sealed class TerrainToolsRoom
  {
    // ValheimTerrainTools' name for its own panel, found directly under the Canvas.
    private const string PanelName = "VTT brush panel";
    private const float Gap = 24f; // what the card is placed off the panel

    private readonly ConfigEntry<bool> _enabled;

    private RectTransform _panel;
    private readonly Dictionary<RectTransform, RectMask2D> _masks = new Dictionary<RectTransform, RectMask2D>();

    private static readonly Vector3[] Corners = new Vector3[4];
    private static readonly Vector4 ClipAll = new Vector4(100000f, 100000f, 100000f, 100000f);
    private static readonly PropertyInfo SeneaLChatPanel =
        AccessTools.Property(TypeLookup.Find("SeneaLUI.Hud.ChatSkin"), "Panel");
    private static readonly FieldInfo SeneaLBuildView =
        AccessTools.Field(TypeLookup.Find("SeneaLUI.Hud.HudRoot"), "_build");
    private static readonly FieldInfo SeneaLBuildRoot =
        AccessTools.Field(TypeLookup.Find("SeneaLUI.Hud.BuildInfoView"), "_root");

    private TerrainToolsRoom(ConfigFile cfg)
    {
      _enabled = cfg.Bind("Compatibility", "Make Room For Terrain Tools Panel", true,
          "While Valheim Terrain Tools' brush panel is open, hide this mod's HUD cards it covers"
          + " and move the chat box clear of it; both come back when the panel closes.");
    }

    // Only has work to do while the brush is installed.
    public static TerrainToolsRoom Resolve(ConfigFile cfg)
    {
      return Chainloader.PluginInfos.ContainsKey(TerrainToolsCosts.TerrainToolsGuid)
          ? new TerrainToolsRoom(cfg) : null;
    }

    // Nothing is hidden or moved while the element editor is open.
    public void Tick()
    {
      RectTransform panel = _enabled.Value && !SeneaLHud.EditorOpen ? Panel() : null;
      Rect? area = panel == null || !panel.gameObject.activeInHierarchy ? null : (Rect?)ScreenRect(panel);
      Vector3 nudge = Vector3.zero;

      foreach ((string id, RectTransform rect) in SeneaLHud.Registrations)
      {
        if (rect == null || SeneaLHud.ModeOf(id) != ElementMode.Hud) continue;
        if (id == "Chat")
        {
          Rect? lines = area != null && rect.gameObject.activeInHierarchy ? ChatLines() : null;
          if (lines != null && lines.Value.Overlaps(area.Value)) nudge = Clear(lines.Value, area.Value, BuildPanel());
        }
        else Hide(rect, area != null && rect.gameObject.activeInHierarchy && ScreenRect(rect).Overlaps(area.Value));
      }

      ChatElement.Nudge = nudge;
    }

    // The chat box's screen rect, taken from SeneaL UI's chat panel when it is shown and from the
    // drawn text of Chat.instance.m_output otherwise, with the current displacement taken off.
    private static Rect? ChatLines()
    {
      TMPro.TextMeshProUGUI text = Chat.instance == null ? null : Chat.instance.m_output;
      if (text == null || text.text.Length == 0) return null;
      Rect rect;
      RectTransform card = SeneaLChatPanel?.GetValue(null) as RectTransform;
      if (card != null && card.gameObject.activeInHierarchy) rect = ScreenRect(card);
      else
      {
        Bounds b = text.textBounds;
        RectTransform tr = text.rectTransform;
        Camera cam = CameraOf(tr);
        Vector2 min = RectTransformUtility.WorldToScreenPoint(cam, tr.TransformPoint(b.min));
        Vector2 max = RectTransformUtility.WorldToScreenPoint(cam, tr.TransformPoint(b.max));
        rect = Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y),
            Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
      }
      rect.position -= (Vector2)ChatElement.Displacement;
      return rect;
    }

    // The root canvas's camera, or none for a screen-space overlay.
    private static Camera CameraOf(RectTransform rect)
    {
      Canvas canvas = rect.GetComponentInParent<Canvas>();
      Canvas root = canvas == null ? null : canvas.rootCanvas;
      return root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
    }

    private RectTransform Panel()
    {
      if (_panel != null) return _panel;
      GameObject buildHud = Hud.instance == null ? null : Hud.instance.m_buildHud;
      Canvas canvas = buildHud == null ? null : buildHud.GetComponentInParent<Canvas>();
      _panel = canvas == null ? null : canvas.transform.Find(PanelName) as RectTransform;
      return _panel;
    }

    // Toggled, not destroyed: the mask is added once and then only enabled or disabled.
    private void Hide(RectTransform rect, bool hidden)
    {
      _masks.TryGetValue(rect, out RectMask2D mask);
      if (mask == null)
      {
        if (!hidden) return;
        mask = rect.gameObject.AddComponent<RectMask2D>();
        mask.padding = ClipAll;
        _masks[rect] = mask;
      }
      if (mask.enabled != hidden) mask.enabled = hidden;
    }

    // Where the chat box goes instead. It moves down below the panel when there is room for
    // that. Otherwise it moves left, and then up Gap above the build panel if the two would
    // overlap.
    private static Vector3 Clear(Rect chat, Rect panel, Rect? build)
    {
      float up = chat.yMax - panel.yMin + Gap;
      if (chat.yMin - up >= 0f) return new Vector3(0, -up, 0);
      float left = Mathf.Min(chat.xMax - panel.xMin + Gap, chat.xMin);
      Rect l = chat;
      l.x -= left;
      return new Vector3(-left, build.HasValue && l.Overlaps(build.Value) ? build.Value.yMax - l.yMin + Gap : 0f, 0);
    }

    // The build panel's screen rect while it is shown.
    private static Rect? BuildPanel()
    {
      object view = SeneaLBuildView?.GetValue(null);
      RectTransform root = view == null ? null : SeneaLBuildRoot?.GetValue(view) as RectTransform;
      if (view == null || root == null || !root.gameObject.activeInHierarchy) return null;
      return ScreenRect(root);
    }

    private static Rect ScreenRect(RectTransform rect)
    {
      Camera cam = CameraOf(rect);
      rect.GetWorldCorners(Corners);
      Vector2 min = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
      Vector2 max = min;
      for (int i = 1; i < 4; i++)
      {
        Vector2 p = RectTransformUtility.WorldToScreenPoint(cam, Corners[i]);
        min = Vector2.Min(min, p);
        max = Vector2.Max(max, p);
      }
      return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }
  }
}
