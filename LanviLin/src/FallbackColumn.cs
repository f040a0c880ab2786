/*
 * Lays out a fixed set of HUD tiles as a column against the right screen edge. Place picks a
 * starting Y, either just under the visible minimap graphics (found through reflection on a HUD
 * root type) or one margin below the top. It then moves each active tile so its top-right corner
 * sits at that Y and the right margin. Both methods overwrite one static corner buffer, so
 * MinimapColumn runs before the tile loop starts.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanviLin
{
	// Stacks the fallback tiles at the right edge of the screen, in a fixed order, from the top edge
	// downward. When the minimap column is showing, the stack starts just below it.
	internal static class FallbackColumn
	{
		private static readonly string[] Order = new[] { "Forecast", "BaseStatus", "ShelterComfort" };

		/// <summary>
		/// Margin scales with screen height: 1080 px gives 27 px, and the gaps between tiles use
		/// half of that.
		/// </summary>
		public static float Margin { get { return Screen.height * 0.025f; } }

		private static readonly Vector3[] Corners = new Vector3[4];

		public static bool Holds(string id)
		{
			return Array.IndexOf(Order, id) >= 0;
		}

		// Y of the next free edge, downward from it
		public static float Place()
		{
			float below = MinimapColumn() is Rect column ? column.yMin - Margin * 0.5f : Screen.height - Margin;
			if (!SeneaLHud.Fallback) return below;

			foreach (string id in Order)
			{
				RectTransform rt = SeneaLHud.RectOf(id);
				if (rt == null || !rt.gameObject.activeInHierarchy) continue;
				rt.GetWorldCorners(Corners);
				// Corners[2] is the top-right corner, so whatever the pivot, this shift puts it at
				// x = width − margin and y = below.
				rt.position += new Vector3(Screen.width - Margin - Corners[2].x, below - Corners[2].y, 0f);
				rt.GetWorldCorners(Corners);
				// Example at 1080 px with no minimap: below starts at 1053, a 100 px tile ends at
				// 953, and the next tile's top is 939.5.
				below = Corners[0].y - Margin * 0.5f;
			}
			return below;
		}

		private static FieldInfo _minimapElement;
		private static bool _minimapLooked;

		private static Rect? MinimapColumn()
		{
			if (!_minimapLooked)
			{
				// The reflection lookup runs only once; a missing type or field leaves
				// _minimapElement null, and the column then counts as absent.
				_minimapLooked = true;
				Type hudRoot = TypeLookup.Find("SeneaLUI.Hud.HudRoot");
				_minimapElement = hudRoot != null ? AccessTools.Field(hudRoot, "_elMinimap") : null;
			}
			object element = _minimapElement?.GetValue(null);
			RectTransform layer = element == null ? null : AccessTools.Field(element.GetType(), "Layer")?.GetValue(element) as RectTransform;
			if (layer == null || !layer.gameObject.activeInHierarchy) return null;

			Rect? box = null;
			foreach (Graphic g in layer.GetComponentsInChildren<Graphic>())
			{
				if (!g.enabled || g.color.a <= 0f) continue;
				g.rectTransform.GetWorldCorners(Corners);
				Rect r = Rect.MinMaxRect(Corners[0].x, Corners[0].y, Corners[2].x, Corners[2].y);
				// Skips empty graphics and any over half the screen, so a large backdrop does not
				// stretch the box.
				if (r.width <= 0f || r.width > Screen.width * 0.5f || r.height > Screen.height * 0.5f) continue;
				box = box is Rect b ? Rect.MinMaxRect(Mathf.Min(b.xMin, r.xMin), Mathf.Min(b.yMin, r.yMin),
					Mathf.Max(b.xMax, r.xMax), Mathf.Max(b.yMax, r.yMax)) : r;
			}
			return box;
		}
	}
}
