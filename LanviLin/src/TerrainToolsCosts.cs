/*
 * Shows a Valheim Terrain Tools brush's run cost in SeneaL UI's build panel, working entirely
 * through reflection handles into both mods. Resolve looks the types up, binds every field and
 * method, and returns an instance only when all required handles were found. BeforeRender then
 * runs each pass, and it acts only while a brush owns the selected piece and its cost record is
 * for that piece. In that case Fill rewrites the panel's chips in place, and Place positions them
 * and resizes the panel root. SeneaL UI's Stock.Build flag is set only for the duration of Fill's
 * counting.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LanviLin
{
  // While the selected piece is a brush that Valheim Terrain Tools owns, SeneaL UI's build panel
  // is refilled from the brush's own cost table, keyed by the piece on show. Each material chip
  // shows the run's cost, which is the use amount scaled by the record's factor. The panel is then
  // laid out again to fit.
  internal sealed class TerrainToolsCosts
  {
    /// <summary>
    /// Also read by TerrainToolsRoom.Resolve to tell whether the brush plugin is loaded.
    /// </summary>
    public const string TerrainToolsGuid = "icecub.ValheimTerrainTools";

    private const string Section = "Compatibility";
    private const float PadX = 19f, PadY = 17f, MinWidth = 440f, MaxWidth = 640f;
    /// <summary>
    /// Each chip row takes ChipHeight plus ChipGap, so RowStep is 36 + 6 = 42.
    /// </summary>
    private const float ChipHeight = 36f, ChipGap = 6f, RowStep = ChipHeight + ChipGap;

    /// <summary>
    /// Looked up once when the class loads and null when SeneaL UI lacks the type; Resolve checks
    /// HudRoot, View and Chip before constructing.
    /// </summary>
    private static readonly Type HudRoot = TypeLookup.Find("SeneaLUI.Hud.HudRoot");
    private static readonly Type View = TypeLookup.Find("SeneaLUI.Hud.BuildInfoView");
    private static readonly Type Chip = TypeLookup.Find("SeneaLUI.Components.ReqChip");
    private static readonly Type Stock = TypeLookup.Find("SeneaLUI.Core.Stock");
    private static readonly Type Pov = TypeLookup.Find("SeneaLUI.Mods.Pov");

    private readonly ConfigEntry<bool> _enabled;
    private readonly FieldInfo _build, _shown, _piece, _reqs, _root, _snap, _textW, _titleH, _descH, _have;
    private readonly MethodInfo _fill;
    // ReqChip.Width and .IsStation, used to lay out the panel's own chips.
    private readonly PropertyInfo _width, _isStation;
    private readonly FieldInfo _chipRoot;

    private readonly FieldInfo _stockBuild;
    private readonly MethodInfo _stockCount, _fromChests;

    // Optional: when on, a requirement is skipped if its repriced build cost is zero.
    private readonly PropertyInfo _povOn;
    private readonly MethodInfo _povCost;

    // ValheimTerrainTools.Plugin, its BrushController and one BrushCosts record. The record's Piece
    // is the piece it is for, and Factor is the run's material factor.
    private readonly FieldInfo _instance, _brush, _costs, _costPiece, _free, _factor;
    private readonly MethodInfo _owns, _materialCost;

    private TerrainToolsCosts(ConfigFile cfg, Type plugin, Type brush, Type costs, Type math)
    {
      _enabled = cfg.Bind(Section, "Terrain Tools Brush Costs In Build Panel", true,
          "While a Valheim Terrain Tools brush is the selected piece, SeneaL UI's build panel shows "
          + "the materials the whole brush costs instead of the single-use amounts.");

      _build = AccessTools.Field(HudRoot, "_build");
      _shown = AccessTools.Field(View, "_shown");
      _piece = AccessTools.Field(View, "_piece");
      _reqs = AccessTools.Field(View, "_reqs");
      _root = AccessTools.Field(View, "_root");
      _snap = AccessTools.Field(View, "_snap");
      _textW = AccessTools.Field(View, "_textW");
      _titleH = AccessTools.Field(View, "_titleH");
      _descH = AccessTools.Field(View, "_descH");
      _have = AccessTools.Field(View, "_have");
      _fill = AccessTools.Method(Chip, "Fill", new Type[] { typeof(Sprite), typeof(string), typeof(int), typeof(int), typeof(bool), typeof(bool), typeof(string), typeof(int) });
      _width = AccessTools.Property(Chip, "Width");
      _isStation = AccessTools.Property(Chip, "IsStation");
      _chipRoot = AccessTools.Field(Chip, "Root");

      // Stock is optional at lookup, but its handles stay null when it is missing, which makes
      // Complete fail.
      _stockBuild = Stock == null ? null : AccessTools.Field(Stock, "Build");
      _stockCount = Stock == null ? null : AccessTools.Method(Stock, "Count", new Type[] { typeof(Player), typeof(string), typeof(int) });
      _fromChests = Stock == null ? null : AccessTools.Method(Stock, "FromChests", new Type[] { typeof(Player), typeof(string) });

      // Pov is not required by Complete, so when it is missing Fill simply never reprices.
      _povOn = Pov == null ? null : AccessTools.Property(Pov, "On");
      _povCost = Pov == null ? null : AccessTools.Method(Pov, "BuildCost", new Type[] { typeof(Player), typeof(int) });

      _instance = AccessTools.Field(plugin, "Instance");
      _brush = AccessTools.Field(plugin, "Brush");
      _owns = AccessTools.Method(brush, "Owns", new Type[] { typeof(Player), typeof(Piece) });
      _costs = AccessTools.Field(brush, "_costs");
      _costPiece = AccessTools.Field(costs, "Piece");
      _free = AccessTools.Field(costs, "Free");
      _factor = AccessTools.Field(costs, "Factor");
      _materialCost = AccessTools.Method(math, "MaterialCost", new Type[] { typeof(int), typeof(double) });
    }

    /// <summary>
    /// _titleH is left out because TitleHeight has a fallback, and _povOn/_povCost are left out
    /// because repricing is optional.
    /// </summary>
    private bool Complete()
    {
      return _build != null && _shown != null && _piece != null && _reqs != null && _root != null
          && _snap != null && _textW != null && _descH != null && _have != null
          && _fill != null && _width != null && _isStation != null && _chipRoot != null
          && _stockBuild != null && _stockCount != null && _fromChests != null
          && _instance != null && _brush != null && _owns != null
          && _costs != null && _costPiece != null && _free != null && _factor != null
          && _materialCost != null;
    }

    // Present only while the brush is installed.
    public static TerrainToolsCosts Resolve(ConfigFile cfg, ManualLogSource log)
    {
      if (!Chainloader.PluginInfos.ContainsKey(TerrainToolsGuid)) return null;

      Type plugin = TypeLookup.Find("ValheimTerrainTools.Plugin");
      Type brush = TypeLookup.Find("ValheimTerrainTools.BrushController");
      Type costs = TypeLookup.Find("ValheimTerrainTools.BrushCosts");
      Type math = TypeLookup.Find("ValheimTerrainTools.BrushMath");
      // Construction is skipped when any of the seven types is missing, so no handle is bound
      // against a null type.
      TerrainToolsCosts c = plugin == null || brush == null || costs == null || math == null
          || HudRoot == null || View == null || Chip == null ? null : new TerrainToolsCosts(cfg, plugin, brush, costs, math);
      if (c == null || !c.Complete())
      {
        log.LogWarning("Valheim Terrain Tools or SeneaL UI's build panel has an unknown shape; brush costs in SeneaL UI's build panel are off.");
        return null;
      }

      return c;
    }

    // Refills and lays out the shown build panel while an owned brush is the selected piece.
    public void BeforeRender()
    {
      if (!_enabled.Value) return;
      Player player = Player.m_localPlayer;
      // _build is a static field on HudRoot that holds the build panel view, or null when there is
      // none.
      object view = _build.GetValue(null);
      if (player == null || view == null || !player.InPlaceMode() || !(bool)_shown.GetValue(view)) return;
      Piece piece = _piece.GetValue(view) as Piece;
      UnityEngine.Object instance = _instance.GetValue(null) as UnityEngine.Object;
      // Owns is static, so it is invoked with no target.
      if (piece == null || instance == null || !(bool)_owns.Invoke(null, new object[] { player, piece })) return;
      object costs = _costs.GetValue(_brush.GetValue(instance));
      // A cost record left over for a different piece is ignored, and the panel keeps what SeneaL
      // UI filled in.
      if (costs == null || _costPiece.GetValue(costs) as Piece != piece) return;
      // Place runs after Fill so it lays out the chips as they were just filled.
      Fill(player, piece, view, (double)_factor.GetValue(costs), (bool)_free.GetValue(costs));
      Place(view);
    }

    // One chip per costed requirement, filled with the run's amount, the stock count and what
    // nearby chests can supply.
    private void Fill(Player player, Piece piece, object view, double factor, bool free)
    {
      IList reqs = _reqs.GetValue(view) as IList;
      if (reqs == null || piece.m_resources == null) return;

      // Repricing is active only when both Pov handles exist and On returns a bool true; any other
      // value counts as off.
      object on = _povOn != null && _povCost != null ? _povOn.GetValue(null, null) : null;
      bool repriced = on is bool && (bool)on;
      // sin(time·10) flips sign every π/10 ≈ 0.31 s, so blink alternates at about that rate.
      bool blink = Mathf.Sin(Time.time * 10f) > 0f;
      string have = _have.GetValue(view) as string;
      int i = 0;

      // The flag is cleared in finally, so it is reset even if an Invoke throws or the early
      // return below is taken.
      _stockBuild.SetValue(null, true);
      try
      {
        foreach (Piece.Requirement req in piece.m_resources)
        {
          if (req == null || req.m_resItem == null || req.m_resItem.m_itemData == null) continue;
          // GetAmount(0) is the requirement's level-0 amount, the single-use count that the factor
          // then scales.
          int use = req.GetAmount(0);
          // i only advances for requirements that are kept, so a skipped requirement does not take
          // up a chip.
          if ((repriced ? (int)_povCost.Invoke(null, new object[] { player, use }) : use) <= 0) continue;
          // When there are more costed requirements than chips, filling stops here and the
          // remaining chips are left as they were.
          if (i >= reqs.Count) return;
          object chip = reqs[i++];

          ItemDrop.ItemData.SharedData shared = req.m_resItem.m_itemData.m_shared;
          // MaterialCost yields a long; at the Fill call it is clamped to int, so a need of
          // 3,000,000,000 shows as 2,147,483,647.
          long need = (long)_materialCost.Invoke(null, new object[] { use, factor });
          int stock = (int)_stockCount.Invoke(null, new object[] { player, shared.m_name, -1 });
          // A free run always counts as enough; otherwise the inventory count is compared with
          // need as a long.
          bool enough = free || player.GetInventory().CountItems(shared.m_name, -1, true) >= need;
          int pull = (int)_fromChests.Invoke(null, new object[] { player, shared.m_name });
          _fill.Invoke(chip, new object[] { req.m_resItem.m_itemData.GetIcon(), shared.m_name,
              (int)Math.Min(need, int.MaxValue), stock, enough, blink, have, pull });
        }
      }
      finally
      {
        _stockBuild.SetValue(null, false);
      }
    }

    // Chips flow in rows under the header; a station chip or an overflowing one starts a new row.
    private void Place(object view)
    {
      IList reqs = _reqs.GetValue(view) as IList;
      // With no chip list, rect stays null and nothing is laid out.
      RectTransform rect = reqs == null ? null : _root.GetValue(view) as RectTransform;
      if (rect == null) return;

      UnityEngine.Behaviour snap = _snap.GetValue(view) as UnityEngine.Behaviour;
      // Header width is 96, plus 28 when snap is enabled, plus the text width, rounded up and
      // clamped to 440..640; for example, a text width of 300 with snap on gives 424, which
      // becomes 440.
      float head = Mathf.Clamp(Mathf.Ceil(96f + ((snap != null && snap.enabled) ? 28f : 0f)
          + (float)_textW.GetValue(view)), MinWidth, MaxWidth);
      // The header is at least one chip plus 8 (44) tall.
      float height = Mathf.Max(ChipHeight + 8f, TitleHeight(view) + (float)_descH.GetValue(view) + 2f);
      float x = PadX, y = PadY + height + 10f, widest = 0f;
      int placed = 0;

      foreach (object chip in reqs)
      {
        if (chip == null) continue;
        RectTransform anchored = _chipRoot.GetValue(chip) as RectTransform;
        if (anchored == null || !anchored.gameObject.activeSelf) continue;
        placed++;
        float width = (float)_width.GetValue(chip, null);
        // A wrap happens only once a chip is already on the row, so a chip wider than the panel
        // still sits alone at PadX. For example, at x = 400 a chip of width 230 gives 400 + 230 +
        // 19 = 649 > 640, so it moves to the next row.
        if (x > PadX && ((bool)_isStation.GetValue(chip, null) || x + width + PadX > MaxWidth))
        {
          x = PadX;
          y += RowStep;
        }
        anchored.anchoredPosition = new Vector2(x, -y);
        x += width + ChipGap;
        // x already includes the trailing gap, so it is taken off to get the right edge of the
        // chip.
        widest = Mathf.Max(widest, x - ChipGap);
      }
      // With no visible chips, the panel is only the header. Otherwise its width runs to the
      // widest row plus PadX, kept between head and MaxWidth, and its height reaches the bottom of
      // the last row plus PadY.
      Vector2 size = placed == 0
          ? new Vector2(head, PadY + height + PadY)
          : new Vector2(Mathf.Min(MaxWidth, Mathf.Max(head, Mathf.Ceil(widest + PadX))), y + ChipHeight + PadY);
      // The size is assigned only when it changed, which avoids a layout rebuild every pass.
      if (rect.sizeDelta != size) rect.sizeDelta = size;
    }

    private float TitleHeight(object view)
    {
      // Without _titleH, the title height is 1.3 times SeneaL UI's PanelTitle size, or 0 when that
      // style cannot be found.
      if (_titleH != null) return (float)_titleH.GetValue(view);
      Type type = TypeLookup.Find("SeneaLUI.Theme.TextStyles");
      object style = type == null ? null : AccessTools.Field(type, "PanelTitle")?.GetValue(null);
      return style == null ? 0f : (float)AccessTools.Field(style.GetType(), "Size").GetValue(style) * 1.3f;
    }
  }
}
