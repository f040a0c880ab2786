using BepInEx.Bootstrap;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin {
  // SeneaL UI's multi-select lets the player pick a whole batch of slots with one left-drag.
  // With SeneaL UI's lock key held, a left click on one slot then brings every other selected
  // slot to that slot's lock state, so locking and unlocking never mix within the batch.
  //
  // The lock key it uses comes from SeneaL UI's chainloaded config, read by name so it
  // tracks its Keys section.
  internal sealed partial class SlotLock {
    // Config section of this mod's settings
    private const string Section = "Inventory";
    // The slot frame's GameObject name - told apart from SeneaL UI's own markers when it clears them
    private const string FrameName = "unlocker.slotsel";
    private static SlotLock _current; // The running instance, for the LeftDownPatch

    private static readonly Type SelectionType = TypeLookup.Find("SeneaLUI.Inv.Selection");
    private static readonly Type SlotsType = TypeLookup.Find("SeneaLUI.Inv.Slots");
    private static readonly Type GridSkinType = TypeLookup.Find("SeneaLUI.Inv.GridSkin");
    private static readonly Type CellType = GridSkinType == null ? null : AccessTools.Inner(GridSkinType, "Cellv");
    private static readonly Type EntryType = SelectionType == null ? null : AccessTools.Inner(SelectionType, "Entry");
    private static readonly Type SkinType = TypeLookup.Find("SeneaLUI.Theme.Skin");
    private static readonly Type MucType = TypeLookup.Find("SeneaLUI.Mods.Muc");

    // SeneaLUI.Inv.Selection
    private static readonly FieldInfo Painting = Field(SelectionType, "_painting"); // Left mouse button down
    private static readonly FieldInfo Moved = Field(SelectionType, "_moved"); // Left mouse button has been dragged since its anchor cell
    private static readonly FieldInfo AnchorInv = Field(SelectionType, "_anchorInv"); // Where the selection started
    private static readonly FieldInfo Ax = Field(SelectionType, "_ax"); // Selection start - x
    private static readonly FieldInfo Ay = Field(SelectionType, "_ay"); // Selection start - y
    private static readonly FieldInfo Lx = Field(SelectionType, "_lx"); // Selection end - x
    private static readonly FieldInfo Ly = Field(SelectionType, "_ly"); // Selection end - y
    private static readonly FieldInfo Items = Field(SelectionType, "Items"); // List shown on the grid
    private static readonly FieldInfo FrameSprite = Field(SelectionType, "_frame"); // The selection outline sprite
    private static readonly FieldInfo FrameStyle = Field(SelectionType, "FrameStyle"); // Its theme accessor

    private static readonly FieldInfo EntryInv = Field(EntryType, "Inv"); // The displayed entry's inventory
    private static readonly FieldInfo EntryItem = Field(EntryType, "Item"); // The displayed entry's item

    // A GridSkin skin and its grid cells
    private static readonly FieldInfo Cells = Field(GridSkinType, "Cells"); // Visible cells
    private static readonly FieldInfo HoverCell = Field(GridSkinType, "HoverCell"); // Cell the mouse is over
    private static readonly FieldInfo HoverInv = Field(GridSkinType, "HoverInv"); // Inventory it is over
    private static readonly FieldInfo CellEl = Field(CellType, "El"); // Its UI element
    private static readonly FieldInfo CellSlot = Field(CellType, "Slot"); // Its owning skin's slot
    private static readonly FieldInfo CellX = Field(CellType, "X"); // Its grid column
    private static readonly FieldInfo CellY = Field(CellType, "Y"); // Its grid row

    private static readonly FieldInfo Current = Field(SlotsType, "Current"); // The external container being viewed

    // The same lock SeneaL UI reads and writes, and the rule behind what can be locked at all
    private static readonly MethodInfo SkinFor = SelectionType == null ? null : AccessTools.Method(SelectionType, "SkinFor", new Type[] { typeof(Inventory) });
    private static readonly MethodInfo Contains = SelectionType == null ? null : AccessTools.Method(SelectionType, "Contains", new Type[] { typeof(ItemDrop.ItemData) });
    private static readonly MethodInfo IsPlayer = SlotsMethod("IsPlayer", typeof(Inventory));
    private static readonly MethodInfo IsContainer = SlotsMethod("IsContainer", typeof(Inventory));
    private static readonly MethodInfo Ready = SlotsMethod("Ready", typeof(Inventory));
    private static readonly MethodInfo IsReserved = SlotsMethod("IsReserved", typeof(Inventory), typeof(int));
    private static readonly MethodInfo LockedIn = SlotsMethod("LockedIn", typeof(Inventory), typeof(int), typeof(int));
    private static readonly MethodInfo ToggleLock = SlotsMethod("ToggleLock", typeof(Inventory), typeof(int), typeof(int));
    private static readonly MethodInfo Remote = MucType == null ? null : AccessTools.Method(MucType, "Remote", new Type[] { typeof(Container) });

    // The selection outline's sprite, remade locally when the theme hasn't built one
    private static readonly MethodInfo Box = SkinType == null || FrameStyle == null
      ? null : AccessTools.Method(SkinType, "Box", new Type[] { typeof(int), typeof(int), FrameStyle.FieldType, typeof(int) });

    // SeneaL UI exists, with its selection scan and the slot state behind a lock
    public static bool Available => new object[] {
      Painting, Moved, AnchorInv, Ax, Ay, Lx, Ly, Items, EntryInv, EntryItem, Cells,
      HoverCell, HoverInv, CellEl, CellSlot, CellX, CellY, Current, SkinFor, Contains,
      IsPlayer, IsContainer, Ready, IsReserved, LockedIn, ToggleLock, Remote
    }.All(member => member != null);

    // Looks up one of SeneaL UI's fields; null when the type or field is absent
    private static FieldInfo Field(Type type, string name) {
      return type == null ? null : AccessTools.Field(type, name);
    }

    // Reads a static method of SeneaLUI.Inv.Slots; null when the type or method is absent
    private static MethodInfo SlotsMethod(string name, params Type[] args) {
      return SlotsType == null ? null : AccessTools.Method(SlotsType, name, args);
    }

    // Selected slots, keyed by inventory and the cell's grid position
    private readonly HashSet<(Inventory, int, int)> _cells = new HashSet<(Inventory, int, int)>();

    // Footprint the batch began with, so later drags replace only what this run added
    private HashSet<(Inventory, int, int)> _base = new HashSet<(Inventory, int, int)>();

    private readonly Dictionary<(Inventory, int, int), GameObject> _frames = new Dictionary<(Inventory, int, int), GameObject>();

    private readonly ConfigEntry<bool> _enabled;
    private readonly ConfigEntry<bool> _selectSlots; // Track empty and locked slots in the selection too

    // The lock key - SeneaL UI's, held during a left click over a slot
    private static ConfigEntry<KeyboardShortcut> _lockKey;

    public SlotLock(ConfigFile cfg) {
      _enabled = cfg.Bind(Section, "Lock Selected Slots Together", true,
        "Locking or unlocking a slot with SeneaL UI's lock (its LockSlot key held during a left click) while slots are selected with the multi-select does the same to every selected slot.");
      _selectSlots = cfg.Bind(Section, "Select Empty And Locked Slots", true,
        "SeneaL UI's multi-select also selects the empty and locked slots it covers, so they lock and unlock together with the rest.");

      // SeneaL UI's lock key, read from the running instance's config by name rather than by
      // reference, so it stays a live binding.
      if (Chainloader.PluginInfos.TryGetValue("seneaL.valheim.ui", out var ui) && ui.Instance != null) {
        _lockKey = SeneaLConfig.Entry(ui.Instance.Config, "Keys", "LockSlot") as ConfigEntry<KeyboardShortcut>;
      }

      _current = this;  // active
    }

    // Every frame while SeneaL UI runs: keep the selected cells tracked and framed
    public void Tick() {
      if (InventoryGui.instance == null || !InventoryGui.IsVisible()) {
        ClearCells();
        _wasPainting = false;
        return;
      }

      var items = (IList)Items.GetValue(null);
      if (_selectSlots.Value && ServerRules.Allows("MultiSelect")) {
        TrackSelection(items);
      } else if (_cells.Count > 0) {
        ClearCells();
      }
      DrawFrames();
    }

    // Whether the selection was painting last frame
    private bool _wasPainting;

    // True once the current drag has moved off its anchor cell
    private bool _moved;

    // Highlighted-item count last frame; SeneaL UI empties its list on a plain click's mouse-up,
    // so a drop to zero marks the click that ends a batch
    private int _selectedItems;

    // Tracks the cells a painting drag covers, empty and locked ones included, on top of what was
    // selected before the drag. A click that never moves toggles its own cell in the batch; the
    // batch ends when SeneaL UI empties its selection or on a left click without the lock key.
    private void TrackSelection(IList items) {
      bool painting = (bool)Painting.GetValue(null);

      // Button down: keep the footprint from before this drag started, and "moved" starts over
      if (painting && !_wasPainting) {
        _base = new HashSet<(Inventory, int, int)>(_cells);
        _moved = false;
      }

      // While the drag has moved, rebuild the batch from the base footprint plus the scan rectangle
      var anchor = AnchorInv.GetValue(null) as Inventory;
      if (painting && anchor != null) {
        int lx = (int)Lx.GetValue(null);
        if ((bool)Moved.GetValue(null) && lx != int.MinValue) {
          _moved = true;
          _cells.Clear();
          _cells.UnionWith(_base);
          _cells.UnionWith(Rect(anchor, (int)Ax.GetValue(null), (int)Ay.GetValue(null),
                                lx, (int)Ly.GetValue(null)));
        }
      } else if (!painting && _wasPainting && !_moved && anchor != null) {
        // A press+release that never moved is a single click: it toggles that cell in the batch,
        // adding it only when it is a lockable slot
        var anchorCell = (anchor, (int)Ax.GetValue(null), (int)Ay.GetValue(null));
        if (!_cells.Remove(anchorCell) && Lockable(anchorCell)) _cells.Add(anchorCell);
      } else if (!painting) {
        // SeneaL UI emptied its selection, or a left click came without the lock key: the batch ends
        if (_selectedItems > 0 && items.Count == 0 || ZInput.GetMouseButtonDown(0) && !LockHeld) {
          ClearCells();
        }
      }

      // State for the next frame
      _wasPainting = painting;
      _selectedItems = items.Count;
    }

    // Every lockable cell shown between two grid positions
    private static IEnumerable<(Inventory Inv, int X, int Y)> Rect(Inventory inv, int ax,
        int ay, int lx, int ly) {
      var shown = ShownCells(inv).ToList();
      var corner = shown.FirstOrDefault(c => c.X == ax && c.Y == ay);
      var other = shown.FirstOrDefault(c => c.X == lx && c.Y == ly);

      // Couldn't find the right corners
      if (corner.El == null) yield break;
      if (other.El == null) yield break;

      // The cells whose centres lie between the two corners' centres, with a small margin so a
      // centre that lands a hair off still counts
      var p = Center(corner.El);
      var q = Center(other.El);
      var lo = Vector2.Min(p, q) - Vector2.one * 3f;
      var hi = Vector2.Max(p, q) + Vector2.one * 3f;
      foreach (var cell in shown) {
        var c = Center(cell.El);
        if (c.x < lo.x || c.x > hi.x || c.y < lo.y || c.y > hi.y) continue;

        if (Lockable((inv, cell.X, cell.Y))) yield return (inv, cell.X, cell.Y);
      }
    }

    // A rect's centre in screen space
    private static Vector2 Center(RectTransform rect) {
      return rect.TransformPoint(rect.rect.center);
    }

    // The cells the GridSkin skin paints right now, each with its grid position and element
    private static IEnumerable<(int X, int Y, RectTransform El)> ShownCells(Inventory inv) {
      var skin = SkinFor.Invoke(null, new object[] { inv });
      if (skin == null) yield break;

      var cells = Cells.GetValue(skin) as IList;
      if (cells == null) yield break;

      foreach (var cell in cells) {
        var el = CellEl.GetValue(cell) as InventoryElement;
        if (el == null || CellSlot.GetValue(cell) == null || !el.gameObject.activeInHierarchy) continue;

        yield return ((int)CellX.GetValue(cell), (int)CellY.GetValue(cell), (RectTransform)el.transform);
      }
    }

    // True when the player could lock this cell - a ready player slot outside reserved rows,
    // or a container slot not opened remotely
    private static bool Lockable((Inventory Inv, int X, int Y) cell) {
      return (bool)IsPlayer.Invoke(null, new object[] { cell.Inv })
             ? (bool)Ready.Invoke(null, new object[] { cell.Inv })
               && !(bool)IsReserved.Invoke(null, new object[] { cell.Inv, cell.Y })
             : (bool)IsContainer.Invoke(null, new object[] { cell.Inv })
               && !(bool)Remote.Invoke(null, new object[] { Current.GetValue(null) });
    }

    // SeneaL UI's lock state for a cell
    private static bool Locked((Inventory Inv, int X, int Y) cell) {
      return (bool)LockedIn.Invoke(null, new object[] { cell.Inv, cell.X, cell.Y });
    }

    // The lock key, read from SeneaL UI's own settings
    private static bool LockHeld {
      get { return _lockKey != null && KeyInput.Held(_lockKey.Value); }
    }

    // Brings every other selected slot to the clicked slot's lock state
    private void LockTogether((Inventory Inv, int X, int Y) clicked) {
      var all = new HashSet<(Inventory, int, int)>(_cells);
      foreach (var entry in (IList)Items.GetValue(null)) {
        var entryInv = EntryInv.GetValue(entry) as Inventory;
        if (entryInv == null) continue;

        var item = EntryItem.GetValue(entry) as ItemDrop.ItemData;
        if (item == null) continue;

        all.Add((entryInv, item.m_gridPos.x, item.m_gridPos.y));
      }
      all.Remove(clicked);
      if (all.Count == 0 || !Lockable(clicked)) return;

      var locked = Locked(clicked);
      foreach (var cell in all.Where(cell => Lockable(cell) && Locked(cell) != locked)) {
        ToggleLock.Invoke(null, new object[] { cell.Item1, cell.Item2, cell.Item3 });
      }
    }

    // One frame on every selected slot that SeneaL UI doesn't already highlight itself
    private void DrawFrames() {
      // Frames on slots no longer in the batch come off
      foreach (var key in _frames.Keys.Where(key => !_cells.Contains(key)).ToList()) Drop(key);

      foreach (var inv in _cells.Select(cell => cell.Item1).Distinct().ToList()) {
        foreach (var cell in ShownCells(inv)) {
          var key = (inv, cell.X, cell.Y);
          if (!_cells.Contains(key)) continue;
          var item = inv.GetItemAt(cell.X, cell.Y);
          bool covered = item != null && (bool)Contains.Invoke(null, new object[] { item });

          // SeneaL UI already highlights this item itself
          _frames.TryGetValue(key, out var frame);
          if (covered) {
            Drop(key);
          } else if (frame == null || frame.transform.parent != cell.El) {
            Drop(key);
            _frames[key] = MakeFrame(cell.El);
          }
        }
      }
    }

    // An image stretched over one slot, showing the selection frame
    private GameObject MakeFrame(RectTransform cell) {
      var go = new GameObject(FrameName, typeof(RectTransform), typeof(Image));
      var rt = (RectTransform)go.transform;
      rt.SetParent(cell, false);
      rt.anchorMin = Vector2.zero;
      rt.anchorMax = Vector2.one;
      rt.offsetMin = rt.offsetMax = Vector2.zero;
      var image = go.GetComponent<Image>();
      image.sprite = FrameSpriteNow();
      image.type = Image.Type.Sliced; // Nine-sliced so the frame's bars keep their width
      image.raycastTarget = false;
      return go;
    }

    // The theme's selection frame sprite, or a fallback generated locally once on this side
    private Sprite FrameSpriteNow() {
      var sprite = FrameSprite?.GetValue(null) as Sprite;
      if (sprite != null) {
        return sprite;
      }

      if (_frame == null && Box != null) {
        _frame = Box.Invoke(null, new object[] { 64, 64, FrameStyle.GetValue(null), -1 }) as Sprite;
      }
      return _frame;
    }

    private Sprite _frame; // Locally made frame sprite, if the theme's one is unavailable

    private void Drop(ValueTuple<Inventory, int, int> key) {
      if (_frames.TryGetValue(key, out var frame)) {
        if (frame != null) UnityEngine.Object.Destroy(frame);
        _frames.Remove(key);
      }
    }

    // Empties the batch and takes down every frame
    private void ClearCells() {
      _cells.Clear();
      _base.Clear();
      foreach (var key in _frames.Keys.ToList()) Drop(key);
    }

  }
}
