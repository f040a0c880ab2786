using System.Collections.Generic;
using System.Linq;

namespace LanviLin
{
    /// Sorting by value, highest first: SeneaL UI sorts first, then the items in the given rows that are not on a locked
    /// cell trade places so the most valuable stack takes the first of their cells, read row by row.
    internal static class ValueSort
    {
        public const int SeneaLByName = 0;    // sort mode handed to SeneaL UI's sorts

        /// The carried inventory: the hotbar row is included only when SeneaL UI sorts it.
        public static void Player(Inventory inv)
        {
            SeneaLCalls.SortPlayer(inv, SeneaLByName);
            int start = SeneaLCalls.SortHotbar ? 0 : 1;
            Reorder(inv, start, SeneaLCalls.MainRows(inv));
        }

        public static void Container(Inventory inv)
        {
            SeneaLCalls.SortContainer(inv, SeneaLByName);
            Reorder(inv, 0, inv.GetHeight());
        }

        private static void Reorder(Inventory inv, int start, int rows)
        {
            HashSet<int> locks = SeneaLCalls.LocksOf(inv);
            List<ItemDrop.ItemData> items = inv.GetAllItems()
                .Where(item => item.m_gridPos.y >= start && item.m_gridPos.y < rows
                    && !locks.Contains(item.m_gridPos.y * 128 + item.m_gridPos.x))
                .OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList();
            List<Vector2i> slots = items.Select(item => item.m_gridPos).ToList();
            List<ItemDrop.ItemData> by = items.OrderByDescending(item => item.m_shared.m_value * item.m_stack).ToList();
            for (int i = 0; i < by.Count; i++) by[i].m_gridPos = slots[i];
            SeneaLCalls.Changed(inv);
        }
    }
}
