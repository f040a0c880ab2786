// Stand-in for the mod Valheim Terrain Tools (BepInEx GUID icecub.ValheimTerrainTools): its plugin, its brush pieces with the cost of a whole brush run, and its brush panel on the HUD's canvas.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ValheimTerrainTools
{
    [BepInPlugin("icecub.ValheimTerrainTools", "Valheim Terrain Tools", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PanelName = "VTT brush panel";

        public static Plugin Instance;

        public BrushController Brush;

        private RectTransform _panel;

        private void Awake()
        {
            Instance = this;
            Brush = new BrushController();
        }

        /// <summary>The brush panel is open on the HUD's canvas while a brush is picked in place mode.</summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            bool open = Brush._costs != null && player != null && player.InPlaceMode() && Hud.instance != null;
            if (open && _panel == null)
            {
                Canvas canvas = Hud.instance.m_buildHud.GetComponentInParent<Canvas>();
                if (canvas == null) return;
                _panel = (RectTransform)new GameObject(PanelName, typeof(RectTransform)).transform;
                _panel.SetParent(canvas.transform, false);
                _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(1f, 0.5f);
                _panel.anchoredPosition = new Vector2(-20f, 0f);
                _panel.sizeDelta = new Vector2(320f, 400f);
            }
            if (_panel != null && _panel.gameObject.activeSelf != open) _panel.gameObject.SetActive(open);
        }
    }

    public class BrushController
    {
        /// <summary>The brush pieces the mod puts on the hammer.</summary>
        public static readonly List<Piece> Brushes = new List<Piece>();

        /// <summary>The picked brush and its run, or null.</summary>
        public BrushCosts _costs;

        public static bool Owns(Player player, Piece piece) => player != null && piece != null && Brushes.Contains(piece);

        /// <summary>Picks a brush and the run's material factor (its size and strength); free with no-cost building.</summary>
        public void Pick(Piece piece, double factor, bool free) =>
            _costs = piece == null ? null : new BrushCosts { Piece = piece, Factor = factor, Free = free };
    }

    public class BrushCosts
    {
        public Piece Piece;
        public bool Free;
        public double Factor;
    }

    public static class BrushMath
    {
        /// <summary>What a whole run costs of a material one use costs this much of.</summary>
        public static long MaterialCost(int use, double factor) => (long)Math.Ceiling(use * factor);
    }
}
