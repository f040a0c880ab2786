// Stand-in for SeneaL UI's inventory windows (Slots, Pouch, CustomStore, Selection, GridSkin, the panel views, CraftView, SplitView, TrashView, Tips): plain state, sorts that really sort.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SeneaLUI.Components;
using SeneaLUI.Core;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;

namespace SeneaLUI.Inv
{
    /// <summary>SeneaL UI's slots: which inventory is which, the slot locks, the rows and the sorts.</summary>
    public static class Slots
    {
        public const int ByName = 0;
        public const int ByWeight = 1;
        public const int ByCategory = 2;

        /// <summary>How the lock of a cell is keyed: y * RowKey + x.</summary>
        public const int RowKey = 128;

        /// <summary>The container whose window is open.</summary>
        public static Container Current;

        /// <summary>The locked cells of each inventory.</summary>
        public static readonly Dictionary<Inventory, HashSet<int>> Locks = new Dictionary<Inventory, HashSet<int>>();

        /// <summary>How many times each inventory was reported changed.</summary>
        public static readonly Dictionary<Inventory, int> ChangeCounts = new Dictionary<Inventory, int>();

        private static Inventory PlayerInventory => Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();

        public static bool IsPlayer(Inventory inv) => inv != null && inv == PlayerInventory;

        public static bool IsContainer(Inventory inv) =>
            inv != null && !IsPlayer(inv) && (Current != null && Current.GetInventory() == inv
                || UnityEngine.Object.FindObjectsOfType<Container>().Any(chest => chest.GetInventory() == inv));

        /// <summary>Whether the player's inventory is there to be worked on.</summary>
        public static bool Ready(Inventory inv) => IsPlayer(inv) && inv.GetWidth() > 0;

        /// <summary>How many slots the player's main rows may hold under the server's rules.</summary>
        public static int SlotLimit
        {
            get
            {
                Net.Policy.Limits limits = Net.Policy.Current;
                return limits == null ? int.MaxValue : limits.Slots;
            }
        }

        /// <summary>The rows that hold the inventory's own items; the player's further rows are reserved for SeneaL UI's extra slots.</summary>
        public static int MainRows(Inventory inv)
        {
            if (inv == null) return 0;
            if (!IsPlayer(inv) || inv.GetWidth() <= 0) return inv.GetHeight();
            return Mathf.Clamp(SlotLimit / inv.GetWidth(), 1, inv.GetHeight());
        }

        public static bool IsReserved(Inventory inv, int row) => inv != null && row >= MainRows(inv);

        public static HashSet<int> LocksOf(Inventory inv)
        {
            if (inv == null) return new HashSet<int>();
            if (!Locks.TryGetValue(inv, out HashSet<int> locks)) Locks[inv] = locks = new HashSet<int>();
            return locks;
        }

        public static bool LockedIn(Inventory inv, int x, int y) => inv != null && LocksOf(inv).Contains(y * RowKey + x);

        public static void ToggleLock(Inventory inv, int x, int y)
        {
            if (inv == null) return;
            HashSet<int> locks = LocksOf(inv);
            int key = y * RowKey + x;
            if (!locks.Remove(key)) locks.Add(key);
            Changed(inv);
        }

        public static void Changed(Inventory inv)
        {
            if (inv == null) return;
            ChangeCounts[inv] = ChangeCounts.TryGetValue(inv, out int count) ? count + 1 : 1;
            inv.Changed();
        }

        /// <summary>Sorts the player's main rows; the hotbar row only with hotbar.</summary>
        public static void SortPlayer(Inventory inv, int mode, bool hotbar) => Sort(inv, mode, hotbar ? 0 : 1, MainRows(inv));

        public static void SortContainer(Inventory inv, int mode) => Sort(inv, mode, 0, inv == null ? 0 : inv.GetHeight());

        /// <summary>Merges stacks of the same item and puts the items of the rows in order, leaving locked cells as they are.</summary>
        public static void Sort(Inventory inv, int mode, int firstRow, int rows)
        {
            if (inv == null) return;
            HashSet<int> locks = LocksOf(inv);
            bool Free(int x, int y) => y >= firstRow && y < rows && !locks.Contains(y * RowKey + x);
            List<ItemDrop.ItemData> items = inv.GetAllItems().Where(item => Free(item.m_gridPos.x, item.m_gridPos.y)).ToList();
            foreach (IGrouping<(string, int), ItemDrop.ItemData> same in items.GroupBy(item => (item.m_shared.m_name, item.m_quality)).ToList())
            {
                List<ItemDrop.ItemData> stacks = same.ToList();
                int max = Mathf.Max(1, stacks[0].m_shared.m_maxStackSize);
                for (int i = 0; i < stacks.Count; i++)
                {
                    for (int j = i + 1; j < stacks.Count && stacks[i].m_stack < max; j++)
                    {
                        int move = Mathf.Min(max - stacks[i].m_stack, stacks[j].m_stack);
                        stacks[i].m_stack += move;
                        stacks[j].m_stack -= move;
                    }
                }
                foreach (ItemDrop.ItemData empty in stacks.Where(stack => stack.m_stack <= 0))
                {
                    inv.m_inventory.Remove(empty);
                    items.Remove(empty);
                }
            }
            IOrderedEnumerable<ItemDrop.ItemData> order = mode switch
            {
                ByWeight => items.OrderByDescending(item => item.m_shared.m_weight * item.m_stack),
                ByCategory => items.OrderBy(item => item.m_shared.m_itemType),
                _ => items.OrderBy(item => 0),
            };
            List<ItemDrop.ItemData> sorted = order.ThenBy(item => Localization.instance == null ? item.m_shared.m_name : Localization.instance.Localize(item.m_shared.m_name), StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(item => item.m_quality).ThenByDescending(item => item.m_stack).ToList();
            var cells = new List<Vector2i>();
            for (int y = firstRow; y < rows; y++)
            {
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    if (Free(x, y)) cells.Add(new Vector2i(x, y));
                }
            }
            for (int i = 0; i < sorted.Count && i < cells.Count; i++) sorted[i].m_gridPos = cells[i];
            Changed(inv);
        }

        /// <summary>How many food quick slots the player has under the server's rules.</summary>
        public static int QuickCount
        {
            get
            {
                Net.Policy.Limits limits = Net.Policy.Current;
                return limits == null ? 6 : limits.QuickSlots;
            }
        }

        /// <summary>The item in a quick slot: the reserved row's cells, left to right.</summary>
        public static ItemDrop.ItemData QuickItem(Inventory inv, int index)
        {
            if (inv == null || index < 0 || index >= QuickCount) return null;
            int row = MainRows(inv);
            return row < inv.GetHeight() ? inv.GetItemAt(index, row) : null;
        }

        /// <summary>Drops the items of the player's reserved rows that no longer fit the main rows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ItemDrop.ItemData> Shrink(Inventory inv)
        {
            var dropped = new List<ItemDrop.ItemData>();
            if (!IsPlayer(inv)) return dropped;
            int rows = MainRows(inv);
            foreach (ItemDrop.ItemData item in inv.GetAllItems().Where(item => item.m_gridPos.y >= rows).ToList())
            {
                inv.m_inventory.Remove(item);
                ItemDrop.DropItem(item, item.m_stack, Player.m_localPlayer.transform.position, Quaternion.identity);
                dropped.Add(item);
            }
            if (dropped.Count > 0) Changed(inv);
            return dropped;
        }
    }

    /// <summary>SeneaL UI's pouch: a small inventory of its own carried by the player.</summary>
    public static class Pouch
    {
        public static readonly Inventory Inv = new Inventory("Pouch", null, 4, 1);

        /// <summary>Drops what the pouch holds beyond its size.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Resize(int width)
        {
            Inv.m_width = Mathf.Max(0, width);
            foreach (ItemDrop.ItemData item in Inv.GetAllItems().Where(item => item.m_gridPos.x >= Inv.m_width).ToList())
            {
                Inv.m_inventory.Remove(item);
                if (Player.m_localPlayer != null) ItemDrop.DropItem(item, item.m_stack, Player.m_localPlayer.transform.position, Quaternion.identity);
            }
        }
    }

    /// <summary>SeneaL UI's store windows of other mods' storages: their inventories by name.</summary>
    public static class CustomStore
    {
        public static readonly Dictionary<string, Inventory> Stores = new Dictionary<string, Inventory>();

        /// <summary>Drops what a store holds beyond its new height.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Resize(string name, int height)
        {
            if (!Stores.TryGetValue(name, out Inventory inv)) return;
            inv.m_height = Mathf.Max(0, height);
            foreach (ItemDrop.ItemData item in inv.GetAllItems().Where(item => item.m_gridPos.y >= inv.m_height).ToList())
            {
                inv.m_inventory.Remove(item);
                if (Player.m_localPlayer != null) ItemDrop.DropItem(item, item.m_stack, Player.m_localPlayer.transform.position, Quaternion.identity);
            }
        }
    }

    /// <summary>SeneaL UI's look of one inventory grid: a cell per slot of the game's grid, and which cell the pointer is over.</summary>
    public sealed class GridSkin
    {
        public sealed class Cellv
        {
            public InventoryElement El;
            public RectTransform Slot;
            public int X;
            public int Y;
        }

        public static readonly List<GridSkin> All = new List<GridSkin>();

        /// <summary>The cell the pointer is over, and its inventory; null when over none.</summary>
        public static Cellv HoverCell;
        public static Inventory HoverInv;

        public readonly InventoryGrid Grid;
        public readonly List<Cellv> Cells = new List<Cellv>();

        public GridSkin(InventoryGrid grid)
        {
            Grid = grid;
            Refresh();
            All.Add(this);
        }

        public Inventory Inv => Grid == null ? null : Grid.GetInventory();

        /// <summary>Makes a cell for each of the grid's elements that has none yet.</summary>
        public void Refresh()
        {
            Cells.RemoveAll(cell => cell.El == null);
            if (Grid == null) return;
            foreach (InventoryElement element in Grid.m_elements)
            {
                if (element == null || Cells.Any(cell => cell.El == element)) continue;
                var cell = new Cellv { El = element, X = element.Position.x, Y = element.Position.y };
                cell.Slot = Ui.Stretch((RectTransform)element.transform, "slot", 0f);
                Ui.Img(cell.Slot, Skin.Sliced(64, Styles.SlotEmpty), Color.white);
                UIInputHandler input = element.GetComponent<UIInputHandler>() ?? element.gameObject.AddComponent<UIInputHandler>();
                Action<UIInputHandler> enter = input.m_onPointerEnter;
                Action<UIInputHandler> exit = input.m_onPointerExit;
                input.m_onPointerEnter = h =>
                {
                    enter?.Invoke(h);
                    HoverCell = cell;
                    HoverInv = Inv;
                };
                input.m_onPointerExit = h =>
                {
                    exit?.Invoke(h);
                    if (HoverCell == cell)
                    {
                        HoverCell = null;
                        HoverInv = null;
                    }
                };
                Cells.Add(cell);
            }
        }

        /// <summary>The skin of a grid, made on first use.</summary>
        public static GridSkin Of(InventoryGrid grid)
        {
            if (grid == null) return null;
            All.RemoveAll(skin => skin.Grid == null);
            GridSkin skin = All.FirstOrDefault(s => s.Grid == grid) ?? new GridSkin(grid);
            skin.Refresh();
            return skin;
        }
    }

    /// <summary>SeneaL UI's multi-select: a press on a cell starts it, a drag covers a rectangle of cells, their items are selected.</summary>
    public static class Selection
    {
        public sealed class Entry
        {
            public Inventory Inv;
            public ItemDrop.ItemData Item;
        }

        public static readonly List<Entry> Items = new List<Entry>();
        public static readonly BoxStyle FrameStyle = Styles.Frame;
        public static Sprite _frame;

        /// <summary>Whether Ctrl with a click starts a selection.</summary>
        public static bool TestCtrl = true;

        /// <summary>Stands for the held state of the press; null reads the left mouse button.</summary>
        public static bool? TestHeld;

        public static bool _painting;
        public static bool _moved;
        public static Inventory _anchorInv;
        public static int _ax;
        public static int _ay;
        public static int _lx = int.MinValue;
        public static int _ly = int.MinValue;

        public static GridSkin SkinFor(Inventory inv) => GridSkin.All.FirstOrDefault(skin => skin.Grid != null && skin.Inv == inv);

        public static bool Contains(ItemDrop.ItemData item) => item != null && Items.Any(entry => entry.Item == item);

        /// <summary>Starts a selection at a cell; its item is selected, or unselected when it was.</summary>
        public static void PressAt(Inventory inv, ItemDrop.ItemData item, Vector2i pos)
        {
            if (inv == null || Plugin.ShiftSelect != null && !Plugin.ShiftSelect.Value) return;
            if (_frame == null) _frame = Skin.Box(64, 64, FrameStyle, -1);
            _painting = true;
            _moved = false;
            _anchorInv = inv;
            _ax = pos.x;
            _ay = pos.y;
            _lx = _ly = int.MinValue;
            if (item == null) return;
            if (Contains(item)) Items.RemoveAll(entry => entry.Item == item);
            else Items.Add(new Entry { Inv = inv, Item = item });
        }

        public static void Clear()
        {
            Items.Clear();
            _painting = false;
            _moved = false;
            _anchorInv = null;
            _lx = _ly = int.MinValue;
        }

        /// <summary>While the press is held, the selection follows the cell under the pointer; it ends on release.</summary>
        public static void Tick()
        {
            GridSkin.Cellv cell = GridSkin.HoverCell;
            Inventory over = GridSkin.HoverInv;
            bool ctrl = ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true);
            if (!_painting && TestCtrl && ctrl && ZInput.GetMouseButtonDown(0) && cell != null && over != null)
            {
                PressAt(over, over.GetItemAt(cell.X, cell.Y), new Vector2i(cell.X, cell.Y));
            }
            if (!_painting) return;
            bool held = TestHeld ?? ZInput.GetMouseButton(0);
            if (!held)
            {
                _painting = false;
                return;
            }
            if (cell == null || over != _anchorInv || cell.X == _ax && cell.Y == _ay && !_moved) return;
            if (cell.X == _lx && cell.Y == _ly) return;
            _moved = true;
            _lx = cell.X;
            _ly = cell.Y;
            Items.RemoveAll(entry => entry.Inv == _anchorInv);
            int x0 = Math.Min(_ax, _lx), x1 = Math.Max(_ax, _lx), y0 = Math.Min(_ay, _ly), y1 = Math.Max(_ay, _ly);
            foreach (ItemDrop.ItemData item in _anchorInv.GetAllItems())
            {
                Vector2i at = item.m_gridPos;
                if (at.x >= x0 && at.x <= x1 && at.y >= y0 && at.y <= y1) Items.Add(new Entry { Inv = _anchorInv, Item = item });
            }
        }
    }

    /// <summary>One of SeneaL UI's inventory-screen windows: its panel, shown with the inventory.</summary>
    public class PanelView
    {
        public PanelView(Transform host, string name, float w, float h)
        {
            Panel = Ui.Node(host, name);
            Ui.Place(Panel, 0.5f, 0.5f, 0f, 0f, w, h);
            Ui.Panel(Panel, Skin.Sliced(48, Styles.Glass78), Styles.Glass78);
        }

        public RectTransform Panel { get; }

        public bool Shown => Panel != null && Panel.gameObject.activeInHierarchy;

        public void Show(bool on)
        {
            if (Panel != null && Panel.gameObject.activeSelf != on) Panel.gameObject.SetActive(on);
        }
    }

    /// <summary>The player's inventory window.</summary>
    public sealed class InventoryView : PanelView
    {
        public InventoryView(Transform host) : base(host, "SeneaLUI_Inventory", 640f, 420f)
        {
        }
    }

    /// <summary>The open container's window.</summary>
    public sealed class ChestView : PanelView
    {
        public ChestView(Transform host) : base(host, "SeneaLUI_Chest", 640f, 320f)
        {
        }
    }

    /// <summary>The settings screen inside the inventory, or on its own.</summary>
    public sealed class SettingsView : PanelView
    {
        public SettingsView(Transform host) : base(host, "SeneaLUI_Settings", 800f, 600f)
        {
            Show(false);
        }

        public bool Standalone { get; set; }
    }

    /// <summary>The Skill Tree window: a row per skill of the player.</summary>
    public sealed class SkillsView : PanelView
    {
        public sealed class Row
        {
            public RectTransform Root;
            public Skills.Skill Skill;
        }

        public readonly List<Row> _rows = new List<Row>();

        public SkillsView(Transform host) : base(host, "SeneaLUI_Skills", 420f, 560f)
        {
        }

        /// <summary>Makes a row per skill of the player; a row left over stays blank.</summary>
        public void Fill(Player player)
        {
            List<Skills.Skill> skills = player == null || player.GetSkills() == null ? new List<Skills.Skill>()
                : player.GetSkills().m_skillData.Values.ToList();
            while (_rows.Count < skills.Count) _rows.Add(new Row { Root = Ui.TL(Panel, "row" + _rows.Count, 10f, 10f + 40f * _rows.Count, 400f, 36f) });
            for (int i = 0; i < _rows.Count; i++) _rows[i].Skill = i < skills.Count ? skills[i] : null;
        }
    }

    /// <summary>SeneaL UI's crafting window: the recipe shown in its detail pane, its chips and its craft amount.</summary>
    public sealed class CraftView : PanelView
    {
        public bool _applied;
        public bool _stepOn = true;
        public bool _tab;
        public bool _rec;
        public bool _imp;
        public bool _sock;
        public bool _ten;
        public Recipe _dRecipe;
        public int _dQuality = 1;
        public ItemDrop.ItemData _dItem;
        public int _amount = 1;
        public float _detailW = 360f;
        public readonly RectTransform _detailContent;
        public readonly TextMeshProUGUI _dName;
        public readonly List<ReqChip> _chips = new List<ReqChip>();
        public readonly Tb _pin;
        public readonly List<(Recipe Recipe, int Quality, int Amount)> Queue = new List<(Recipe, int, int)>();
        public readonly List<(Recipe Recipe, int Quality, int Amount)> Crafted = new List<(Recipe, int, int)>();

        public CraftView(Transform host) : base(host, "SeneaLUI_Craft", 720f, 520f)
        {
            _detailContent = Ui.TL(Panel, "detail", 340f, 12f, _detailW, 480f);
            _dName = Ui.Label(_detailContent, "name", TextStyles.CardTitle, 0f, 12f, 12f, _detailW - 24f);
            _pin = new Tb(_detailContent, "pin", "star", () => Favorites.Add(_dRecipe), null);
            _pin.SetLabel(null);
            Ui.Place(_pin.Root, 0f, 1f, _detailW - _pin.Width, -12f, _pin.Width, 36f);
        }

        public readonly HashSet<Recipe> Favorites = new HashSet<Recipe>();

        /// <summary>Shows a recipe in the detail pane, a chip per requirement.</summary>
        public void Show(Recipe recipe, int quality)
        {
            _dRecipe = recipe;
            _dQuality = quality;
            _dItem = recipe == null || recipe.m_item == null ? null : recipe.m_item.m_itemData;
            _dName.text = _dItem == null ? "" : _dItem.m_shared.m_name;
            foreach (ReqChip chip in _chips) UnityEngine.Object.Destroy(chip.Root.gameObject);
            _chips.Clear();
            if (recipe == null) return;
            float x = 12f;
            foreach (Piece.Requirement req in recipe.m_resources.Where(r => r != null && r.m_resItem != null))
            {
                var chip = new ReqChip(_detailContent, "req" + _chips.Count);
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                int need = req.GetAmount(quality);
                Player p = Player.m_localPlayer;
                chip.Fill(req.m_resItem.m_itemData.GetIcon(), name, need, Stock.Count(p, name, -1), Stock.Count(p, name, -1) >= need, false, "", Stock.FromChests(p, name));
                chip.Root.anchoredPosition = new Vector2(x, -60f);
                x += chip.Width + 6f;
                _chips.Add(chip);
            }
        }

        /// <summary>The detail pane each frame: Ctrl held crafts up to ten at once; the amount goes to the game's craft.</summary>
        public void TickDetail()
        {
            _ten = ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true);
            if (_applied && InventoryGui.instance != null) InventoryGui.instance.m_multiCraftAmount = _ten ? 10 : _amount;
        }

        /// <summary>The Craft button: with Shift held the recipe joins the queue, else it is crafted.</summary>
        public void OnCraft()
        {
            if (_dRecipe == null) return;
            int amount = _ten ? 10 : _amount;
            if (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true)) Queue.Add((_dRecipe, _dQuality, amount));
            else Crafted.Add((_dRecipe, _dQuality, amount));
        }
    }

    /// <summary>SeneaL UI's split dialog over the game's: the amount, stepped by the arrow keys, confirmed by Enter.</summary>
    public sealed class SplitView
    {
        public bool _want;
        public int _max;
        public bool _confirmed;

        public RectTransform Panel => Dialog == null ? null : Dialog.m_panel;

        private static SplitDialog Dialog => InventoryGui.instance == null ? null : InventoryGui.instance.m_splitDialog;

        public int Amount => Dialog == null ? 0 : (int)Dialog.SliderValue;

        public void Set(int amount)
        {
            if (Dialog == null) return;
            Dialog.m_splitSlider.value = Mathf.Clamp(amount, 1, Mathf.Max(1, _max));
        }

        /// <summary>Follows the game's dialog: wanted while it is open.</summary>
        public void Tick()
        {
            SplitDialog dialog = Dialog;
            _want = dialog != null && dialog.IsActive;
            if (!_want)
            {
                _confirmed = false;
                return;
            }
            _max = (int)dialog.m_splitSlider.maxValue;
            Keys();
        }

        public void Keys()
        {
            if (ZInput.GetKeyDown(KeyCode.LeftArrow, true)) Set(Amount - 1);
            if (ZInput.GetKeyDown(KeyCode.RightArrow, true)) Set(Amount + 1);
            if (ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true)) _confirmed = true;
        }
    }

    /// <summary>SeneaL UI's trash slot and Trash key: they remove items from the player's inventory.</summary>
    public static class TrashView
    {
        /// <summary>The trash slot: the whole stack goes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemoveOne(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null) return;
            inv.RemoveItem(item, item.m_stack);
        }

        /// <summary>The Trash key: what is dragged goes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trash(Inventory inv, ItemDrop.ItemData item, int amount)
        {
            if (inv == null || item == null || amount <= 0) return;
            inv.RemoveItem(item, amount);
        }
    }

    /// <summary>SeneaL UI's tooltip texts.</summary>
    public static class Tips
    {
        /// <summary>Fills the tip and gives the text the tooltip shows: the title, then the body.</summary>
        public static string Text(Tip tip, string title, string body)
        {
            if (tip != null)
            {
                tip.Title = title ?? "";
                tip.Body = body ?? "";
            }
            return string.IsNullOrEmpty(body) ? title ?? "" : (title ?? "") + "\n" + body;
        }
    }
}
