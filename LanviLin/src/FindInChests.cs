/*
 * Adds a /find chat command that searches accessible containers near the local player for items
 * whose localized name contains the typed text. Find gathers colliders in a sphere and resolves
 * them to distinct Container objects, filtered by access. It prints per-chest summaries nearest
 * first and records every matching chest in _lit with a deadline. Tick, called repeatedly with the
 * current time, registers the command once the chat exists. It pulses the emission color of the
 * recorded chests until the deadline, then resets and forgets them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace LanviLin
{
	// Valheim ships no way to ask which chest holds something. An OverlapSphere over the piece layers
	// around the player finds the chests. /find lists up to eight of them with their distances and most
	// of what each one holds, and makes every chest it found glow for a while.
	internal sealed class FindInChests
	{
		private const string Section = "Find In Chests";

		private readonly ConfigEntry<bool> _on;
		private readonly ConfigEntry<float> _range;
		private readonly ConfigEntry<float> _seconds;

		/// <summary>
		/// Shared result buffer; colliders past 2048 in one query are not seen.
		/// </summary>
		private static readonly Collider[] Near = new Collider[2048];
		private static readonly int Mask = LayerMask.GetMask("piece", "piece_nonsolid");
		private static readonly Color Glow = new Color(0.98f, 0.8f, 0.25f);

		private float _until;
		private bool _added;
		private readonly List<GameObject> _lit = new List<GameObject>();

		public FindInChests(ConfigFile cfg)
		{
			_on = cfg.Bind(Section, "Find Command", true, "Typing /find and an item name in the chat lists the nearby chests holding it and makes them glow.");
			_range = cfg.Bind(Section, "Find Range", 40f, new ConfigDescription("How far from you, in meters, /find looks for chests.", new AcceptableValueRange<float>(5f, 100f)));
			_seconds = cfg.Bind(Section, "Find Glow Seconds", 15f, new ConfigDescription("How long the chests /find names keep glowing.", new AcceptableValueRange<float>(2f, 120f)));
		}

		public void Tick(float now)
		{
			// Registration waits until Chat exists, and _added keeps it to a single time.
			if (!_added && Chat.instance != null)
			{
				_added = true;
				new Terminal.ConsoleCommand("find", "[item] List the nearby chests holding an item, and make them glow.", args => Find(args.ArgsAll));
			}
			if (_lit.Count == 0) return;

			bool on = now < _until;
			foreach (GameObject chest in _lit)
			{
				if (chest == null) continue;
				// The brightness factor swings between 0.1 and 0.6, one cycle about every 1.26 s
				// (2π/5).
				if (on) MaterialMan.instance.SetValue(chest, ShaderProps._EmissionColor, Glow * (0.35f + 0.25f * Mathf.Sin(now * 5f)));
				else MaterialMan.instance.ResetValue(chest, ShaderProps._EmissionColor);
			}
			// Clearing only after the reset pass leaves each chest at its default emission.
			if (!on) _lit.Clear();
		}

		private void Find(string term)
		{
			Player player = Player.m_localPlayer;
			term = (term ?? "").Trim();
			if (!_on.Value || !ServerRules.Allows("FindInChests") || player == null) return;
			if (term.Length == 0)
			{
				Line(Lang.T("FindInChests.Usage", "Use /find and part of an item's name, for example /find iron"));
				return;
			}

			Vector3 here = player.transform.position;
			int n = Physics.OverlapSphereNonAlloc(here, _range.Value, Near, Mask);
			HashSet<Container> seen = new HashSet<Container>();
			List<(Container chest, float dist, int count, string stuff)> hits = new List<(Container, float, int, string)>();

			for (int i = 0; i < n; i++)
			{
				Container c = Near[i] == null ? null : Near[i].GetComponentInParent<Container>();
				// A chest can own several colliders; seen.Add returns false on repeats, so each
				// chest is counted once.
				if (c == null || !seen.Add(c) || c.m_nview == null || !c.m_nview.IsValid()) continue;
				if (c.GetComponent<TombStone>() != null || !c.CheckAccess(player.GetPlayerID())) continue;
				if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;

				var found = c.GetInventory().GetAllItems().Where(item => Localization.instance.Localize(item.m_shared.m_name)
					.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
				if (found.Count == 0) continue;

				// Stacks with the same localized name merge: stacks of 30 and 20 Iron give "Iron
				// 50".
				string stuff = string.Join(", ", found.GroupBy(item => Localization.instance.Localize(item.m_shared.m_name))
					.Select(group => string.Format("{0} {1}", group.Key, group.Sum(item => item.m_stack))));
				hits.Add((c, Vector3.Distance(here, c.transform.position), found.Sum(item => item.m_stack), stuff));
			}

			// The previous search's glow is undone before the new result replaces _lit, even when
			// nothing is found.
			foreach (GameObject chest in _lit.Where(chest => chest != null)) MaterialMan.instance.ResetValue(chest, ShaderProps._EmissionColor);
			_lit.Clear();

			if (hits.Count == 0)
			{
				Line(Lang.F("FindInChests.None", "No chest within {0} m holds \"{1}\".", _range.Value.ToString("0"), term));
				return;
			}

			Line(Lang.N("FindInChests.Found", hits.Count, "{0} chest within {1} m holds \"{2}\", {3} in all:", "{0} chests within {1} m hold \"{2}\", {3} in all:", _range.Value.ToString("0"), term, hits.Sum(entry => entry.count)));
			// Only the eight nearest are printed; the header's total still sums every hit.
			foreach (var (chest, dist, count, stuff) in hits.OrderBy(entry => entry.dist).Take(8))
			{
				Line(Lang.F("FindInChests.Row", "  {0} {1} m: {2}", Localization.instance.Localize(chest.m_name), dist.ToString("0"), stuff));
				_lit.Add(chest.gameObject);
			}
			// Chests past the eighth are not listed but still glow.
			_lit.AddRange(hits.OrderBy(entry => entry.dist).Skip(8).Select(entry => entry.chest.gameObject));
			// The deadline uses Time.time, so Tick's now must be on the same clock for the glow to
			// end on time.
			_until = Time.time + _seconds.Value;
			if (DebugLog.On) DebugLog.Write("find", string.Format("/find {0}: {1} chests, {2} items", term, hits.Count, hits.Sum(entry => entry.count)));
		}

		private static void Line(string text)
		{
			if (Chat.instance != null) Chat.instance.AddString(text);
		}
	}
}
