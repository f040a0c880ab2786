using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
	/// <summary>
	/// Tints the player-inventory cells whose items are below the configured durability fraction.
	/// When the feature, the server rules, the percent entry or the open inventory is missing, it
	/// hides the tint again.
	/// </summary>
	internal sealed class LowDurabilityTint
	{
		private const string Section = "Reminders";

		private const string OverlayName = "SeneaL UI Unlocker Low Durability";

		private const string BackgroundHost = "slbg";

		private readonly ConfigEntry<bool> _on;

		private readonly ConfigEntry<float> _percent;

		private readonly ConfigEntry<float> _opacity;

		// Whether the tint may still be showing; cleared once it has been hidden again.
		private bool _shown;

		public LowDurabilityTint(ConfigFile cfg)
		{
			_items = new Dictionary<int, ItemDrop.ItemData>();
			_on = cfg.Bind(Section, "Tint Low Durability Cells", true,
				"Tint the inventory cell of every item below Low Durability Percent in SeneaL UI's blood red.");
			_opacity = cfg.Bind(Section, "Low Durability Tint Opacity", 0.35f,
				new ConfigDescription("How strong the tint over a worn item's cell is, from 0 (none) to 1 (solid).",
					new AcceptableValueRange<float>(0.05f, 1f)));
			// Declared elsewhere; read only if it is there.
			cfg.TryGetEntry(Section, "Low Durability Percent", out _percent);
		}

		// An index over the player inventory's occupied cells, reused, so placing the tint is a dictionary
		// lookup per cell rather than a scan of every item.
		private readonly Dictionary<int, ItemDrop.ItemData> _items;

		public void Tick()
		{
			InventoryGui gui = InventoryGui.instance;
			if (gui == null)
			{
				_shown = false;
				return;
			}
			InventoryGrid playerGrid = gui.m_playerGrid;
			Inventory player = playerGrid == null ? null : playerGrid.GetInventory();
			// Only a tinting that was shown and is no longer wanted needs undoing, once.
			if (!_on.Value || !ServerRules.Allows(Section) || _percent == null || player == null
				|| !InventoryGui.IsVisible())
			{
				if (_shown && playerGrid != null)
				{
					foreach (InventoryElement element in playerGrid.m_elements)
					{
						Show(element, false);
					}
				}
				_shown = false;
				return;
			}
			_shown = true;
			int width = player.GetWidth();
			_items.Clear();
			foreach (ItemDrop.ItemData item in player.GetAllItems())
			{
				// The cell key runs row by row. In a grid 8 wide, an item at x 3, y 2 maps to 2 *
				// 8 + 3 = 19, which is the same key each element's position is looked up with
				// below.
				_items[item.m_gridPos.y * width + item.m_gridPos.x] = item;
			}
			// The config holds a percentage, so 25 becomes 0.25.
			float limit = _percent.Value / 100f;
			foreach (InventoryElement element in playerGrid.m_elements)
			{
				if (element == null)
				{
					continue;
				}
				Vector2i p = element.Position;
				Show(element, _items.TryGetValue(p.y * width + p.x, out ItemDrop.ItemData item) && Low(item, limit));
			}
		}

		// Whether an item that wears down is below the given fraction of its maximum durability.
		private static bool Low(ItemDrop.ItemData item, float limit)
		{
			if (!item.m_shared.m_useDurability)
			{
				return false;
			}
			float max = item.GetMaxDurability();
			// An item with no maximum is never low, and the check avoids dividing by zero. With a
			// limit of 0.25, 30 of 120 is exactly 0.25 and is not tinted.
			return max > 0f && item.m_durability / max < limit;
		}

		// The overlay, made the first time a cell is worn down and then only shown or hidden.
		private void Show(InventoryElement element, bool low)
		{
			if (element == null)
			{
				return;
			}
			// The cell's "slbg" background panel when it has one, otherwise the cell itself.
			Transform host = element.transform.Find(BackgroundHost) ?? element.transform;
			Transform overlay = host.Find(OverlayName);
			if (overlay == null)
			{
				// A cell that has never been low gets no overlay at all.
				if (!low)
				{
					return;
				}
				overlay = Create(host);
			}
			Image image = overlay.GetComponent<Image>();
			// This runs for every cell on every tick, so it only writes when the state changes.
			if (image != null && image.enabled != low)
			{
				image.enabled = low;
			}
			// Recoloured only when the configured opacity differs from the one it carries.
			if (image != null && low && image.color.a != _opacity.Value)
			{
				Color c = SeneaLTheme.Color("Blood", new Color(0.79f, 0.29f, 0.24f));
				c.a = _opacity.Value;
				image.color = c;
			}
		}

		// Stretched over the host and widened by the empty slot panel's border, using that panel's sprite
		// when there is one.
		private static Transform Create(Transform host)
		{
			GameObject gameObject = new GameObject(OverlayName, typeof(RectTransform), typeof(Image));
			RectTransform rect = (RectTransform)gameObject.transform;
			rect.SetParent(host, false);
			// As the last sibling it draws above the cell's other children.
			rect.SetAsLastSibling();
			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			(Sprite sprite, int border) = SeneaLTheme.Panel("SlotEmpty", 64);
			// A negative min offset and a positive max offset grow the rect outward by the border
			// on every side.
			rect.offsetMin = new Vector2(-border, -border);
			rect.offsetMax = new Vector2(border, border);
			Image image = gameObject.GetComponent<Image>();
			// Clicks and drags pass through to the cell underneath.
			image.raycastTarget = false;
			if (sprite != null)
			{
				image.sprite = sprite;
				image.type = Image.Type.Sliced;
			}
			return rect;
		}
	}
}
